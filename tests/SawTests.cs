// Sawed-On (issue 13): the chainsaw revved on the Roblox left arm while right click is held, its throw (out, grind,
// back, caught) on release, and the Feedbacker punch that sends the returning saw out again.
using System;
using System.Linq;
using System.Reflection;
using GalvaDex.RobloxMode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Tests the shotgun's third variation in slot 98, which puts a chainsaw on the left arm.
    /// Holding right click revs the saw to full and damages enemies in front of it. Releasing
    /// throws the saw: it flies out, grinds in place on the first enemy, flies back and is caught,
    /// after which a cooldown holds the rev at zero. A punch near the returning saw sends it out
    /// again for more damage per hit. The tests read the saw's private _state field by reflection
    /// and use the enemy at index 1 as the target in front.
    /// </summary>
    [Collection("game")]
    public class SawTests
    {
        static GameObject DrawSaw()
        {
            Game.Start(98, "Level 1-1");
            Game.Do("weapon shotgun 2", "wait 0.3");
            return GameHost.Guns.currentWeapon;
        }

        /// <summary>
        /// Null once the thrown saw has been caught and destroyed; the loops below wait for that.
        /// </summary>
        static ThrownChainsaw Saw => Object.FindObjectsOfType<ThrownChainsaw>().SingleOrDefault();
        /// <summary>
        /// The state enum is private, so its name is read by reflection as a string: "Out", "Grind"
        /// or "Back".
        /// </summary>
        static string State(ThrownChainsaw saw) =>
            typeof(ThrownChainsaw).GetField("_state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(saw).ToString();
        /// <summary>
        /// The saw shown on the active arm; it is hidden while a saw is thrown.
        /// </summary>
        static GameObject HeldSaw => RobloxArm.ActiveArm.Block.Find("HeldChainsaw").gameObject;
        static EnemyIdentifier Stray => GameHost.Enemies[1];

        [Fact]
        public void HoldRightClick_RevsArmSaw_GrindsEnemiesAhead()
        {
            GameObject sg = DrawSaw();
            Assert.True(sg.GetComponent<RobloxRifle>().IsSaw);
            // The saw variation hides the Union1 part.
            Assert.False(sg.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Union1").gameObject.activeSelf);

            // After "move 0 1 6" the enemy at index 1 is ahead and the other two are not. Over 0.5
            // s of holding it takes 5 to 7 hits of 0.3 each.
            Game.Do("move 0 1 6", "hold fire2", "wait 0.5");
            Assert.Equal(1f, RobloxRifle.SawRev);
            Assert.True(HeldSaw.activeInHierarchy);
            Assert.NotNull(HeldSaw.transform.Find("ChainsawBlock"));
            Assert.InRange(Stray.Hits, 5, 7);
            Assert.Equal(0.3f * Stray.Hits, Stray.DamageTaken, 3);
            Assert.Equal("chainsawzone", Stray.LastHitter);
            Assert.Same(sg, Stray.LastSourceWeapon);
            // Only the enemy in front is hit.
            Assert.Equal(0, GameHost.Enemies[0].Hits + GameHost.Enemies[2].Hits);
            Game.Do("release fire2");
        }

        [Fact]
        public void Release_ThrowsSaw_GrindsFirstEnemy_FliesBack_CaughtWithCooldown()
        {
            GameObject sg = DrawSaw();
            Game.Do("hold fire2", "wait 0.1", "release fire2");
            ThrownChainsaw saw = Saw;
            // Releasing throws the saw, so the arm no longer holds one.
            Assert.Equal("Out", State(saw));
            Assert.False(RobloxRifle.SawInHand);
            Assert.False(HeldSaw.activeInHierarchy);

            Game.Until(() => State(saw) != "Out");
            Assert.Equal("Grind", State(saw));
            Vector3 at = saw.transform.position;
            Game.Do("wait 0.5");
            // While grinding the saw does not move.
            Assert.Equal(at, saw.transform.position);
            Game.Until(() => State(saw) == "Back");
            Assert.InRange(Stray.Hits, 7, 8);
            // Thrown hits deal 0.4 each, more than the 0.3 of the held saw.
            Assert.Equal(0.4f * Stray.Hits, Stray.DamageTaken, 3);
            Assert.Equal("chainsawzone", Stray.LastHitter);
            Assert.Same(sg, Stray.LastSourceWeapon);

            Game.Until(() => saw == null);
            Assert.True(RobloxRifle.SawInHand);
            Assert.True(HeldSaw.activeInHierarchy);
            // After the catch, holding right click keeps the rev at 0 for 1.4 s. By 1.6 s the
            // cooldown is over and the rev is above 0.9.
            Game.Do("hold fire2", "wait 1.4");
            Assert.Equal(0f, RobloxRifle.SawRev);
            Game.Do("wait 0.2");
            Assert.True(RobloxRifle.SawRev > 0.9f);
            Game.Do("release fire2");
        }

        [Fact]
        public void FeedbackerPunch_NearReturningSaw_SendsItOutHarder()
        {
            GameObject sg = DrawSaw();
            Transform cam = CameraController.Instance.transform;
            // Turned 180 degrees, the throw goes away from the enemies.
            Game.Do("look 180 0", "hold fire2", "wait 0.1", "release fire2");
            ThrownChainsaw saw = Saw;
            // Returning but still far: the punch leaves it alone.
            Game.Until(() => State(saw) == "Back");
            Game.Do("press punch", "wait 0.06");
            // A punch while the saw is more than 6 m away leaves it in "Back".
            Assert.True(Vector3.Distance(saw.transform.position, cam.position) > 6f);
            Assert.Equal("Back", State(saw));
            Game.Until(() => saw == null);

            // Waits out the catch cooldown before the next throw.
            Game.Do("wait 1.6", "hold fire2", "wait 0.1", "release fire2");
            saw = Saw;
            Game.Until(() => State(saw) == "Back" && Vector3.Distance(saw.transform.position, cam.position) < 10f);
            // Turning back toward the enemies and punching when the saw is within 10 m sends it
            // out again.
            Game.Do("look 0 0", "press punch");
            Game.Until(() => State(saw) == "Out");
            Game.Until(() => State(saw) == "Back");
            Assert.InRange(Stray.Hits, 7, 8);
            // After the punch each hit deals 0.6, the hardest of the three cases.
            Assert.Equal(0.6f * Stray.Hits, Stray.DamageTaken, 3);
            Assert.Same(sg, Stray.LastSourceWeapon);
        }
    }
}
