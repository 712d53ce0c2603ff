// The 1-4 boss job in slot 98: RobloxBoss14 takes over V2 after its intro and attacks the player; a parried
// slash stuns it; at knockOutHealth V2's own code takes back over; a normal slot keeps V2 as it is.
using System.Linq;
using System.Text.RegularExpressions;
using GalvaDex.RobloxMode;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class BossTests
    {
        /// <summary>
        /// Counts every occurrence of the literal text in the whole log. Regex.Escape is needed
        /// because the log lines hold "[" and "]", which a pattern would read as a character class.
        /// Callers take a before/after difference, so lines already in the log don't count.
        /// </summary>
        static int Count(string text) => Regex.Matches(Game.Log(), Regex.Escape(text)).Count;

        /// <summary>
        /// Captures the one word after "state" in the status line for RobloxBoss14 on V2. With no
        /// such line, Groups[1].Value is the empty string, which fails any state comparison.
        /// </summary>
        static string State() => Regex.Match(Game.Do("status"), @"RobloxBoss14 on V2 .*, state (\w+)").Groups[1].Value;

        // Runs frames until the boss opens its slash's parry window (V2's Enemy.parryable).
        static Enemy UntilSlashWindup()
        {
            Enemy en = GameHost.V2.GetComponent<Enemy>();
            // Polls in 0.02 s steps for at most 600 steps, i.e. 12 s of game time, stopping as
            // soon as the window opens.
            for (int i = 0; i < 600 && !en.parryable; i++) Game.Do("wait 0.02");
            // Asserting after the loop makes a window that never opens fail here instead of in a
            // later step.
            Assert.True(en.parryable);
            return en;
        }

        [Fact]
        public void Boss_TakesOverV2AfterIntro_AndItsAttacksHurtThePlayer()
        {
            Random.InitState(13);                                              // slash, gun, rocket
            Game.Start(98, "Level 1-4");
            V2 v2 = GameHost.V2;
            RobloxBoss14 boss = v2.GetComponent<RobloxBoss14>();
            Assert.NotNull(boss);
            // V2's own skinned mesh is hidden, and the replacement model is built under V2's
            // transform, down to a gun on its right shoulder.
            Assert.True(v2.smr.forceRenderingOff);
            Assert.NotNull(v2.transform.Find("RobloxBoss14/Hip/RShoulder/Gun"));
            Assert.False(boss.Controlling);                                    // the intro is V2's own
            const string slashHit = "[Boss14] 검 베기 명중: 피해 30";
            // Baseline count of slash-hit log lines before the fight.
            int slashes = Count(slashHit);

            Game.Do("wait 6");
            NewMovement nm = GameHost.Player;
            Assert.True(boss.Controlling);
            // V2's own shot and dodge counters stay at zero, so its own attack code did not run
            // while the boss was in control.
            Assert.Equal(0, v2.Shots);
            Assert.Equal(0, v2.Dodges);
            var bullets = GameHost.SpawnedOf<Projectile>();
            // Every bullet is marked safe for V2, so the boss's gunfire can't hurt V2 itself. At
            // least one of them reached the player.
            Assert.All(bullets, p => Assert.Equal(EnemyType.V2, p.safeEnemyType));
            Assert.Contains(bullets, p => p.HitPlayer);
            // Exactly one rocket: it ignores V2 and is credited to V2's EnemyIdentifier.
            Grenade rocket = Assert.Single(GameHost.SpawnedOf<Grenade>());
            Assert.Contains(EnemyType.V2, rocket.ignoreEnemyType);
            Assert.Same(v2.GetComponent<EnemyIdentifier>(), rocket.originEnemy);
            Assert.True(Count(slashHit) > slashes);
            // The player's lost health is explained exactly by 10 per bullet hit and 30 per new
            // slash hit. For example, 2 bullet hits and 1 slash give 100 - 50, leaving hp at 50.
            // Any other damage would break the equality.
            Assert.Equal(100 - nm.hp, 10 * bullets.Count(p => p.HitPlayer) + 30 * (Count(slashHit) - slashes));
        }

        [Fact]
        public void Boss_ParriedSlash_StunsIt()
        {
            Random.InitState(13);                                              // slash first
            Game.Start(98, "Level 1-4");
            Enemy en = UntilSlashWindup();
            Transform b = en.transform;
            // A point 2 units in front of V2. The player is placed there at height 1 and given a
            // yaw taken from -forward, so they face V2 with level pitch.
            Vector3 at = b.position + b.forward * 2f;
            GameHost.Teleport(new Vector3(at.x, 1f, at.z));
            GameHost.Look(Quaternion.LookRotation(-b.forward).eulerAngles.y, 0f);
            int parries = GameHost.Parries, hp = GameHost.Player.hp;
            Game.Do("press punch", "wait 0.1");
            // The punch inside the open window is a parry, counted once.
            Assert.Equal(parries + 1, GameHost.Parries);
            Assert.Equal("Stunned", State());
            Assert.Contains("[Boss14] 검 베기 패리당함 → 기절", Game.Log());
            Game.Do("wait 0.9");
            Assert.Equal("Stunned", State());
            Game.Do("wait 0.2");
            // The stun still holds 1.0 s after the press and is over by 1.2 s, when the boss is
            // back in its Move state.
            Assert.Equal("Move", State());
            // The parried slash took no health.
            Assert.Equal(hp, GameHost.Player.hp);
        }

        [Fact]
        public void Boss_AtKnockOutHealth_HandsBackToV2_ClosingTheParryWindow()
        {
            Random.InitState(13);                                              // slash first
            Game.Start(98, "Level 1-4");
            Enemy en = UntilSlashWindup();
            V2 v2 = GameHost.V2;
            float z = v2.transform.position.z;
            // The hurt command is what takes V2 to knock-out health here. 0.5 s is enough for the
            // handover and for V2 to start its escape.
            Game.Do("hurt 3 20", "wait 0.5");
            Assert.False(v2.GetComponent<RobloxBoss14>().Controlling);
            // Handing over also clears the parry flag that the windup had set.
            Assert.False(en.parryable);
            Assert.True(v2.Escaping);
            // z was read before the hurt, so a rise of more than 3 shows V2 running on its own
            // code.
            Assert.True(v2.transform.position.z > z + 3f);                      // V2's own escape run
            Assert.Contains("[Boss14] 원작 V2 코드로 넘김 (active=False, escaping=True", Game.Log());
            // The dropped pickup wears the rocket model (4 studs wide, so 1.6 units), spinning; its own mesh is hidden.
            Assert.True(v2.spawnOnDeath.activeSelf);
            Transform skin = v2.spawnOnDeath.transform.Find("RobloxRocketPickup");
            Assert.NotNull(skin.GetComponent<PickupSpin>());
            Assert.Equal(1.6f, skin.lossyScale.x * 4f, 3);
            // Each renderer under the pickup is hidden exactly when it lies outside the skin: the
            // skin's renderers draw, and every other one has forceRenderingOff set.
            Assert.All(v2.spawnOnDeath.GetComponentsInChildren<Renderer>(), r => Assert.Equal(!r.transform.IsChildOf(skin), r.forceRenderingOff));
        }

        [Fact]
        public void NormalSlot_V2StaysItself()
        {
            // Given a longer start through seconds: 4f, V2's own code fires at least once in a
            // normal slot.
            Game.Start(0, "Level 1-4", seconds: 4f);
            Assert.Null(GameHost.V2.GetComponent<RobloxBoss14>());
            Assert.False(GameHost.V2.smr.forceRenderingOff);
            Assert.True(GameHost.V2.Shots > 0);
        }
    }
}
