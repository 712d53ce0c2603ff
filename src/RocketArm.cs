/*
 * Turns a Punch object into a rocket-launcher arm: it builds a launcher model on the arm block and
 * redirects punch input into two actions. OnPunchStart marks a press as pending. Update then
 * treats a release before RocketArmHoldTime as a tap, which fires a Guttertank rocket forward. A
 * longer hold starts an aim that, after AimTime, performs a rocket jump with a blast at the feet.
 * Both actions share the _nextFire cooldown. AimK and the recoil spring feed ApplyPose and
 * ApplyRecoil, which callers use to adjust the hand pose. A Harmony prefix on Punch.BlastCheck
 * cancels the original blast while the input is held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GalvaDex.RobloxMode
{
    // 로켓런처 팔 — 게임 너클블래스터 대체
    // * 게임의 손/무기 전환 로직은 그대로 두고, 손 **모델**(RobloxArm)만 로켓 런처로 바뀜
    // * 짧게 탭 → Guttertank 로켓(Grenade 프리팹)을 정면으로 발사
    // * 길게 누르면(RocketArmHoldTime) → 발밑 조준 후 로켓 점프 (발밑 폭발 + 살짝 앞으로)
    //   로켓 모델: V2\Rocket 폴더의 첫 OBJ, 필요하면 Boss14RocketFlip 으로 180도 뒤집고, RocketArmScale 로 키움
    //   모델이 없으면 블록 통으로 폴백
    internal class RocketArm : MonoBehaviour
    {
        private Punch _punch;
        private Transform _muzzle;
        /// <summary>
        /// Starts in the past so the first shot is allowed at once; both actions push it forward by
        /// RocketArmCooldown.
        /// </summary>
        private float _nextFire = -10f;
        private float _aimStart = -10f;          // 조준 시작 시각 (<0 = 회수)
        /// <summary>
        /// Time of the rocket jump; AimK measures the return to centre from here.
        /// </summary>
        private float _shotTime = -10f;
        /// <summary>
        /// Aim timing in seconds: reach the aim pose in AimTime, hold AimHold after the jump,
        /// return over AimReturn, 0.6 s after the jump in total.
        /// </summary>
        private const float AimTime = 0.18f;
        private const float AimHold = 0.25f;
        private const float AimReturn = 0.35f;
        /// <summary>
        /// A press waiting for Update to decide between tap and hold.
        /// </summary>
        private bool _pending;
        private float _pendingTime;
        /// <summary>
        /// Ensures only one rocket jump per aim.
        /// </summary>
        private bool _aimShot;
        private ViewAnim.Spring1 _recoil;
        private Light _flash;
        private float _flashUntil = -10f;
        // 길게 누르면 발밑 조준 자세
        private static readonly Vector3 AimHand = new Vector3(-0.12f, -0.66f, 0.82f);
        private static readonly Quaternion AimRot = Quaternion.Euler(-55f, 8f, 0f);
        /// <summary>
        /// Field accessor for Punch's non-public heldAction, read by IsHeld.
        /// </summary>
        private static readonly AccessTools.FieldRef<Punch, InputAction> HeldRef =
            AccessTools.FieldRefAccess<Punch, InputAction>("heldAction");

        private static GameObject _rocketPrefab;    // Guttertank 의 Grenade(로켓) 프리팹
        private static GameObject _explosionPrefab;
        private AudioSource _aud;
        private static Dictionary<string, List<AudioClip>> _sounds;  // Jetpack 슬롯의 Sounds 폴더
        /// <summary>
        /// Static, so it holds the material from the most recent Attach for all instances.
        /// </summary>
        internal static Material SourceMat;

        internal static bool IsRocketArm(Punch p)
        {
            return p != null && p.GetComponent<RocketArm>() != null;
        }

        internal static void Attach(Punch punch, RobloxArm arm, Transform block, Material sourceMat, int layer)
        {
            // Only one RocketArm per Punch; repeat calls and null arguments do nothing.
            if (punch == null || block == null || punch.GetComponent<RocketArm>() != null) return;
            var r = punch.gameObject.AddComponent<RocketArm>();
            r._punch = punch;
            r._aud = punch.gameObject.AddComponent<AudioSource>();
            r._aud.playOnAwake = false;
            // A spatialBlend of 0 plays clips as 2D, so volume does not depend on position.
            r._aud.spatialBlend = 0f;
            SourceMat = sourceMat;
            r.Build(block, sourceMat, layer);
            Plugin.Log.LogInfo("로켓런처 팔 부착 (너클블래스터 대체): " + punch.gameObject.name);
        }

        private void Build(Transform block, Material src, int layer)
        {
            Plugin p = Plugin.Instance;
            float S = p.RocketArmScale.Value;
            GameObject model = new GameObject("RocketLauncher");
            model.layer = layer;
            model.transform.SetParent(block, false);

            // Rocket 폴더(회전 없는 월드 좌표 obj + default.mtl, 한 obj = 한 파츠)
            // 가 있으면 그 모델을 쓰고, 없으면 블록 통으로 폴백
            AvatarAssets asset = null;
            try
            {
                asset = AvatarAssets.LoadFirstObjInFolder(Path.Combine(Path.Combine(Plugin.PluginDir, "V2"), "Rocket"));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("로켓런처 모델 로드 실패: " + e);
            }

            // 모델 자세: 로컬 +y → 카메라 앞, 로컬 +z → 위
            Quaternion q = Quaternion.LookRotation(new Vector3(-1f, 0f, 0f), new Vector3(0f, 0f, 1f));
            Vector3 grip;  // 손잡이 위치 (모델 로컬)
            Vector3 muzzle;  // 포구 위치 (모델 로컬)
            if (asset != null && asset.PartOrder.Count > 0)
            {
                // Parts are placed relative to the combined bounds' minimum corner, so the model's
                // corner sits at its local origin.
                asset.GetCombinedBounds(out Vector3 origMin, out Vector3 size);
                float loY = float.MaxValue; var verts = new List<Vector3>();
                foreach (string nm in asset.PartOrder)
                {
                    AvatarAssets.Part part = asset.Parts[nm];
                    Material mat = ViewAnim.MakeMaterial(src, part.Texture, part.Tint, "RocketArm_" + nm);
                    GameObject g = ViewAnim.MakeMeshObject(nm, model.transform, layer, part.Mesh, mat);
                    g.transform.localPosition = part.OriginalCenter - origMin;
                    foreach (Vector3 v in part.Mesh.vertices)
                    { Vector3 pv = v + part.OriginalCenter - origMin; verts.Add(pv); loY = Mathf.Min(loY, pv.y); }
                }
                float sum = 0; int cnt = 0;
                // The grip X is the mean x of vertices in the lowest 5% of the height; e.g. size.y
                // 2 and loY 0 average every vertex with y ≤ 0.1; with none, 0.
                foreach (Vector3 v in verts) if (v.y <= loY + size.y * 0.05f) { sum += v.x; cnt++; }
                float gripX = cnt > 0 ? sum / cnt : 0f;
                bool flip = p.Boss14RocketFlip.Value;
                if (flip)  // 모델 전체를 y축으로 180도 뒤집음
                {
                    gripX = -gripX;
                    // Rotating positions 180° about y maps (x, y, z) to (-x, y, -z), which is why
                    // gripX is negated above.
                    foreach (Transform ch in model.transform) ch.localPosition = Quaternion.Euler(0f, 180f, 0f) * ch.localPosition;
                    foreach (Transform ch in model.transform) ch.localRotation = Quaternion.Euler(0f, 180f, 0f);
                }
                // Grip and muzzle are fixed fractions of the bounds, not points found on the mesh.
                grip = new Vector3(gripX, -size.y * 0.2f, 0f);
                muzzle = new Vector3(size.x * 0.5f, size.y * 0.05f, 0f);
                Plugin.Log.LogInfo("로켓런처 팔 모델: size=" + size + ", grip=" + grip + ", flip=" + flip + ", scale=" + S);
            }
            else
            {
                Material tubeMat = ViewAnim.MakeMaterial(src, Texture2D.whiteTexture, new Color(0.18f, 0.32f, 0.16f, 1f), "RocketArmTube");
                BlockMeshBuilder tube = new BlockMeshBuilder(1);
                tube.AddBox(new Vector3(0.6f, 0.25f, 0f), new Vector3(4.2f, 0.75f, 0.75f), 0);
                tube.AddBox(new Vector3(0.75f, -0.3f, 0f), new Vector3(0.3f, 0.6f, 0.25f), 0);
                ViewAnim.MakeMeshObject("Tube", model.transform, layer, tube.Build("RocketArmTube"), tubeMat);
                // Hard-coded grip and muzzle for the block tube, in the same model-local space.
                grip = new Vector3(0.75f, -0.2f, 0f);
                muzzle = new Vector3(2.7f, 0.25f, 0f);
                Plugin.Log.LogInfo("로켓런처 팔 모델 없음 → 블록 통");
            }

            // 손잡이(grip)가 손 위치에 오도록 모델을 배치
            Vector3 handPos = new Vector3(0f, -0.85f, 0.75f);  // 손잡이가 놓일 손 위치
            model.transform.localRotation = q;
            model.transform.localScale = Vector3.one * S;
            // Scale is applied before rotation, so q * (grip * S) is where the grip lands.
            // Subtracting it puts the grip exactly on handPos.
            model.transform.localPosition = handPos - q * (grip * S);
            GameObject mz = new GameObject("RocketMuzzle");
            mz.layer = layer;
            mz.transform.SetParent(model.transform, false);
            mz.transform.localPosition = muzzle;
            _muzzle = mz.transform;
            // The flash is a child of the muzzle so it follows it; it stays off until Kick sets
            // _flashUntil.
            GameObject fl = new GameObject("RocketMuzzleFlash");
            fl.transform.SetParent(_muzzle, false);
            _flash = fl.AddComponent<Light>();
            _flash.type = LightType.Point;
            _flash.color = new Color(1f, 0.7f, 0.3f);
            _flash.range = 4f;
            _flash.intensity = 0f;
            _flash.enabled = false;
        }

        private void PlaySound(string key, float volume)
        {
            // Loaded lazily and kept static, so the folder is read once for all instances; a
            // missing key or an empty list plays nothing.
            if (_sounds == null)
            {
                // WAV 있던 슬롯을 재사용(Weapons\Jetpack\Sounds)
                _sounds = WavLoader.LoadFolder(Path.Combine(Path.Combine(Path.Combine(Plugin.PluginDir, "Weapons"), "Jetpack"), "Sounds"));
            }
            if (_aud == null || !_sounds.TryGetValue(key, out List<AudioClip> clips) || clips.Count == 0) return;
            // Pitch varies by ±5% per shot.
            _aud.pitch = UnityEngine.Random.Range(0.95f, 1.05f);
            _aud.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Count)], volume);
        }

        // Guttertank(Rocket Launcher) 의 Grenade 프리팹 / 기본 폭발 프리팹 찾기 (한 번만)
        private static void FindPrefabs()
        {
            // Lookups repeat on every call until both prefabs are found, so a missing reference
            // manager only delays them.
            if (_rocketPrefab != null && _explosionPrefab != null) return;
            var d = MonoSingleton<DefaultReferenceManager>.Instance;
            if (d == null) return;
            if (_rocketPrefab == null && d.guttertank != null)
            {
                var g = d.guttertank.GetComponentInChildren<Guttertank>(true);
                if (g != null && g.rocket != null) _rocketPrefab = g.rocket.gameObject;
            }
            if (_explosionPrefab == null) _explosionPrefab = d.explosion;  // 기본 폭발 프리팹
        }

        private bool IsHeld()
        {
            InputAction a = null;
            // A failed field read counts as not held.
            try { a = HeldRef(_punch); } catch { }
            return a != null && a.IsPressed();
        }

        // 짧게 누르면 로켓 발사 / 길게 누르면 발밑 조준 (StartAim)
        internal void OnPunchStart()
        {
            // Presses are ignored during cooldown, during an aim, or if the player is missing or
            // dead.
            if (Time.time < _nextFire || _aimStart >= 0f) return;
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (nm == null || nm.dead) return;  // 죽은 플레이어는 로켓 안 나감
            _pending = true;
            _pendingTime = Time.time;
        }

        private void Update()
        {
            // A long frame is capped at 0.05 s for the recoil step.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            _recoil.Step(dt, 16f, 0.5f);
            float now = Time.time;
            if (_pending)
            {
                // Example with RocketArmHoldTime 0.3: a release at 0.2 s fires a rocket, while
                // still holding at 0.3 s starts the aim.
                if (!IsHeld())
                {
                    _pending = false;
                    FireRocket();  // 짧게 누름 → 로켓 발사
                }
                else if (now - _pendingTime >= Plugin.Instance.RocketArmHoldTime.Value)
                {
                    _pending = false;
                    StartAim();    // 길게 누름 → 발밑 조준
                }
            }
            if (_aimStart >= 0f)  // 조준 중 = AimTime 이 지나면 로켓 점프
            {
                if (!_aimShot && now - _aimStart >= AimTime)
                {
                    _aimShot = true;
                    _shotTime = now;
                    NewMovement nm = MonoSingleton<NewMovement>.Instance;
                    if (nm != null && !nm.dead) RocketJump(nm);
                    Kick(0.8f);  // 로켓 배출 반동
                }
                else if (_aimShot && now - _shotTime > 0.6f) _aimStart = -10f;
            }
            if (_flash != null)
            {
                float left = _flashUntil - now;
                bool on = left > 0f;
                if (_flash.enabled != on) _flash.enabled = on;
                // Linear fade from 6 to 0 across the 0.08 s window set by Kick; e.g. 0.04 s left
                // gives 3.
                if (on) _flash.intensity = 6f * (left / 0.08f);
            }
        }

        private void OnDisable()
        {
            // Resets everything, so re-enabling never resumes a half-done aim or leftover recoil
            // and flash.
            _pending = false; _aimStart = -10f; _aimShot = false;
            _recoil.X = 0f; _recoil.V = 0f; _flashUntil = -10f;
            if (_flash != null) _flash.enabled = false;
        }

        private void Kick(float amount)
        {
            // Pushes both the spring's offset and its velocity, and also lights the muzzle flash.
            _recoil.X += amount;
            _recoil.V += amount * 15f;
            _flashUntil = Time.time + 0.08f;
        }

        // 길게 누름 → 발밑 조준 시작 (쿨타임 중이면 무시)
        private void StartAim()
        {
            // Also rechecks the cooldown, since it may have started after the press was recorded.
            if (_aimStart >= 0f || Time.time < _nextFire) return;
            _aimStart = Time.time;
            _aimShot = false;
            Plugin.Log.LogInfo("로켓런처 팔: 길게 누르기 → 발밑 조준");
        }

        // 0 = 가운데, 1 = 조준
        private float AimK
        {
            get
            {
                if (_aimStart < 0f) return 0f;
                float t = Time.time;
                // Ramps from 0 up over AimTime, holds until AimHold after the shot, then falls
                // back over AimReturn.
                if (!_aimShot) return ViewAnim.SmoothStep((t - _aimStart) / AimTime);
                return 1f - ViewAnim.SmoothStep((t - _shotTime - AimHold) / AimReturn);
            }
        }

        internal void ApplyPose(ref float k, ref Vector3 punchHand, ref Quaternion punchRot)
        {
            float ak = AimK;
            if (ak <= 0f) return;
            // k rises to the aim weight if that is larger, and w = ak / newK sets the blend; e.g.
            // k 0.8 and ak 0.4 give newK 0.8 and w 0.5, halfway to the aim pose.
            float newK = Mathf.Max(k, ak);
            float w = newK > 0.0001f ? ak / newK : 1f;
            punchHand = Vector3.Lerp(punchHand, AimHand, w);
            punchRot = Quaternion.Slerp(punchRot, AimRot, w);
            k = newK;
        }

        internal void ApplyRecoil(ref Vector3 hand, ref Quaternion rot)
        {
            float x = _recoil.X;
            if (Mathf.Abs(x) < 0.0001f) return;
            float a = AimK;
            // The tilt per unit of recoil drops from 25° to 12° while aimed; e.g. x 0.5 unaimed
            // tilts 12.5° about the right axis.
            float angle = Mathf.Lerp(25f, 12f, a);
            hand += new Vector3(0f, 0.06f + 0.04f * a, -0.12f + 0.06f * a) * x;
            rot = Quaternion.AngleAxis(-angle * x, Vector3.right) * rot;
        }

        // 짧게 누르면 로켓 발사 — **정면**(카메라 앞)으로 나감
        // (발밑으로 가는 건 조준 후 로켓 점프 = RocketJump 뿐)
        private void FireRocket()
        {
            Plugin p = Plugin.Instance;
            // Cooldown is checked again because Update fires after the pending press, and it may
            // have started since.
            if (Time.time < _nextFire) return;
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            Transform cam = ViewAnim.CamTransform();
            if (nm == null || cam == null || nm.dead) return;  // 죽었으면 발사 안 함
            FindPrefabs();
            if (_rocketPrefab == null)
            {
                Plugin.Log.LogWarning("로켓런처 팔: 로켓 프리팹 없음");
                return;
            }
            // 카메라 정면으로 레이(트리거 제외) → 맞은 지점을 목표로, 안 맞으면 사거리(200m) 지점
            Vector3 targetP = cam.position + cam.forward * 200f;
            // Triggers are ignored, so the target is the first solid enemy or environment hit.
            if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 200f, LayerMaskDefaults.Get(LMD.EnemiesAndEnvironment), QueryTriggerInteraction.Ignore))
                targetP = hit.point;
            Vector3 origin = _muzzle != null ? _muzzle.position : cam.position + cam.forward;
            // 포구가 카메라 뒤쪽이거나, 카메라↔포구 사이가 벽에 막히면 카메라 앞에서 발사
            if (Vector3.Dot(origin - cam.position, cam.forward) < 0.3f ||
                Physics.Linecast(cam.position, origin, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                origin = cam.position + cam.forward * 0.8f;
            Vector3 dir = (targetP - origin).normalized;
            // If the aim direction is more than 60° off the camera's forward (dot < 0.5), for
            // example with a target beside the muzzle, the camera's forward is used.
            if (Vector3.Dot(dir, cam.forward) < 0.5f) dir = cam.forward;
            GameObject r = UnityEngine.Object.Instantiate(_rocketPrefab, origin, Quaternion.LookRotation(dir));
            if (r.TryGetComponent(out Grenade g))
            {
                // The rocket is marked as the player's: not an enemy's, no origin enemy, no
                // ignored enemy types.
                g.enemy = false; g.originEnemy = null;
                if (g.ignoreEnemyType != null) g.ignoreEnemyType.Clear();
                // 로켓의 출처 무기는 현재 들고 있는 무기로
                var gc = MonoSingleton<GunControl>.Instance;
                if (gc != null) g.sourceWeapon = gc.currentWeapon;
                g.rocketSpeed *= p.RocketArmSpeedMul.Value;
            }
            // Cooldown is set only after a successful launch; an early return leaves it unchanged.
            _nextFire = Time.time + p.RocketArmCooldown.Value;
            PlaySound("boost", 0.6f);
            Kick(0.6f);
            CameraController cc = MonoSingleton<CameraController>.Instance;
            if (cc != null) cc.CameraShake(0.35f);
        }

        // Punch.BlastCheck Prefix 에서 호출 — 길게 누르는 중이면 이번 발사 자체를 중단하고
        // holdingInput 을 끔
        internal bool OnBlastCheck()
        {
            // While held, the original BlastCheck is skipped and holdingInput is cleared; on
            // release, the original runs.
            if (!IsHeld()) return true;
            Traverse.Create(_punch).Field("holdingInput").SetValue(false);
            return false;
        }

        // 조준 발사 = 로켓 점프 (주변 브레이커블은 OverlapSphere 로 찾아 파괴)
        private void RocketJump(NewMovement nm)
        {
            Plugin p = Plugin.Instance;
            FindPrefabs();
            Transform cam = ViewAnim.CamTransform();
            Vector3 fwdH = cam != null ? cam.forward : Vector3.forward;
            fwdH.y = 0f;
            // Looking straight up or down gives a zero horizontal forward, so the launch goes
            // straight up.
            fwdH = fwdH.sqrMagnitude > 0.0001f ? fwdH.normalized : Vector3.zero;
            // 폭발은 발밑(그라운드 체크 위치)에서, 플레이어는 위 + 0.25 만큼 앞쪽으로 띄움
            Vector3 blastPos = nm.gc != null ? nm.gc.transform.position : nm.transform.position + Vector3.down;
            // The direction is (up + 0.25 × forward) normalized, about 14° off vertical.
            nm.Launch((Vector3.up + fwdH * 0.25f).normalized, p.RocketArmJumpSpeed.Value, true);  // 로켓 점프 상승 유지
            if (_explosionPrefab != null)
            {
                GameObject ex = UnityEngine.Object.Instantiate(_explosionPrefab, blastPos, Quaternion.identity);
                // The spawned explosion is visual only, with every Explosion harmless; damage
                // comes from HitSphere and the breakable loop below.
                foreach (Explosion e in ex.GetComponentsInChildren<Explosion>(true)) e.harmless = true;
            }
            float radius = p.RocketArmJumpRadius.Value;
            int hit = RobloxMelee.HitSphere(blastPos + Vector3.up * 0.5f, radius, p.RocketArmJumpDamage.Value,
                Vector3.up * 8000f, "heavypunch");
            // 로켓 점프 폭발이 닿으면 브레이커블 파괴
            int broke = 0;
            // Breakables use a smaller radius, 0.6 ×, e.g. 5 gives 3, across all layers including
            // triggers.
            foreach (Collider col in Physics.OverlapSphere(blastPos, radius * 0.6f, ~0, QueryTriggerInteraction.Collide))
            {
                Breakable br = col != null ? col.GetComponent<Breakable>() ?? col.GetComponentInParent<Breakable>() : null;
                // Breakables that are already broken, unbreakable, or limited to precision or
                // special cases are skipped.
                if (br != null && !br.broken && !br.unbreakable && !br.precisionOnly && !br.specialCaseOnly)
                {
                    // Pieces flagged knuckleBlasterIgnoreDurability receive 999999 instead of the
                    // configured damage.
                    br.Break(br.knuckleBlasterIgnoreDurability ? 999999f : p.RocketArmJumpDamage.Value);
                    broke++;
                }
            }
            CameraController cc = MonoSingleton<CameraController>.Instance;
            if (cc != null) cc.CameraShake(0.8f);
            PlaySound("slam", 0.8f);
            // Shares the cooldown with FireRocket, so a jump also delays the next shot.
            _nextFire = Time.time + p.RocketArmCooldown.Value;
            Plugin.Log.LogInfo($"로켓 점프: hit={hit}, broke={broke}, radius={radius}");
        }
    }

    // === Punch.BlastCheck 가로채기 (길게 누르는 중이면 원래 발사 중단) ===
    [HarmonyPatch(typeof(Punch), "BlastCheck")]
    internal static class RocketBlastCheckPatch
    {
        /// <summary>
        /// Priority 600 is above Harmony's normal 400, so this prefix runs before prefixes at
        /// default priority.
        /// </summary>
        [HarmonyPriority(600)]
        private static bool Prefix(Punch __instance)
        {
            // With the mode inactive or no instance, the original BlastCheck always runs.
            if (!ModeManager.IsActive || __instance == null) return true;
            RocketArm r = __instance.GetComponent<RocketArm>();
            return r == null || r.OnBlastCheck();
        }
    }
}
