using UnityEngine;
using UnityEngine.Rendering;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// Shared view-model helpers: the player camera, materials and mesh objects, easing curves,
    /// arm placement, and the walking bob and look sway every view model adds.
    /// </summary>
    internal static class ViewAnim
    {
        // Fallback shaders for a material with no source, first found wins.
        private static readonly string[] FallbackShaders = { "Standard", "Unlit/Texture", "Unlit/Color", "Sprites/Default" };
        private static Shader _fallback;

        // Bob and sway state, advanced once per frame on first read.
        private static int _frame = -1;
        private static bool _hasLastRot;
        private static Quaternion _lastCamRot = Quaternion.identity;
        private static Vector3 _bob, _swayPos;
        private static Quaternion _swayRot = Quaternion.identity;
        private static float _walkPhase, _walkK;

        /// <summary>A damped spring pulling X toward 0; omega is the natural frequency, damping the ratio.</summary>
        internal struct Spring1
        {
            public float X, V;

            public void Step(float dt, float omega, float damping)
            {
                // Semi-implicit Euler: stable for omega * dt below 2 (callers cap dt at 0.05).
                V += (-omega * omega * X - 2f * damping * omega * V) * dt;
                X += V * dt;
            }
        }

        /// <summary>The player's first-person camera, or null outside a level.</summary>
        public static Transform CamTransform()
        {
            var cc = MonoSingleton<CameraController>.Instance;
            return cc != null ? cc.transform : null;
        }

        /// <summary>A new material on the source's shader (a plain one without a source) with the
        /// given main texture, _Color and name.</summary>
        public static Material MakeMaterial(Material source, Texture2D texture, Color color, string name)
        {
            Material m;
            if (source != null) m = new Material(source);
            else
            {
                if (_fallback == null)
                    foreach (var n in FallbackShaders)
                        if ((_fallback = Shader.Find(n)) != null) break;
                m = new Material(_fallback);
            }
            m.name = name;
            m.SetColor("_Color", color);
            m.SetTexture("_MainTex", texture != null ? texture : Texture2D.whiteTexture);
            return m;
        }

        /// <summary>A child of parent at its origin with a MeshFilter and an unshadowed MeshRenderer.</summary>
        public static GameObject MakeMeshObject(string name, Transform parent, int layer, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.sharedMaterial = material;
            return go;
        }

        public static float SmoothStep(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        public static float EaseOutCubic(float t)
        {
            t = 1f - Mathf.Clamp01(t);
            return 1f - t * t * t;
        }

        /// <summary>Remaining draw weight: 1 at the start of the draw, easing out to 0 at t = 1.</summary>
        public static float DrawK(float t)
        {
            return 1f - EaseOutCubic(t);
        }

        /// <summary>0 outside [0, 1); eases out to 1 by a, holds until b, then smooths back to 0 at 1.</summary>
        public static float PunchCurve(float t, float a, float b)
        {
            if (t < 0f || t >= 1f) return 0f;
            if (t < a) return EaseOutCubic(t / a);
            if (t < b) return 1f;
            return 1f - SmoothStep((t - b) / Mathf.Max(0.0001f, 1f - b));
        }

        /// <summary>Camera-space walking bob, from the player's ground speed.</summary>
        public static Vector3 Bob
        {
            get { Tick(); return _bob; }
        }

        /// <summary>Camera-space lag of the view model behind the camera's turning.</summary>
        public static void GetLookSway(out Vector3 offset, out Quaternion rotation)
        {
            Tick();
            offset = _swayPos;
            rotation = _swayRot;
        }

        /// <summary>
        /// Places an arm so that its hand (local -Y end, halfLenWorld from its centre) lands on the
        /// camera-space point handCam, rotated by rotCam, at worldPerStud world units per stud.
        /// </summary>
        public static void PlaceArmByHand(Transform arm, Transform cam, Vector3 handCam, Quaternion rotCam,
            float halfLenWorld, float worldPerStud)
        {
            var rot = cam.rotation * rotCam;
            arm.rotation = rot;
            SetWorldScale(arm, worldPerStud);
            arm.position = cam.TransformPoint(handCam) + rot * Vector3.up * halfLenWorld;
        }

        /// <summary>A camera-space rotation whose local down points from the shoulder to the hand.</summary>
        public static Quaternion ArmRotTowards(Vector3 shoulderCam, Vector3 handCam)
        {
            var d = handCam - shoulderCam;
            return d.sqrMagnitude < 1e-8f ? Quaternion.identity : Quaternion.FromToRotation(Vector3.down, d);
        }

        /// <summary>Sets localScale so the world scale is (s, s, s) whatever the parent's scale.</summary>
        public static void SetWorldScale(Transform t, float scale)
        {
            var ps = t.parent != null ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(
                scale / Mathf.Max(0.0001f, Mathf.Abs(ps.x)),
                scale / Mathf.Max(0.0001f, Mathf.Abs(ps.y)),
                scale / Mathf.Max(0.0001f, Mathf.Abs(ps.z)));
        }

        // Advances bob and sway once per frame, from the camera's turn since the last frame and
        // the player's velocity.
        private static void Tick()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            var p = Plugin.Instance;
            var cam = CamTransform();
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (p == null || cam == null || dt <= 0f)
            {
                _hasLastRot = false;
                return;
            }

            // Turn rates in degrees per second: the last forward seen from the current camera.
            float yawRate = 0f, pitchRate = 0f;
            if (_hasLastRot)
            {
                var f = Quaternion.Inverse(cam.rotation) * (_lastCamRot * Vector3.forward);
                yawRate = -Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg / dt;
                pitchRate = Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg / dt;
            }
            _lastCamRot = cam.rotation;
            _hasLastRot = true;

            // The view model lags: turning right drags it left, looking down drags it up. 200
            // deg/s reaches the default 0.04 cap.
            float max = Mathf.Max(0f, p.SwayMaxOffset.Value);
            var target = Vector3.ClampMagnitude(
                new Vector3(-yawRate, pitchRate, 0f) * (0.0002f * p.SwayAmount.Value), max);
            _swayPos = Vector3.Lerp(_swayPos, target, 1f - Mathf.Exp(-Mathf.Max(0f, p.SwaySmooth.Value) * dt));
            // A small matching tilt: 0.04 gives 2.4 degrees of yaw and pitch, 1.6 of roll.
            _swayRot = Quaternion.Euler(-_swayPos.y * 60f, _swayPos.x * 60f, -_swayPos.x * 40f);

            // Walking bob: a figure eight whose size follows ground speed (full at 10 units/s).
            var nm = MonoSingleton<NewMovement>.Instance;
            float speed = 0f;
            if (nm != null && nm.rb != null && (nm.gc == null || nm.gc.onGround))
            {
                var v = nm.rb.velocity;
                speed = new Vector2(v.x, v.z).magnitude;
            }
            _walkK = Mathf.Lerp(_walkK, Mathf.Clamp01(speed / 10f), 1f - Mathf.Exp(-8f * dt));
            _walkPhase += dt * p.BobFrequency.Value * _walkK;
            float amt = p.BobAmount.Value * _walkK;
            _bob = new Vector3(Mathf.Sin(_walkPhase) * amt, Mathf.Sin(_walkPhase * 2f) * amt * 0.5f, 0f);
        }
    }
}
