// The railcannon job in slot 98: the Roblox coil on the Rig3 arm, its charge glow and shot answer (recoil,
// spring, bolt or streaks), and the Gravity Coil's float with fall damage on landing.
using System.Linq;
using GalvaDex.RobloxMode;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class CoilTests
    {
        /// <summary>
        /// The camera transform, used to measure the arm in camera space so the recoil check
        /// ignores where the player stands.
        /// </summary>
        static Transform Cam => CameraController.Instance.transform;

        /// <summary>
        /// FindObjectsOfType returns only active objects, so an empty result means the effect has
        /// been destroyed or switched off.
        /// </summary>
        static CoilFx[] Effects() => Object.FindObjectsOfType<CoilFx>();

        [Fact]
        public void Coil_ReplacesRailcannon_GlowFollowsCharge_ShotRecoilsAndDrawsBolt()
        {
            Game.Start(98, "Level 1-1");
            Game.Do("weapon railcannon 0", "wait 0.5");
            Railcannon rc = GameHost.Guns.currentWeapon.GetComponent<Railcannon>();
            Assert.NotNull(rc.GetComponent<RobloxCoil>());
            // The Railcannon stays enabled under the coil, so the game's own shot still fires.
            Assert.True(rc.enabled);
            Assert.True(rc.transform.Find("Railcannon Electric Model").GetComponent<Renderer>().forceRenderingOff);
            Transform root = rc.transform.Find("RobloxCoil_Fusion Coil");
            Transform spring = root.Find("Spring"), arm = root.Find("RightArm");
            Material glow = spring.Find("CoilBlock").GetComponent<Renderer>().sharedMaterial;
            // Rest values are taken before firing: the spring's local z scale and the arm's depth
            // ahead of the camera.
            float restZ = spring.localScale.z, restArm = Cam.InverseTransformPoint(arm.position).z;
            // Dividing by the 0.7 factor leaves the glow's brightness, which at full charge pulses
            // within 0.74 to 1.26.
            Assert.InRange(glow.color.r / 0.7f, 0.74f, 1.26f);                 // full charge pulses

            Game.Do("press fire1", "wait 0.1");
            Assert.Equal(1, rc.Shots);                                         // the game's own shot still fires
            // A full railcannon charge is 5, so dividing by 5 gives the 0 to 1 fraction that the
            // glow uses.
            float charge = WeaponCharges.Instance.raicharge / 5f;
            // Right after the shot the glow follows the charge: red = 0.7 × Lerp(0.35, 0.85,
            // charge). With charge 0 that is 0.245; with charge 0.5 it is 0.42.
            Assert.Equal(0.7f * Mathf.Lerp(0.35f, 0.85f, charge), glow.color.r, 3);
            Assert.True(spring.localScale.z > restZ * 1.2f);                   // spring kick
            Assert.True(Cam.InverseTransformPoint(arm.position).z > restArm + 0.05f);  // punch recoil
            // One effect object carries three bolt lines of 24 points each; 0.3 s later it is
            // gone.
            LineRenderer[] bolt = Assert.Single(Effects()).GetComponentsInChildren<LineRenderer>();
            Assert.Equal(3, bolt.Length);
            Assert.All(bolt, l => Assert.Equal(24, l.positionCount));
            Game.Do("wait 0.3");
            Assert.Empty(Effects());

            // Speed Coil: two-point streaks ending at the same far point.
            Game.Do("weapon railcannon 2", "wait 0.2");
            // Setting the charge to full by hand lets the Speed Coil fire at once, without waiting
            // for the recharge.
            WeaponCharges.Instance.raicharge = 5f;
            Game.Do("press fire1", "wait 0.05");
            LineRenderer[] streaks = Assert.Single(Effects()).GetComponentsInChildren<LineRenderer>();
            Assert.Equal(3, streaks.Length);
            Assert.All(streaks, l => Assert.Equal(2, l.positionCount));
            // The middle streak's far end lies beyond z 290, at the far point the streaks share.
            Assert.True(streaks[1].GetPosition(1).z > 290f);
        }

        [Fact]
        public void GravityCoil_DrillFloatsEnemy_ThenFallDamageOnLanding()
        {
            Game.Start(98, "Level 1-1");
            // Variation 1 is the Gravity Coil: its shot hits enemy 1 and adds a GravityFloat to
            // it.
            Game.Do("weapon railcannon 1", "wait 0.2", "press fire1", "wait 0.1");
            EnemyIdentifier stray = GameHost.Enemies[1];
            Assert.NotNull(stray.GetComponent<GravityFloat>());
            // peak keeps the highest y seen. beforeLanding is read before each step, so when the
            // loop ends it holds the damage from the last frame the float still existed.
            float peak = 0f, beforeLanding = 0f;
            // The loop ends when the float removes itself on landing, or after 200 steps (4 s).
            for (int i = 0; i < 200 && stray.GetComponent<GravityFloat>() != null; i++)
            {
                peak = Mathf.Max(peak, stray.transform.position.y);
                beforeLanding = stray.DamageTaken;
                Game.Do("wait 0.02");
            }
            // Enemy 1 stands at y 1, so its lift above the ground is between 2.5 and 6.
            Assert.InRange(peak - 1f, 2.5f, 6f);
            // Landing damage is 2 plus 0.3 per metre fallen, and the drop runs from the peak down
            // to between 1 and 1.25. With a peak of 5, the damage lies between 2 + 0.3 × 3.75 =
            // 3.125 and 2 + 0.3 × 4 = 3.2, plus 0.01 slack.
            Assert.Equal(1f, stray.transform.position.y, 1);
            // The drop counts to where the ground check first sees the floor (up to 0.25 m above it).
            Assert.InRange(stray.DamageTaken - beforeLanding, 2f + 0.3f * (peak - 1.25f), 2f + 0.3f * (peak - 1f) + 0.01f);
            // The landing damage is still credited to the drawn weapon.
            Assert.Same(GameHost.Guns.currentWeapon, stray.LastSourceWeapon);
        }

        [Fact]
        public void GravityCoil_NoFloatWithoutKnockBack_NoDamageUnderHalfMetre()
        {
            Game.Start(98, "Level 1-1");
            EnemyIdentifier stray = GameHost.Enemies[1];
            // A kinematic Rigidbody takes no knock-back, so the float is refused and logged
            // instead.
            stray.GetComponent<Rigidbody>().isKinematic = true;
            Game.Do("weapon railcannon 1", "wait 0.2", "press fire1", "wait 1");
            Assert.Null(stray.GetComponent<GravityFloat>());
            Assert.Equal(1f, stray.transform.position.y, 2);
            Assert.Contains("'Enemy Stray' 은 넉백이 안 되는 적", Game.Log());

            // The harpoon gone early: a short hop lands with no fall damage.
            Game.Start(98, "Level 1-1");
            // The second Game.Start has reset the level, so enemy 1 is read again.
            stray = GameHost.Enemies[1];
            Game.Do("weapon railcannon 1", "wait 0.2", "press fire1");
            while (stray.GetComponent<GravityFloat>() == null) Game.Do("wait 0.02");
            // Removing the one harpoon ends the lift early. Single also asserts that there was
            // exactly one.
            Object.Destroy(GameHost.SpawnedOf<Harpoon>().Single().gameObject);
            float peak = 0f;
            for (int i = 0; i < 100 && stray.GetComponent<GravityFloat>() != null; i++)
            {
                peak = Mathf.Max(peak, stray.transform.position.y);
                Game.Do("wait 0.02");
            }
            Assert.Null(stray.GetComponent<GravityFloat>());
            // A hop of at most half a metre, so no fall is counted.
            Assert.InRange(peak - 1f, 0.01f, 0.5f);
            // Under 0.2, well below the 2-point base that a counted fall adds.
            Assert.True(stray.DamageTaken < 0.2f);
        }
    }
}
