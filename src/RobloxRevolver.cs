/*
 * Attaches a replacement revolver model next to an existing Revolver component and takes over its
 * shooting and view-model animation. While the mode is active it hides the host's renderers and
 * canvases and disables the host Revolver. Init builds everything once: the gun mesh, muzzle
 * point, magazine blocks, arm, audio sources and HUD, plus one right-click ability picked from
 * gunVariation and a config setting. Init sets _ready, and Update and LateUpdate do nothing until
 * it has. Each frame Update reapplies visibility, claims the static ActivePistol and
 * ActiveMarksman slots, and routes input through the ability handlers, which spawn the host's beam
 * prefabs and push recoil springs. LateUpdate then builds the pose and places the magazines and
 * left arm from the shared reload state (_reloadStart, _reloadEnd, _reloadPending), which the fan,
 * ricochet and cola paths write and which input gating also reads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    // 원본 Revolver 옆에 붙는 Roblox 권총 처리.
    //   - 모델: Roblox 무기 모델을 원본 재질을 바탕으로 만든 머티리얼로 직접 그려 부착
    //   - 애니메이션: 원본 Revolver를 끄고 자체 구현 애니메이션(반동/회전/재장전)으로 대체
    internal class RobloxRevolver : MonoBehaviour
    {
        /// <summary>
        /// Host renderers gathered in Init; only mesh, skinned mesh and sprite renderers are kept.
        /// ApplyVisibility sets their forceRenderingOff every frame instead of disabling them.
        /// </summary>
        private readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
        /// <summary>
        /// Host canvases, inactive ones included; each is disabled while the mode is active and
        /// re-enabled when it turns off.
        /// </summary>
        private readonly List<Canvas> _hiddenCanvases = new List<Canvas>();
        private Revolver _rev;
        private string _variantKey;

        /// <summary>
        /// Created at the end of Init from _rev and _root. Apply is called from ApplyVisibility and
        /// Tick from Update, so it stays null if Init returned early.
        /// </summary>
        private HostHider _hider;

        /// <summary>
        /// Parent of every object this component creates, placed under the revolver's transform.
        /// OnDestroy destroys it to remove them all, and ApplyVisibility shows it only while the
        /// mode is active.
        /// </summary>
        private GameObject _root;
        private GameObject _gunObj;
        private GameObject _armObj;
        private Material _gunMat;
        private Transform _muzzle;
        private AudioSource _aud;
        private AudioSource _chargeAud;

        private AvatarAssets.Part _gunPart;
        private Color _gunBaseColor = Color.white;
        /// <summary>
        /// Grip point in gun-mesh units: 38% of the width toward -X and 15% of the height down. The
        /// pose rotates around it, the magazine x is taken from it, and the twirl pivot starts from
        /// it.
        /// </summary>
        private Vector3 _gripLocal;
        /// <summary>
        /// Half the longest side of the arm part, multiplied by the world-per-stud scale when the
        /// arm is placed. It stays 1 when the avatar has no arm part.
        /// </summary>
        private float _armHalfLen = 1f;
        /// <summary>
        /// Set only at the end of a successful Init. If there is no weapon model it stays false, so
        /// Update and LateUpdate return early and the host gun stays as it was.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Earliest Time.time at which primary fire is allowed. Bursts, supers and blocking reloads
        /// push it later, and it also gates the start of fanning.
        /// </summary>
        private float _nextShotTime;
        /// <summary>
        /// Shots left in the running burst; while it is above zero, every other input is ignored.
        /// </summary>
        private int _burstRemaining;
        private float _nextBurstShotTime;

        // 반동(발사): 스프링이 튕겨 0으로 돌아오는 오버슈트
        private ViewAnim.Spring1 _recoilSpring;
        /// <summary>
        /// Side springs that get a random lateral push on each Kick and are stepped in LateUpdate
        /// at 80% of the recoil frequency.
        /// </summary>
        private ViewAnim.Spring1 _kickYaw;
        private ViewAnim.Spring1 _kickRoll;
        /// <summary>
        /// Scale from the last Kick. It multiplies all three spring outputs and slows recovery,
        /// because LateUpdate divides omega by sqrt(scale*0.7) once that exceeds 1.
        /// </summary>
        private float _recoilScale = 1f;

        // 우클릭 능력
        private enum Ability { Charge, Burst, Fan, Cola, Ricochet }
        /// <summary>
        /// Config choice, used only when gunVariation is neither 1 nor 2; Init maps it to Ability.
        /// </summary>
        internal enum RightClickMode { Charge, Burst, Fan }
        private bool _charging;
        private float _chargeStart;
        /// <summary>
        /// Charge fraction from 0 to 1. It drives the glow, charge-sound pitch, shake, pull-back
        /// and twirl speed, and a super fires only at 1.
        /// </summary>
        private float _charge;
        private bool _chargedNotified;
        /// <summary>
        /// Time.time until which another charge cannot start; the gun is drawn dimmed until then.
        /// </summary>
        private float _superReadyTime;
        /// <summary>
        /// Reset in Init and OnEnable. Input stays blocked for 60% of the draw duration after it,
        /// and LateUpdate's draw offset is computed from it.
        /// </summary>
        private float _drawStart = -10f;
        private Ability _ability;

        // 콜라 능력을 쓰는 활성 권총
        internal static RobloxRevolver ActiveMarksman;

        // 리코셰 충전 중 권총 회전: 충전하는 동안 돌리고,
        // 충전을 놓으면 한 바퀴 다 돌고 나서 제자리로 돌아온다.
        private float _twirlAngle;
        /// <summary>
        /// Kept from the last charging frame, so the recovery spin after release continues at the
        /// same speed.
        /// </summary>
        private float _twirlSpeed;
        /// <summary>
        /// Set on every charging frame and cleared once the angle passes 360. While it is set, a
        /// queued ricochet reload waits.
        /// </summary>
        private bool _twirlRecover;
        /// <summary>
        /// World muzzle position recorded after the pose is applied but before the twirl rotation,
        /// so beams start from the untwirled muzzle.
        /// </summary>
        private Vector3 _muzzleRest;
        private bool _hasMuzzleRest;
        private GunHud _hud;
        /// <summary>
        /// Indexed by gunVariation clamped to 0..2; each title is paired with the color at the same
        /// index.
        /// </summary>
        private static readonly string[] VariantTitles = { "PIERCER", "MARKSMAN", "SHARPSHOOTER" };
        private static readonly Color[] VariantColors = { new Color(0.35f, 0.75f, 1f), new Color(0.4f, 1f, 0.4f), new Color(1f, 0.4f, 0.35f) };
        private static readonly Color RicochetChargeColor = new Color(1f, 0.55f, 0.25f, 1f);
        private static readonly Color ChargeColor = new Color(0.45f, 0.9f, 1f, 1f);
        /// <summary>
        /// True from the first held frame of a fan until release or the shot limit.
        /// </summary>
        private bool _fanning;
        private int _fanShots;
        private float _nextFanTime;
        /// <summary>
        /// Starts at -10 so the fan pose is off at first. The pose is held for 0.15 s after a shot,
        /// and the fan reload starts no earlier than 0.08 s after it.
        /// </summary>
        private float _fanLastShot = -10f;
        /// <summary>
        /// Moves toward 1 or 0 at a rate of 1/0.08 per second, so the fan pose blends in or out in
        /// about 0.08 s.
        /// </summary>
        private float _fanWeight;
        private float _lastSuperFire = -10f;
        /// <summary>
        /// The instance currently placing the shared left-arm block. It is cleared when not needed
        /// so another pistol can take it over.
        /// </summary>
        internal static RobloxRevolver LeftHolder;
        /// <summary>
        /// Static, so each "name/variant" key has its hierarchy logged only once per process.
        /// </summary>
        private static readonly HashSet<string> Dumped = new HashSet<string>();

        // ---------------- 재장전 애니메이션: 탄창 교체 + 왼손 ----------------
        internal static RobloxRevolver ActivePistol;
        /// <summary>
        /// Start and end times both begin at -10, so Reloading is false until StartReload runs.
        /// </summary>
        private float _reloadStart = -10f;
        private float _reloadEnd = -10f;
        /// <summary>
        /// Reload duration queued by the ricochet super; a negative value means nothing is queued.
        /// LateUpdate starts it once the twirl is back at rest.
        /// </summary>
        private float _reloadPending = -1f;
        /// <summary>
        /// A blocking reload holds _nextShotTime and stops HandleInput. A non-blocking one, from
        /// the cola throw, is cut short by Fire through CancelReloadAnim.
        /// </summary>
        private bool _reloadBlocks;
        /// <summary>
        /// Time and phase fraction at which a non-blocking reload was cut. LateUpdate freezes the
        /// animation at that fraction and fades it out.
        /// </summary>
        private float _reloadCancelAt = -10f;
        private float _reloadCancelU;
        /// <summary>
        /// Seconds over which a cancelled reload pose fades back to rest.
        /// </summary>
        private const float ReloadCancelFade = 0.12f;
        private GameObject _magOld, _magNew;
        /// <summary>
        /// Placeholder size; CreateMagazines replaces it from the gun's dimensions.
        /// </summary>
        private Vector3 _magSize = new Vector3(0.22f, 0.64f, 0.23f);
        private Vector3 _magSeat;
        /// <summary>
        /// Latch so the dropped magazine's release position, velocity and rotation are captured
        /// once per reload. StartReload, the no-reload branch and OnDisable clear it.
        /// </summary>
        private bool _magReleased;
        private Vector3 _magRelPos;
        private Quaternion _magRelRot = Quaternion.identity;
        private Vector3 _magRelVel;
        private Mesh _magMesh;
        /// <summary>
        /// Camera-space offsets. The gun shifts by ReloadOffset in proportion to the reload weight,
        /// the left hand rests at LeftHiddenHand when not in use, and the arm is rotated from
        /// LeftShoulder toward the hand.
        /// </summary>
        internal static readonly Vector3 ReloadOffset = new Vector3(-0.06f, 0.12f, 0f);
        internal static readonly Vector3 LeftHiddenHand = new Vector3(-0.3f, -1.15f, 0.5f);
        internal static readonly Vector3 LeftShoulder = new Vector3(-0.55f, -1.25f, 0.05f);
        /// <summary>
        /// Reload rotation in degrees, multiplied by the reload gun weight in LateUpdate.
        /// </summary>
        internal const float ReloadPitch = -40f;
        internal const float ReloadYaw = 0f;
        internal const float ReloadRoll = -60f;
        /// <summary>
        /// Reload phases are fractions u in [0,1] of the reload duration and must stay in ascending
        /// order. HandUpStart overlaps the end of MagOutEnd.
        /// </summary>
        private const float MagOutStart = 0.12f;
        /// <summary>
        /// Timeline: the old magazine slides out from 0.12 to 0.24 and then falls. The hand rises
        /// with the new one from 0.20 to 0.46, pushes it in by 0.60, holds with a small bump until
        /// 0.70, and withdraws by 0.94. For a 1 s reload the slide runs from 0.12 s to 0.24 s.
        /// </summary>
        private const float MagOutEnd = 0.24f;
        private const float HandUpStart = 0.20f;
        private const float HandUpEnd = 0.46f;
        private const float InsertEnd = 0.60f;
        private const float HandAwayStart = 0.70f;
        private const float HandAwayEnd = 0.94f;

        /// <summary>
        /// Builds the replacement once for a host revolver. If weaponAssets has no first part it
        /// only logs and returns, leaving _ready false. Otherwise it creates all objects under
        /// _root, picks the ability, and ends by applying visibility for the current mode state.
        /// </summary>
        public void Init(Revolver rev, string variantKey, AvatarAssets weaponAssets, AvatarAssets avatar)
        {
            _rev = rev;
            _variantKey = variantKey;

            // The key combines the host object's name and the variant, so the same revolver name
            // with another variant is dumped again.
            var dumpKey = rev.gameObject.name + "/" + variantKey;
            if (Dumped.Add(dumpKey))
            {
                DumpHierarchy(rev, variantKey);
            }

            // Only the first part of the weapon assets is used as the gun model.
            _gunPart = weaponAssets != null ? weaponAssets.First : null;
            if (_gunPart == null)
            {
                Plugin.Log.LogWarning($"[{dumpKey}] 무기 모델 없음 → 교체 안 함");
                return;
            }

            // 원본 렌더러/캔버스를 숨길 목록에 모으고, ULTRAKILL/Master 셰이더를 쓰는
            // SkinnedMeshRenderer의 재질을 우리 머티리얼의 바탕으로 쓴다.
            Material sourceMat = null, fallbackMat = null;
            // Starts as the revolver's own layer and is replaced by the layer of the renderer
            // whose material is chosen. Every created object uses it.
            var layer = rev.gameObject.layer;
            foreach (var r in rev.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers of other types, such as particles or lines, are left alone and stay
                // visible.
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer || r is SpriteRenderer)) continue;
                _hiddenRenderers.Add(r);
                var m = r.sharedMaterial;
                // Sprites are hidden but never used as the material source.
                if (m == null || r is SpriteRenderer) continue;
                // The first skinned mesh renderer whose shader name has the given prefix wins.
                // Otherwise the first skinned material of any shader is kept as a fallback, and
                // sourceMat can still end up null.
                if (sourceMat == null && r is SkinnedMeshRenderer && m.shader != null
                    && m.shader.name.StartsWith("ULTRAKILL/Master"))
                {
                    sourceMat = m;
                    layer = r.gameObject.layer;
                }
                else if (fallbackMat == null && r is SkinnedMeshRenderer)
                {
                    fallbackMat = m; // 대체 재질
                }
            }
            if (sourceMat == null) sourceMat = fallbackMat;
            _hiddenCanvases.AddRange(rev.GetComponentsInChildren<Canvas>(true));

            _root = new GameObject("RobloxWeapon_" + variantKey);
            _root.layer = layer;
            // Parented without keeping world position, so the root moves with the revolver;
            // LateUpdate later sets the gun's world pose directly.
            _root.transform.SetParent(rev.transform, false);
            _gunBaseColor = _gunPart.Tint;
            _gunMat = ViewAnim.MakeMaterial(sourceMat, _gunPart.Texture, _gunBaseColor, "RobloxGunMat");
            // When the grip is found at +X, the mesh goes into a child rotated 180° about Y, so
            // that the grip ends up at -X like an unflipped model.
            var flip = GripAtPlusX(_gunPart.Mesh, _gunPart.Size);
            Vector3 tipCenter;
            if (flip)
            {
                _gunObj = new GameObject("Gun");
                _gunObj.layer = layer;
                _gunObj.transform.SetParent(_root.transform, false);
                var mesh = ViewAnim.MakeMeshObject("GunMesh", _gunObj.transform, layer, _gunPart.Mesh, _gunMat);
                mesh.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                // The min-X end cap of the raw mesh becomes the +X tip after the 180° Y rotation,
                // which maps (x,y,z) to (-x,y,-z).
                var c = EndCapCenter(_gunPart.Mesh, _gunPart.Size, false);
                tipCenter = new Vector3(-c.x, c.y, -c.z);
            }
            else
            {
                _gunObj = ViewAnim.MakeMeshObject("Gun", _root.transform, layer, _gunPart.Mesh, _gunMat);
                tipCenter = _gunPart.MaxXCapCenter;
            }

            var muzzle = new GameObject("Muzzle");
            muzzle.transform.SetParent(_gunObj.transform, false);
            // The muzzle sits 0.05 units past the tip along +X, in the Gun object's local space.
            muzzle.transform.localPosition = tipCenter + new Vector3(0.05f, 0f, 0f);
            _muzzle = muzzle.transform;

            _gripLocal = new Vector3(-_gunPart.Size.x * 0.38f, -_gunPart.Size.y * 0.15f, 0f);
            // Runs after _gripLocal is set, because the magazine seat is aligned to the grip x.
            CreateMagazines(sourceMat, layer, flip);

            // 팔: 아바타의 팔 에셋(모델/질감/길이)
            if (avatar != null && avatar.Parts.TryGetValue(Plugin.Instance.PArmPart.Value, out var armPart))
            {
                // Example: a part sized (1, 2, 1) gives a half length of 1.
                _armHalfLen = Mathf.Max(armPart.Size.x, Mathf.Max(armPart.Size.y, armPart.Size.z)) * 0.5f;
                var baseMat = ViewAnim.MakeMaterial(sourceMat, armPart.Texture, Color.white, "RobloxRightArmMat");
                _armObj = ViewAnim.MakeMeshObject("RightArm", _root.transform, layer, armPart.Mesh, baseMat);
            }

            // Both added sources are 2D. When the host has an AudioSource, they reuse its mixer
            // group so the game's volume settings apply.
            var src = rev.GetComponent<AudioSource>();
            _aud = _root.AddComponent<AudioSource>();
            _aud.playOnAwake = false;
            _aud.spatialBlend = 0f;
            // Separate looping source for the charge hum, so one-shot sounds on _aud do not stop
            // it.
            _chargeAud = _root.AddComponent<AudioSource>();
            _chargeAud.playOnAwake = false;
            _chargeAud.spatialBlend = 0f;
            _chargeAud.loop = true;
            if (src != null)
            {
                _aud.outputAudioMixerGroup = src.outputAudioMixerGroup;
                _chargeAud.outputAudioMixerGroup = src.outputAudioMixerGroup;
            }
            Plugin.Log.LogInfo($"[{dumpKey}] Roblox 권총 부착 (자체 애니메이션): gunVariation={rev.gunVariation}, alt={rev.altVersion}, layer={layer}, " +
                $"revLossyScale={rev.transform.lossyScale}, grip={_gripLocal}, muzzle={_muzzle.localPosition}, " +
                $"sourceMat={(sourceMat != null ? sourceMat.name + "/" + sourceMat.shader.name : "null")}, " +
                $"gunShots={(rev.gunShots != null ? rev.gunShots.Length : 0)}, beam={(rev.revolverBeam != null ? rev.revolverBeam.name : "null")}, " +
                $"beamSuper={(rev.revolverBeamSuper != null ? rev.revolverBeamSuper.name : "null")}, chargingSound={DescribeObj(rev.chargingSound)}, " +
                $"chargedSound={DescribeObj(rev.chargedSound)}, superGunSound={DescribeObj(rev.superGunSound)}");

            _hud = GunHud.Create(_root.transform, layer, "권총");
            int v = rev.gunVariation;
            // gunVariation 1 always gives Cola and 2 always gives Ricochet. Any other value uses
            // the config, for example Burst gives Ability.Burst and any unlisted mode falls back
            // to Fan.
            _ability = v == 1 ? Ability.Cola
                     : v == 2 ? Ability.Ricochet
                     : Plugin.Instance.PRightClickMode.Value switch
                     {
                         RightClickMode.Charge => Ability.Charge,
                         RightClickMode.Burst => Ability.Burst,
                         _ => Ability.Fan
                     };
            if (_ability == Ability.Cola)
                BloxyCola.Prepare(rev.coin, _gunMat);
            Plugin.Log.LogInfo($"[{dumpKey}] 우클릭 능력 = {_ability}" + (rev.gunVariation == 1 ? ", coin=" + (rev.coin != null ? rev.coin.name : "null") : ""));

            // Created after _root exists, because it is given the root's transform.
            _hider = new HostHider(_rev, _root.transform);

            _ready = true;
            // Init counts as a draw, so input waits and the draw-in animation plays right away.
            _drawStart = Time.time;
            ApplyVisibility(IsActive());
        }

        // 권총 모델의 방향을 양 끝(X 폭의 20%) 구간의 최저 y로 판정한다.
        // +X 끝이 더 아래로 내려가 있으면 손잡이가 +X 쪽이므로 180도 뒤집는다.
        private static bool GripAtPlusX(Mesh mesh, Vector3 size)
        {
            // An empty mesh is never flipped. Example: with x from -1 to 1, the band is 0.4 wide,
            // so the lowest y among points at x ≤ -0.6 is compared with the lowest y among points
            // at x ≥ 0.6.
            var verts = mesh.vertices;
            if (verts.Length == 0) return false;
            float xMin = float.MaxValue, xMax = float.MinValue;
            foreach (var v in verts) { xMin = Mathf.Min(xMin, v.x); xMax = Mathf.Max(xMax, v.x); }
            float band = (xMax - xMin) * 0.20f;
            float bottomAtMin = float.MaxValue, bottomAtMax = float.MaxValue;
            foreach (var v in verts)
            {
                if (v.x <= xMin + band) bottomAtMin = Mathf.Min(bottomAtMin, v.y);
                if (v.x >= xMax - band) bottomAtMax = Mathf.Min(bottomAtMax, v.y);
            }
            // The +X end must be lower by more than 10% of the model height; this margin stops
            // nearly level models from flipping.
            bool flip = bottomAtMax < bottomAtMin - size.y * 0.1f;
            Plugin.Log.LogInfo($"권총 모델 방향: -X 끝 최저 y={bottomAtMin:F2}, +X 끝 최저 y={bottomAtMax:F2} → 손잡이 {(flip ? "+X (180도 뒤집음)" : "-X")}");
            return flip;
        }

        // 끝 덮개의 실제 점들 평균(상자 중심이 아니다).
        private static Vector3 EndCapCenter(Mesh mesh, Vector3 size, bool max)
        {
            // Takes the extreme x and averages every vertex within tolerance of it. Example: a
            // width of 2 gives tol = max(0.01, 0.1) = 0.1.
            var verts = mesh.vertices;
            float extreme = max ? float.MinValue : float.MaxValue;
            foreach (var v in verts) extreme = max ? Mathf.Max(extreme, v.x) : Mathf.Min(extreme, v.x);
            float tol = Mathf.Max(0.01f, size.x * 0.05f);
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (var v in verts)
            {
                if (max ? v.x >= extreme - tol : v.x <= extreme + tol) { sum += v; n++; }
            }
            // If no vertex falls in the band, it returns the extreme x at y = z = 0.
            return n > 0 ? sum / n : new Vector3(extreme, 0f, 0f);
        }

        /// <summary>
        /// Produces log text: "null", "destroyed", or the type name followed by ":name" for Unity
        /// objects.
        /// </summary>
        private static string DescribeObj(object o)
        {
            if (o == null) return "null";
            // Unity는 파괴된 오브젝트를 "== null"로 null 취급한다
            var uo = o as UnityEngine.Object;
            // The cast to object tests the actual reference; Unity's overloaded == then reports a
            // destroyed object as null.
            if ((object)uo != null && uo == null) return "destroyed";
            return o.GetType().Name + (uo != null ? ":" + uo.name : "");
        }

        /// <summary>
        /// Re-enabling restarts the draw delay and drops any burst or charge, so nothing fires the
        /// moment the gun returns.
        /// </summary>
        private void OnEnable()
        {
            _drawStart = Time.time;
            _burstRemaining = 0;
            CancelCharge();
            if (_ready) ApplyVisibility(IsActive());
        }

        /// <summary>
        /// Releases every static slot this instance holds and hides both magazines, so another
        /// pistol or the arm owner is not left pointing at a disabled gun.
        /// </summary>
        private void OnDisable()
        {
            CancelCharge();
            _fanning = false;
            _fanWeight = 0f;
            if (LeftHolder == this) LeftHolder = null;
            if (ActivePistol == this) ActivePistol = null;
            _reloadPending = -1f;
            _magReleased = false;
            if (_magOld != null) _magOld.SetActive(false);
            if (_magNew != null) _magNew.SetActive(false);
            _twirlAngle = 0f;
            _twirlRecover = false;
            if (ActiveMarksman == this) ActiveMarksman = null;
        }

        private bool IsActive()
        {
            // Both the plugin toggle and ModeManager.IsActive must be true.
            return Plugin.Instance.PEnabled.Value && ModeManager.IsActive;
        }

        // 숨길 때는 원본 루트 아래 모든 렌더러/캔버스와 원본 Revolver를 끈다.
        // Roblox 모드가 꺼지면 원본을 다시 켠다.
        private void ApplyVisibility(bool active)
        {
            // Runs every frame from Update; the checks below write only when a value would change.
            if (_hider != null) _hider.Apply(active);
            foreach (var r in _hiddenRenderers)
                if (r != null) r.forceRenderingOff = active;
            foreach (var c in _hiddenCanvases)
                if (c != null && c.enabled == active) c.enabled = !active;
            // The host Revolver is disabled while active, so its own firing does not run alongside
            // this component's.
            if (_rev != null && _rev.enabled == active) _rev.enabled = !active;
            if (_root != null && _root.activeSelf != active) _root.SetActive(active);
        }

        private void Update()
        {
            // Called before the _ready check, so the runner is ensured even when Init found no
            // model.
            RobloxModeRunner.EnsureExists();
            if (!_ready) return;
            bool active = IsActive();
            if (_hider != null) _hider.Tick();
            ApplyVisibility(active);
            // The Cola instance claims ActiveMarksman only while active and releases it only if it
            // still holds it, so another instance's claim is not cleared.
            if (active && _ability == Ability.Cola) ActiveMarksman = this;
            else if (ActiveMarksman == this) ActiveMarksman = null;

            if (active) ActivePistol = this;
            else if (ActivePistol == this) ActivePistol = null;

            // Visibility and slots are updated even when inactive, but input and charge feedback
            // are not.
            if (!active) return;
            HandleInput();
            UpdateChargeFeedback();
        }

        // ---------------- 입력/능력 ----------------

        private void HandleInput()
        {
            var p = Plugin.Instance;
            // Nothing happens while the game is paused at time scale 0.
            if (Time.timeScale <= 0f) return;
            // Input waits for the drawing animation to reach 60% of its duration. For example, a
            // 0.5 s draw gives 0.3 s.
            if (Time.time - _drawStart < p.PDrawDuration.Value * 0.6f) return;
            // Uses the revolver's own gc field, or the GunControl singleton when that field is
            // null.
            var gc = _rev.gc != null ? _rev.gc : MonoSingleton<GunControl>.Instance;
            // Charging is cancelled while weapon control is deactivated, so a held charge cannot
            // survive it.
            if (gc != null && !gc.activated)
            {
                CancelCharge();
                return;
            }

            var input = MonoSingleton<InputManager>.Instance;
            if (input == null) return;
            // Input is blocked during a blocking reload and while a ricochet reload is queued.
            if (ReloadBlocking || _reloadPending >= 0f) return;

            bool fire1Down = input.InputSource.Fire1.WasPerformedThisFrame;
            bool fire2Down = input.InputSource.Fire2.WasPerformedThisFrame;
            bool fire2Held = input.InputSource.Fire2.IsPressed;

            // A handler that returns true consumes the frame, so primary fire is skipped for it.
            switch (_ability)
            {
                case Ability.Charge:
                    if (HandleChargeShot(p, fire2Down, fire2Held)) return;
                    break;
                case Ability.Ricochet:
                    if (HandleRicochet(p, fire2Down, fire2Held)) return;
                    break;
                case Ability.Cola:
                    if (fire2Down) TryThrowCola();
                    break;
                case Ability.Fan:
                    if (HandleFan(p, fire2Held)) return;
                    break;
                case Ability.Burst:
                    // Example with count 3, interval 0.1 and cooldown 0.5 started at t: shots land
                    // at about t, t+0.1 and t+0.2 (each one frame late), and primary fire is held
                    // until about t+0.7.
                    if (_burstRemaining > 0)
                    {
                        if (Time.time >= _nextBurstShotTime)
                        {
                            Fire();
                            _burstRemaining--;
                            _nextBurstShotTime = Time.time + p.PBurstInterval.Value;
                            if (_burstRemaining == 0)
                                _nextShotTime = Time.time + p.PBurstCooldown.Value;
                        }
                        return;
                    }
                    // Starting a burst only arms it. The first shot fires on the next frame,
                    // because _nextBurstShotTime equals the current time.
                    if (fire2Down && p.PBurstCount.Value > 0 && Time.time >= _nextShotTime)
                    {
                        _burstRemaining = p.PBurstCount.Value;
                        _nextBurstShotTime = Time.time;
                        return;
                    }
                    break;
            }

            if (Time.time < _nextShotTime) return;
            if (fire1Down)
            {
                Fire();
                // Alt versions use their own fire interval.
                _nextShotTime = Time.time + (_rev.altVersion ? p.PAltFireInterval.Value : p.PFireInterval.Value);
            }
        }

        /// <summary>
        /// Returns true whenever it owns the frame: while charging, on release, and on the frame a
        /// charge starts.
        /// </summary>
        private bool HandleChargeShot(Plugin p, bool fire2Down, bool fire2Held)
        {
            if (_charging)
            {
                if (fire2Held)
                {
                    // Charge is recomputed only while the button is held, so on release the last
                    // held value decides. Example: PChargeTime 1.5 s held for 0.75 s gives 0.5;
                    // the 0.05 floor keeps a zero setting from dividing by zero.
                    _charge = Mathf.Clamp01((Time.time - _chargeStart) / Mathf.Max(0.05f, p.PChargeTime.Value));
                    if (_charge >= 1f && !_chargedNotified)
                    {
                        _chargedNotified = true;
                        PlayOneShot(_rev.chargedSound, 0.6f, 1.15f);
                    }
                    return true;
                }
                // A release before full charge fires nothing, sets no cooldown, and still consumes
                // the frame.
                bool ready = _charge >= 1f;
                CancelCharge();
                if (ready)
                {
                    FireSuper(0);
                    _superReadyTime = Time.time + p.PSuperCooldown.Value;
                    // After a super, primary fire waits twice the normal interval.
                    _nextShotTime = Time.time + p.PFireInterval.Value * 2f;
                }
                return true;
            }
            if (fire2Held && Time.time >= _superReadyTime)
            {
                StartCharge();
                return true;
            }
            return false;
        }

        // 리코셰: 충전샷 변형. 완충 후 놓으면 튕기는 슈퍼 광선을 쏘고, 회전이 끝난 뒤 재장전한다.
        private bool HandleRicochet(Plugin p, bool fire2Down, bool fire2Held)
        {
            // Unlike the charge shot, charge is updated before the held check, so the release
            // frame judges the final elapsed time.
            if (_charging)
            {
                _charge = Mathf.Clamp01((Time.time - _chargeStart) / Mathf.Max(0.05f, p.SChargeTime.Value));
                if (fire2Held)
                {
                    if (_charge >= 1f && !_chargedNotified)
                    {
                        _chargedNotified = true;
                        PlayOneShot(_rev.chargedSound, 0.6f, 1.2f);
                    }
                    return true;
                }
                bool ready = _charge >= 1f;
                CancelCharge();
                if (ready)
                {
                    // At least one bounce is requested, so FireSuper always sets ricochetAmount on
                    // this path.
                    FireSuper(Mathf.Max(1, p.SMaxBounces.Value));
                    _superReadyTime = Time.time + p.SCooldown.Value;
                    _nextShotTime = Time.time + p.PFireInterval.Value * 2f;
                    if (p.PReloadAnim.Value && p.SReloadTime.Value > 0.05f)
                        _reloadPending = p.SReloadTime.Value;
                }
                return true;
            }
            if (fire2Held && Time.time >= _superReadyTime)
            {
                StartCharge();
                return true;
            }
            return false;
        }

        // ---------------- 재장전 애니메이션 ----------------

        private bool Reloading => Time.time < _reloadEnd;
        /// <summary>
        /// A reload started in the future already counts as Reloading, because only the end time is
        /// compared.
        /// </summary>
        private bool ReloadBlocking => _reloadBlocks && Reloading;

        // 발사를 막지 않는 재장전만 중단한다
        private void CancelReloadAnim()
        {
            // Blocking reloads are never cut. Example: start 10, end 11 and a shot at 10.3 give
            // _reloadCancelU = 0.3, and the end moves to 10.3 so Reloading turns false at once.
            if (!Reloading || _reloadBlocks) return;
            float dur = Mathf.Max(0.01f, _reloadEnd - _reloadStart);
            _reloadCancelU = Mathf.Clamp01((Time.time - _reloadStart) / dur);
            _reloadCancelAt = Time.time;
            _reloadEnd = Time.time;
        }

        /// <summary>
        /// startAt may be in the future. LateUpdate shows no reload pose until Time.time reaches
        /// it, while Reloading is already true.
        /// </summary>
        private void StartReload(float startAt, float duration, bool blocks)
        {
            _reloadStart = startAt;
            _reloadEnd = startAt + Mathf.Max(0.05f, duration);
            _reloadBlocks = blocks;
            _reloadCancelAt = -10f;
            _magReleased = false;
            // Only blocking reloads push primary fire back to the reload's end, and this never
            // shortens an existing delay.
            if (blocks) _nextShotTime = Mathf.Max(_nextShotTime, _reloadEnd);
        }

        private bool HandleFan(Plugin p, bool fire2Held)
        {
            // Any reload, blocking or not, stops both continuing and starting a fan.
            if (Reloading) return true; // 재장전 중에는 패닝 시작도 막는다

            if (_fanning)
            {
                int max = Mathf.Max(1, p.PFanShots.Value);
                // Each fan shot waits at least 0.02 s. Releasing the button or reaching the limit
                // ends the fan on the following frame.
                if (fire2Held && _fanShots < max)
                {
                    if (Time.time >= _nextFanTime)
                    {
                        FireFan(p);
                        _fanShots++;
                        _nextFanTime = Time.time + Mathf.Max(0.02f, p.PFanInterval.Value);
                    }
                    return true;
                }
                _fanning = false;
                // Releasing before the first shot ends the fan with no reload.
                if (_fanShots > 0)
                    StartReload(Mathf.Max(Time.time, _fanLastShot + 0.08f), FanReloadTime(p, _fanShots), true);
                return true;
            }
            if (fire2Held && Time.time >= _nextShotTime)
            {
                _fanning = true;
                _fanShots = 0;
                _nextFanTime = Time.time;
                return true;
            }
            return false;
        }

        private void FireFan(Plugin p)
        {
            var cam = ViewAnim.CamTransform();
            if (cam == null) return;
            // Each shot is offset by random pitch and yaw within ±spread degrees from the camera
            // aim.
            float s = p.PFanSpread.Value;
            Quaternion aim = cam.rotation * Quaternion.Euler(
                UnityEngine.Random.Range(-s, s), UnityEngine.Random.Range(-s, s), 0f);
            var b = SpawnBeam(_rev.revolverBeam, cam, aim);
            // The glass ray follows the same random aim as the beam.
            if (p.PFanBreakGlass.Value)
                BreakGlassAlong(cam.position, aim * Vector3.forward);
            if (b != null)
            {
                var rb = b.GetComponent<RevolverBeam>();
                // The fan multiplier comes on top of the multipliers SpawnBeam has already
                // applied.
                if (rb != null) rb.damage *= p.PFanDamage.Value;
            }
            if (_rev.gunShots != null && _rev.gunShots.Length > 0)
                PlayOneShot(_rev.gunShots[UnityEngine.Random.Range(0, _rev.gunShots.Length)],
                    0.5f, p.PPitch.Value * UnityEngine.Random.Range(1f, 1.12f));
            var camCtrl = MonoSingleton<CameraController>.Instance;
            if (camCtrl != null) camCtrl.CameraShake(p.PShake.Value * 1.3f);
            // Lighter recoil than a normal shot: scale 0.8 and amount 0.7.
            Kick(0.8f, 0.7f);
            _fanLastShot = Time.time;
        }

        // 패닝 후 재장전 시간: 1발이면 FanReloadMin, FanShots발이면 FanReload로 선형 보간
        internal static float FanReloadTime(Plugin p, int shots)
        {
            // Example: 6 max shots, a minimum of 0.4 and a full reload of 1.2. One shot gives t 0
            // and 0.4 s; three shots give t 0.4 and 0.72 s; six give 1.2 s. With a limit of 1, t
            // is 1, and the result is never below 0.1 s.
            int max = Mathf.Max(1, p.PFanShots.Value);
            float t = max > 1 ? Mathf.Clamp01((shots - 1f) / (max - 1f)) : 1f;
            return Mathf.Max(0.1f, Mathf.Lerp(p.PFanReloadMin.Value, p.PFanReload.Value, t));
        }

        // 재장전 중 권총 자세 가중치: [0,0.14]에서 올라왔다가 [0.84,1.0]에서 내린다.
        internal static float ReloadGunWeight(float u)
        {
            // LateUpdate calls it with the live phase or the frozen cancel phase and multiplies
            // the result by the fade.
            return ViewAnim.SmoothStep(u / 0.14f) * (1f - ViewAnim.SmoothStep((u - 0.84f) / 0.16f));
        }

        // 탄창이 끼워지는 순간의 찰칵 요동
        internal static float ReloadSeatBump(float u)
        {
            // The bump spans 12% of the reload after insertion, u in (0.60, 0.72), and peaks at 1
            // at u = 0.66.
            float t = (u - InsertEnd) / 0.12f;
            if (t <= 0f || t >= 1f) return 0f;
            return Mathf.Sin(t * Mathf.PI);
        }

        // 두 탄창: 손잡이 밑바닥에 맞춘 블록 메시
        private void CreateMagazines(Material sourceMat, int layer, bool flip)
        {
            // If no vertex falls near the grip x, the grip bottom defaults to half the model
            // height below the center.
            var vs = _gunPart.Size;
            // 손잡이 위치 근처 점들의 최저 y를 손잡이 밑바닥으로 쓴다
            float gripX = _gripLocal.x, gripBottom = -vs.y * 0.5f;
            var verts = _gunPart.Mesh.vertices;
            float bottom = float.MaxValue;
            foreach (var v0 in verts)
            {
                // Vertices are mirrored in the same way as the flipped mesh child, so x is
                // compared in the Gun object's frame.
                var v = flip ? new Vector3(-v0.x, v0.y, -v0.z) : v0;
                // Only vertices within 12% of the width from the grip x count.
                if (Mathf.Abs(v.x - gripX) < vs.x * 0.12f && v.y < bottom) bottom = v.y;
            }
            if (bottom < float.MaxValue) gripBottom = bottom;

            // Example: a model sized (2, 1.4, 0.4) gives a magazine of (0.28, 0.77, 0.22); each
            // axis is kept between its clamp limits.
            _magSize = new Vector3(
                Mathf.Clamp(vs.x * 0.14f, 0.12f, 0.35f),
                Mathf.Clamp(vs.y * 0.55f, 0.30f, 1.0f),
                Mathf.Clamp(vs.z * 0.55f, 0.12f, 0.35f));
            // The magazine center sits half its height above the grip bottom, less 0.02, so the
            // block fills the grip and its bottom sticks out 0.02 below.
            _magSeat = new Vector3(gripX, gripBottom + _magSize.y * 0.5f - 0.02f, 0f);

            // The last AddBox argument picks material slot 0 (body) or 1 (bullet), matching the
            // order of mats below.
            var b = new BlockMeshBuilder(2);
            b.AddBox(Vector3.zero, _magSize, 0); // 몸통
            // 상단 탄환(다른 색)과 아래 플레이트(몸통 색)
            b.AddBox(new Vector3(0f, _magSize.y * 0.5f + 0.03f, 0f), new Vector3(_magSize.x * 0.55f, 0.08f, _magSize.z * 0.45f), 1);
            b.AddBox(new Vector3(0f, -_magSize.y * 0.5f - 0.02f, 0f), new Vector3(_magSize.x * 1.25f, 0.05f, _magSize.z * 1.2f), 0);
            _magMesh = b.Build("RobloxMagMesh");
            // A white texture lets the material color alone set the tint.
            var tex = Texture2D.whiteTexture;
            var mats = new[]
            {
                ViewAnim.MakeMaterial(sourceMat, tex, new Color(0.17f, 0.17f, 0.19f, 1f), "RobloxMagBody"),
                ViewAnim.MakeMaterial(sourceMat, tex, new Color(0.95f, 0.72f, 0.25f, 1f), "RobloxMagBullet")
            };
            // Both magazines share one mesh and one material array, and MakeMag leaves them
            // inactive until a reload places them.
            _magOld = MakeMag("MagOld", layer, mats);
            _magNew = MakeMag("MagNew", layer, mats);
            Plugin.Log.LogInfo($"[{_variantKey}] 탄창 블록: size={_magSize}, seat={_magSeat}, 손잡이 밑바닥 y={gripBottom:F2}");
        }

        private GameObject MakeMag(string name, int layer, Material[] mats)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(_root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = _magMesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Shadows are off in both directions for the view-model blocks.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.sharedMaterials = mats;
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Positions and rotations are given in camera space and turned into world space here; the
        /// magazine is activated only when first placed.
        /// </summary>
        private static void PlaceMag(GameObject mag, Transform cam, Vector3 centerCam, Quaternion rotCam, float s)
        {
            if (!mag.activeSelf) mag.SetActive(true);
            mag.transform.position = cam.TransformPoint(centerCam);
            mag.transform.rotation = cam.rotation * rotCam;
            ViewAnim.SetWorldScale(mag.transform, s);
        }

        // 탄창/왼손을 권총 프레임에서 배치한다. leftHand/leftOn은 왼팔 배치에 넘긴다.
        private void UpdateMagazines(Transform cam, Transform gt, float s, float u, float fade,
            out Vector3 leftHand, out bool leftOn)
        {
            // Defaults cover the early returns: hand hidden and arm off.
            leftHand = LeftHiddenHand;
            leftOn = false;
            if (_magOld == null || _magNew == null) return;
            // A negative u means no reload. Both magazines are hidden and the release latch is
            // reset for the next one.
            if (u < 0f)
            {
                if (_magOld.activeSelf) _magOld.SetActive(false);
                if (_magNew.activeSelf) _magNew.SetActive(false);
                _magReleased = false;
                return;
            }

            // 취소되면 잘린 길이를 전체 길이로 환산한다
            float dur = Mathf.Max(0.05f, _reloadEnd - _reloadStart);
            if (_reloadCancelAt > _reloadStart)
                dur = Mathf.Max(0.05f, _reloadCancelAt - _reloadStart) / Mathf.Max(0.01f, _reloadCancelU);

            float mh = _magSize.y * s;
            // The gun's rotation in camera space; drop is the gun's own down axis in that space.
            var gunRot = Quaternion.Inverse(cam.rotation) * gt.rotation; // 권총 프레임
            Vector3 drop = gunRot * Vector3.down;
            Vector3 seatCam = cam.InverseTransformPoint(gt.TransformPoint(_magSeat)); // 끼워진 탄창

            // 현재 탄창: 빠져나온 뒤 중력으로 떨어진다(페이드 중에는 숨김)
            bool magFading = fade < 1f;
            // During a cancel fade the old magazine is hidden rather than animated.
            if (magFading || u < MagOutStart)
            {
                if (_magOld.activeSelf) _magOld.SetActive(false);
            }
            else if (u < MagOutEnd)
            {
                // t² eases the slide in; it covers 1.05 magazine heights along the gun's down
                // axis.
                float t = (u - MagOutStart) / (MagOutEnd - MagOutStart);
                PlaceMag(_magOld, cam, seatCam + drop * (mh * 1.05f * t * t), gunRot, s);
            }
            else // 낙하(중력)
            {
                if (!_magReleased)
                {
                    _magReleased = true;
                    _magRelPos = seatCam + drop * (mh * 1.05f);
                    // The slide moves 1.05·mh·t² over dur·0.12 seconds, so its end speed is
                    // 2.1·mh/(dur·0.12); the fall starts at half of that.
                    _magRelVel = drop * (2.1f * mh / Mathf.Max(0.02f, dur * 0.12f) * 0.5f);
                    _magRelRot = Quaternion.Inverse(cam.rotation) * gt.rotation;
                }
                // Seconds since release, taken from reload time rather than frame time.
                float dt = (u - MagOutEnd) * dur; // 경과 초
                // Gravity acts along camera-space -y at 4.5 per second squared.
                var pos = _magRelPos + _magRelVel * dt + new Vector3(0f, -4.5f * dt * dt, 0f);
                // The falling magazine disappears after 0.6 s or once it drops below -1.3 in
                // camera space.
                if (dt > 0.6f || pos.y < -1.3f)
                {
                    if (_magOld.activeSelf) _magOld.SetActive(false);
                }
                else
                {
                    // The falling magazine spins at 420° per second around its local z axis.
                    PlaceMag(_magOld, cam, pos, _magRelRot * Quaternion.Euler(0f, 0f, 420f * dt), s);
                }
            }

            // 새 탄창: 왼손이 올라와 아래에서 끼우고 물러난다
            Vector3 seatTop = seatCam + drop * (mh * 0.5f + 0.012f);   // 장전 시작(권총 밑바닥 바로 아래)
            // The hand first aims 1.1 magazine heights below the insertion point, then rises into
            // it.
            Vector3 up = seatTop + drop * (mh * 1.1f) + new Vector3(-0.03f, 0f, -0.02f); // 손 목표
            Vector3 hand;
            if (u < HandUpStart) hand = LeftHiddenHand;
            else if (u < HandUpEnd) hand = Vector3.Lerp(LeftHiddenHand, up, ViewAnim.EaseOutCubic((u - HandUpStart) / (HandUpEnd - HandUpStart)));
            else if (u < InsertEnd) hand = Vector3.Lerp(up, seatTop, ViewAnim.SmoothStep((u - HandUpEnd) / (InsertEnd - HandUpEnd)));
            else if (u < HandAwayStart) hand = seatTop - drop * (0.012f * Mathf.Sin((u - InsertEnd) / (HandAwayStart - InsertEnd) * Mathf.PI));
            else hand = Vector3.Lerp(seatTop, LeftHiddenHand, ViewAnim.SmoothStep((u - HandAwayStart) / (HandAwayEnd - HandAwayStart)));
            if (fade < 1f) hand = Vector3.Lerp(LeftHiddenHand, hand, fade); // 왼손도 같이 페이드

            if (u >= HandUpStart && u < InsertEnd)
                PlaceMag(_magNew, cam, hand - drop * (mh * 0.5f + 0.012f), Quaternion.Inverse(cam.rotation) * gt.rotation, s);
            else if (u >= InsertEnd && u < HandAwayStart && !magFading)
                PlaceMag(_magNew, cam, seatCam, Quaternion.Inverse(cam.rotation) * gt.rotation, s);
            else if (_magNew.activeSelf) _magNew.SetActive(false);

            leftHand = hand;
            // The left arm is used only strictly inside the hand-up to hand-away window.
            leftOn = u > HandUpStart && u < HandAwayEnd;
        }

        // 왼팔은 RobloxArm의 블록으로 그린다. 펀치 쪽이 잡고 있거나 블록이 없으면 넘긴다.
        private void UpdateLeftArm(Plugin p, Transform cam, Vector3 hand, bool on)
        {
            // The static ActiveArm is shared with the punch side. If it is holding, missing, or
            // its block is inactive, this pistol gives up the arm.
            var la = RobloxArm.ActiveArm;
            bool punchHeld = la != null && la.PunchRef != null && la.PunchRef.holding;
            if (!on || punchHeld || la == null
                || la.Block == null || !la.Block.gameObject.activeInHierarchy)
            {
                if (LeftHolder == this) LeftHolder = null; // 다른 권총이 이어받게 한다
                return;
            }

            LeftHolder = this;

            float scale = p.LArmWorldPerStud.Value;
            var rot = ViewAnim.ArmRotTowards(LeftShoulder, hand); // 손을 향해 회전
            // 펀치 중에는 펀치 자세 쪽으로 섞는다
            float k = la.PunchK;
            if (k > 0f)
            {
                la.GetPunchPose(out var punchHand, out var punchRot);
                hand = Vector3.LerpUnclamped(hand, punchHand, k);
                rot = Quaternion.Slerp(rot, punchRot, k);
            }
            // The arm is placed by its hand point using the arm's own half length, scaled to world
            // units.
            ViewAnim.PlaceArmByHand(la.Block, cam, hand, rot, la.HalfLenStud * scale, scale);
            la.SyncHeldItem();
        }

        private void UpdateTwirl(Plugin p)
        {
            // Only Ricochet with twirl enabled spins; otherwise the state is reset so no stale
            // angle is left.
            if (_ability != Ability.Ricochet || !p.STwirl.Value)
            {
                _twirlAngle = 0f;
                _twirlRecover = false;
                return;
            }
            float dt = Time.deltaTime;
            if (_charging)
            {
                // 충전량에 따라 빨라지는 회전
                _twirlSpeed = 1200f * (_charge + 0.5f) * p.STwirlSpeed.Value;
                _twirlAngle += _twirlSpeed * dt;
                // Wraps while charging so the angle stays within one turn.
                if (_twirlAngle >= 360f) _twirlAngle -= 360f;
                _twirlRecover = true;
            }
            else if (_twirlRecover)
            {
                // 놓으면 마저 한 바퀴 돌고 제자리로
                _twirlAngle += _twirlSpeed * dt;
                // Recovery ends on the first frame past 360, snapping to 0; the overshoot is
                // dropped.
                if (_twirlAngle >= 360f) { _twirlAngle = 0f; _twirlRecover = false; }
            }
            else _twirlAngle = 0f;
        }

        private void StartCharge()
        {
            _charging = true;
            _chargeStart = Time.time;
            _charge = 0f;
            _chargedNotified = false;
            // Loops the host's charging clip at pitch 0.8; UpdateChargeFeedback raises the pitch
            // as charge grows.
            var clip = _rev.chargingSound;
            if (clip != null && _chargeAud != null)
            {
                _chargeAud.clip = clip;
                _chargeAud.volume = 0.35f;
                _chargeAud.pitch = 0.8f;
                _chargeAud.Play();
            }
        }

        private void CancelCharge()
        {
            _charging = false;
            _charge = 0f;
            _chargedNotified = false;
            // Clears the charge flags and stops only the charge hum; one-shot sounds on _aud keep
            // playing.
            if (_chargeAud != null && _chargeAud.isPlaying) _chargeAud.Stop();
        }

        private void UpdateChargeFeedback()
        {
            var p = Plugin.Instance;
            if (_chargeAud != null && _chargeAud.isPlaying)
                _chargeAud.pitch = Mathf.Lerp(0.8f, 1.6f, _charge);
            // Tinting needs a _Color property; without one, only the pitch feedback runs.
            if (_gunMat == null || !_gunMat.HasProperty("_Color")) return;
            Color c = _gunBaseColor;
            if (_charging)
            {
                var glowColor = _ability == Ability.Ricochet ? RicochetChargeColor : ChargeColor;
                // A partial charge blends linearly toward the glow color. A full charge pulses
                // between 0.5 and 1.0 at 25 radians per second.
                float glow = _charge >= 1f
                    ? 0.75f + 0.25f * Mathf.Sin(Time.time * 25f)
                    : _charge;
                c = Color.Lerp(_gunBaseColor, glowColor, glow);
            }
            else if (Time.time < _superReadyTime)
            {
                // During the super cooldown, Charge and Ricochet guns are dimmed to 60% with full
                // alpha.
                if (_ability == Ability.Charge || _ability == Ability.Ricochet)
                {
                    c = _gunBaseColor * 0.6f; c.a = 1f;
                }
            }
            // Written every frame, so the color returns to base as soon as no case applies.
            _gunMat.SetColor("_Color", c);
        }

        /// <summary>
        /// Accepts an AudioClip, an AudioSource (its clip is played), or a GameObject, which is
        /// instantiated at the camera. Any other type does nothing.
        /// </summary>
        private void PlayOneShot(object clipObj, float volume, float pitch)
        {
            // 파괴된 Unity 오브젝트는 "!= null" 검사에서 걸러진다
            var clip = clipObj as AudioClip;
            if (clip != null && _aud != null)
            {
                _aud.pitch = pitch;
                _aud.PlayOneShot(clip, volume);
            }
            else if (clipObj is AudioSource src && src != null && src.clip != null && _aud != null)
            {
                _aud.pitch = pitch;
                _aud.PlayOneShot(src.clip, volume);
            }
            else if (clipObj is GameObject go && go != null)
            {
                var cam = ViewAnim.CamTransform();
                Instantiate(go, cam != null ? cam.position : transform.position, Quaternion.identity);
            }
        }

        // 광선/슈퍼 공용: 원본 광선 프리팹을 띄우고 무기/시작점/데미지를 설정한다.
        private GameObject SpawnBeam(GameObject prefab, Transform cam)
            => SpawnBeam(prefab, cam, cam.rotation);

        /// <summary>
        /// Spawns at the camera with the given rotation. The visual start point uses the untwirled
        /// muzzle from the last LateUpdate, then the live muzzle, then the camera.
        /// </summary>
        private GameObject SpawnBeam(GameObject prefab, Transform cam, Quaternion rotation)
        {
            if (prefab == null) return null;
            var go = Instantiate(prefab, cam.position, rotation);
            var rb = go.GetComponent<RevolverBeam>();
            if (rb != null)
            {
                var gc = _rev.gc != null ? _rev.gc : MonoSingleton<GunControl>.Instance;
                if (gc != null) rb.sourceWeapon = gc.currentWeapon;
                rb.alternateStartPoint = _hasMuzzleRest ? _muzzleRest : (_muzzle != null ? _muzzle.position : cam.position);
                rb.gunVariation = _rev.gunVariation;
                // Multipliers compound on the prefab damage: global, then alt. Example: 1 × 1.5 ×
                // 2 gives 3.
                rb.damage *= Plugin.Instance.PDamageMultiplier.Value;
                if (_rev.altVersion) rb.damage *= Plugin.Instance.PAltDamageMultiplier.Value;
            }
            return go;
        }

        /// <summary>
        /// Cuts any non-blocking reload first, so shooting during a cola reload fades it out.
        /// </summary>
        private void Fire()
        {
            var p = Plugin.Instance;
            var cam = ViewAnim.CamTransform();
            if (cam == null) return;

            CancelReloadAnim();
            SpawnBeam(_rev.revolverBeam, cam);

            if (_rev.gunShots != null && _rev.gunShots.Length > 0)
            {
                // Assigning the clip and calling Play restarts _aud, so a new shot cuts off the
                // previous shot sound.
                _aud.clip = _rev.gunShots[UnityEngine.Random.Range(0, _rev.gunShots.Length)];
                _aud.volume = 0.55f;
                // Random pitch within ±5% of the base pitch.
                _aud.pitch = (_rev.altVersion ? p.PAltSoundPitch.Value : p.PPitch.Value) * UnityEngine.Random.Range(0.95f, 1.05f);
                _aud.Play();
            }

            var camCtrl = MonoSingleton<CameraController>.Instance;
            if (camCtrl != null) camCtrl.CameraShake(p.PShake.Value * (_rev.altVersion ? p.PAltShakeScale.Value : 1f));

            Kick(_rev.altVersion ? p.PAltRecoilScale.Value : 1f);
        }

        // 슈퍼 광선: 원본 슈퍼 광선 프리팹(없으면 일반 광선)에 데미지 배율을 곱하고,
        // bounces > 0이면 ricochetAmount로 튕김 횟수를 준다.
        private void FireSuper(int bounces)
        {
            var p = Plugin.Instance;
            var cam = ViewAnim.CamTransform();
            if (cam == null) return;

            // Uses the normal beam when the revolver has no super prefab.
            var b = SpawnBeam(_rev.revolverBeamSuper != null ? _rev.revolverBeamSuper : _rev.revolverBeam, cam);
            if (b != null)
            {
                var rb = b.GetComponent<RevolverBeam>();
                if (rb != null)
                {
                    // Applied after SpawnBeam, so super damage is prefab × global × (alt) × super.
                    rb.damage *= p.PSuperDamageMultiplier.Value;
                    if (bounces > 0) rb.ricochetAmount = bounces;
                }
            }

            // Falls back to the first normal shot sound, played lower and louder.
            if (_rev.superGunSound != null) PlayOneShot(_rev.superGunSound, 0.8f, p.PPitch.Value * 0.85f);
            else if (_rev.gunShots != null && _rev.gunShots.Length > 0) PlayOneShot(_rev.gunShots[0], 0.9f, p.PPitch.Value * 0.7f);

            var camCtrl = MonoSingleton<CameraController>.Instance;
            if (camCtrl != null) camCtrl.CameraShake(p.PShake.Value * 4f);
            Kick(p.PSuperRecoilScale.Value);
            _lastSuperFire = Time.time;
        }

        // ---------------- 패닝 탄의 유리/약한 벽 파괴 ----------------
        private static bool _glassLogged;

        // 유리와 약한 파괴 가능 오브젝트는 깨고 지나가며, 트리거가 아닌 벽에서 멈춘다
        private static void BreakGlassAlong(Vector3 origin, Vector3 dir)
        {
            // Casts through every layer and includes triggers. RaycastAll returns hits in no set
            // order, so they are sorted by distance.
            var hits = Physics.RaycastAll(origin, dir, 500f, ~0, QueryTriggerInteraction.Collide);
            if (hits.Length == 0) return;
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            var player = MonoSingleton<NewMovement>.Instance;
            foreach (var hit in hits)
            {
                var col = hit.collider;
                if (col == null) continue;
                // 플레이어 하위 콜라이더는 건너뛴다
                if (player != null && col.transform.IsChildOf(player.transform)) continue;
                var glass = col.GetComponent<Glass>() ?? col.GetComponentInParent<Glass>();
                if (glass != null)
                {
                    if (!glass.broken)
                    {
                        glass.Shatter();
                        if (!_glassLogged) { _glassLogged = true; Plugin.Log.LogInfo("[Fan] 패닝 탄으로 유리 깸: '" + glass.name + "'"); }
                    }
                    // Glass never stops the ray, whether it was already broken or not.
                    continue;
                }
                var breakable = col.GetComponent<Breakable>() ?? col.GetComponentInParent<Breakable>();
                if (breakable != null && !breakable.broken && !breakable.unbreakable
                    && !breakable.specialCaseOnly && breakable.weak)
                {
                    breakable.Break();
                    continue;
                }
                // The first solid collider that is neither glass nor a breakable weak object ends
                // the pass.
                if (!col.isTrigger) break;
            }
        }

        /// <summary>
        /// Existing upward displacement is damped to 35% before adding, and negative values are
        /// dropped. Example: X 0.5 becomes 0.175 + 1 = 1.175, and velocity gains 5 × amount, so
        /// quick shots stack.
        /// </summary>
        private void Kick(float scale, float amount = 1f)
        {
            _recoilScale = scale;
            _recoilSpring.X = Mathf.Max(_recoilSpring.X, 0f) * 0.35f + amount;
            _recoilSpring.V = Mathf.Max(_recoilSpring.V, 0f) + 5f * amount;
            float lat = UnityEngine.Random.Range(-1f, 1f);
            _kickYaw.X += lat * 0.35f * amount;
            _kickRoll.X += (lat * 0.6f + UnityEngine.Random.Range(-0.4f, 0.4f)) * amount;
        }

        // 원본 코인 충전 게이지
        internal static float CoinCharge
        {
            get
            {
                // Reads 0 when WeaponCharges is absent; the HUD shows one pip per 100, capped at
                // 4.
                var wc = MonoSingleton<WeaponCharges>.Instance;
                return wc != null ? wc.rev1charge : 0f;
            }
        }
        internal static float LastColaThrowTime = -10f;

        private void TryThrowCola()
        {
            var wc = MonoSingleton<WeaponCharges>.Instance;
            // Needs at least 100 charge and a coin prefab; otherwise nothing is spent.
            if (wc == null || wc.rev1charge < 100f || _rev.coin == null) return;
            var cam = ViewAnim.CamTransform();
            if (cam == null) return;

            wc.rev1charge -= 100f;
            // 던진 코인의 소유 무기를 현재 무기로 연결하고, 플레이어 속도를 더해 던진다
            var thrown = Instantiate(_rev.coin, cam.position + cam.up * -0.5f, cam.rotation);
            var coinScript = thrown.GetComponent<Coin>();
            if (coinScript != null)
            {
                var gc = _rev.gc != null ? _rev.gc : MonoSingleton<GunControl>.Instance;
                if (gc != null) coinScript.sourceWeapon = gc.currentWeapon;
                var vel = Vector3.zero;
                var player = MonoSingleton<NewMovement>.Instance;
                if (player != null && player.rb != null) vel = player.rb.velocity;
                if (coinScript.rb != null)
                    coinScript.rb.AddForce(cam.forward * 20f + Vector3.up * 15f + vel, ForceMode.VelocityChange);
            }
            BloxyCola.Attach(thrown, _gunMat);
            LastColaThrowTime = Time.time;
            Kick(0.6f, 0.35f);

            var p = Plugin.Instance;
            // The reload plays only when the throw leaves less than one throw's charge. It starts
            // 0.15 s later, does not block, and is skipped if a reload is already running.
            if (wc.rev1charge < 100f && p.PReloadAnim.Value
                && p.MReloadTime.Value > 0.05f && !Reloading)
            {
                StartReload(Time.time + 0.15f, p.MReloadTime.Value, false);
            }
        }

        private void LateUpdate()
        {
            // Runs only while the root is shown, so hiding the replacement freezes its springs.
            if (!_ready || _root == null || !_root.activeSelf) return;
            var p = Plugin.Instance;
            var cam = ViewAnim.CamTransform();
            if (cam == null) return;

            float s = p.PWorldPerStud.Value;
            float drawK = ViewAnim.DrawK((Time.time - _drawStart) / Mathf.Max(0.01f, p.PDrawDuration.Value));
            // 오버슈트 스프링 애니메이션
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // Example: recovery 2 with scale 1 gives sqrt(0.7) < 1, so omega is 7.2. Scale 4 gives
            // sqrt(2.8) ≈ 1.67, so omega ≈ 4.3 and heavy recoil settles more slowly.
            float omega = p.PRecoilRecovery.Value * 3.6f / Mathf.Max(1f, Mathf.Sqrt(_recoilScale * 0.7f));
            _recoilSpring.Step(dt, omega, 0.6f);
            _kickYaw.Step(dt, omega * 0.8f, 0.5f);
            _kickRoll.Step(dt, omega * 0.8f, 0.5f);
            float recoil = _recoilSpring.X * _recoilScale;
            float kickYaw = _kickYaw.X * p.PRecoilAngle.Value * 0.3f * _recoilScale;
            float kickRoll = _kickRoll.X * p.PRecoilAngle.Value * 0.45f * _recoilScale;
            ViewAnim.GetLookSway(out var swayPos, out var swayRot);

            if (_charging)
            {
                // 충전 중 무작위 흔들림
                float amp = p.PChargeShake.Value * _charge;
                swayPos += new Vector3(UnityEngine.Random.Range(-amp, amp), UnityEngine.Random.Range(-amp, amp), 0f);
            }
            var pos = new Vector3(p.PPosX.Value, p.PPosY.Value, p.PPosZ.Value) + ViewAnim.Bob + swayPos
                + new Vector3(0f, -0.35f, -0.1f) * drawK // 꺼낼 때 아래에서 올라옴
                + new Vector3(0f, 0f, -0.04f) * (_charging ? _charge : 0f); // 충전 중 손 쪽으로
            // The fan pose stays on for 0.15 s after a fan shot, even once fanning has ended.
            bool fanPose = _ability == Ability.Fan && (_fanning || Time.time - _fanLastShot < 0.15f);
            _fanWeight = Mathf.MoveTowards(_fanWeight, fanPose ? 1f : 0f, Time.deltaTime / 0.08f);
            float fanK = ViewAnim.SmoothStep(_fanWeight); // 패닝 자세

            // -1 means no reload pose; fade 1 means full strength.
            float ru = -1f;
            float fade = 1f;
            if (p.PReloadAnim.Value)
            {
                // A scheduled reload that has not started yet shows no pose.
                if (Time.time >= _reloadStart && Time.time < _reloadEnd)
                    ru = (Time.time - _reloadStart) / Mathf.Max(0.01f, _reloadEnd - _reloadStart);
                else if (Time.time - _reloadCancelAt < ReloadCancelFade)
                {
                    ru = _reloadCancelU; // 취소된 재장전: 잘린 곳에서 페이드 아웃
                    fade = 1f - (Time.time - _reloadCancelAt) / ReloadCancelFade;
                }
            }
            float gw = ru >= 0f ? ReloadGunWeight(ru) * fade : 0f; // 재장전 권총 자세
            float bump = ru >= 0f ? ReloadSeatBump(ru) * fade : 0f;
            pos += new Vector3(-0.03f, 0.01f, 0f) * fanK + ReloadOffset * gw
                 + new Vector3(0f, 0.012f, 0f) * bump; // 탄창 안착 요동
            var baseRot = Quaternion.Euler(p.PRotX.Value, p.PRotY.Value, p.PRotZ.Value);
            var rot = swayRot * Quaternion.Euler(
                -p.PRecoilAngle.Value * recoil // 위로 튐
                + 45f * drawK + ReloadPitch * gw - 6f * bump,
                ReloadYaw * gw + kickYaw,
                p.PFanCant.Value * fanK + ReloadRoll * gw + kickRoll - 12f * drawK);
            // The grip point in camera space; the gun rotates around it instead of around its
            // center.
            var grip = pos + baseRot * (_gripLocal * s);
            // Backward recoil follows the spring, but the spring's undershoot is capped at -0.3.
            var recoilBack = new Vector3(0f, 0f, -p.PRecoilBack.Value * Mathf.Max(recoil, -0.3f)); // 그립 축에서 뒤로
            // Rotates the gun position around the grip: a point at the grip stays fixed and the
            // barrel swings.
            var final = grip + rot * (pos - grip) + recoilBack;

            var gt = _gunObj.transform;
            gt.position = cam.TransformPoint(final);
            gt.rotation = cam.rotation * rot * baseRot;
            ViewAnim.SetWorldScale(gt, s);
            // Recorded before the twirl so beams fired while spinning still start from the resting
            // muzzle.
            if (_muzzle != null) { _muzzleRest = _muzzle.position; _hasMuzzleRest = true; }
            UpdateGunHud(cam, gt);

            UpdateTwirl(p);
            if (_twirlAngle != 0f)
            {
                // 손잡이 근처 축을 중심으로 권총을 돌린다
                var pivot = _gripLocal + new Vector3(_gunPart.Size.x * 0.15f + p.STwirlPivotX.Value, _gunPart.Size.y * 0.1f + p.STwirlPivotY.Value, 0f);
                var wp = gt.TransformPoint(pivot);
                var ax = gt.rotation * Vector3.forward;
                // The spin axis is the gun's local forward through a pivot near the grip; the
                // direction setting's sign picks the way it turns.
                gt.RotateAround(wp, ax, -Mathf.Sign(p.STwirlDirection.Value) * _twirlAngle);
            }
            // A queued ricochet reload starts only once charging, recovery and the twirl angle are
            // all back at rest.
            if (_reloadPending >= 0f && !_charging && !_twirlRecover && _twirlAngle == 0f)
            {
                // 회전이 제자리로 돌아간 다음 재장전 시작
                StartReload(Time.time, _reloadPending, true);
                _reloadPending = -1f;
            }

            if (_armObj != null)
            {
                bool enabled = p.PArmEnabled.Value;
                // The arm follows the config toggle every frame, independently of the gun.
                if (_armObj.activeSelf != enabled) _armObj.SetActive(enabled);
                if (enabled)
                {
                    var armRot = rot * Quaternion.Euler(p.PArmPitch.Value, p.PArmYaw.Value, p.PArmRoll.Value);
                    var armDir = armRot * Vector3.down;
                    var armHand = rot * (new Vector3(p.PArmHandX.Value, p.PArmHandY.Value, p.PArmHandZ.Value) * s);
                    // The arm is centered from the grip, moved back with recoil, and offset along
                    // its own down axis by the grip depth plus the hand offset.
                    var armCenter = grip + recoilBack + armDir * (p.PArmGripDepth.Value * s) + armHand;
                    ViewAnim.PlaceArmByHand(_armObj.transform, cam, armCenter, armRot, _armHalfLen * s, s);
                }
            }

            // Runs after the gun is placed, because the magazine seat is read from the gun's final
            // transform.
            UpdateMagazines(cam, gt, s, ru, fade, out var leftHand, out bool leftOn);

            // Receives the hand position computed for the magazines, so hand and magazine stay
            // together.
            UpdateLeftArm(p, cam, leftHand, leftOn);
        }

        // ---------------- 권총 위 HUD (GunHud) ----------------
        private string BuildHudState()
        {
            // Reload states come before ability states; a queued reload shows without a countdown.
            if (Reloading) return $"RELOAD {_reloadEnd - Time.time:F1}s";
            if (_reloadPending >= 0f) return "RELOAD";
            switch (_ability)
            {
                case Ability.Charge:
                    if (_charging) return _charge >= 1f ? "CHARGED" : $"CHARGE {_charge * 100f:F0}%";
                    if (Time.time < _superReadyTime) return $"{_superReadyTime - Time.time:F1}s";
                    return "READY";
                case Ability.Ricochet:
                    if (_charging) return _charge >= 1f ? $"CHARGED x{Mathf.Max(1, Plugin.Instance.SMaxBounces.Value)}" : $"CHARGE {_charge * 100f:F0}%";
                    if (Time.time < _superReadyTime) return $"{_superReadyTime - Time.time:F1}s";
                    return "READY";
                case Ability.Cola:
                    // One pip for each full 100 of coin charge, at most 4; for example 250 shows
                    // "##--".
                    int n = Mathf.Clamp(Mathf.FloorToInt(CoinCharge / 100f), 0, 4);
                    var sb = new StringBuilder("COLA [");
                    for (int i = 0; i < 4; i++) sb.Append(i < n ? '#' : '-');
                    sb.Append(']');
                    return sb.ToString();
                case Ability.Fan:
                    int max = Mathf.Max(1, Plugin.Instance.PFanShots.Value);
                    // Shows shots left out of the limit while fanning.
                    return _fanning ? $"FAN {max - _fanShots}/{max}" : "FAN READY";
                default:
                    // Every other ability, which here is Burst, shows a fixed label.
                    return "BURST";
            }
        }

        private void UpdateGunHud(Transform cam, Transform gt)
        {
            if (_hud == null) return;
            var p = Plugin.Instance;
            bool show = p.PHud.Value;
            _hud.SetVisible(show);
            if (!show) return;
            // Anchored at the -X end and top of the gun's size box, plus the configured offsets,
            // in gun-local units.
            var local = new Vector3(-_gunPart.Size.x * 0.5f + p.PHudX.Value, _gunPart.Size.y * 0.5f + p.PHudY.Value, p.PHudZ.Value);
            // Clamped so any gunVariation outside 0..2 still uses a valid title and color.
            var index = Mathf.Clamp(_rev.gunVariation, 0, VariantTitles.Length - 1);
            _hud.Update(cam, gt.TransformPoint(local), p.PHudSize.Value, VariantTitles[index], VariantColors[index], BuildHudState());
        }

        private void OnDestroy()
        {
            // Destroys everything this component created; the host's renderers are not re-enabled
            // here.
            if (_root != null) Destroy(_root);
        }

        private static void DumpHierarchy(Revolver rev, string variantKey)
        {
            var sb = new StringBuilder();
            // The header line records the variant, alt flag and full scene path before the tree.
            sb.AppendLine($"=== Revolver 계층 덤프: '{rev.gameObject.name}' variant={variantKey} gunVariation={rev.gunVariation} alt={rev.altVersion} path={GetPath(rev.transform)}");
            DumpNode(rev.transform, 0, sb);
            Plugin.Log.LogInfo(sb.ToString());
        }

        private static void DumpNode(Transform t, int depth, StringBuilder sb)
        {
            // Recursion stops below depth 4, so at most five levels are logged.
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
            string s = t.name;
            // Walks up to the scene root, prefixing each parent name with "/".
            while (t.parent != null) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }
    }
}
