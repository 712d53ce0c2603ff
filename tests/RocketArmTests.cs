// The rocket-launcher arm (issue 9): RocketArm, attached by RobloxArm.Init to the red-arm (VF1) Punch. A tap fires
// the player's rocket; a hold aims down and rocket-jumps (RobloxMelee.HitSphere at the feet), skipping the arm's blast.
using System.Linq;
using GalvaDex.RobloxMode;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class RocketArmTests
    {
        static Grenade[] Rockets() => GameHost.SpawnedOf<Grenade>().Where(g => g != null && g.rocket).ToArray();

        static RobloxArm RedArm(string weapon)
        {
            Game.Start(98, "Level 1-1");
            Game.Do("weapon " + weapon, "arm vf1", "wait 0.6");
            return GameHost.Knuckleblaster.GetComponent<RobloxArm>();
        }

        // Distance from a point to the line through p along unit direction d.
        static float OffLine(Vector3 point, Vector3 p, Vector3 d) => Vector3.Cross(point - p, d).magnitude;

        [Fact]
        public void Slot98_RedArmCarriesLauncher_TapFiresPlayersRocketFromMuzzleAtCrosshair()
        {
            RobloxArm arm = RedArm("revolver 0");
            Assert.NotNull(GameHost.Knuckleblaster.GetComponent<RocketArm>());
            Assert.NotNull(arm.Block.Find("RocketLauncher/Rocket"));                  // the shipped V2/Rocket model
            Transform muzzle = arm.Block.Find("RocketLauncher/RocketMuzzle");

            // The muzzle where the frame that fires starts (the arm is placed in LateUpdate).
            Vector3 from = muzzle.position;
            Game.Do("press punch");
            for (int i = 0; i < 30 && Rockets().Length == 0; i++) { from = muzzle.position; Game.Do("wait 0.01"); }
            Grenade g = Assert.Single(Rockets());
            Vector3 fwd = g.transform.forward;
            Assert.True(OffLine(from, g.transform.position, fwd) < 0.01f);
            // The crosshair (camera at (0, 1.5, 0), looking along +Z) hits the Stray's capsule at z 7.5.
            Assert.True(OffLine(new Vector3(0f, 1.5f, 7.5f), g.transform.position, fwd) < 0.01f);
            Assert.False(g.enemy);
            Assert.Null(g.originEnemy);
            Assert.Empty(g.ignoreEnemyType);
            Assert.Equal(GameHost.Guns.currentWeapon, g.sourceWeapon);
            Assert.Equal(52f, g.rocketSpeed, 3);
        }

        [Fact]
        public void Slot98_RedArmHold_AimsDown_RocketJumpsWithHarmlessBlast_HurtsEnemies_BreaksCrate()
        {
            RobloxArm arm = RedArm("railcannon 0");
            Game.Do("move 0 1 6", "hold punch", "wait 0.5");
            Assert.True(arm.TryGetHandWorld(out Vector3 hand));
            // Nearly at the aim pose (it eases in over 0.18 s; the frame phase moves it a little), far from idle and punch.
            Assert.True(Vector3.Distance(new Vector3(-0.12f, -0.66f, 0.82f), CameraController.Instance.transform.InverseTransformPoint(hand)) < 0.1f);

            Game.Do("wait 0.1");
            Vector3 v = GameHost.Player.rb.velocity;
            Assert.Equal(45f * 0.25f / Mathf.Sqrt(1.0625f), v.z, 2);
            Assert.InRange(v.y, 40f, 45f * 1f / Mathf.Sqrt(1.0625f));
            Explosion ex = Assert.Single(GameHost.SpawnedOf<Explosion>());
            Assert.True(ex.harmless);
            Assert.True(Vector3.Distance(new Vector3(0f, 0f, 6f), ex.transform.position) < 0.01f);
            Assert.All(GameHost.Enemies, e => { Assert.Equal(2f, e.DamageTaken); Assert.Equal("heavypunch", e.LastHitter); });
            Assert.True(GameHost.Breakable.broken);
            Assert.Equal(0, GameHost.Knuckleblaster.Blasts);
            Assert.Empty(Rockets());
            Game.Do("release punch");
        }

        [Fact]
        public void Cooldown_RefusesSecondRocketUntilOver_NormalSlotHoldKeepsArmBlast()
        {
            RedArm("railcannon 0");
            Game.Do("press punch", "wait 0.5", "press punch", "wait 0.3");
            Assert.Single(Rockets());
            Game.Do("wait 0.2", "press punch", "wait 0.1");
            Assert.Equal(2, Rockets().Length);

            Game.Start(0, "Level 1-1");
            Game.Do("arm vf1", "wait 0.6", "hold punch", "wait 0.6", "release punch");
            Assert.Null(GameHost.Knuckleblaster.GetComponent<RocketArm>());
            Assert.Equal(1, GameHost.Knuckleblaster.Blasts);
        }
    }
}
