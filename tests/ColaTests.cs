// The pistol's right clicks for the Marksman (a Bloxy Cola thrown as the game's coin, BloxyCola and ColaSpin)
// and the Sharpshooter (a charged, twirling ricochet shot) (issue 11).
using System.Linq;
using GalvaDex.RobloxMode;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class ColaTests
    {
        static GameObject Weapon => GameHost.Guns.currentWeapon;

        /// <summary>
        /// Sum of absolute differences over red, green, blue and alpha: 0 for equal colours, up to
        /// 4 for opposite ones.
        /// </summary>
        static float Gap(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a);

        [Fact]
        public void Marksman_RightClick_ThrowsSpinningColaAndSpendsCharge()
        {
            Game.Start(98, "Level 1-1");
            Game.Do("weapon revolver 1", "wait 0.5");
            // After 0.5 s the Marksman charge is full at 400.
            Assert.Equal(400f, WeaponCharges.Instance.rev1charge);
            Game.Do("press fire2");
            Coin coin = Assert.Single(GameHost.SpawnedOf<Coin>());
            Assert.Same(Weapon, coin.sourceWeapon);
            // One throw spends 100 of the charge. The range up to 301 allows for charge gained in
            // the same frame.
            Assert.InRange(WeaponCharges.Instance.rev1charge, 300f, 301f);
            // The can leaves from (0, 1, 0) with velocity (0, 15, 20): 15 up and 20 ahead.
            Assert.True(Vector3.Distance(new Vector3(0f, 1f, 0f), coin.transform.position) < 1e-4f);
            Assert.True(Vector3.Distance(new Vector3(0f, 15f, 20f), coin.rb.velocity) < 1e-3f);

            // Dressed as a can: the coin's look hidden, the body and label colours, MColaHeight tall.
            Plugin p = Plugin.Instance;
            Assert.False(coin.transform.Find("Coin Model").GetComponent<MeshRenderer>().enabled);
            Transform can = coin.transform.Find("BloxyCola");
            // The can mesh is 1 unit tall (checked next), so its world y scale equals its height
            // in world units, MColaHeight.
            Assert.Equal(p.MColaHeight.Value, can.lossyScale.y, 3);
            Assert.Equal(1f, can.GetComponent<MeshFilter>().sharedMesh.bounds.size.y, 3);
            Material[] mats = can.GetComponent<MeshRenderer>().sharedMaterials;
            // Material 0 is the body and material 1 the label, each taking its colour straight
            // from its config entry.
            Assert.Equal(p.MColaColor.Value, mats[0].color);
            Assert.Equal(p.MColaLabelColor.Value, mats[1].color);

            // It spins in flight and stops once it lies on the floor.
            Quaternion turn = can.localRotation;
            Game.Do("wait 0.05");
            // More than 10° of turn in 0.05 s while in flight.
            Assert.True(Quaternion.Angle(turn, can.localRotation) > 10f);
            Game.Do("wait 4.1");
            turn = can.localRotation;
            Game.Do("wait 0.2");
            // After more than 4 s the coin rests at y 0.15, and the can's rotation no longer
            // changes over 0.2 s.
            Assert.Equal(0.15f, coin.transform.position.y, 3);
            Assert.Equal(turn, can.localRotation);
        }

        [Fact]
        public void Marksman_LastChargeStartsReloadThatFiringCancels_TooLittleChargeThrowsNothing()
        {
            Game.Start(98, "Level 1-1");
            Game.Do("weapon revolver 1", "wait 0.5");
            // Game.Part finds the weapon's two named mag objects, watched here for the reload
            // animation.
            GameObject oldMag = Game.Part(Weapon, "MagOld").gameObject, newMag = Game.Part(Weapon, "MagNew").gameObject;
            // 150 pays for exactly one throw of 100. What is left then starts the reload, shown
            // 0.3 s later by the old mag.
            WeaponCharges.Instance.rev1charge = 150f;
            Game.Do("press fire2", "wait 0.3");
            Assert.True(oldMag.activeSelf);

            // The second right click has too little charge: there is still one coin, and the
            // charge has only grown from about 50 to 60–70 by refilling.
            Game.Do("press fire2");
            Assert.Single(GameHost.SpawnedOf<Coin>());
            Assert.InRange(WeaponCharges.Instance.rev1charge, 60f, 70f);

            // The 0.9 s reload does not block: the shot goes out and cuts it short.
            Game.Do("press fire1");
            // The reload does not block the left click: one beam goes out.
            Assert.Equal(1, Game.Beams());
            Game.Do("wait 0.2");
            // 0.2 s later both mags are hidden, so the shot ended the reload early.
            Assert.False(oldMag.activeSelf || newMag.activeSelf);
        }

        [Fact]
        public void Sharpshooter_HeldRightClick_ChargesTwirlsThenFiresRicochetBeam()
        {
            Game.Start(98, "Level 1-1");
            Game.Do("weapon revolver 2", "wait 0.5");
            GameObject w = Weapon;
            Revolver rev = w.GetComponent<Revolver>();
            Transform cam = CameraController.Instance.transform, gun = Game.Part(w, "Gun");
            // Source 0 plays the one-shot sounds and source 1 the charging loop.
            AudioSource[] auds = gun.parent.GetComponents<AudioSource>();
            Material mat = gun.GetComponent<MeshRenderer>().sharedMaterial;
            Color plain = mat.color, orange = new Color(1f, 0.55f, 0.25f, 1f);
            // The gun's rest rotation relative to the camera, so that camera turns don't count as
            // twirl.
            Quaternion rest = Quaternion.Inverse(cam.rotation) * gun.rotation;

            Game.Do("hold fire2", "wait 0.35");
            Assert.True(auds[1].isPlaying);
            Assert.Same(rev.chargingSound, auds[1].clip);
            // After 0.35 s of holding, the charging loop plays its clip at a pitch between 1.1 and
            // 1.3.
            Assert.InRange(auds[1].pitch, 1.1f, 1.3f);
            // The gun's colour has closed at least 30 % of its gap to orange: its Gap to orange is
            // under 0.7 of the plain colour's.
            Assert.True(Gap(mat.color, orange) < Gap(plain, orange) * 0.7f);
            float twirl = 0f;
            // Ten 0.01 s steps keep the largest angle from rest. Over 30° means the gun is
            // twirling, not just held.
            for (int i = 0; i < 10; i++)
            {
                Game.Do("wait 0.01");
                twirl = Mathf.Max(twirl, Quaternion.Angle(rest, Quaternion.Inverse(cam.rotation) * gun.rotation));
            }
            Assert.True(twirl > 30f);

            Game.Do("wait 0.4");
            // After 0.75 s of holding the charged sound has played, but the shot waits for the
            // release.
            Assert.Contains(rev.chargedSound, auds[0].Played);
            Game.Do("release fire2");
            // Releasing fires one super beam: 3 ricochets, 2.5 damage, variation 2, credited to
            // this weapon, with the super gun sound. The charging loop stops.
            RevolverBeam beam = Assert.Single(GameHost.SpawnedOf<RevolverBeam>());
            Assert.Equal("RevolverBeamSuper(Clone)", beam.name);
            Assert.Equal(3, beam.ricochetAmount);
            Assert.Equal(2.5f, beam.damage);
            Assert.Equal(2, beam.gunVariation);
            Assert.Same(w, beam.sourceWeapon);
            Assert.Contains(rev.superGunSound, auds[0].Played);
            Assert.False(auds[1].isPlaying);

            // Dimmed in the cooldown; the blocking reload after the lap refuses a left click, then ends.
            Game.Do("wait 0.5", "press fire1");
            // 0.5 s after the shot the left click is refused and the beam count stays at 1, while
            // the gun is dimmed to 0.6 of its plain colour.
            Assert.Equal(1, Game.Beams());
            Assert.True(Gap(new Color(plain.r * 0.6f, plain.g * 0.6f, plain.b * 0.6f, 1f), mat.color) < 1e-4f);
            Game.Do("wait 0.7", "press fire1");
            // By 1.2 s after the shot the reload is over and the left click fires.
            Assert.Equal(2, Game.Beams());
        }

        [Fact]
        public void Sharpshooter_EarlyReleaseFiresNothing_CooldownHoldsTheNextCharge()
        {
            Game.Start(98, "Level 1-1");
            Game.Do("weapon revolver 2", "wait 0.5");
            AudioSource charging = Game.Part(Weapon, "Gun").parent.GetComponents<AudioSource>()[1];
            Game.Do("hold fire2", "wait 0.3", "release fire2");
            // Let go at 0.3 s, before full charge: no beam, the loop stops, and the left click is
            // not blocked.
            Assert.Equal(0, Game.Beams());
            Assert.False(charging.isPlaying);
            Game.Do("press fire1");
            Assert.Equal(1, Game.Beams());

            // After a full shot the reload is over by 1.2 s, but the 1.5 s cooldown still holds the charge.
            Game.Do("hold fire2", "wait 0.8", "release fire2");
            // Holding for 0.8 s reaches full charge and gives the second beam.
            Assert.Equal(2, Game.Beams());
            Game.Do("wait 1.2", "press fire1", "hold fire2");
            // 1.2 s after the full shot the left click fires, yet the fresh hold does not start
            // the charging loop.
            Assert.Equal(3, Game.Beams());
            Assert.False(charging.isPlaying);
            Game.Do("wait 0.4");
            // 0.4 s more puts it 1.6 s after the shot, past the 1.5 s cooldown, and charging
            // starts.
            Assert.True(charging.isPlaying);
            Game.Do("release fire2");
        }
    }
}
