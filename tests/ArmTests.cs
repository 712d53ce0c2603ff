// The Roblox left arm (issue 8): RobloxArm attached by the plug-in's scan to the Feedbacker Punch, its pose
// driven by the punch's Harmony postfixes (PunchHooks), the held item carried at the Roblox hand.
using GalvaDex.RobloxMode;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in the "game" collection run one at a time under xUnit, never in parallel with each
    /// other, because they all drive one running game and its static singletons such as
    /// CameraController.Instance.
    /// </summary>
    [Collection("game")]
    public class ArmTests
    {
        // The Roblox hand in camera space.
        static Vector3 Hand(RobloxArm arm)
        {
            // Fails at once if the arm reports no hand. The world point is then turned into
            // camera-local coordinates (x right, y up, z ahead), so the expected values below hold
            // wherever the player stands or looks.
            Assert.True(arm.TryGetHandWorld(out Vector3 hand));
            return CameraController.Instance.transform.InverseTransformPoint(hand);
        }

        static void Near(Vector3 want, Vector3 got, float tol) =>
            Assert.True(Vector3.Distance(want, got) < tol, $"want {want}, got {got}");

        [Fact]
        public void Slot98_FeedbackerGetsRobloxArm_PunchDrivesHandOutAndBack()
        {
            Game.Start(98, "Level 1-1");
            // Drawing the railcannon and waiting 0.3 s lets the arm settle into its rest pose
            // before the first check.
            Game.Do("weapon railcannon 0", "wait 0.3");
            Punch punch = GameHost.Feedbacker;
            RobloxArm arm = punch.GetComponent<RobloxArm>();
            Assert.NotNull(arm);
            Assert.Equal(punch.gameObject.layer, arm.Block.gameObject.layer);
            // The game's own arm is hidden through forceRenderingOff: its renderer stays enabled
            // and only stops drawing.
            Assert.True(punch.GetComponentInChildren<SkinnedMeshRenderer>().forceRenderingOff);
            Near(Vector3.one * 0.3f, arm.Block.lossyScale, 1e-4f);
            // Rest pose: low, left and 0.85 ahead. It is checked to 0.03 here but to 1e-3 at the
            // punch peak below.
            Near(new Vector3(-0.34f, -0.32f, 0.85f), Hand(arm), 0.03f);

            Game.Do("press punch", "wait 0.15");
            // 0.15 s into the punch the hand is at its out pose: 0.5 further ahead than at rest
            // (1.35 against 0.85) and 0.16 higher.
            Near(new Vector3(-0.12f, -0.16f, 1.35f), Hand(arm), 1e-3f);
            Game.Do("wait 0.4");
            // 0.55 s after the press the hand is back at the rest pose, so the punch pose both
            // goes out and returns.
            Near(new Vector3(-0.34f, -0.32f, 0.85f), Hand(arm), 0.03f);
        }

        [Fact]
        public void Pose_PistolLowersArmOutOfView_ParryAddsKick()
        {
            Game.Start(98, "Level 1-1");
            RobloxArm arm = GameHost.Feedbacker.GetComponent<RobloxArm>();
            // With no weapon command the pistol is drawn, and its pose puts the hand 1.15 below
            // the camera. The block's renderer is also switched off, so the arm is out of view
            // twice over.
            Near(new Vector3(-0.30f, -1.15f, 0.50f), Hand(arm), 0.03f);
            Assert.False(arm.Block.GetComponent<MeshRenderer>().enabled);

            Game.Do("move 0 1 6", "weapon railcannon 0", "wait 0.3");
            Assert.True(arm.Block.GetComponent<MeshRenderer>().enabled);
            // Marking enemy 1 parryable makes the next punch count as a parry, which ParryCount
            // confirms.
            GameHost.Enemies[1].GetComponent<Enemy>().parryable = true;
            Game.Do("press punch", "wait 0.15");
            Assert.Equal(1, GameHost.Feedbacker.ParryCount);
            // Parry kick: against the plain punch peak (-0.12, -0.16, 1.35), the hand ends 0.05
            // further right, 0.12 higher and 0.05 further ahead.
            Near(new Vector3(-0.07f, -0.04f, 1.40f), Hand(arm), 1e-3f);
        }

        [Fact]
        public void HeldItem_CarriedAtRobloxHandAtScale_ScaleBackWhenLetGo()
        {
            Game.Start(98, "Level 1-1");
            Game.Do("weapon railcannon 0", "press punch", "wait 0.6");
            Punch punch = GameHost.Feedbacker;
            RobloxArm arm = punch.GetComponent<RobloxArm>();
            ItemIdentifier item = GameHost.Item;
            Assert.True(punch.holding);
            Near(Vector3.one * 0.6f, item.transform.localScale, 1e-4f);
            Assert.True(arm.TryGetHandWorld(out Vector3 hand));
            Transform cam = CameraController.Instance.transform;
            // The item's mesh centre sits 0.06 up and 0.06 ahead of the hand in camera space.
            // TransformVector turns that camera-local offset into a world offset, so the expected
            // point turns with the camera.
            Near(hand + cam.TransformVector(new Vector3(0f, 0.06f, 0.06f)), item.GetComponentInChildren<MeshRenderer>().bounds.center, 1e-3f);

            Game.Do("press punch", "wait 0.2");
            Assert.False(punch.holding);
            // Letting go puts the scale back to exactly one, compared without tolerance.
            Assert.Equal(Vector3.one, item.transform.localScale);
        }

        [Fact]
        public void NormalSlot_AttachesNothing_OriginalArmStays()
        {
            // Slot 0 is a normal save: even after a punch, no RobloxArm is added and the game's
            // own arm keeps drawing.
            Game.Start(0, "Level 1-1");
            Game.Do("press punch", "wait 0.5");
            Assert.Null(GameHost.Feedbacker.GetComponent<RobloxArm>());
            Assert.False(GameHost.Feedbacker.GetComponentInChildren<SkinnedMeshRenderer>().forceRenderingOff);
        }
    }
}
