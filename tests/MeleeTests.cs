// Nailgun to melee (RobloxMelee, LungeFx, ShockwaveRing) in the ROBLOX slot: the replacement, the Ban Hammer's
// smash and slam, the Darkheart's slashes and lunge, the Fists' jabs and heavy punch, their cooldowns, and the
// Darkheart's model and WAV sounds from the plug-in folder (a separate run of the start).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GalvaDex.RobloxMode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    [Collection("game")]
    public class MeleeTests
    {
        // Level 1-1 in the ROBLOX slot with nailgun `variation` drawn, the player moved to `at` ("x y z").
        static RobloxMelee Draw(int variation, string at)
        {
            // Each call restarts the level, so one test can call Draw more than once and still get
            // fresh enemies and cooldowns.
            Game.Start(98, "Level 1-1");
            Game.Do("weapon nailgun " + variation, "wait 0.3", "move " + at);
            return GameHost.Guns.currentWeapon.GetComponent<RobloxMelee>();
        }

        /// <summary>
        /// Names of every clip played by the melee's audio sources, source by source in child
        /// order, then in play order.
        /// </summary>
        static List<string> Sounds(RobloxMelee m) =>
            m.GetComponentsInChildren<AudioSource>().SelectMany(a => a.Played).Select(c => c.name).ToList();

        /// <summary>
        /// Enemies by index in Level 1-1. These properties read GameHost afresh, so they point at
        /// the new level's enemies after each Draw.
        /// </summary>
        static EnemyIdentifier Filth => GameHost.Enemies[0];
        static EnemyIdentifier Stray => GameHost.Enemies[1];
        static EnemyIdentifier Schism => GameHost.Enemies[2];

        [Fact]
        public void EveryNailgun_BecomesMeleeWithRig3Arm_OriginalHiddenAndDisabled()
        {
            Game.Start(98, "Level 1-1");
            // Nailgun variations 0, 1 and 2 map to these three kinds, for both the normal and the
            // alt nailguns.
            var kinds = new[] { RobloxMelee.Kind.BanHammer, RobloxMelee.Kind.DarkHeart, RobloxMelee.Kind.Fists };
            Nailgun ng = null;
            foreach (string alt in new[] { "", " alt" })
                for (int v = 0; v < 3; v++)
                {
                    Game.Do("weapon nailgun " + v + alt, "wait 0.3");
                    ng = GameHost.Guns.currentWeapon.GetComponent<Nailgun>();
                    RobloxMelee m = ng.GetComponent<RobloxMelee>();
                    Assert.Equal(kinds[v], m.WeaponKind);
                    // The game's nailgun is disabled, and every skinned mesh under it, inactive
                    // ones included (the true argument), is hidden.
                    Assert.False(ng.enabled);
                    Assert.All(ng.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => Assert.True(r.forceRenderingOff));
                    Transform[] parts = m.GetComponentsInChildren<Transform>();
                    Assert.Equal("Rig3", parts.First(t => t.name == "RightArm").GetComponent<MeshFilter>().sharedMesh.name);
                    // No NailGun OBJ ships: block models for the hammer and the sword, none for the fists.
                    Assert.Equal(v != 2, parts.Any(t => t.name == "Placeholder"));
                }
            // Holding fire with the last drawn weapon (alt variation 2) does not make the disabled
            // nailgun shoot.
            Game.Do("hold fire1", "wait 0.3", "release fire1");
            Assert.Equal(0, ng.Shots);
        }

        [Fact]
        public void BanHammer_Smash_LandsAt53Percent_ThreeDamageAsHammer()
        {
            RobloxMelee m = Draw(0, "0.5 1 5");
            // The smash lands between 0.36 and 0.42 s, which fits 53 % of its 0.75 s swing: 0.53 ×
            // 0.75 ≈ 0.40.
            Game.Do("press fire1", "wait 0.36");
            Assert.Equal(0, Stray.Hits);
            Game.Do("wait 0.06");
            Assert.Equal(1, Stray.Hits);
            Assert.Equal(3f, Stray.DamageTaken);
            Assert.Equal("hammer", Stray.LastHitter);
            // The knock-back is 6000 straight along z, and only the Stray is hit.
            Assert.Equal(new Vector3(0f, 0f, 6000f), Stray.LastForce);
            Assert.Same(m.gameObject, Stray.LastSourceWeapon);
            Assert.Equal(0, Filth.Hits + Schism.Hits);
            Assert.Equal(0.6f, GameHost.LastCameraShake);
            // The swing plays the nailgun snap, then the shotgun shot as the hit lands.
            Assert.Equal(new[] { "Nailgun Snap", "Shotgun Shot" }, Sounds(m));
        }

        [Fact]
        public void BanHammer_Slam_RadiusDamageAndUpwardPushGrowWithCharge_RingOnTheGround()
        {
            Draw(0, "0 1 3");
            // Released at once (charge 1/60): radius about 3 and damage about 1 round (0, 0, 5) on the floor.
            Game.Do("hold fire2", "release fire2", "wait 0.08");
            // A slam lands between 0.08 and 0.13 s after release, so this first check sees no hits
            // yet.
            Assert.Equal(0, Filth.Hits + Stray.Hits);
            Game.Do("wait 0.05");
            // The Filth and the Stray are within the small radius round (0, 0, 5), two units ahead
            // of the player at z 3; the Schism is not.
            Assert.Equal(new[] { 1, 1, 0 }, new[] { Filth.Hits, Stray.Hits, Schism.Hits });
            Assert.InRange(Filth.DamageTaken, 1f, 1.1f);
            Assert.Equal("hammer", Filth.LastHitter);
            // The push is straight up, with no x or z part, at 4000 to 4400 for this charge.
            Assert.Equal(0f, Filth.LastForce.x + Filth.LastForce.z);
            Assert.InRange(Filth.LastForce.y, 4000f, 4400f);
            ShockwaveRing ring = Assert.Single(Object.FindObjectsOfType<ShockwaveRing>());
            // The ring appears at the impact point, 0.05 above the floor.
            Assert.True(Vector3.Distance(new Vector3(0f, 0.05f, 5f), ring.transform.position) < 0.001f);

            // Fully charged: radius 8 reaches the Schism, damage 4, push 15000 up.
            Game.Do("wait 1", "hold fire2", "wait 1.2", "release fire2", "wait 0.15");
            // The 1 s wait clears the 0.55 + 0.5 s cooldown counted from the first release, and
            // 1.2 s of holding reaches full charge.
            Assert.Equal(1, Schism.Hits);
            Assert.Equal(4f, Schism.DamageTaken);
            Assert.Equal(new Vector3(0f, 15000f, 0f), Schism.LastForce);
            Assert.Equal(2, Filth.Hits);
            Assert.Equal(1.7f, GameHost.LastCameraShake, 4);
            // Only the new ring exists because the first is gone, and this one is gone 0.3 s
            // later.
            Assert.Single(Object.FindObjectsOfType<ShockwaveRing>());
            Game.Do("wait 0.3");
            Assert.Empty(Object.FindObjectsOfType<ShockwaveRing>());
        }

        [Fact]
        public void Darkheart_Slash_HitsAt0136_HealsThreePerEnemy_SnapSoundWithoutWavs()
        {
            RobloxMelee m = Draw(1, "-1 1 6");
            GameHost.Player.hp = 50;
            // The slash hits between 0.1 and 0.15 s, at 0.136 s per the test name.
            Game.Do("press fire1", "wait 0.1");
            Assert.Equal(0, Filth.Hits + Stray.Hits);
            Game.Do("wait 0.05");
            foreach (EnemyIdentifier e in new[] { Filth, Stray })
            {
                Assert.Equal(1, e.Hits);
                // DamageTaken accumulates across hits, so 1.2 here is this one slash.
                Assert.Equal(1.2f, e.DamageTaken);
                Assert.Equal("punch", e.LastHitter);
            }
            Assert.Equal(0, Schism.Hits);
            // Healing is 3 per enemy hit: 50 + 2 × 3 = 56.
            Assert.Equal(56, GameHost.Player.hp);
            // No Weapons/NailGun/Attractor/Sounds in the plug-in folder: no draw, hit or heal clip, the snap for the swing.
            Assert.Equal(new[] { "Nailgun Snap" }, Sounds(m));
        }

        [Fact]
        public void Darkheart_Lunge_FlatAt40_HitsEachEnemyOnceAndHeals_TrailAndLight()
        {
            RobloxMelee m = Draw(1, "-1 1 3");
            // The view is pitched by 20 degrees, yet the lunge velocity is exactly (0, 0, 40):
            // flat, ignoring the pitch.
            Game.Do("look 0 20");
            GameHost.Player.hp = 50;
            Game.Do("press fire2");
            Assert.Equal(new Vector3(0f, 0f, 40f), GameHost.Player.rb.velocity);
            LungeFx fx = m.GetComponentInChildren<LungeFx>();
            Game.Do("wait 0.1");
            Assert.True(fx.GetComponentInChildren<Light>().enabled);
            // Light and trail lines are on during the lunge and off again by 0.6 s.
            Assert.All(fx.GetComponentsInChildren<LineRenderer>(), l => Assert.True(l.enabled));

            // Filth and Stray stay in the lunge's reach for many frames; each is hit once.
            Game.Do("wait 0.5");
            foreach (EnemyIdentifier e in new[] { Filth, Stray })
            {
                Assert.Equal(1, e.Hits);
                Assert.Equal(2f, e.DamageTaken);
                Assert.Equal("punch", e.LastHitter);
            }
            Assert.Equal(0, Schism.Hits);
            // Two enemies hit once each heal 3 apiece, taking 50 to 56 again.
            Assert.Equal(56, GameHost.Player.hp);
            Assert.False(fx.GetComponentInChildren<Light>().enabled);
            Assert.All(fx.GetComponentsInChildren<LineRenderer>(), l => Assert.False(l.enabled));
            Assert.Equal(new[] { "Nailgun Snap" }, Sounds(m));
        }

        [Fact]
        public void Fists_JabsAlternateRightLeftEveryFifthSecond_PointSevenEach()
        {
            RobloxMelee m = Draw(2, "0 1 6");
            Game.Do("hold fire1", "wait 0.1");
            Assert.Equal(0, Stray.Hits);
            Game.Do("wait 0.05");
            Assert.Equal(1, Stray.Hits);
            Assert.Equal(0.7f, Stray.DamageTaken);
            Assert.Equal("punch", Stray.LastHitter);
            // LeftJabK is read from the type itself, not from this melee. 0 means the left fist
            // has not moved during the first, right-hand jab.
            Assert.Equal(0f, RobloxMelee.LeftJabK);
            // The second jab (from 0.2 s) is the left fist's.
            Game.Do("wait 0.15");
            Assert.Equal(1, Stray.Hits);
            // At 0.3 s the left jab is under way but has not landed.
            Assert.True(RobloxMelee.LeftJabK > 0f);
            Game.Do("wait 0.05", "release fire1");
            // The second hit lands between 0.3 and 0.35 s, about as long after its 0.2 s start as
            // the first jab took.
            Assert.Equal(2, Stray.Hits);
            // Each jab hit spawns one HeavyHit(Clone) object, and each swing plays the punch swing
            // clip.
            Assert.Equal(2, GameHost.Spawned.Count(g => g.name == "HeavyHit(Clone)"));
            Assert.Equal(new[] { "Punch Swing", "Punch Swing" }, Sounds(m));
        }

        [Fact]
        public void Fists_HeavyPunch_DamageAndForceByCharge_BreaksTheCrate()
        {
            Draw(2, "0 1 6");
            Game.Do("hold fire2", "release fire2", "wait 0.05");
            Assert.Equal(0, Stray.Hits);
            Game.Do("wait 0.05");
            Assert.Equal(1, Stray.Hits);
            // An instant release still deals 1.5 to 1.6 and pushes 3000 to 3200 ahead.
            Assert.InRange(Stray.DamageTaken, 1.5f, 1.6f);
            Assert.InRange(Stray.LastForce.z, 3000f, 3200f);

            // The 1 s wait clears the 0.8 s cooldown, and 1 s of holding gives full charge.
            Game.Do("wait 1", "hold fire2", "wait 1", "release fire2", "wait 0.1");
            Assert.Equal(2, Stray.Hits);
            // DamageTaken is the running total, so the full punch itself adds about 5 on top of
            // the first. LastForce holds only this punch's 12000.
            Assert.InRange(Stray.DamageTaken, 6.5f, 6.6f);
            Assert.Equal(new Vector3(0f, 0f, 12000f), Stray.LastForce);

            Assert.False(GameHost.Breakable.broken);
            // From (1.5, 1, 0.5), beside GameHost.Breakable, a quick heavy punch breaks it.
            Game.Do("wait 1", "move 1.5 1 0.5", "hold fire2", "release fire2", "wait 0.1");
            Assert.True(GameHost.Breakable.broken);
        }

        [Fact]
        public void Cooldowns_Smash075_Slam105_SlashChainsAt85Percent_Lunge15_Heavy08()
        {
            // Ban Hammer: a held smash repeats every 0.75 s; the next slam charge waits 0.55 + 0.5 s after a release.
            Draw(0, "0.5 1 5");
            // The first smash lands at about 0.4 s, and no other has landed by 0.7 s.
            Game.Do("hold fire1", "wait 0.7");
            Assert.Equal(1, Stray.Hits);
            // The second swing starts at 0.75 s and lands by about 1.15 s, inside the 1.2 s held.
            // The release and 0.5 s wait let it finish.
            Game.Do("wait 0.5", "release fire1", "wait 0.5");
            Assert.Equal(2, Stray.Hits);
            Game.Do("hold fire2", "release fire2", "wait 0.9");
            Assert.Equal(1, Filth.Hits);
            // This slam comes 0.9 s after the last release, under 1.05 s, so it is refused and the
            // Filth is not hit again.
            Game.Do("hold fire2", "release fire2", "wait 0.3");
            Assert.Equal(1, Filth.Hits);
            // 1.2 s after that release the slam is allowed, and it lands within 0.2 s.
            Game.Do("hold fire2", "release fire2", "wait 0.2");
            Assert.Equal(2, Filth.Hits);

            // Darkheart: held slashes chain at 0.34 s (second hit by 0.5 s); the lunge comes back after 0.3 + 1.2 s.
            Draw(1, "0 1 6");
            // The first slash lands at 0.136 s and the chained one at 0.34 + 0.136 = 0.476 s,
            // between the 0.45 and 0.5 s checks.
            Game.Do("hold fire1", "wait 0.45");
            Assert.Equal(1, Stray.Hits);
            Game.Do("wait 0.05", "release fire1");
            Assert.Equal(2, Stray.Hits);
            // Moving back to (0, 1, 3) before each lunge resets the start point. The first lunge
            // gives 40 along z.
            Game.Do("wait 0.5", "move 0 1 3", "press fire2");
            Assert.Equal(40f, GameHost.Player.rb.velocity.z);
            Game.Do("wait 0.8", "move 0 1 3", "press fire2");
            // 0.8 s after the lunge, under its 1.5 s cooldown, the lunge is refused and velocity z
            // stays 0.
            Assert.Equal(0f, GameHost.Player.rb.velocity.z);
            Game.Do("wait 0.7", "press fire2");
            // At 1.5 s the lunge works again.
            Assert.Equal(40f, GameHost.Player.rb.velocity.z);

            // Fists: the next heavy punch waits 0.4 + 0.4 s.
            Draw(2, "0 1 6");
            // The second heavy press comes 0.6 s after the first, under the 0.8 s cooldown, so it
            // does nothing.
            Game.Do("hold fire2", "release fire2", "wait 0.6", "hold fire2", "release fire2", "wait 0.3");
            Assert.Equal(1, Stray.Hits);
            // At 0.9 s the heavy punch is allowed, and it lands within 0.1 s.
            Game.Do("hold fire2", "release fire2", "wait 0.1");
            Assert.Equal(2, Stray.Hits);
        }

        [Fact]
        public void Darkheart_ObjAndWavsInPluginFolder_UsedInASeparateRun()
        {
            // A copy of the output folder gets the files, so this process's folder stays as it is.
            string bin = Game.CopyOutput();
            // The folders are made in a fresh copy of the output folder, which the finally block
            // deletes.
            string dir = Path.Combine(bin, "Weapons", "NailGun", "Attractor"), sounds = Path.Combine(dir, "Sounds");
            Directory.CreateDirectory(sounds);
            try
            {
                // 16-bit mono PCM, four samples.
                var wav = new MemoryStream();
                // Disposing the writer closes the MemoryStream, but ToArray still returns its
                // bytes after closing.
                using (var w = new BinaryWriter(wav))
                {
                    // RIFF chunk size 44 is 36 plus the 8 data bytes.
                    w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(44); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    // The fmt chunk is 16 bytes: PCM format 1, one channel, 8000 Hz, 16000 bytes
                    // per second (8000 × 2), 2-byte blocks, 16 bits.
                    w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                    w.Write(Encoding.ASCII.GetBytes("data")); w.Write(8);
                    foreach (short s in new short[] { 0, 8000, 0, -8000 }) w.Write(s);
                }
                // The same bytes serve all five clips: draw, swing1, hit, heal and lunge.
                foreach (string n in new[] { "draw", "swing1", "hit", "heal", "lunge" }) File.WriteAllBytes(Path.Combine(sounds, n + ".wav"), wav.ToArray());
                // The Piercer's OBJ, copied as Attractor.obj, gives the Darkheart a model file.
                File.Copy(Path.Combine(bin, "Weapons", "Piercer", "Normal", "Piercer.obj"), Path.Combine(dir, "Attractor.obj"));

                // RunStartFrom starts the game from the copy with a script: slot 98, Level 1-1,
                // the Darkheart drawn, one slash, one lunge, then status.
                string output = Game.RunStartFrom(bin, Path.Combine(bin, "game"),
                    "slot 98", "scene Level 1-1", "wait 0.6", "weapon nailgun 1", "wait 0.3", "move -1 1 6",
                    "press fire1", "wait 0.3", "press fire2", "wait 0.3", "status");
                Assert.Contains("무기=DarkHeart, layer=13, model=OBJ", output);
                // The loaded-sound line counts one file for each clip, with swing1 counted under
                // "swing".
                Assert.Contains("→ draw×1 heal×1 hit×1 lunge×1 swing×1", output);
                string melee = output.Split('\n').Single(l => l.StartsWith("attached: RobloxMelee"));
                foreach (string clip in new[] { "draw x1", "swing1 x1", "lunge x1", "hit x", "heal x" }) Assert.Contains(clip, melee);
                Assert.DoesNotContain("Nailgun Snap", melee);
            }
            finally { Directory.Delete(bin, true); }
        }
    }
}
