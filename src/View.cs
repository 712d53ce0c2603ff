/*
 * Computes a boss character's joint angles for each action state and makes a relic pickup spin and
 * bob. BossPose.Get starts from a running pose driven by phase and runK. A switch on state then
 * overwrites some or all of the joints with a fixed or time-blended pose. PickupSpin stores its
 * starting local position once and offsets it every frame.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace GalvaDex.RobloxMode
{
    // 보스 포즈 계산 (데스크톱 모드와 같은 수식).
    internal static class BossPose
    {
        internal const int IntroAir = 10;
        internal const int IntroDraw = 11;

        /// <summary>
        /// Each field holds a three-component angle for one joint. Get fills all six fields before
        /// any state overrides them.
        /// </summary>
        internal struct Pose
        {
            public Vector3 Hip, Neck, LSh, RSh, LHip, RHip;
        }

        /// <summary>
        /// Writes the result through out, so p is fully assigned on every path. Any state without a
        /// case, such as 0 or 8, returns the base run pose with arms and legs swinging by
        /// sin(phase) times runK.
        /// </summary>
        internal static void Get(int state, float t, float aimUp, float phase, float runK, float kick,
            out Pose p)
        {
            float s = Mathf.Sin(phase);
            // Aim pitch for a raised arm, with aimUp clamped to ±60. For example, aimUp 30 gives
            // -120 and aimUp 90 gives -150.
            float aimP = -90f - Mathf.Clamp(aimUp, -60f, 60f);
            p = new Pose
            {
                Hip = new Vector3(4f * runK, 0f, 0f),
                Neck = new Vector3(-Mathf.Clamp(aimUp, -35f, 35f) * 0.6f, 0f, 0f),
                LSh = new Vector3(s * 35f * runK, 0f, -6f),
                RSh = new Vector3(-20f - s * 25f * runK, 0f, 6f),
                LHip = new Vector3(-s * 40f * runK, 0f, 0f),
                RHip = new Vector3(s * 40f * runK, 0f, 0f),
            };
            // Every case returns straight away, so each state's overrides are final.
            switch (state)
            {
                case 1:
                case 2: // 캐스트
                    p.RSh = new Vector3(aimP - 18f * kick, -6f, 0f);
                    p.LSh = new Vector3(-10f, 0f, -8f);
                    return;
                case 3:
                case 4: // 스태프
                    p.RSh = new Vector3(aimP - 10f * kick, 0f, 0f);
                    p.LSh = new Vector3(-25f, 0f, -10f);
                    p.Neck = new Vector3(p.Neck.x, -10f, 0f);
                    p.Hip = new Vector3(-6f * kick, 0f, 0f);
                    return;
                case 5: // 빔C
                    p.LSh = new Vector3(-165f, 0f, -25f);
                    p.RSh = new Vector3(-35f, 0f, 15f);
                    p.Hip = new Vector3(-6f, 0f, 0f);
                    return;
                case 6: // 돌진
                    p.LSh = new Vector3(-165f, 0f, -25f);
                    p.RSh = new Vector3(20f, 0f, 20f);
                    p.Hip = new Vector3(22f, 0f, 0f);
                    p.LHip = new Vector3(35f, 0f, 0f);
                    p.RHip = new Vector3(-50f, 0f, 0f);
                    return;
                case 7: // 돌진 착지
                    {
                        // a ramps from 0 to 1 over the first 0.15 s of the state, blending the
                        // left arm and hip from the dash pose into the landing pose.
                        float a = Mathf.Clamp01(t / 0.15f);
                        p.LSh = new Vector3(Mathf.Lerp(-165f, -25f, a), Mathf.Lerp(-25f, 45f, a), Mathf.Lerp(-25f, 0f, a));
                        p.RSh = new Vector3(15f, 0f, 25f);
                        p.Hip = new Vector3(Mathf.Lerp(10f, 18f, a), Mathf.Lerp(-10f, 15f, a), 0f);
                        p.LHip = new Vector3(25f, 0f, 0f);
                        p.RHip = new Vector3(-35f, 0f, 0f);
                        return;
                    }
                case IntroAir: // 암전 직전 꿇은 짧은 유휴
                    p.Hip = new Vector3(8f, 0f, 0f);
                    p.LSh = new Vector3(-150f, 0f, -30f);
                    p.RSh = new Vector3(-30f, 0f, 40f);
                    p.LHip = new Vector3(-30f, 0f, -6f);
                    p.RHip = new Vector3(20f, 0f, 6f);
                    return;
                case IntroDraw: // 인트로: 실루엣이 일어나며 무기를 뽑는다
                    {
                        // Blend timeline: the crouch weight a fades from 1 to 0 between t 0.15 and
                        // 0.35, the raise u runs from 0.2 to 0.8, and the draw-to-aim dr runs from
                        // 1.25 to 1.55. For example, at t 0.5 a is 0, u is 0.5 and Hip.x is -4.
                        float a = 1f - Mathf.Clamp01((t - 0.15f) / 0.2f);
                        float u = Mathf.Clamp01((t - 0.2f) / 0.6f);
                        float dr = Mathf.Clamp01((t - 1.25f) / 0.3f);
                        // Smoothstep eases the start and end of both ramps.
                        u = u * u * (3f - 2f * u);
                        dr = dr * dr * (3f - 2f * dr);
                        var stow = new Vector3(-20f, 0f, -10f);
                        var high = new Vector3(-178f, 0f, -8f);
                        var aim = new Vector3(aimP - 20f, -25f, 0f);
                        p.LSh = Vector3.Lerp(Vector3.Lerp(stow, high, u), aim, dr);
                        p.RSh = Vector3.Lerp(new Vector3(-20f, 0f, 20f), new Vector3(-8f, 0f, 22f), dr);
                        p.Hip = new Vector3(
                            Mathf.Lerp(Mathf.Lerp(0f, -8f, u), 6f, dr) + 22f * a,
                            Mathf.Lerp(0f, 15f, dr), 0f);
                        p.Neck = new Vector3(p.Neck.x - 10f * u * (1f - dr), Mathf.Lerp(0f, -10f, dr), 0f);
                        p.LHip = new Vector3(-35f * a - 12f * dr, 0f, -4f);
                        p.RHip = new Vector3(-35f * a + 10f * dr, 0f, 4f);
                        // After the draw has finished, a ±2 sway on the raised arm keeps the held
                        // pose from looking frozen.
                        if (t > 1.6f) p.LSh.x += Mathf.Sin(t * 3f) * 2f;
                        return;
                    }
                case 9:
                    p.Hip = new Vector3(-18f, 0f, 0f);
                    p.Neck = new Vector3(22f, 0f, 0f);
                    p.RSh = new Vector3(-35f, 0f, 70f);
                    p.LSh = new Vector3(-35f, 0f, -70f);
                    return;
            }
        }
    }

    // 렐릭 픽업 회전+부유.
    internal class PickupSpin : MonoBehaviour
    {
        private Vector3 _base;

        /// <summary>
        /// The bob is applied relative to this captured position, so the offset never accumulates.
        /// </summary>
        private void Start() { _base = transform.localPosition; }

        private void Update()
        {
            transform.localRotation = Quaternion.Euler(0f, Time.time * 90f, 15f);
            // Dividing by the parent's world Y scale keeps the world-space bob at ±0.1 whatever
            // the parent's size. The 0.0001 floor avoids a division by zero.
            float parent = transform.parent != null ? transform.parent.lossyScale.y : 1f;
            transform.localPosition = _base + Vector3.up * (Mathf.Sin(Time.time * 2f) * 0.1f / Mathf.Max(0.0001f, parent));
        }
    }
}
