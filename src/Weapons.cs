/*
 * Replaces the railcannon's visuals with a coil model and right arm placed in front of the camera,
 * and adds the coil's shot effects. A Harmony postfix on Railcannon.OnEnable calls
 * Plugin.OnWeaponEnabled while the mode is active. A postfix on Shoot calls RobloxCoil.OnShoot,
 * which starts the punch timer and spawns a CoilFx line for two of the three variants.
 * RobloxCoil.LateUpdate rebuilds the arm and spring transforms each frame from camera sway, draw
 * progress, punch, recoil and charge. GravityFloat lifts a harpooned enemy while the harpoon
 * drills and then deals damage scaled by the height of the fall.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GalvaDex.RobloxMode
{
    // 코일 레일캐논 — 3종. 레일캐논 학습 후 활성화 (Plugin.OnWeaponEnabled).
    internal class RobloxCoil : MonoBehaviour
    {
        /// <summary>
        /// Both arrays are indexed by the clamped variation 0..2, so Fusion pairs with purple,
        /// Gravity with blue and Speed with red.
        /// </summary>
        internal static readonly string[] VariantFolders = { "Fusion Coil", "Gravity Coil", "Speed Coil" };
        private static readonly Color[] Colors = { new(0.7f, 0.35f, 1f), new(0.35f, 0.6f, 1f), new(1f, 0.3f, 0.3f) };

        // 어깨 피벗 = 카메라(팔 어깨 부근) 로컬, 전시 장전 각도는 5연발 팔 그대로
        private static readonly Vector3 Shoulder = new(0.55f, -0.70f, -0.05f);
        /// <summary>
        /// Camera-space hand offset at full punch, scaled by PunchK.
        /// </summary>
        private static readonly Vector3 PunchDelta = new(-0.11f, 0.07f, 0.33f);
        /// <summary>
        /// Punch timeline in seconds after a shot: ease out until 0.06, hold until 0.12, then ease
        /// back until 0.4.
        /// </summary>
        private const float PunchOut = 0.06f, PunchHold = 0.12f, PunchBack = 0.4f;

        private Railcannon _rc;
        private int _variation;
        private HostHider _hider;
        private GameObject _root;
        private Transform _spring, _tip;
        private GameObject _armObj;
        private Material _coilMat;
        /// <summary>
        /// 2.4 matches the fallback helix length. Both values are replaced when a coil model or arm
        /// mesh is found.
        /// </summary>
        private float _springLen = 2.4f, _armHalfLen = 1f;
        private Color _coilBase = Color.white;
        private bool _ready;
        /// <summary>
        /// Starting far in the past makes PunchK return 0 until the first real shot.
        /// </summary>
        private float _drawStart = -10f, _shotTime = -10f;
        /// <summary>
        /// True until a shot is fired, so the recoil kick fires once per shot.
        /// </summary>
        private bool _impactDone = true;
        private ViewAnim.Spring1 _comp;

        /// <summary>
        /// The coil currently visible under this mode. Update and OnDisable keep it pointing at
        /// that coil or null.
        /// </summary>
        internal static RobloxCoil Active;

        public void Init(Railcannon rc, AvatarAssets coil, AvatarAssets avatar)
        {
            _rc = rc;
            // The clamp keeps the variation a valid index into VariantFolders and Colors.
            _variation = Mathf.Clamp(rc.variation, 0, 2);

            Material template = null;
            int layer = rc.gameObject.layer;
            // Borrows the material and layer of the first skinned renderer using a
            // ULTRAKILL/Master shader. Without one, template stays null and the railcannon's own
            // layer is used.
            foreach (var r in rc.GetComponentsInChildren<Renderer>(true))
            {
                if (r is SkinnedMeshRenderer && r.sharedMaterial != null && r.sharedMaterial.shader != null &&
                    r.sharedMaterial.shader.name.StartsWith("ULTRAKILL/Master"))
                {
                    template = r.sharedMaterial;
                    layer = r.gameObject.layer;
                    break;
                }
            }

            _root = new GameObject("RobloxCoil_" + VariantFolders[_variation]);
            _root.layer = layer;
            _root.transform.SetParent(rc.transform, false);

            var springGo = new GameObject("Spring");
            springGo.layer = layer;
            springGo.transform.SetParent(_root.transform, false);
            _spring = springGo.transform;

            if (coil != null && coil.Parts.Count > 0)
            {
                coil.GetCombinedBounds(out Vector3 center, out Vector3 size);
                // 스프링 축 = 모델의 가장 긴 치수
                Quaternion rot;
                // The model's longest axis becomes the spring axis. The rotation maps that axis
                // onto the spring's local +Z, and ties favour X, then Y. For example, a size of
                // (0.5, 3, 0.5) rotates 90° about X and gives _springLen 3.
                if (size.x >= size.y && size.x >= size.z)
                {
                    rot = Quaternion.Euler(0f, -90f, 0f);
                    _springLen = size.x;
                }
                else if (size.y >= size.z)
                {
                    rot = Quaternion.Euler(90f, 0f, 0f);
                    _springLen = size.y;
                }
                else
                {
                    rot = Quaternion.identity;
                    _springLen = size.z;
                }
                // 프레임을 한 번 돌리고, 스프링 축 중심이 원점에 오도록(0..길이)
                var frame = new GameObject("CoilFrame");
                frame.layer = layer;
                frame.transform.SetParent(_spring, false);
                frame.transform.localRotation = rot;
                // Parts are positioned around the combined bounds center, so shifting the frame by
                // half the length places the model from 0 to _springLen along Z, ending where _tip
                // is placed.
                frame.transform.localPosition = new Vector3(0f, 0f, _springLen * 0.5f);
                // Each part gets its own material, but _coilMat and _coilBase keep only the last
                // part's, and that material is the one the charge glow in LateUpdate drives.
                foreach (var partName in coil.PartOrder)
                {
                    var part = coil.Parts[partName];
                    _coilBase = part.Tint;
                    _coilMat = ViewAnim.MakeMaterial(template, part.Texture, _coilBase, "RobloxCoil_" + partName);
                    GameObject go = ViewAnim.MakeMeshObject(partName, frame.transform, layer, part.Mesh, _coilMat);
                    go.transform.localPosition = part.OriginalCenter - center;
                }
                Plugin.Log.LogInfo($"[Coil] {VariantFolders[_variation]} 모델: size={size}, 스프링 축 길이={_springLen:F2}");
            }
            else
            {
                // 코일 모델이 없으면 헬릭스 막대로 대체
                var helix = new BlockMeshBuilder(1);
                // 72 cubes over three turns of radius 0.7. s = i/71 puts the last cube exactly at
                // z 2.4, which is the _springLen set below.
                for (int i = 0; i < 72; i++)
                {
                    float s = i / 71f, a = s * Mathf.PI * 2f * 3f;
                    helix.AddBox(new Vector3(Mathf.Cos(a) * 0.7f, Mathf.Sin(a) * 0.7f, s * 2.4f), new Vector3(0.2f, 0.2f, 0.2f), 0);
                }
                _coilBase = Colors[_variation];
                _coilMat = ViewAnim.MakeMaterial(template, Texture2D.whiteTexture, _coilBase, "RobloxCoilBlock");
                ViewAnim.MakeMeshObject("CoilBlock", _spring, layer, helix.Build("RobloxCoilHelix"), _coilMat);
                _springLen = 2.4f;
                Plugin.Log.LogInfo($"[Coil] {VariantFolders[_variation]} 모델 없음 → 블록 나선");
            }

            // The tip sits at the spring's far end and is the start point for shot effects.
            var tipGo = new GameObject("Tip");
            tipGo.layer = layer;
            tipGo.transform.SetParent(_spring, false);
            tipGo.transform.localPosition = new Vector3(0f, 0f, _springLen);
            _tip = tipGo.transform;

            // 오른팔 (핸드 중심이 피벗)
            if (avatar != null && avatar.Parts.TryGetValue(Plugin.Instance.PArmPart.Value, out var armPart))
            {
                // Half the arm's longest dimension, which PlaceArmByHand uses with the hand center
                // as the pivot.
                _armHalfLen = Mathf.Max(armPart.Size.x, Mathf.Max(armPart.Size.y, armPart.Size.z)) * 0.5f;
                var mat = ViewAnim.MakeMaterial(template, armPart.Texture, Color.white, "RobloxCoilArmMat");
                _armObj = ViewAnim.MakeMeshObject("RightArm", _root.transform, layer, armPart.Mesh, mat);
            }

            _hider = new HostHider(rc, _root.transform);
            _ready = true;
            // Starts the draw animation immediately after attaching. ApplyVisibility(true) shows
            // the coil even before Update checks whether it is active.
            _drawStart = Time.time;  // 전시 장전
            ApplyVisibility(true);
            Plugin.Log.LogInfo($"[Coil] 레일캐논 → {VariantFolders[_variation]} 부착 (variation={rc.variation}, layer={layer})");
        }

        private void OnEnable()
        {
            // Each re-enable restarts the draw. Visibility is only applied once Init has created
            // _hider and _root.
            _drawStart = Time.time;
            if (_ready) ApplyVisibility(IsActive());
        }
        private void OnDisable() { if (Active == this) Active = null; }

        /// <summary>
        /// Requires both the coil config switch and the mode to be on.
        /// </summary>
        private static bool IsActive() => Plugin.Instance.CoilEnabled.Value && ModeManager.IsActive;

        private void ApplyVisibility(bool active)
        {
            _hider?.Apply(active);
            if (_root != null && _root.activeSelf != active) _root.SetActive(active);
        }

        private void Update()
        {
            if (!_ready) return;
            bool active = IsActive();
            _hider?.Tick();
            ApplyVisibility(active);
            // Only the coil that passes IsActive claims Active. An inactive coil releases Active
            // only if it held it.
            if (active) Active = this;
            else if (Active == this) Active = null;
        }

        private static float Charge
        {
            get
            {
                var wc = MonoSingleton<WeaponCharges>.Instance;
                // Fraction of the full charge of 5. For example, raicharge 2.5 gives 0.5. When no
                // WeaponCharges instance exists, the coil is treated as fully charged.
                return wc ? Mathf.Clamp01(wc.raicharge / 5f) : 1f;   // 풀차지(5) 기준
            }
        }

        private static float PunchK(float t)
        {
            if (t < 0f) return 0f;
            // Cubic ease-out: t 0.03 gives a 0.5 and a punch of 0.875.
            if (t < PunchOut) { float a = t / PunchOut; return 1f - (1f - a) * (1f - a) * (1f - a); }
            if (t < PunchHold) return 1f;
            // Smoothstep back to rest: t 0.26 gives b 0.5 and a punch of 0.5.
            if (t < PunchBack) { float b = (t - PunchHold) / (PunchBack - PunchHold); return 1f - b * b * (3f - 2f * b); }
            return 0f;
        }

        // 발사 훅 (Railcannon.Shoot postfix)
        internal void OnShoot()
        {
            // The timer is set before the camera check, so the punch and recoil still play when no
            // camera or tip exists.
            _shotTime = Time.time;
            _impactDone = false;
            var cam = ViewAnim.CamTransform();
            if (cam == null || _tip == null) return;
            Vector3 from = _tip.position;
            // The effect ends 300 units ahead unless the view ray hits environment geometry first.
            // Triggers are ignored.
            Vector3 to = cam.position + cam.forward * 300f;
            if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 300f,
                LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                to = hit.point;

            // Variation 1 (Gravity) spawns no line effect.
            if (_variation == 0) CoilFx.Spawn(from, to, CoilFx.Kind.Electric, Colors[_variation], _root.layer);
            else if (_variation == 2) CoilFx.Spawn(from, to, CoilFx.Kind.Speed, Colors[_variation], _root.layer);
        }

        private void LateUpdate()
        {
            if (!_ready || _root == null || !_root.activeSelf) return;
            var plugin = Plugin.Instance;
            var cam = ViewAnim.CamTransform();
            if (cam == null) return;
            // Capping dt at 0.05 keeps one long frame from over-stepping the recoil spring.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float now = Time.time;

            float since = now - _shotTime;
            // The kick lands when the punch reaches full extension at PunchOut. Setting X to 0.6
            // with zero velocity stretches the spring to 1.6 times its length through zMul.
            if (!_impactDone && since >= PunchOut)
            {
                _impactDone = true;
                _comp.X = 0.6f;
                _comp.V = 0f;
            }
            _comp.Step(dt, 22f, 0.35f);
            float punch = PunchK(since);

            float vs = plugin.PWorldPerStud.Value;
            float dr = ViewAnim.DrawK((now - _drawStart) / Mathf.Max(0.01f, plugin.PDrawDuration.Value));
            ViewAnim.GetLookSway(out Vector3 swayPos, out Quaternion swayRot);
            float charge = Charge;
            float breath = Mathf.Sin(now * 2.2f);

            // Hand position in camera space, built from the configured offset, the punch offset,
            // the draw offset scaled by DrawK, and a ±0.004 breathing drift.
            Vector3 local = new Vector3(plugin.CoilPosX.Value, plugin.CoilPosY.Value, plugin.CoilPosZ.Value)
                + PunchDelta * punch + new Vector3(0f, -0.35f, -0.1f) * dr + new Vector3(0f, breath * 0.004f, 0f);
            // The arm aims from the fixed Shoulder pivot toward the unswayed hand. Look sway is
            // applied afterwards to both position and rotation.
            Quaternion rotL = ViewAnim.ArmRotTowards(Shoulder, local) * Quaternion.Euler(0f, 0f, -10f * dr);
            Vector3 handCenter = swayRot * local + ViewAnim.Bob + swayPos;
            rotL = swayRot * rotL;

            if (_armObj != null)
                ViewAnim.PlaceArmByHand(_armObj.transform, cam, handCenter, rotL, _armHalfLen * vs, vs);

            // The barrel runs along the arm's local down. Rotating 90° about X turns the spring's
            // local +Z onto that same direction.
            Vector3 barrelDirW = rotL * Vector3.down;
            Quaternion springRotL = rotL * Quaternion.Euler(90f, 0f, 0f);

            float springScalar = vs * plugin.CoilScale.Value;
            float radialScalar = vs * plugin.CoilRadius.Value;
            // The spring starts one scaled length plus 0.1 studs behind the hand. At rest its far
            // end stops 0.1 studs short of the hand center, and under recoil it extends toward and
            // past it.
            Vector3 origin = handCenter - barrelDirW * (_springLen * springScalar + 0.1f * vs);

            // 반동: 스프링이 끝쪽으로 유입 ×(1+X), 차지 맥동
            float zMul = Mathf.Clamp(1f + _comp.X, 0.5f, 1.8f);
            // At full charge the length pulses by ±3%.
            float beat = charge >= 1f ? 1f + Mathf.Sin(now * 18f) * 0.03f : 1f;

            _spring.position = cam.TransformPoint(origin);
            _spring.rotation = cam.rotation * springRotL;
            // Dividing by the parent's absolute world scale makes the world size equal the
            // scalars. The 0.0001 floor avoids dividing by zero.
            var ps = _spring.parent != null ? _spring.parent.lossyScale : Vector3.one;
            _spring.localScale = new Vector3(
                radialScalar / Mathf.Max(0.0001f, Mathf.Abs(ps.x)),
                radialScalar / Mathf.Max(0.0001f, Mathf.Abs(ps.y)),
                springScalar * zMul * beat / Mathf.Max(0.0001f, Mathf.Abs(ps.z)));

            // 차지 발광
            if (_coilMat != null && _coilMat.HasProperty("_Color"))
            {
                // Brightness rises from 0.35 to 0.85 with charge, so charge 0.5 gives 0.6. At full
                // charge it flickers between 0.75 and 1.25.
                float em = charge >= 1f
                    ? 1f + 0.25f * Mathf.Sin(now * 10f)
                    : Mathf.Lerp(0.35f, 0.85f, charge);
                var c = _coilBase * em;
                // Multiplying the color scales alpha too, so alpha is reset to keep the coil
                // opaque.
                c.a = 1f;
                _coilMat.SetColor("_Color", c);
            }
        }

        /// <summary>
        /// _root hangs under the railcannon, so it is removed explicitly together with its
        /// component.
        /// </summary>
        private void OnDestroy() { if (_root != null) Object.Destroy(_root); }
    }

    // 코일 효과선: 전기 갈래(God Rays 팔레트) / 속도 파동
    internal class CoilFx : MonoBehaviour
    {
        internal enum Kind { Electric, Speed }

        private static Material _mat;

        private Vector3 _from, _to;
        private Kind _kind;
        private float _start, _life;
        private Color _color;

        /// <summary>
        /// Creates an unparented object that destroys itself after 0.3 s (Electric) or 0.35 s
        /// (Speed). Electric lines get 24 points for jitter and Speed lines get 2.
        /// </summary>
        internal static void Spawn(Vector3 from, Vector3 to, Kind kind, Color color, int layer)
        {
            var go = new GameObject("RobloxCoilFx");
            go.layer = layer;
            var fx = go.AddComponent<CoilFx>();
            fx._from = from;
            fx._to = to;
            fx._kind = kind;
            fx._color = color;
            fx._start = Time.time;
            fx._life = kind == Kind.Electric ? 0.30f : 0.35f;
            int count = 3;
            for (int i = 0; i < count; i++) fx._lines.Add(fx.NewLine(layer, kind == Kind.Electric ? 24 : 2));
        }

        /// <summary>
        /// Caches one shared material from the first shader in the list that exists. It returns
        /// null if none is found.
        /// </summary>
        private static Material Mat()
        {
            if (_mat != null) return _mat;
            foreach (var n in new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "UI/Default", "Unlit/Color" })
            {
                var sh = Shader.Find(n);
                if (sh == null) continue;
                _mat = new Material(sh) { name = "RobloxCoilFx" };
                Plugin.Log.LogInfo($"[Coil] 효과 선 셰이더: {n}");
                return _mat;
            }
            return null;
        }

        private LineRenderer NewLine(int layer, int points)
        {
            var go = new GameObject("Line");
            go.layer = layer;
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // Positions are written in world coordinates because the effect has no parent that
            // follows the weapon.
            lr.useWorldSpace = true;
            lr.positionCount = points;
            lr.sharedMaterial = Mat();
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
            return lr;
        }

        private void Update()
        {
            // t is normalized age from 0 to 1, and the object destroys itself once the lifetime
            // ends.
            float t = (Time.time - _start) / _life;
            if (t >= 1f) { Destroy(gameObject); return; }
            Vector3 dir = (_to - _from);
            float len = dir.magnitude;
            // A zero-length beam falls back to a forward direction to avoid dividing by zero.
            Vector3 d = len > 0.001f ? dir / len : Vector3.forward;
            Vector3 n = Vector3.Cross(d, Vector3.up);
            // When the beam is nearly vertical, crossing with up gives almost nothing, so right is
            // used instead. n and b then form a basis perpendicular to the beam.
            if (n.sqrMagnitude < 0.01f) n = Vector3.Cross(d, Vector3.right);
            n.Normalize();
            Vector3 b = Vector3.Cross(n, d);
            float fade = 1f - t;

            for (int k = 0; k < _lines.Count; k++)
            {
                var lr = _lines[k];
                if (_kind == Kind.Electric)
                {
                    // Jitter shrinks for beams shorter than 10 units. For example, a 5-unit beam
                    // gives 0.175 on the core and 0.3 on the outer lines. New random offsets are
                    // drawn every frame.
                    float jitter = (k == 0 ? 0.35f : 0.6f) * Mathf.Min(1f, len / 10f);  // 코어가 외곽보다 덜 흔들림
                    int pts = lr.positionCount;
                    for (int i = 0; i < pts; i++)
                    {
                        // pts is 24 here, so pts - 1 is never zero.
                        float s = i / (float)(pts - 1);
                        // The sine envelope is zero at both ends, so the bolt stays pinned to the
                        // tip and the hit point.
                        float env = Mathf.Sin(s * Mathf.PI);          // 양 끝 고정
                        Vector3 off = (n * UnityEngine.Random.Range(-1f, 1f) + b * UnityEngine.Random.Range(-1f, 1f)) * jitter * env;
                        lr.SetPosition(i, _from + dir * s + off);
                    }
                    // Lines thin out as the effect fades, and each tapers to 60% at its end.
                    float w = (k == 0 ? 0.09f : 0.035f) * fade;
                    lr.startWidth = w;
                    lr.endWidth = w * 0.6f;
                    // God Rays 팔레트: Color.white(코어) + 차지 색(글로우)
                    Color c = Color.Lerp(Color.white, _color, k == 0 ? 0.3f : 0.7f);
                    c.a = fade;
                    lr.startColor = lr.endColor = c;
                }
                else
                {
                    // 속도 = 총구에서 새로 쏟아지는 3줄 바람
                    Vector3 off = (k - 1) * n * 0.18f + (k == 1 ? b * 0.1f : Vector3.zero);
                    // The start point slides toward the target and reaches it at t ≈ 0.71, so the
                    // streak shrinks into the far end.
                    lr.SetPosition(0, _from + off + dir * Mathf.Clamp01(t * 1.4f));
                    lr.SetPosition(1, _to + off);
                    float w = 0.07f * fade;
                    lr.startWidth = w * 0.3f;
                    lr.endWidth = w;
                    Color c = _color;
                    c.a = fade * 0.9f;
                    // The start alpha of 0 makes each streak fade in from the muzzle side.
                    lr.startColor = new Color(c.r, c.g, c.b, 0f);
                    lr.endColor = c;
                }
            }
        }

        /// <summary>
        /// Spawn fills this list with three lines, and Update iterates over it.
        /// </summary>
        private readonly System.Collections.Generic.List<LineRenderer> _lines = new System.Collections.Generic.List<LineRenderer>();
    }

    // 그래비티 코일: 못질된 피격자를 2초간 띄운다 → 낙하 누적 위치에너지 대미지
    internal class GravityFloat : MonoBehaviour
    {
        /// <summary>
        /// If the method is not found, CanKnock treats every enemy as knockable.
        /// </summary>
        private static readonly MethodInfo CanKnockMI = AccessTools.Method(typeof(Enemy), "CanBeKnockedBack");

        private Harpoon _harpoon;
        private EnemyIdentifier _eid;
        private Enemy _enemy;
        private Rigidbody _rb;
        private float _start, _startY, _maxY, _fallStart;
        private bool _floating = true;
        private bool _sawDrill;

        /// <summary>
        /// Reads the harpoon's private drilling flag, which decides how long the float lasts.
        /// </summary>
        private static readonly AccessTools.FieldRef<Harpoon, bool> DrillingRef = AccessTools.FieldRefAccess<Harpoon, bool>("drilling");

        private static bool CanKnock(Enemy en)
        {
            // An exception while invoking counts as not knockable.
            try { return CanKnockMI == null || (bool)CanKnockMI.Invoke(en, null); }
            catch { return false; }
        }

        internal static void Begin(Harpoon h, EnemyIdentifier eid)
        {
            // Only one GravityFloat per enemy. Dead enemies and null inputs are ignored.
            if (h == null || eid == null || eid.dead || eid.GetComponent<GravityFloat>() != null) return;
            var enemy = eid.GetComponent<Enemy>();
            var rb = eid.GetComponent<Rigidbody>();
            if (enemy == null || rb == null || !CanKnock(enemy))
            {
                Plugin.Log.LogInfo($"[Coil] 그래비티: '{eid.name}' 은 넉백이 안 되는 적 → 안 띄움");
                return;
            }
            var gf = eid.gameObject.AddComponent<GravityFloat>();
            gf._harpoon = h;
            gf._eid = eid;
            gf._enemy = enemy;
            gf._rb = rb;
            gf._start = Time.time;
            // _maxY tracks the highest point reached, and the fall damage is measured from it.
            gf._startY = eid.transform.position.y;
            gf._maxY = gf._startY;
            Plugin.Log.LogInfo($"[Coil] 그래비티: '{eid.name}' 띄움");
        }

        private void FixedUpdate()
        {
            // The component removes itself when the enemy or its body is gone or dead.
            if (_eid == null || _eid.dead || _rb == null) { Destroy(this); return; }
            var plugin = Plugin.Instance;
            float y = transform.position.y;
            _maxY = Mathf.Max(_maxY, y);

            if (_floating)
            {
                bool drilling = false;
                // A failed read counts as drilling, so the float keeps going.
                if (_harpoon != null) { try { drilling = DrillingRef(_harpoon); } catch { drilling = true; } }
                if (drilling) _sawDrill = true;
                float el = Time.time - _start;
                // 아직 드릴링이 시작 안 된 첫 0.5초는 넉백 보상 — 그 뒤에도 안 돌면(가짜 못질) 끝
                bool stopped = _harpoon != null && (drilling || (!_sawDrill && el < 0.5f));
                if (!stopped || el > plugin.CoilFloatTime.Value)
                {
                    _floating = false;
                    _fallStart = Time.time;
                    return;
                }
                // 넉백 상태 유지 + 서서히 상승 (높이에 따라 감속, 결국 정지)
                _enemy.KnockBack(Vector3.up * 0.01f);
                float rise = y - _startY;
                // Target rise speed drops linearly with height gained. For example, speed 4,
                // height 3 and rise 1.5 give 2, and it reaches 0 at the configured height. The 0.5
                // floor guards the division.
                float target = plugin.CoilFloatSpeed.Value * Mathf.Clamp01(1f - rise / Mathf.Max(0.5f, plugin.CoilFloatHeight.Value));
                var v0 = _rb.velocity;
                // Each step damps horizontal velocity by 10% and moves vertical velocity a quarter
                // of the way to the target.
                _rb.velocity = new Vector3(v0.x * 0.9f, Mathf.Lerp(v0.y, target, 0.25f), v0.z * 0.9f);
            }
            else
            {
                // Waits 0.15 s after the float ends before checking for ground.
                if (Time.time - _fallStart < 0.15f) return;  // 이륙 직후까지는 판정 보류
                // Uses the enemy's ground check when it has one. Otherwise near-zero vertical
                // speed counts as landed.
                bool grounded = _enemy.gc != null ? _enemy.gc.onGround : Mathf.Abs(_rb.velocity.y) < 0.2f;
                // After 4 s the component is removed without damage unless the enemy is grounded.
                if (grounded || Time.time - _fallStart > 4f)
                {
                    float drop = Mathf.Max(0f, _maxY - y);
                    // Damage needs both a landing and a drop of more than 0.5. For example, base
                    // 10, 2 per meter and a 5 m drop give 20.
                    if (grounded && drop > 0.5f)
                    {
                        float dmg = plugin.CoilFallDamage.Value + drop * plugin.CoilFallDamagePerMeter.Value;
                        _eid.DeliverDamage(_eid.gameObject, Vector3.down * 2000f, transform.position, dmg, false, 0f,
                            _harpoon != null ? _harpoon.sourceWeapon : null, false, false);
                        Plugin.Log.LogInfo($"[Coil] 그래비티 낙하 피해: '{_eid.name}' 높이 {drop:F1}m → {dmg:F2}");
                    }
                    Destroy(this);
                }
            }
        }
    }

    // 레일캐논을 장착할 때마다 코일 부착
    [HarmonyPatch(typeof(Railcannon), "OnEnable")]
    internal static class RailcannonEnablePatch
    {
        /// <summary>
        /// Runs after every Railcannon enable, but only while the mode is active.
        /// </summary>
        private static void Postfix(Railcannon __instance)
        {
            if (ModeManager.IsActive && __instance != null)
                Plugin.Instance.OnWeaponEnabled(__instance);
        }
    }

    // 레일캐논 발사 훅 (코일들이 참조하지 않는 private Shoot() 이라 런타임 이름으로 패치)
    [HarmonyPatch(typeof(Railcannon), "Shoot")]
    internal static class RailcannonShootPatch
    {
        /// <summary>
        /// Looks for a RobloxCoil on the railcannon's object. Without one, the shot is ignored.
        /// </summary>
        private static void Postfix(Railcannon __instance)
        {
            if (!ModeManager.IsActive || __instance == null) return;
            var coil = __instance.GetComponent<RobloxCoil>();
            if (coil != null) coil.OnShoot();
        }
    }
}
