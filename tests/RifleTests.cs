// The Roblox rifle on the shotgun (issue 12): the model, automatic fire with its magazine, the Core Eject grenade,
// the Pump Charge pump-and-fire with its overpump, and, run from a copy of the output folder, the shared-model
// pump shot and the no-model case.
using System;
using System.IO;
using System.Linq;
using GalvaDex.RobloxMode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Tests the rifle component that replaces the shotgun in slot 98. Variation 0 fires automatic
    /// beams from a 30-round magazine on left click and launches a grenade on right click.
    /// Variation 1 pumps on right click and fires pellets on left click, with the pellet count set
    /// by the pumps; too many pumps turn the shot into an explosion. Each test starts slot 98 on
    /// Level 1-1 and counts spawned objects by prefab name. The last two tests run a separate game
    /// from a copied output folder with model folders deleted, and they assert on its printed
    /// status output.
    /// </summary>
    [Collection("game")]
    public class RifleTests
    {
        /// <summary>
        /// Equips the shotgun with the given variation and waits 0.3 s for the draw before
        /// returning the weapon object.
        /// </summary>
        static GameObject Draw(int variation)
        {
            Game.Do($"weapon shotgun {variation}", "wait 0.3");
            return GameHost.Guns.currentWeapon;
        }

        /// <summary>
        /// Sounds are played on the AudioSource of the "Gun" part's parent, and its Played list
        /// records the clips in order.
        /// </summary>
        static AudioSource Audio(GameObject sg) => Game.Part(sg, "Gun").parent.GetComponent<AudioSource>();
        /// <summary>
        /// Counts every spawned clone of a prefab; Unity names each instance
        /// "&lt;prefab&gt;(Clone)".
        /// </summary>
        static int Count(string prefab) => GameHost.Spawned.Count(g => (object)g != null && g.name == prefab + "(Clone)");
        /// <summary>
        /// Takes the last ammo label drawn in the latest GUI pass, either "n / 30" or
        /// "RELOADING...". It returns null when neither was drawn, as with the pump variant.
        /// </summary>
        static string AmmoText() => GUI.LastPass.Select(d => d.Text).LastOrDefault(t => t != null && (t.EndsWith(" / 30") || t == "RELOADING..."));
        static Transform Cam => CameraController.Instance.transform;

        [Fact]
        public void HoldFire1_FiresBeamsAndCountsMagazineDown()
        {
            Game.Start(98, "Level 1-1");
            GameObject sg = Draw(0);
            Assert.NotNull(sg.GetComponent<RobloxRifle>());
            // The rifle component takes over: the original Shotgun component is disabled and the
            // shotgun model stops rendering.
            Assert.False(sg.GetComponent<Shotgun>().enabled);
            Assert.True(Game.Part(sg, "Shotgun Core Eject Model").GetComponent<Renderer>().forceRenderingOff);
            Assert.True(Game.Part(sg, "Union1").gameObject.activeSelf);
            Assert.NotNull(Game.Part(sg, "RightArm"));

            // One second of held fire yields 10 or 11 beams, depending on whether a shot lands on
            // the last frame, so the rate is about ten shots a second.
            Game.Do("hold fire1", "wait 1");
            var beams = GameHost.SpawnedOf<RevolverBeam>();
            Assert.InRange(beams.Count, 10, 11);
            Assert.All(beams, b =>
            {
                Assert.Equal(0.3f, b.damage, 3);
                Assert.Same(sg, b.sourceWeapon);
                // Spread stays within 1.71 degrees of the camera's aim.
                Assert.InRange(Vector3.Angle(b.transform.forward, Cam.forward), 0f, 1.71f);
            });
            // Each beam costs one round; 10 beams leave "20 / 30".
            Assert.Equal($"{30 - beams.Count} / 30", AmmoText());
        }

        [Fact]
        public void CoreEject_RightClick_LaunchesGrenadeWithUpwardArc()
        {
            Game.Start(98, "Level 1-1");
            GameObject sg = Draw(0);
            Game.Do("press fire2");
            GameObject g = GameHost.Spawned.Single(o => o.name == "Grenade(Clone)");
            Assert.Same(sg, g.GetComponentInChildren<Grenade>().sourceWeapon);
            Vector3 v = g.GetComponent<Rigidbody>().velocity;
            // The launch direction (0, 0.12, 1) is normalised by its length √1.0144 ≈ 1.0072 and
            // scaled by 45. That gives z ≈ 44.68 and y ≈ 5.36, the upward part of the arc.
            Assert.Equal(45f / Mathf.Sqrt(1.0144f), v.z, 1);
            Assert.Equal(45f * 0.12f / Mathf.Sqrt(1.0144f), v.y, 1);
            // The grenade spawns 1.2 m from the camera.
            Assert.Equal(1.2f, Vector3.Distance(g.transform.position, Cam.position), 2);
            Assert.Equal("Shotgun Shot", Audio(sg).Played.Last().name);
            Assert.Equal(0.2f, GameHost.LastCameraShake, 3);
        }

        [Fact]
        public void PumpCharge_RightClickPumps_LeftClickFiresPelletsByCharge()
        {
            Game.Start(98, "Level 1-1");
            GameObject sg = Draw(1);
            Transform slide = Game.Part(sg, "PumpSlide");
            // Variation 1 loads its own model, which has no Union1 part.
            Assert.Null(Game.Part(sg, "Union1"));

            Game.Do("press fire2", "wait 0.15");
            // 0.15 s into the pump the slide is pulled back 0.5 to 0.61 along z; by 0.35 s it is
            // home again at 0.
            Assert.InRange(slide.localPosition.z, 0.5f, 0.61f);
            Game.Do("wait 0.2");
            Assert.Equal(0f, slide.localPosition.z, 3);
            Assert.Equal(new[] { "Shotgun Pump 1", "Shotgun Pump 2" }, Audio(sg).Played.Select(c => c.name));
            GameObject charge = GameHost.Spawned.Single(o => o.name == "PumpChargeSound(Clone)");
            // With one pump stored, the charge sound plays at pitch 1.2.
            Assert.Equal(1.2f, charge.GetComponent<AudioSource>().pitch, 3);

            Game.Do("hold fire1", "release fire1");
            // One pump gives 16 pellets.
            Assert.Equal(16, Count("Pellet"));
            Assert.All(GameHost.SpawnedOf<Projectile>(), p => { Assert.Equal("shotgun1", p.weaponType); Assert.Same(sg, p.sourceWeapon); });
            Game.Do("wait 0.8", "hold fire1", "release fire1");
            // After the 0.8 s shot cooldown, an unpumped shot adds 10 more (26). Two pumps then
            // add 24 (50).
            Assert.Equal(26, Count("Pellet"));
            Game.Do("wait 0.5", "press fire2", "wait 0.35", "press fire2", "wait 0.35", "hold fire1", "release fire1");
            Assert.Equal(50, Count("Pellet"));
            Assert.Null(AmmoText());
        }

        [Fact]
        public void MagazineEmpty_ReloadsFor1_2s_BlockingOnlyLeftClick()
        {
            Game.Start(98, "Level 1-1");
            Draw(0);
            Game.Do("hold fire1");
            Game.Until(() => AmmoText() == "RELOADING...");
            // Holding fire empties the magazine: exactly 30 beams, then the reload label.
            Assert.Equal(30, Count("RevolverBeam"));

            // Reloading blocks only left click: the grenade still fires, and no beam spawns during
            // the first second of the reload.
            Game.Do("press fire2", "wait 1");
            Assert.Equal(1, Count("Grenade"));
            Assert.Equal(30, Count("RevolverBeam"));
            Assert.Equal("RELOADING...", AmmoText());
            Game.Do("wait 0.2");
            int shots = Count("RevolverBeam") - 30;
            // The reload lasts 1.2 s, so in the last 0.2 s of waiting one or two shots fire from
            // the refilled magazine.
            Assert.InRange(shots, 1, 2);
            Assert.Equal($"{30 - shots} / 30", AmmoText());
        }

        [Fact]
        public void Cooldowns_Grenade3s_ChargedShot0_8s()
        {
            Game.Start(98, "Level 1-1");
            Draw(0);
            // At 2.85 s the grenade is still on cooldown; at 3.0 s a second grenade fires.
            Game.Do("press fire2", "wait 2.85", "press fire2");
            Assert.Equal(1, Count("Grenade"));
            Game.Do("wait 0.15", "press fire2");
            Assert.Equal(2, Count("Grenade"));

            Draw(1);
            // The first charged shot fires at once with 10 pellets. At 0.75 s the 0.8 s cooldown
            // still blocks the next one, and by 0.85 s it has fired (20).
            Game.Do("hold fire1", "wait 0.75");
            Assert.Equal(10, Count("Pellet"));
            Game.Do("wait 0.1");
            Assert.Equal(20, Count("Pellet"));
        }

        [Fact]
        public void Overpump_ExplodesAtRaycastHitOrRangeEnd_WithFadingTracer()
        {
            Game.Start(98, "Level 1-1");
            GameObject sg = Draw(1);
            // Looking 30 degrees down, four pumps store four charges, one charge sound each.
            Game.Do("look 0 30", "press fire2", "wait 0.35", "press fire2", "wait 0.35", "press fire2", "wait 0.35", "press fire2", "wait 0.35");
            Assert.Equal(4, Count("PumpChargeSound"));
            Game.Do("hold fire1", "release fire1");
            // The overpumped shot fires no pellets and instead spawns one explosion where the aim
            // ray ends.
            Assert.Equal(0, Count("Pellet"));
            Explosion exp = GameHost.SpawnedOf<Explosion>().Single();
            // The asserts allow 0.01 m around 2.9 m along the aim, so the explosion sits just
            // short of the floor that is 3 m away.
            Vector3 end = Cam.position + Cam.forward * 2.9f; // the floor is 3 m away along the aim
            Assert.Equal(0f, Vector3.Distance(end, exp.transform.position), 2);
            Assert.Same(sg, exp.sourceWeapon);
            Assert.Equal((1f, 7.5f, 50f), (exp.enemyDamageMultiplier, exp.maxSize, exp.damage));

            // A single tracer line runs to the explosion point. Its alpha is between 0.3 and 0.7
            // after 0.08 s, and the tracer is destroyed by 0.23 s.
            LineRenderer line = Object.FindObjectsOfType<TracerFade>().Single().GetComponent<LineRenderer>();
            Assert.Equal(0f, Vector3.Distance(end, line.GetPosition(1)), 3);
            Game.Do("wait 0.08");
            Assert.InRange(line.startColor.a, 0.3f, 0.7f);
            Game.Do("wait 0.15");
            Assert.Empty(Object.FindObjectsOfType<TracerFade>());

            // Aimed level at nothing, the explosion happens at the end of the 150 m range.
            Game.Do("look 0 0", "wait 0.7", "press fire2", "wait 0.35", "press fire2", "wait 0.35", "press fire2", "wait 0.35", "hold fire1");
            Assert.Equal(150f, GameHost.SpawnedOf<Explosion>().Last().transform.position.z, 1);
        }

        // A copy of the output folder (its files, Avatar and Weapons) without the named ShotGun folders.
        static string CopyOutput(params string[] removed)
        {
            // The copy comes from Game.CopyOutput, and the caller deletes it in a finally block.
            string bin = Game.CopyOutput();
            foreach (string r in removed) Directory.Delete(Path.Combine(bin, "Weapons", "ShotGun", r), true);
            return bin;
        }

        /// <summary>
        /// Splits the run's output at each echoed "&gt; status" and drops the text before the first
        /// one, so entry i is what the i-th status printed.
        /// </summary>
        static string[] Statuses(string output) => output.Split("> status").Skip(1).ToArray();

        [Fact]
        public void PumpChargeFolderRemoved_SharesCoreEjectModel_RightClickPumpShotEvery0_8s()
        {
            string bin = CopyOutput("Pump Charge");
            string game = Path.Combine(bin, "game");
            try
            {
                string output = Game.RunStartFrom(bin, game, "slot 98", "scene Level 1-1", "wait 0.6", "weapon shotgun 1", "wait 0.3",
                    "press fire2", "status", "wait 0.5", "press fire2", "status", "wait 0.3", "press fire2", "status");
                // With its folder gone, variation 1 loads the model from the shared folder
                // (parts=2, under Union1).
                Assert.Contains("variation=1, 부착물=Pump, layer=13, model=OBJ, objCenter=(0.00, 0.00, 0.00), objSize=(0.30, 1.04, 3.50), parts=2, under=Union1", output);
                string[] s = Statuses(output);
                // A right-click pump shot fires 12 pellets at speed 150, while the magazine label
                // stays at 30 / 30.
                Assert.Contains("spawned: 12 x Pellet(Clone) (last Projectile: speed=150", s[0]);
                Assert.Contains("weaponType=shotgun1, sourceWeapon=Shotgun Pump Charge", s[0]);
                Assert.Contains("drawn: \"30 / 30\"", s[0]);
                // 0.5 s later the 0.8 s cooldown blocks a second shot (still 12). At 0.8 s it
                // fires (24).
                Assert.Contains("spawned: 12 x Pellet(Clone)", s[1]);
                Assert.Contains("spawned: 24 x Pellet(Clone)", s[2]);
            }
            finally { Directory.Delete(bin, true); }
        }

        [Fact]
        public void NoModelAtAll_ShotgunGetsWeaponSkipAndStays()
        {
            string bin = CopyOutput("Pump Charge", "Core Eject");
            string game = Path.Combine(bin, "game");
            try
            {
                string output = Game.RunStartFrom(bin, game, "slot 98", "scene Level 1-1", "wait 0.6", "weapon shotgun 0", "wait 0.3",
                    "press fire1", "status");
                // Without any model, the shotgun logs the missing model and keeps its original
                // behaviour.
                Assert.Contains("샷건 'Shotgun Core Eject' variation=0 → ShotGun/Core Eject: 모델 없음 → 원본 유지", output);
                string s = Statuses(output)[0];
                // WeaponSkip is attached instead of the rifle component, and left click fires the
                // ordinary shotgun (weaponType shotgun0).
                Assert.Contains("attached: WeaponSkip on Shotgun Core Eject", s);
                Assert.DoesNotContain("RobloxRifle", s);
                Assert.Contains("weaponType=shotgun0, sourceWeapon=Shotgun Core Eject", s);
            }
            finally { Directory.Delete(bin, true); }
        }
    }
}
