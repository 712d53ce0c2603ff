/*
 * Replaces the visible first-person punch arm with a block-mesh arm that is re-posed every frame
 * in camera space. Init hides the punch's mesh renderers and builds the block under the punch
 * transform. For the VF1 fist it also attaches a rocket or a jetpack add-on. The punch event
 * methods record timestamps that PunchK turns into a 0–1 extension value. LateUpdate blends the
 * idle, punch, jetpack, rocket and saw-grind poses by that value and places the block. The held
 * item, cola can and chainsaw then follow the block's hand end, and the static ActiveArm tracks
 * the arm currently driven by the mode.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// An empty component with no fields or methods of its own.
    /// </summary>
    internal class WeaponSkip : MonoBehaviour { }

    /// <summary>
    /// 1인칭 Roblox 왼팔 모델. MeshFilter는 별도 Block GameObject에 두고,
    /// 매 프레임 Block의 위치/회전만 손 자세에 맞춰 갱신한다.
    /// </summary>
    internal class RobloxArm : MonoBehaviour
    {
        /// <summary>
        /// Set in Update by every arm that qualifies, so the last one to update wins. It is cleared
        /// in OnDisable only if it still points at this arm.
        /// </summary>
        internal static RobloxArm ActiveArm;

        private Punch _punch;
        private GameObject _block;
        private bool _ready;
        private Material _sourceMat;
        private int _layer;
        private GameObject _heldCola;
        /// <summary>
        /// Grow-in progress of the held cola, from 0 to 1, eased into its scale.
        /// </summary>
        private float _heldK;
        private GameObject _chainsaw;
        private bool _parry;
        private RocketArm _rocketArm;
        /// <summary>
        /// Blend weight of the jetpack pose, moved toward 1 or 0 over 0.1 s.
        /// </summary>
        private float _jetK;
        /// <summary>
        /// Last non-zero jetpack phase, kept so the matching pose stays chosen while _jetK fades
        /// out after the phase returns to 0.
        /// </summary>
        private int _jetShownPhase;
        /// <summary>
        /// Progress of lowering the arm out of view while a pistol is out, moved over 0.15 s.
        /// </summary>
        private float _pistolLowK;
        private MeshRenderer _blockRenderer;
        private Renderer[] _heldRenderers;
        /// <summary>
        /// Held item whose renderers and scale are cached. A change of item triggers a scale
        /// restore and a re-cache.
        /// </summary>
        private ItemIdentifier _heldRendererItem;
        private Vector3 _heldBaseScale;
        private Vector3 _heldAppliedScale;
        /// <summary>
        /// Punch renderers switched off while the block arm is shown and switched back on when it
        /// is hidden.
        /// </summary>
        private readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
        /// <summary>
        /// Half the longest dimension of the avatar part. It is the distance from the block pivot
        /// to the hand end along local -Y.
        /// </summary>
        private float _partHalfLen = 1f;
        /// <summary>
        /// The four timestamps use -1 to mean unset; _punchStart below 0 means no punch is in
        /// progress.
        /// </summary>
        private float _punchStart = -1f;
        private float _activeTime = -1f;
        private float _endTime = -1f;
        private float _lastWindup = -1f;

        internal Transform Block { get { return _block != null ? _block.transform : null; } }
        internal Punch PunchRef { get { return _punch; } }
        internal float HalfLenStud { get { return _partHalfLen; } }

        // ── 손 위치를 월드 좌표로 반환 ──
        internal bool TryGetHandWorld(out Vector3 pos)
        {
            // Fails while the block is missing or inactive, so callers skip any placement that
            // depends on the hand.
            if (_block == null || !_block.activeInHierarchy) { pos = Vector3.zero; return false; }
            // The hand is the block's lower end. For example, a part of size (1,2,1) gives a half
            // length of 1 and the local point (0,-1,0).
            pos = _block.transform.TransformPoint(new Vector3(0f, -_partHalfLen, 0f));
            return true;
        }

        public void Init(Punch punch, AvatarAssets avatar)
        {
            _punch = punch;
            string pid = punch.gameObject.name + "/" + punch.type;
            // HashSet.Add returns false for an id already seen, so each name/type pair is dumped
            // only once per run.
            if (DumpedPrefabs.Add(pid)) DumpHierarchy(punch);
            var p = Plugin.Instance;

            string partName = p.LArmPart.Value;
            AvatarAssets.Part part;
            // If the part is missing, the method returns before _ready is set. No block exists,
            // and LateUpdate does nothing.
            if (!avatar.Parts.TryGetValue(partName, out part))
            {
                Plugin.Log.LogWarning("아바타 파트 '" + partName + "' 없음");
                return;
            }
            // For example, a part size of (1,2,1) gives max 2 × 0.5 = 1.
            _partHalfLen = Mathf.Max(part.Size.x, Mathf.Max(part.Size.y, part.Size.z)) * 0.5f;

            Material src = null;
            int layer = punch.gameObject.layer;
            // Inactive children are included. Every mesh or skinned renderer is queued for hiding,
            // and the first skinned one with a material donates its material and layer to the
            // block.
            foreach (var r in punch.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                _hiddenRenderers.Add(r);
                if (src == null && r is SkinnedMeshRenderer && r.sharedMaterial != null)
                {
                    src = r.sharedMaterial;
                    layer = r.gameObject.layer;
                }
            }
            _sourceMat = src;
            _layer = layer;
            var mat = ViewAnim.MakeMaterial(src, part.Texture, Color.white, "RobloxLeftArmMat");
            _block = ViewAnim.MakeMeshObject("RobloxLeftArm_" + partName, punch.transform, layer, part.Mesh, mat);
            _blockRenderer = _block.GetComponent<MeshRenderer>();

            Plugin.Log.LogInfo(string.Format(
                "[{0}] Roblox 왼팔 부착 (자체 애니메이션): layer={1}, punchLossyScale={2}, shader={3}",
                pid, layer, punch.transform.lossyScale, mat != null ? mat.shader.name : "null"));
            // _ready must be true before ApplyVisibility runs, because LateUpdate returns early
            // while it is false.
            _ready = true;
            ApplyVisibility(ModeManager.IsActive && p.LArmEnabled.Value);

            // Only the VF1 fist gets an add-on. The return makes rocket and jetpack mutually
            // exclusive, with the rocket taking priority when enabled.
            if (punch.type == FistType.VF1)
            {
                if (p.RocketArmEnabled.Value)
                {
                    RocketArm.Attach(punch, this, _block.transform, src, layer);
                    _rocketArm = punch.GetComponent<RocketArm>();
                    return;
                }
                JetpackArm.Attach(punch, this, _block.transform, src, layer);
            }
        }

        // ── 펀치 모션 이벤트 (RobloxPatches에서 호출) ──
        public void OnPunchStart()
        {
            // A new punch clears the previous active, end and parry marks, so PunchK restarts from
            // the windup phase.
            _punchStart = Time.time;
            _activeTime = -1f;
            _endTime = -1f;
            _parry = false;
        }
        public void OnActiveStart()
        {
            if (_punchStart < 0f) _punchStart = Time.time; // OnPunchStart 패치 실패 대비
            _activeTime = Time.time;
            // Only the Standard fist tries the chainsaw punch.
            if (_punch != null && _punch.type == FistType.Standard) ThrownChainsaw.TryPunch();
            float windup = Time.time - _punchStart;
            // Only windups between 5 ms and 500 ms are trusted. The first one is logged, and the
            // latest is kept to time PunchK's ease-in.
            if (windup > 0.005f && windup < 0.5f)
            {
                if (_lastWindup < 0f) Plugin.Log.LogInfo(string.Format(
                    "펀치 타이밍 실측: PunchStart → ActiveStart = {0:F0}ms", windup * 1000f));
                _lastWindup = windup;
            }
        }
        public void OnActiveEnd()
        {
            // Only the first end event of a punch counts; later ones do not push the return phase
            // back.
            if (_punchStart >= 0f && _endTime < 0f) _endTime = Time.time; // 반납 단계 시작 시각
        }
        public void OnParry()
        {
            if (_punchStart < 0f) OnPunchStart(); // 펀치 시작 이벤트가 없었을 때의 보조 트리거
            _parry = true;
        }

        /// <summary>
        /// Runs windup, hold and return phases. The windup eases from 0 to 1 over the measured
        /// windup, the hold stays at 1, and the return falls back to 0. For example, with a 0.1 s
        /// windup and 0.05 s elapsed, the result is EaseOutCubic(0.5). Mathf.Max(0.01f, …) keeps
        /// zero durations from dividing by zero.
        /// </summary>
        internal float PunchK
        {
            get
            {
                if (_punchStart < 0f) return 0f;
                var p = Plugin.Instance;
                float t = Time.time;
                // 이벤트가 안 오면 0.5초 후 강제로 액티브 단계로 / 너무 오래 유지되면 반납 단계로.
                if (_activeTime < 0f && t - _punchStart > 0.5f) _activeTime = _punchStart + 0.1f;
                // A hold longer than LArmMaxHold is cut off, with the end time set exactly at
                // active time plus the maximum.
                if (_activeTime >= 0f && _endTime < 0f && t - _activeTime > p.LArmMaxHold.Value)
                    _endTime = _activeTime + p.LArmMaxHold.Value;
                if (_endTime >= 0f)
                {
                    float rt = (t - _endTime) / Mathf.Max(0.01f, p.LArmReturnDuration.Value);
                    // Clearing _punchStart ends the punch, so later reads return 0 at once until
                    // the next OnPunchStart.
                    if (rt >= 1f) { _punchStart = -1f; return 0f; } // 완전히 원위치
                    return 1f - ViewAnim.SmoothStep(rt);
                }
                if (_activeTime >= 0f) return 1f;
                float windup = _lastWindup > 0f ? _lastWindup : p.LArmWindupFallback.Value;
                return ViewAnim.EaseOutCubic((t - _punchStart) / Mathf.Max(0.01f, windup));
            }
        }

        internal void GetPunchPose(out Vector3 hand, out Quaternion rot)
        {
            var p = Plugin.Instance;
            hand = new Vector3(p.LArmPunchX.Value, p.LArmPunchY.Value, p.LArmPunchZ.Value);
            // A parry lifts and pushes the hand slightly further than a normal punch.
            if (_parry) hand += new Vector3(0.05f, 0.12f, 0.05f);
            // 로켓 팔은 비틀림 없이
            float twist = RocketArm.IsRocketArm(_punch) ? 0f : p.LArmPunchTwist.Value;
            rot = Quaternion.Euler(p.LArmPunchPitch.Value, p.LArmPunchYaw.Value, p.LArmPunchRoll.Value)
                  * Quaternion.AngleAxis(twist, Vector3.up);
        }

        private void ApplyVisibility(bool show)
        {
            foreach (var r in _hiddenRenderers)
                if (r != null) r.forceRenderingOff = show;
            if (_block != null && _block.activeSelf != show) _block.SetActive(show);
        }

        private void Update()
        {
            // Called every frame so the runner exists whenever any arm is alive.
            RobloxModeRunner.EnsureExists();
            if (_ready && _block != null && ModeManager.IsActive && Plugin.Instance.LArmEnabled.Value && isActiveAndEnabled)
                ActiveArm = this;
        }

        private void OnDisable()
        {
            if (ActiveArm == this) ActiveArm = null;
            // Resetting the punch start keeps a re-enabled arm from resuming a half-finished
            // punch.
            _punchStart = -1f;
        }

        private void LateUpdate()
        {
            if (!_ready) return;
            var p = Plugin.Instance;
            bool show = ModeManager.IsActive && p.LArmEnabled.Value;
            ApplyVisibility(show);
            // Hidden, the arm lets go of the held item, so SyncHeldItem gives back its scale.
            if (!show || _block == null) { SyncHeldItem(); return; }

            // 리볼버가 활성이면 왼팔을 아래로 내린다
            var rev = RobloxRevolver.ActivePistol;
            // The arm lowers only when the option is on, a pistol is active, and the punch is not
            // holding an item.
            bool lowered = p.PHideLeftArm.Value && rev != null && rev.isActiveAndEnabled
                && (_punch == null || !_punch.holding);
            _pistolLowK = Mathf.MoveTowards(_pistolLowK, lowered ? 1f : 0f, Time.deltaTime / 0.15f);
            // Rendering is turned back on every frame. The early returns below leave it on, and
            // only the end of this method can turn it off again.
            SetBlockRendered(true);
            // The cola and chainsaw are updated before the early returns, so they keep following
            // the block while another weapon holds the arm.
            UpdateHeldCola(p, lowered);
            bool sawActive = RobloxRifle.Active != null && RobloxRifle.Active.IsSaw;
            UpdateChainsaw(p, sawActive && RobloxRifle.SawInHand);
            // The rifle or the left-hand revolver holder owns the arm pose this frame, so no
            // placement happens here.
            if (RobloxRifle.Active != null && RobloxRifle.Active.HoldsLeftArm) return;
            if (RobloxRevolver.LeftHolder != null && RobloxRevolver.LeftHolder.isActiveAndEnabled) return;
            Transform cam = ViewAnim.CamTransform();
            if (cam == null) return;

            // 주먹 무기가 활성이면 펀치 진행도만 쓰고, 그 밖에는 RobloxMelee의 왼손 jab과 큰 쪽을 쓴다.
            var melee = RobloxMelee.Active != null && RobloxMelee.Active.IsFists ? RobloxMelee.Active : null;
            // With fist melee active, only the real punch drives extension. Otherwise the stronger
            // of the punch and the melee left jab wins.
            float punchK = melee != null ? PunchK : Mathf.Max(PunchK, RobloxMelee.LeftJabK);
            float low = ViewAnim.SmoothStep(_pistolLowK);
            // The idle position combines three parts: the configured rest, a pull-away offset
            // scaled by LeftArmAwayK, and the pistol-hide offset scaled by the eased lowering.
            Vector3 idlePos = new Vector3(p.LArmIdleX.Value, p.LArmIdleY.Value, p.LArmIdleZ.Value)
                              + new Vector3(-0.10f, -0.42f, -0.12f) * ViewAnim.SmoothStep(RobloxMelee.LeftArmAwayK)
                              + PistolHideOffset * low;
            Vector3 hand;
            Quaternion rot;
            GetPunchPose(out hand, out rot);
            // 제트팩 자세
            int jetPhase = JetpackMotor.ArmPhase;
            // Phase 1 selects the raised pose and any other non-zero phase selects the lowered
            // pose.
            if (jetPhase != 0) _jetShownPhase = jetPhase;
            _jetK = Mathf.MoveTowards(_jetK, jetPhase != 0 ? 1f : 0f, Time.deltaTime / 0.1f);
            if (_jetK > 0f && _jetShownPhase != 0)
            {
                float jetK = ViewAnim.SmoothStep(_jetK);
                // The jetpack pose replaces the punch pose only while its eased weight exceeds the
                // punch extension.
                if (jetK > punchK)
                {
                    punchK = jetK;
                    if (_jetShownPhase == 1)
                    {
                        hand = new Vector3(-0.30f, 0.02f, 0.62f);
                        rot  = Quaternion.Euler(-160f, 12f, 0f);
                    }
                    else
                    {
                        hand = new Vector3(-0.14f, -0.32f, 0.88f);
                        rot  = Quaternion.Euler(-48f, 6f, 0f);
                    }
                }
            }
            // 로켓 팔 자세
            if (_rocketArm != null) _rocketArm.ApplyPose(ref punchK, ref hand, ref rot);
            // 전기톱 갈기 자세
            if (sawActive)
            {
                float grindK = SawGrindK;
                // The grind pose likewise wins only when the saw's rev or throw value exceeds the
                // current extension.
                if (grindK > punchK)
                {
                    punchK = grindK;
                    hand = new Vector3(p.SOGrindHandX.Value, p.SOGrindHandY.Value, p.SOGrindHandZ.Value);
                    rot = Quaternion.Euler(p.SOGrindPitch.Value, p.SOGrindYaw.Value, 0f);
                }
            }
            // Idle motion fades as extension grows. At punchK 1, bob, breathing and look sway
            // contribute nothing.
            float idleW = 1f - punchK;
            float t = Time.time;
            float sway = Mathf.Sin(t * p.LArmBreathSpeed.Value);
            // The second sine runs at 0.63 times the speed with a 1.3 rad phase offset, so the two
            // breathing axes do not repeat in lockstep.
            float drift = Mathf.Sin(t * p.LArmBreathSpeed.Value * 0.63f + 1.3f);
            float amt = p.LArmBreathAmount.Value;
            Vector3 swayWorld; Quaternion lookRot; ViewAnim.GetLookSway(out swayWorld, out lookRot);
            Vector3 breathPos = new Vector3(drift * amt * 0.4f, sway * amt, drift * amt * 0.3f);
            Quaternion idleRot = Quaternion.Euler(
                (sawActive ? p.SOIdlePitch.Value : p.LArmIdlePitch.Value) + sway * amt * 60f,
                (sawActive ? p.SOIdleYaw.Value : p.LArmIdleYaw.Value) + drift * amt * 40f,
                p.LArmIdleRoll.Value) * Quaternion.AngleAxis(p.LArmIdleTwist.Value, Vector3.up);
            if (melee != null)
            {
                // 주먹 무기 활성 중: RobloxMelee의 왼손 자세를 쓴다
                melee.GetLeftFistPose(out idlePos, out idleRot);
                breathPos = Vector3.zero;
            }
            // LerpUnclamped lets a punchK outside 0..1, as the rocket pose may set, extrapolate
            // rather than clip.
            Vector3 targetPos = Vector3.LerpUnclamped(idlePos, hand, punchK) + (ViewAnim.Bob + breathPos + swayWorld) * idleW;
            Quaternion targetRot = Quaternion.Slerp(idleRot, rot, punchK);
            // Look rotation is weighted by idleW, so a fully extended punch ignores view sway.
            targetRot = Quaternion.Slerp(Quaternion.identity, lookRot, idleW) * targetRot;
            if (_rocketArm != null) _rocketArm.ApplyRecoil(ref targetPos, ref targetRot); // 반동은 손 계산의 마지막 단계
            float stud = p.LArmWorldPerStud.Value;
            // The half length and pose are converted from stud units to world units by
            // LArmWorldPerStud.
            ViewAnim.PlaceArmByHand(_block.transform, cam, targetPos, targetRot, _partHalfLen * stud, stud);
            SyncHeldItem(); // 들고 있는 아이템은 손 모션을 따른다.
            // 완전히 내려가 있고 펀치 중이 아닐 때만 숨긴다.
            SetBlockRendered(!(low >= 0.999f && punchK < 0.001f));
        }

        private void SetBlockRendered(bool on)
        {
            if (_blockRenderer != null && _blockRenderer.enabled != on) _blockRenderer.enabled = on;
        }

        // ── 들고 있는 아이템을 왼손 위치로 옮기고 크기를 조정한다 ──
        internal void SyncHeldItem()
        {
            var p = Plugin.Instance;
            // An item follows the hand only when following is on and the punch is holding it. It
            // is dropped from tracking if it or the block is inactive.
            ItemIdentifier held = p.HeldItemFollow.Value && _punch != null && _punch.holding ? _punch.heldItem : null;
            if (held != null && (!held.gameObject.activeInHierarchy || Block == null || !_block.activeInHierarchy)) held = null;
            if (_heldRendererItem != held)
            {
                // 이전 아이템의 크기 되돌림 — 우리가 건드렸을 때만
                if (_heldRendererItem != null && _heldRendererItem.transform.localScale == _heldAppliedScale)
                    _heldRendererItem.transform.localScale = _heldBaseScale;
                _heldRendererItem = held;
                if (held != null)
                {
                    _heldRenderers = held.GetComponentsInChildren<Renderer>();
                    _heldBaseScale = held.transform.localScale;
                    Plugin.Log.LogInfo(string.Format(
                        "들고 있는 아이템 '{0}' type={1} → Roblox 왼손으로 이동, 크기 x{2} (renderers={3}, scale={4})",
                        held.name, held.itemType, p.HeldItemScale.Value, _heldRenderers.Length, _heldBaseScale));
                }
            }
            if (held == null) return;

            Transform cam = ViewAnim.CamTransform();
            Vector3 handWorld;
            if (cam == null || !TryGetHandWorld(out handWorld)) return;
            // The scale factor is floored at 0.05, so a zero or negative setting cannot collapse
            // or flip the item.
            _heldAppliedScale = _heldBaseScale * Mathf.Max(0.05f, p.HeldItemScale.Value);
            if (held.transform.localScale != _heldAppliedScale)
                held.transform.localScale = _heldAppliedScale;

            // Renderer들의 시각 박스 중심이 손 위치에 오도록 이동.
            Vector3 center = held.transform.position;
            bool hasBounds = false;
            Bounds bounds = default(Bounds);
            // Only enabled mesh and skinned renderers count. If none remain, the item's pivot is
            // used as the centre.
            foreach (var r in _heldRenderers)
            {
                if (r == null || !r.enabled) continue;
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (!hasBounds)
                {
                    bounds = r.bounds;
                    hasBounds = true;
                }
                else bounds.Encapsulate(r.bounds);
            }
            if (hasBounds) center = bounds.center;
            Vector3 desired = handWorld + cam.TransformVector(
                new Vector3(p.HeldItemX.Value, p.HeldItemY.Value, p.HeldItemZ.Value));
            // The whole item shifts by the gap between the visual centre and the hand plus the
            // camera-space offset.
            held.transform.position += desired - center;
        }

        // ── 전기톱: 왼팔에 붙는 모델 ──
        private static float SawGrindK { get { return Mathf.Max(RobloxRifle.SawRev, RobloxRifle.SawThrowK); } }
        private void UpdateChainsaw(Plugin p, bool show)
        {
            // Hiding only deactivates the model. It is created once, lazily, and reused.
            if (!show) { if (_chainsaw != null && _chainsaw.activeSelf) _chainsaw.SetActive(false); return; }
            if (_chainsaw == null)
                _chainsaw = Chainsaw.Create(_block.transform, _layer, _sourceMat, false);
            if (!_chainsaw.activeSelf) _chainsaw.SetActive(true);
            float rev = RobloxRifle.SawRev; // 고회전일수록 진동
            // The jitter radius grows with rev. For example, rev 0.5 gives offsets up to 0.02.
            Vector3 jitter = rev > 0.01f ? UnityEngine.Random.insideUnitSphere * (0.04f * rev) : Vector3.zero;
            var t = _chainsaw.transform;
            // The -_partHalfLen term places the saw at the block's hand end.
            t.localPosition = new Vector3(p.SOHeldX.Value, -_partHalfLen + p.SOHeldY.Value, p.SOHeldZ.Value) + jitter;
            // The pitch blends from the held angle toward the grind angle as SawGrindK rises.
            float rx = Mathf.Lerp(p.SOHeldRotX.Value, p.SOGrindHeldRotX.Value, SawGrindK);
            t.localRotation = Quaternion.Euler(rx, p.SOHeldRotY.Value, p.SOHeldRotZ.Value);
            t.localScale = Vector3.one * p.SOSawScale.Value;
        }

        // ── 마크스맨 리볼버: 코인 충전이 가득하면 콜라 캔을 손에 들고 있기 ──
        private void UpdateHeldCola(Plugin p, bool armHidden)
        {
            var marks = RobloxRevolver.ActiveMarksman;
            bool want = p.MHeldCola.Value && marks != null && marks.isActiveAndEnabled && !armHidden
                && RobloxRevolver.CoinCharge >= 100f;
            // 방금 던진 직후엔 "들려 있기"를 리셋 — 다시 커지며 등장
            float since = Time.time - RobloxRevolver.LastColaThrowTime;
            // Within 0.05 s of a throw the can snaps to zero size, and it may regrow only after
            // 0.12 s. It then takes 0.15 s to reach full size.
            if (since < 0.05f) _heldK = 0f;
            float target = want && since > 0.12f ? 1f : 0f;
            _heldK = Mathf.MoveTowards(_heldK, target, Time.deltaTime / 0.15f);
            if (_heldK <= 0f) { if (_heldCola != null && _heldCola.activeSelf) _heldCola.SetActive(false); return; }
            if (_heldCola == null)
                _heldCola = BloxyCola.CreateHeld(_block.transform, _layer, _sourceMat);
            if (!_heldCola.activeSelf) _heldCola.SetActive(true);
            var t = _heldCola.transform;
            t.localPosition = new Vector3(p.MHeldX.Value, -_partHalfLen + p.MHeldY.Value, p.MHeldZ.Value);
            t.localRotation = Quaternion.Euler(p.MHeldRotX.Value, p.MHeldRotY.Value, p.MHeldRotZ.Value);
            // The scale follows the eased grow-in. At _heldK 1 it equals MHeldHeight.
            t.localScale = Vector3.one * (p.MHeldHeight.Value * ViewAnim.EaseOutCubic(_heldK));
        }

        private void OnDestroy()
        {
            // The cola and chainsaw are children of the block, so destroying the block removes
            // them as well.
            if (_block != null) Destroy(_block);
        }

        // ── 피스톨을 든 동안 왼팔을 내리는 오프셋 (카메라 공간) ──
        private static readonly Vector3 PistolHideOffset = new Vector3(0.04f, -0.83f, -0.35f);

        // ── 계층 덤프 (진단용) ──
        private static readonly HashSet<string> DumpedPrefabs = new HashSet<string>();
        private static void DumpHierarchy(Punch punch)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("=== Punch 계층 덤프: '{0}' type={1} path={2}",
                punch.gameObject.name, punch.type, GetPath(punch.transform)));
            DumpNode(punch.transform, 0, sb);
            Plugin.Log.LogInfo(sb.ToString());
        }
        private static void DumpNode(Transform t, int depth, StringBuilder sb)
        {
            // Recursion stops past depth 4, so at most five levels are logged.
            if (depth > 4) return;
            sb.Append(' ', depth * 2).Append("- ").Append(t.name).Append(" [");
            foreach (var c in t.GetComponents<Component>())
                if (c != null) sb.Append(c.GetType().Name).Append(' ');
            sb.Append("] active=").Append(t.gameObject.activeSelf)
              .Append(" layer=").Append(t.gameObject.layer)
              .Append(" lpos=").Append(t.localPosition)
              .Append(" lscale=").Append(t.localScale)
              .AppendLine();
            for (int i = 0; i < t.childCount; i++) DumpNode(t.GetChild(i), depth + 1, sb);
        }
        private static string GetPath(Transform t)
        {
            string p = t.name;
            // Builds a slash-joined path from the root down to this transform.
            while (t.parent != null) { t = t.parent; p = t.name + "/" + p; }
            return p;
        }
    }
}
