// The Roblox pistol (issue 10): TryAttachRevolver and RobloxRevolver.Init on the revolvers, the left-click
// shot and its intervals, the Fan right click and its blocking reload, and the model fallbacks.
using System;
using System.IO;
using System.Linq;
using GalvaDex.RobloxMode;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class PistolTests
    {
        static GameObject Weapon => GameHost.Guns.currentWeapon;

        // Runs the start as its own process from a copy of the plug-in folder whose Weapons folder `change`
        // edits, so this process's model cache and plug-in folder stay as they were.
        static string RunWithWeapons(Action<string> change, params string[] commands)
        {
            string bin = Game.CopyOutput();
            try
            {
                change(Path.Combine(bin, "Weapons"));
                return Game.RunStartFrom(bin, Path.Combine(bin, "game"), commands);
            }
            finally { Directory.Delete(bin, true); }
        }

        // Puts the shipped placeholder model in Weapons/<key>.
        static void AddModel(string weapons, string key)
        {
            string to = Path.Combine(weapons, key);
            Directory.CreateDirectory(to);
            File.Copy(Path.Combine(weapons, "Piercer", "Normal", "Piercer.obj"), Path.Combine(to, "Piercer.obj"));
        }

        [Fact]
        public void Piercer_ReplacedByRobloxPistol_LeftClickFiresOneBeam()
        {
            Game.Start(98, "Level 1-1");
            GameObject w = Weapon;
            Revolver rev = w.GetComponent<Revolver>();
            Assert.NotNull(w.GetComponent<RobloxRevolver>());
            Assert.False(rev.enabled);
            Assert.True(Game.Part(w, "Revolver Piercer Model").GetComponent<SkinnedMeshRenderer>().forceRenderingOff);
            Assert.Same(Plugin.Instance.GetWeaponAssets("Piercer/Normal").First.Mesh, Game.Part(w, "Gun").GetComponent<MeshFilter>().sharedMesh);
            Assert.Same(Plugin.Instance.GetAvatar().Parts["Rig3"].Mesh, Game.Part(w, "RightArm").GetComponent<MeshFilter>().sharedMesh);

            Transform cam = CameraController.Instance.transform;
            Vector3 muzzle = Game.Part(w, "Muzzle").position;
            AudioSource aud = Game.Part(w, "Gun").parent.GetComponent<AudioSource>();
            int shakes = GameHost.CameraShakes;
            Game.Do("press fire1");
            RevolverBeam beam = Assert.Single(GameHost.SpawnedOf<RevolverBeam>());
            Assert.Equal("RevolverBeam(Clone)", beam.name);
            Assert.Same(w, beam.sourceWeapon);
            Assert.True(Vector3.Distance(muzzle, beam.alternateStartPoint) < 1e-4f);
            Assert.True(Vector3.Distance(cam.position, beam.transform.position) < 1e-4f);
            Assert.Equal(0, beam.gunVariation);
            Assert.Equal(1f, beam.damage);
            Assert.Contains(aud.Played.Last(), rev.gunShots);
            Assert.Equal(shakes + 1, GameHost.CameraShakes);
            Assert.Equal(0, rev.Shots);
        }

        [Fact]
        public void LeftClick_OneShotPer015Seconds_AltOncePerSecond()
        {
            Game.Start(98, "Level 1-1");
            Game.Do("press fire1", "wait 0.1", "press fire1");
            Assert.Equal(1, Game.Beams());
            Game.Do("wait 0.05", "press fire1");
            Assert.Equal(2, Game.Beams());

            Game.Do("weapon revolver 0 alt", "wait 0.5", "press fire1", "wait 0.8", "press fire1");
            Assert.Equal(3, Game.Beams());
            Game.Do("wait 0.2", "press fire1");
            Assert.Equal(4, Game.Beams());
        }

        [Fact]
        public void Fan_HeldRightClick_SixSpreadBeamsBreakGlass_ThenBlockingReload()
        {
            Game.Start(98, "Level 1-1");
            Quaternion aim = CameraController.Instance.transform.rotation;
            Game.Do("hold fire2", "wait 0.6", "release fire2");
            var beams = GameHost.SpawnedOf<RevolverBeam>();
            Assert.Equal(6, beams.Count);
            Assert.All(beams, b => Assert.Equal(0.7f, b.damage, 4));
            Assert.All(beams, b => Assert.InRange(Quaternion.Angle(aim, b.transform.rotation), 0f, 5.66f));
            Assert.Contains(beams, b => Quaternion.Angle(aim, b.transform.rotation) > 0.01f);
            Assert.True(GameHost.Glass.broken);

            // Six shots: 1.2 s from 0.08 s after the last one, left click refused until then.
            Game.Do("wait 0.9", "press fire1");
            Assert.Equal(6, Game.Beams());
            Game.Do("wait 0.2", "press fire1");
            Assert.Equal(7, Game.Beams());
        }

        [Fact]
        public void FanReload_ReleasedAfterTwoShots_LerpsToAShorterReload()
        {
            Game.Start(98, "Level 1-1");
            Game.Do("hold fire2", "wait 0.1", "release fire2");
            Assert.Equal(2, Game.Beams());
            // lerp(0.35, 1.2, 1/5) = 0.52 s from 0.08 s after the last shot.
            Game.Do("wait 0.5", "press fire1");
            Assert.Equal(2, Game.Beams());
            Game.Do("wait 0.1", "press fire1");
            Assert.Equal(3, Game.Beams());
        }

        [Fact]
        public void ModelFallbacks_VariantsShareNormal_AltChain_NoModelLeavesTheRevolver()
        {
            // Marksman and Sharpshooter have no folder of their own: they share Piercer/Normal.
            Game.Start(98, "Level 1-1");
            Mesh normal = Plugin.Instance.GetWeaponAssets("Piercer/Normal").First.Mesh;
            foreach (string v in new[] { "1", "2" })
            {
                Game.Do("weapon revolver " + v);
                Assert.Same(normal, Game.Part(Weapon, "Gun").GetComponent<MeshFilter>().sharedMesh);
            }

            // No Piercer/Normal, a Piercer/Marksman Alt: the Marksman Alt finds it after both Piercer Alt keys;
            // the Piercer has nothing to share, gets WeaponSkip and fires as the game's own revolver.
            string output = RunWithWeapons(w => { AddModel(w, "Piercer/Marksman Alt"); Directory.Delete(Path.Combine(w, "Piercer", "Normal"), true); },
                "slot 98", "scene Level 1-1", "wait 0.5", "press fire1", "status", "weapon revolver 1 alt", "status");
            Assert.Contains("attached: WeaponSkip on Revolver Piercer at", output);
            Assert.Contains("sourceWeapon=Revolver Piercer, alternateStartPoint=(0.00, 0.00, 0.00)", output);
            Assert.Contains("무기 모델 [Piercer Alt/Piercer Alt]", output);
            Assert.Contains("'Revolver Marksman Alt' variant=Piercer Alt/Marksman Alt: 전용 모델 없음 → Piercer/Marksman Alt 모델 사용", output);
            Assert.Contains("attached: RobloxRevolver on Revolver Marksman Alt", output);

            // A Piercer Alt/Piercer Alt comes first for every alt revolver without its own folder.
            output = RunWithWeapons(w => AddModel(w, "Piercer Alt/Piercer Alt"), "slot 98", "scene Level 1-1", "weapon revolver 2 alt", "status");
            Assert.Contains("'Revolver Sharpshooter Alt' variant=Piercer Alt/Sharpshooter Alt: 전용 모델 없음 → Piercer Alt/Piercer Alt 모델 사용", output);
            Assert.Contains("attached: RobloxRevolver on Revolver Sharpshooter Alt", output);
        }
    }
}
