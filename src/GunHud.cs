/*
 * Holds two helpers for weapon views. GunHud keeps per-instance visibility plus static state for
 * screen labels: it picks a camera by culling mask and depth, and maps world points to GUI
 * coordinates. HostHider gathers the renderers and lights under a host component, skipping
 * anything under the caller's own model. It hides renderers through forceRenderingOff and lights
 * through enabled, and remembers which lights it switched off so that only those come back on.
 * Tick rescans for children added later, and Apply can be called repeatedly because it writes only
 * values that differ.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// 로블록스 플레이에서는 "장비 이름 / 상태" 표시를 쓰지 않기로 함 → 코드 비활성.
    /// </summary>
    internal class GunHud
    {
        internal const bool Removed = true; // "이름 / 상태" 표시 비활성화 표시
        private static string _title, _state;
        private static GUIStyle _titleStyle, _stateStyle, _shadowStyle;
        private static Texture2D _white;

        // 화면 고정 라벨
        private static bool _hasScreen;
        private static Vector2 _target;
        private static Vector2 _pos;
        private static Vector2 _vel;
        private static float _tilt;
        private static GunHud _owner;
        private static Color _titleColor = Color.white;
        private static int _frame = -10;
        private static float _gunCamSearchAt = -10f;
        private static Camera _gunCam;
        private static bool _camLogged;

        private readonly string _logName;
        private bool _logged;
        private bool _visible = true;

        private GunHud(string logName) { _logName = logName; }

        // 비활성화 — 3D 표시는 만들지 않는다
        public static GunHud Create(Transform parent, int layer, string logName) { return new GunHud(logName); }

        public void SetVisible(bool on)
        {
            _visible = on;
        }

        public void Update(Transform cam, Vector3 worldPos, float lineHeight,
            string title, Color titleColor, string state)
        {
        }

        /// 무기 HUD 카메라 — 층 13을 그리는 활성 카메라 중 depth가 가장 높은 것,
        /// 없으면 Camera.main. 2초마다 다시 찾는다.
        private static Camera GunCamera()
        {
            // The cached camera is reused while it is active and the 2-second rescan time has not
            // passed. Unscaled time keeps rescans going when timeScale is zero.
            if (_gunCam != null && _gunCam.isActiveAndEnabled && Time.unscaledTime < _gunCamSearchAt)
                return _gunCam;
            _gunCamSearchAt = Time.unscaledTime + 2f;
            Camera best = null;
            foreach (var c in Camera.allCameras)
            {
                if (c == null || !c.isActiveAndEnabled) continue;
                // Skips cameras whose culling mask does not include layer 13.
                if ((c.cullingMask & (1 << 13)) == 0) continue;
                if (best == null || c.depth > best.depth) best = c;
            }
            if (best == null) best = Camera.main;
            // _camLogged lets only the first camera change be logged.
            if (best != _gunCam && best != null && !_camLogged)
            {
                _camLogged = true;
                Plugin.Log.LogInfo($"무기 HUD 카메라: '{best.name}' fov={best.fieldOfView:F0} depth={best.depth}");
            }
            _gunCam = best;
            return _gunCam;
        }

        /// 월드 좌표 → GUI 좌표 (HudMode가 Weapon일 때만)
        private static bool ProjectToScreen(Vector3 world, out Vector2 gui)
        {
            gui = Vector2.zero;
            if (Plugin.Instance.HudMode.Value != HudModeKind.Weapon) return false;
            var cam = GunCamera();
            if (cam == null) return false;
            var sp = cam.WorldToScreenPoint(world);
            // Rejects points behind or almost on the camera plane, where the screen projection is
            // not meaningful.
            if (sp.z <= 0.01f) return false;
            // GUI y runs top-down while screen y runs bottom-up, so on a 1080-pixel screen sp.y =
            // 100 becomes 980.
            gui = new Vector2(sp.x, Screen.height - sp.y);
            return true;
        }

        internal static void DrawScreen()
        {
        }

        private static void Shadow(Rect r, string text, int size, float scale)
        {
            _shadowStyle.fontSize = size;
            _shadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            // The shadow offset is at least one pixel; a scale of 2 gives a 4-pixel offset.
            float d = Mathf.Max(1f, 2f * scale);
            GUI.Label(new Rect(r.x + d, r.y + d, r.width, r.height), text, _shadowStyle);
        }
    }

    /// <summary>
    /// 원본 무기의 렌더러와 라이트를 숨기거나 되돌린다 (자체 모델 하위는 제외).
    /// </summary>
    internal class HostHider
    {
        private readonly Component _host;
        private readonly Transform _own;
        private float _nextScan;
        private bool _logged;

        /// <summary>
        /// The sets stop a component from being added twice across repeated scans; the lists are
        /// what Apply iterates.
        /// </summary>
        private readonly HashSet<Renderer> _rendererSet = new HashSet<Renderer>();
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly HashSet<Light> _lightSet = new HashSet<Light>();
        private readonly List<Light> _lights = new List<Light>();
        /// <summary>
        /// Lights that Apply switched off. Only these are re-enabled, so a light that was already
        /// off before hiding stays off.
        /// </summary>
        private readonly List<Light> _disabledByUs = new List<Light>();

        public HostHider(Component host, Transform own)
        {
            _host = host;
            _own = own;
            Scan();
        }

        public void Scan()
        {
            if (_host == null) return;
            int newRenderers = 0, newLights = 0;
            // Passing true also collects components on inactive children, so they are hidden once
            // they become active.
            foreach (var r in _host.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // IsChildOf is also true for _own itself, so the caller's own model root and
                // everything under it are never hidden.
                if (_own != null && r.transform.IsChildOf(_own)) continue;
                if (_rendererSet.Add(r)) { _renderers.Add(r); newRenderers++; }
            }
            foreach (var lt in _host.GetComponentsInChildren<Light>(true))
            {
                if (lt == null) continue;
                if (_own != null && lt.transform.IsChildOf(_own)) continue;
                if (_lightSet.Add(lt)) { _lights.Add(lt); newLights++; }
            }
            // Logs only once, on the first scan that finds anything, and reports the running
            // totals.
            if (!_logged && (newRenderers > 0 || newLights > 0))
            {
                _logged = true;
                Plugin.Log.LogInfo($"원본 무기 '{_host.name}' 숨김 대상: 렌더러 "
                    + $"{_renderers.Count}개, 라이트 {_lights.Count}개");
            }
        }

        public void Tick()
        {
            // Rescans at most every 0.25 s of unscaled time.
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 0.25f;
            Scan();
        }

        public void Apply(bool hide)
        {
            foreach (var r in _renderers)
                if (r != null && r.forceRenderingOff != hide) r.forceRenderingOff = hide;
            if (hide)
            {
                foreach (var lt in _lights)
                    if (lt != null && lt.enabled) { lt.enabled = false; _disabledByUs.Add(lt); }
            }
            else if (_disabledByUs.Count > 0)
            {
                // Destroyed lights are skipped; the list is cleared so that a later hide starts
                // fresh.
                foreach (var lt in _disabledByUs)
                    if (lt != null) lt.enabled = true;
                _disabledByUs.Clear();
            }
        }
    }
}
