/*
 * Draws a short effect made of a fading trail behind a tip point, ten streaks moving toward the
 * camera, and a red point light. Create builds one trail renderer, ten streak renderers and the
 * light as children, all hidden at first. Begin marks the start time and picks random streak
 * paths. Tick must then be called every frame with the camera and tip position. Trail points are
 * kept in camera-local space and turned back into world space each frame, so the trail moves with
 * the camera. Clear hides everything and resets the timers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// 롭록스 런지 이펙트: 단검 끝이 찍은 자리를 따라가는 붉은 잔상 + 짧은 붉은 속도선 버스트 + 팁 플래시.
    ///  · 월드공간 LineRenderer 로 그리고, 잔상 점은 카메라 기준 좌표로 저장한다.
    /// </summary>
    internal class LungeFx : MonoBehaviour
    {
        private LineRenderer _trail;
        private readonly LineRenderer[] _lines = new LineRenderer[LineCount];
        /// <summary>
        /// _lineStart and _lineSpeed hold one entry per streak, at the same index as _lines.
        /// </summary>
        private readonly Vector3[] _lineStart = new Vector3[LineCount];
        private readonly float[] _lineSpeed = new float[LineCount];
        private Light _light;

        /// <summary>
        /// _pts and _ptTime are parallel lists. _ptTime[i] is when _pts[i] was recorded, and the
        /// oldest point is first.
        /// </summary>
        private readonly List<Vector3> _pts = new List<Vector3>();
        private readonly List<float> _ptTime = new List<float>();
        /// <summary>
        /// Starting at -10 s puts every time window far in the past, so no streak or flash shows
        /// before Begin.
        /// </summary>
        private float _start = -10f;
        private const float TrailLife = 0.2f;
        private const float LinesTime = 0.35f;
        private const float FlashTime = 0.25f;
        private const int LineCount = 10;

        /// <summary>
        /// One material is shared by every instance and made only once. Colours come from each
        /// renderer, not from the material.
        /// </summary>
        private static Material _mat;
        private static bool _matLogged = false;

        internal static LungeFx Create(Transform parent, int layer)
        {
            GameObject go = new GameObject("LungeFx");
            go.layer = layer;
            go.transform.SetParent(parent, false);
            LungeFx fx = go.AddComponent<LungeFx>();
            fx.Build(layer);
            return fx;
        }

        private static Material Mat()
        {
            if (_mat != null) return _mat;
            // Shaders are tried in this order and the first one found is used. If none is found,
            // the renderers get a null material.
            string[] names = { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "UI/Default", "Unlit/Color" };
            foreach (string n in names)
            {
                Shader sh = Shader.Find(n);
                if (sh == null) continue;
                Material m = new Material(sh);
                m.name = "RobloxLungeFx";
                _mat = m;
                if (!_matLogged) { _matLogged = true; Plugin.Log.LogInfo("런지 이펙트 셰이더: " + n); }
                return _mat;
            }
            Plugin.Log.LogWarning("런지 이펙트 셰이더를 못 찾음 → 이펙트 선 안 보일 수 있음");
            return null;
        }

        private LineRenderer NewLine(string name, int layer)
        {
            GameObject go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.sharedMaterial = Mat();
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
            lr.positionCount = 0;
            lr.enabled = false;
            return lr;
        }

        private void Build(int layer)
        {
            _trail = NewLine("Trail", layer);
            _trail.numCornerVertices = 2;
            // Width goes from 0 at the oldest trail point to 0.07 at the newest, so the trail
            // narrows as it ages.
            AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.6f, 0.045f), new Keyframe(1f, 0.070f));
            _trail.widthCurve = widthCurve;
            Gradient grad = new Gradient();
            // The colour goes from dark red at the old end to bright red at the new end. Alpha
            // goes from 0 to 0.85 the same way.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(0.12f, 0f, 0.02f), 0f), new GradientColorKey(new Color(0.75f, 0.03f, 0.08f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 1f) });
            _trail.colorGradient = grad;

            for (int i = 0; i < LineCount; i++)
            {
                LineRenderer lr = NewLine("SpeedLine" + i, layer);
                lr.positionCount = 2;
                lr.widthMultiplier = 0.006f;
                _lines[i] = lr;
            }

            GameObject lg = new GameObject("Flash");
            lg.layer = layer;
            lg.transform.SetParent(transform, false);
            _light = lg.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.12f, 0.12f);
            _light.range = 2.5f;
            _light.intensity = 0f;
            _light.enabled = false;
        }

        internal void Begin()
        {
            _start = Time.time;
            _pts.Clear();
            _ptTime.Clear();
            for (int i = 0; i < LineCount; i++)
            {
                // The ten streaks are spread evenly around a circle, each jittered by up to ±0.35
                // of a slot. For example, i=5 with no jitter gives an angle of π.
                float a = (i + Random.Range(-0.35f, 0.35f)) / LineCount * Mathf.PI * 2f;
                float r = Random.Range(0.32f, 0.55f);
                // Streaks sit on an ellipse 1.6 times wider than it is tall, between 1.4 and 2.2
                // units in front of the camera in local space.
                _lineStart[i] = new Vector3(Mathf.Cos(a) * r * 1.6f, Mathf.Sin(a) * r, Random.Range(1.4f, 2.2f));
                _lineSpeed[i] = Random.Range(5f, 8f);
            }
        }

        /// <summary>팁 궤적 잔상 갱신 + 카메라 쪽으로 짧게 뻗는 속도선 + 팁 플래시.</summary>
        internal void Tick(Transform cam, Vector3 tipWorld, bool emit)
        {
            if (cam == null) return;
            float now = Time.time;

            if (emit)
            {
                _pts.Add(cam.InverseTransformPoint(tipWorld));
                _ptTime.Add(now);
            }
            // Points older than TrailLife (0.2 s) are removed from the front. The loop stops at
            // the first newer point, because points are stored oldest first.
            while (_ptTime.Count > 0 && now - _ptTime[0] > TrailLife) { _ptTime.RemoveAt(0); _pts.RemoveAt(0); }
            // A line needs at least two points, so the trail stays hidden until two points are
            // present.
            if (_pts.Count >= 2)
            {
                _trail.enabled = true;
                _trail.positionCount = _pts.Count;
                for (int i = 0; i < _pts.Count; i++) _trail.SetPosition(i, cam.TransformPoint(_pts[i]));
            }
            else _trail.enabled = false;

            float t = now - _start;
            bool lineAlive = t >= 0f && t < LinesTime;
            for (int i = 0; i < LineCount; i++)
            {
                LineRenderer lr = _lines[i];
                if (!lineAlive) { if (lr.enabled) lr.enabled = false; continue; }
                float p = t / LinesTime;
                // Each streak moves toward the camera along local z. For example, a start z of 2
                // at speed 6 is at z 0.8 after t=0.2.
                Vector3 a = _lineStart[i] - new Vector3(0f, 0f, _lineSpeed[i] * t);
                // The far end is 0.7 closer to the camera and 18% farther from the centre, so each
                // streak points outward toward the viewer.
                Vector3 b = new Vector3(a.x * 1.18f, a.y * 1.18f, a.z - 0.7f);
                lr.enabled = true;
                lr.SetPosition(0, cam.TransformPoint(a));
                lr.SetPosition(1, cam.TransformPoint(b));
                // Alpha follows a half sine over LinesTime: 0 at the start, 0.55 at t=0.175 s, and
                // 0 again at 0.35 s.
                float al = Mathf.Sin(p * Mathf.PI) * 0.55f;
                Color lc = new Color(1f, 0.85f, 0.85f, al);
                lr.startColor = lc;
                lr.endColor = new Color(0.8f, 0.1f, 0.12f, 0f);
            }

            // The flash has its own shorter window. When f is outside [0,1) the light is turned
            // off.
            float f = t / FlashTime;
            bool flashAlive = f >= 0f && f < 1f;
            if (_light.enabled != flashAlive) _light.enabled = flashAlive;
            if (flashAlive)
            {
                _light.transform.position = tipWorld;
                // Intensity falls as the square of what is left. It is 3 at the start, and at
                // t=0.125 s (f=0.5) it is 0.75.
                _light.intensity = 3.0f * (1f - f) * (1f - f);
            }
        }

        internal void Clear()
        {
            _pts.Clear();
            _ptTime.Clear();
            // Putting _start back to -10 closes the streak and flash windows for later Tick calls
            // until Begin is called again.
            _start = -10f;
            if (_trail != null) _trail.enabled = false;
            for (int i = 0; i < _lines.Length; i++) if (_lines[i] != null) _lines[i].enabled = false;
            if (_light != null) _light.enabled = false;
        }
    }
}
