/*
 * Replaces the look and the fighting of the Level 1-4 V2 boss with a blocky R6-style figure, as
 * long as the Controlling conditions hold. ShouldReplace decides whether a V2 qualifies. Init must
 * run once before Update or LateUpdate do anything: it gathers the V2's components and the game's
 * prefabs, builds the body and weapons, reskins the dropped item and hides the host. Each frame,
 * Update runs the Think state machine, which drives the Rigidbody and spawns bullets, rockets and
 * slash hits. LateUpdate then blends each bone toward a BossPose target. Both methods share
 * _state/_stateT, the _attackFx list and the parry flags, and Update hands everything back to V2
 * when Controlling turns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// 1-4 의 V2 자리에서 나오는 로블록스 보스.
    ///
    /// 원작 V2 의 무기/이펙트 프리팹(피스톨 총알·총구 이펙트·패리 표시)과 Guttertank 의 로켓을 쓰고,
    /// 검 베기 동안 Enemy.parryable 로 패리 가능 윈도우를 연다.
    /// 떨어뜨리는 아이템은 사용자의 로켓런처(V2/Rocket) 겉모습으로 바꾼다.
    /// 인트로·도주·사망·녹아웃 체력 이하가 되면 제어를 놓고 원작 V2 코드에 맡긴다.
    /// </summary>
    internal class RobloxBoss14 : MonoBehaviour
    {
        /// <summary>
        /// ShouldReplace compares this with SceneHelper.CurrentScene, ignoring case.
        /// </summary>
        internal const string LevelName = "Level 1-4";

        /// <summary>
        /// The host boss. This component reads it through its public members and through the
        /// private-field refs below.
        /// </summary>
        private V2 _v2;
        /// <summary>
        /// May be null. Every velocity write is guarded by SetHorizontalVelocity or Brake.
        /// </summary>
        private Rigidbody _rb;
        private Enemy _enemy;
        private EnemyIdentifier _eid;
        private HostHider _hider;
        /// <summary>
        /// Set only at the very end of Init. Until then Controlling returns false, and Update and
        /// LateUpdate return at once.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// The current brain state, paired with _stateT, the Time.time at which SetState entered
        /// it. InState measures time from that moment.
        /// </summary>
        private State _state;
        private float _stateT;
        /// <summary>
        /// The earliest Time.time at which the Move state may begin another attack.
        /// </summary>
        private float _nextAttack;
        /// <summary>
        /// Shared by the gun and rocket states as a countdown of remaining shots and the time of
        /// the next one.
        /// </summary>
        private int _shotsLeft;
        private float _nextShot;
        /// <summary>
        /// How many times in a row _lastAttack has been picked. StartAttack uses it to block a
        /// third repeat.
        /// </summary>
        private int _sameCount;
        private float _nextCircleFlip;
        /// <summary>
        /// Makes sure each Slash state lands at most one hit.
        /// </summary>
        private bool _slashHit;
        /// <summary>
        /// The head parry marker. It is also added to _attackFx, so ClearAttackFx destroys it.
        /// </summary>
        private GameObject _parryFlash;
        /// <summary>
        /// Controlling as it was on the previous Update, used to catch the frame where control goes
        /// from true to false.
        /// </summary>
        private bool _wasControlling;

        private GameObject _bulletPrefab;
        private GameObject _muzzleFlashPrefab;
        private GameObject _rocketPrefab;
        private GameObject _parryFlashPrefab;
        /// <summary>
        /// Typed as Object because these can be a GameObject, a Component or an AudioClip, and
        /// SpawnFx handles each kind.
        /// </summary>
        private UnityEngine.Object _gunPrepFx;
        private UnityEngine.Object _rocketPrepFx;
        private UnityEngine.Object _slashPrepFx;
        private UnityEngine.Object _dashFx;

        /// <summary>
        /// The root holder under the V2. Its local y = 0 is placed at the collider's bottom.
        /// </summary>
        private Transform _model;
        /// <summary>
        /// Rotation pivots filled in by BuildUserModel or BuildBlockModel. LateUpdate sets their
        /// localRotation every frame.
        /// </summary>
        private Transform _hip;
        private Transform _neck;
        private Transform _lSh;
        private Transform _rSh;
        private Transform _lHip;
        private Transform _rHip;
        private GameObject _gun;
        private GameObject _sword;
        private GameObject _launcher;
        /// <summary>
        /// Spawn points for shots and effects, created by LoadWeapon or by the block fallbacks in
        /// BuildWeapons.
        /// </summary>
        private Transform _gunMuzzle;
        private Transform _launcherMuzzle;
        private Transform _swordTip;

        private float _runPhase;
        private float _initTime;
        /// <summary>
        /// A smoothed extra yaw added to the model during the intro so it turns toward the player.
        /// It eases back to 0 otherwise.
        /// </summary>
        private float _lookYaw;
        /// <summary>
        /// Current smoothed Euler angles of each bone. LateUpdate lerps them toward the BossPose
        /// target.
        /// </summary>
        private Vector3 _cHip;
        private Vector3 _cNeck;
        private Vector3 _cLSh;
        private Vector3 _cRSh;
        private Vector3 _cLHip;
        private Vector3 _cRHip;
        private float _recoverTime;
        /// <summary>
        /// NavMeshAgent found by its type name and cached as a plain Behaviour so it can be
        /// switched off.
        /// </summary>
        private Behaviour _nma;
        private bool _rbModeLogged;
        private bool _parryArmed;
        /// <summary>
        /// Recoil amount. Each shot sets it to 1, and LateUpdate drains it at 6 per second, so it
        /// lasts about 0.17 s.
        /// </summary>
        private float _kick;

        /// <summary>
        /// Used when the V2's private difficulty field can't be read.
        /// </summary>
        private int _difficulty = 2;
        /// <summary>
        /// -1 means no attack yet, so the first pick never matches and starts _sameCount at 1.
        /// </summary>
        private int _lastAttack = -1;
        private float _circleDir = 1f;
        /// <summary>
        /// Block-model height: legs 2 + torso 2 + head top 1.2, so 5.2. Init divides the collider
        /// height by it to get _scale.
        /// </summary>
        private float _modelHeight = 5.2f;
        private float _scale = 0.6f;
        /// <summary>
        /// Below 0 means the intro landing hasn't been seen yet. It is set once, on the first
        /// grounded frame.
        /// </summary>
        private float _introLandT = -1f;
        /// <summary>
        /// Offset from a shoulder pivot to the end of the hand. In the block model an arm box spans
        /// +0.5 to -1.5.
        /// </summary>
        private Vector3 _handOffset = new Vector3(0f, -1.5f, 0f);
        /// <summary>
        /// Multiplies every size and offset of the block fallback weapons so they match the arm
        /// thickness.
        /// </summary>
        private float _armWidth = 1f;
        private readonly List<GameObject> _attackFx = new List<GameObject>();
        /// <summary>
        /// Effect names already logged, so each one is logged only once.
        /// </summary>
        private readonly HashSet<string> _fxLogged = new HashSet<string>();

        /// <summary>
        /// Harmony field refs read V2's private fields by name. They are built once for the whole
        /// type and used as Ref(v2).
        /// </summary>
        private static readonly AccessTools.FieldRef<V2, bool> EscapingRef = AccessTools.FieldRefAccess<V2, bool>("escaping");
        private static readonly AccessTools.FieldRef<V2, bool> DeadRef = AccessTools.FieldRefAccess<V2, bool>("dead");
        private static readonly AccessTools.FieldRef<V2, int> DifficultyRef = AccessTools.FieldRefAccess<V2, int>("difficulty");
        private static readonly AccessTools.FieldRef<V2, bool> IntroHitGroundRef = AccessTools.FieldRefAccess<V2, bool>("introHitGround");

        /// <summary>
        /// The integer values are passed straight to BossPose.Get as pose types and matched in
        /// LateUpdate's rate switch, so renumbering changes the poses chosen.
        /// </summary>
        private enum State
        {
            Move = 0,
            GunWindup = 1,
            GunFire = 2,
            RocketWindup = 3,
            RocketFire = 4,
            SlashWindup = 5,
            Dash = 6,
            Slash = 7,
            Recover = 8,
            Stunned = 9,
        }

        internal static bool ShouldReplace(V2 v2)
        {
            // Each check must pass in turn. Only a non-second-encounter V2, in Roblox mode or with
            // the test-all-slots setting on, with the boss enabled, and in Level 1-4 is replaced.
            if (!Plugin.Loaded || v2 == null) { return false; }
            if (v2.secondEncounter) { return false; } // 주인공 V2 는 블록 보스가 안 됨
            if (!(ModeManager.IsActive || Plugin.Instance.Boss14TestAllSlots.Value)) { return false; } // 보스14는 로블록스 모드 전용
            if (!Plugin.Instance.Boss14Enabled.Value) { return false; }
            return string.Equals(SceneHelper.CurrentScene, LevelName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>활성 상태인 우리 보스가 V2 를 제어 중인가 (BlockBoss.Blocks 가 부른다).</summary>
        internal static bool Blocks(V2 v2)
        {
            // Finds the component on the V2's own GameObject. It returns false when there is none
            // or when it isn't currently controlling.
            return v2 != null && v2.TryGetComponent<RobloxBoss14>(out RobloxBoss14 b) && b.Controlling;
        }

        /// <summary>우리 보스 로직이 V2 를 제어 중인가 — 인트로·도주·사망·녹아웃 체력 이하이면
        /// 원작 V2 에 맡긴다.</summary>
        internal bool Controlling
        {
            // Checked every frame by Update and LateUpdate, and by Blocks for outside callers.
            get
            {
                if (!_ready || _v2 == null) { return false; }
                if (!_v2.active || _v2.inIntro || EscapingRef(_v2) || DeadRef(_v2)) { return false; }
                if (_eid != null && _eid.dead) { return false; } // 진짜 처치는 원작 V2 가 맡는다
                // The knock-out hand-off applies only in the first phase and only when
                // knockOutHealth is nonzero. For example, health 30 against knockOutHealth 30
                // already releases control, because the test is <=.
                if (_v2.firstPhase && _v2.knockOutHealth != 0f && _enemy != null && _enemy.health <= _v2.knockOutHealth) { return false; }
                return true;
            }
        }

        // ---------------------------------------------------------------- 초기화

        public void Init(V2 v2)
        {
            // Missing Rigidbody, Enemy or EnemyIdentifier components are kept as null and guarded
            // wherever they are used.
            _v2 = v2;
            _rb = v2.GetComponent<Rigidbody>();
            _enemy = v2.GetComponent<Enemy>();
            _eid = v2.GetComponent<EnemyIdentifier>();
            // The FieldRef throws if the field can't be accessed, and the boss then runs at
            // difficulty 2.
            try { _difficulty = DifficultyRef(v2); } catch { _difficulty = 2; }
            // Must come before the model build and the log below, which report on the prefabs.
            FindPrefabs();

            // 발 위치·크기 (콜라이더 밑면 기준)
            float feetY = -1.5f, height = 3f;
            // The collider's world bounds win over the renderer's. feetY is the bounds' bottom
            // relative to the V2 pivot: with the pivot at y 10 and bounds.min.y 8.5, it is -1.5.
            Renderer bodyRenderer = v2.smr;
            Collider col = v2.GetComponent<Collider>();
            if (col != null)
            {
                height = col.bounds.size.y;
                feetY = col.bounds.min.y - v2.transform.position.y;
            }
            else if (bodyRenderer != null)
            {
                height = bodyRenderer.bounds.size.y;
                feetY = bodyRenderer.bounds.min.y - v2.transform.position.y;
            }
            // For example, bounds 8 tall clamp to 6, then the scale setting multiplies that.
            height = Mathf.Clamp(height, 1.5f, 6f); // 원작 경계가 크게 잡혀 있어도 보스 크기는 이 범위로
            height *= Plugin.Instance.Boss14Scale.Value;

            // Every generated material copies from the V2 body's shared material, and every object
            // uses its layer.
            Material refMat = bodyRenderer != null ? bodyRenderer.sharedMaterial : null;
            int layer = bodyRenderer != null ? bodyRenderer.gameObject.layer : v2.gameObject.layer;

            // 로블록스 외형: 사용자 모델, 없으면 블록 임시 모델
            GameObject holder = new GameObject("RobloxBoss14");
            // Parented with worldPositionStays false, so the holder starts at the V2's origin.
            holder.layer = layer;
            holder.transform.SetParent(v2.transform, false);
            _model = holder.transform;
            // The || skips the block model when the user model succeeds. BuildBlockModel returns
            // false, so userModel is true only for a loaded OBJ.
            bool userModel = BuildUserModel(refMat, layer) || BuildBlockModel(refMat, layer);
            // Runs after the body because it hangs weapons on _rSh/_lSh and uses the
            // _handOffset/_armWidth the body builder set.
            BuildWeapons(refMat, layer);

            // For example, height 3 over _modelHeight 5.2 gives a scale of about 0.577. The 0.5
            // floor keeps a tiny or zero model height from blowing up the scale.
            _scale = height / Mathf.Max(0.5f, _modelHeight);
            // Puts the model's y = 0, its feet, on the collider's bottom.
            _model.localPosition = new Vector3(0f, feetY, 0f);
            _model.localRotation = Quaternion.Euler(0f, Plugin.Instance.Boss14ModelYaw.Value, 0f);
            // 월드 스케일 고정 — 부모 스케일과 상관없이 보스 크기를 맞춘다.
            ViewAnim.SetWorldScale(_model, _scale);

            ReskinPickup(refMat, layer);

            _hider = new HostHider(v2, _model);
            // HostHider is built from the V2 and the new model. Update calls Tick and Apply(true)
            // on it every frame after this.
            _hider.Apply(true);

            // Set last, so Update and LateUpdate never see a half-built boss.
            _ready = true;
            _initTime = Time.time;
            // The first attack comes at least 1.5 s after Init.
            _nextAttack = Time.time + 1.5f;
            Plugin.Log.LogInfo($"[Boss14] 1-4 보스 교체: 모델={(userModel ? "사용자 OBJ" : "블록 임시")}, 높이={height:F2} (feet {feetY:F2}), scale={_scale:F3}, " +
                               $"health={(_enemy != null ? _enemy.health : -1f)}, knockOutHealth={v2.knockOutHealth}, firstPhase={v2.firstPhase}, " +
                               $"movementSpeed={v2.movementSpeed}, difficulty={_difficulty}, bullet={(_bulletPrefab != null ? _bulletPrefab.name : "null")}, " +
                               $"rocket={(_rocketPrefab != null ? _rocketPrefab.name : "null")}, parryFlash={_parryFlashPrefab != null}, " +
                               $"escapeTarget={(v2.escapeTarget != null ? v2.escapeTarget.name : "null")}, spawnOnDeath={(v2.spawnOnDeath != null ? v2.spawnOnDeath.name : "null")}");
        }

        /// <summary>떨어뜨리는 아이템의 원본 메쉬를 숨기고 사용자의 로켓런처 모델(V2/Rocket)을 붙인다.
        /// 모델이 없으면 원본 겉모습을 되돌린다.</summary>
        private void ReskinPickup(Material src, int layer)
        {
            // Changes the renderers of whatever object spawnOnDeath refers to. Nothing is done
            // without one or when the rocket-arm setting is off.
            GameObject pickup = _v2.spawnOnDeath;
            if (pickup == null || !Plugin.Instance.RocketArmEnabled.Value) { return; }

            int hidden = 0;
            // Includes inactive children. Only mesh and skinned mesh renderers are hidden, so
            // particles and other renderer types keep drawing.
            foreach (Renderer r in pickup.GetComponentsInChildren<Renderer>(true))
            {
                if (r is MeshRenderer || r is SkinnedMeshRenderer) { r.forceRenderingOff = true; hidden++; }
            }

            AvatarAssets rocket = null;
            try { rocket = AvatarAssets.LoadFirstObjInFolder(Path.Combine(Path.Combine(Plugin.PluginDir, "V2"), "Rocket")); }
            catch (Exception e) { Plugin.Log.LogError($"[Boss14] 아이템 모델 로드 실패: {e}"); }

            // When no model loads, every renderer under the pickup gets forceRenderingOff false
            // again, not just the ones hidden above.
            if (rocket == null || rocket.PartOrder.Count == 0)
            {
                Plugin.Log.LogWarning("[Boss14] 로켓런처 모델 없음 → 아이템 겉모습 원작 그대로");
                foreach (Renderer r in pickup.GetComponentsInChildren<Renderer>(true)) { r.forceRenderingOff = false; }
                return;
            }
            // Only the second bounds output is used, as a size. Its x sets the scale: bs.x 0.8
            // gives 2, so the model ends up 1.6 units wide.
            rocket.GetCombinedBounds(out _, out Vector3 bs);
            GameObject holder = rocket.BuildModel("RobloxRocketPickup", pickup.transform, layer, src, true);
            holder.transform.localPosition = Vector3.zero;
            ViewAnim.SetWorldScale(holder.transform, 1.6f / Mathf.Max(0.1f, bs.x));
            holder.AddComponent<PickupSpin>();
            Plugin.Log.LogInfo($"[Boss14] 떨어뜨리는 아이템 '{pickup.name}' 겉모습 → 로켓런처 (원본 메쉬 {hidden}개 숨김)");
        }

        /// <summary>원작 V2 의 무기/이펙트 프리팹을 꺼내 둔다.</summary>
        private void FindPrefabs()
        {
            // Takes the first weapon whose EnemyRevolver has a bullet, along with that revolver's
            // muzzle flash and wind-up effect, and then stops looking.
            if (_v2.weapons != null)
            {
                foreach (GameObject weapon in _v2.weapons)
                {
                    if (weapon == null) { continue; }
                    EnemyRevolver rev = weapon.GetComponentInChildren<EnemyRevolver>(true);
                    if (rev != null && rev.bullet != null)
                    {
                        _bulletPrefab = rev.bullet;
                        _muzzleFlashPrefab = rev.muzzleFlash;
                        _gunPrepFx = rev.primaryPrepare;
                        break;
                    }
                }
            }
            // The V2's dash sound object is spawned later through SpawnFx at the start of the Dash
            // state.
            _dashFx = _v2.dashJumpSound;

            DefaultReferenceManager refMgr = DefaultReferenceManager.Instance;
            if (refMgr != null)
            {
                // Without DefaultReferenceManager the parry flash and rocket stay null.
                // StartAttack then never picks rockets, and SpawnFx skips the null effects.
                if (_bulletPrefab == null) { _bulletPrefab = refMgr.projectile; }
                _parryFlashPrefab = refMgr.parryableFlash;
                if (refMgr.guttertank != null)
                {
                    Guttertank gt = refMgr.guttertank.GetComponentInChildren<Guttertank>(true);
                    // The Guttertank rocket's GameObject becomes this boss's rocket, and the
                    // Guttertank's rocket and punch wind-up effects become its rocket and slash
                    // cues.
                    if (gt != null && gt.rocket != null) { _rocketPrefab = gt.rocket.gameObject; }
                    if (gt != null)
                    {
                        _rocketPrepFx = gt.rocketPrepSound;
                        _slashPrepFx = gt.punchPrepSound;
                    }
                }
            }
        }

        // ---------------------------------------------------------------- 모델

        private static Material Mat(Material src, Color c, string name)
        {
            // A flat colour: a white texture tinted with c, based on the V2 body material.
            return ViewAnim.MakeMaterial(src, Texture2D.whiteTexture, c, name);
        }

        /// <summary>
        /// Merges every (center, size) box into one mesh, so a part with several boxes is a single
        /// object.
        /// </summary>
        private static GameObject Block(string name, Transform parent, int layer, Material mat, params (Vector3 c, Vector3 s)[] boxes)
        {
            BlockMeshBuilder b = new BlockMeshBuilder(1);
            foreach (var box in boxes) { b.AddBox(box.c, box.s); }
            Mesh mesh = b.Build(name + "Mesh");
            return ViewAnim.MakeMeshObject(name, parent, layer, mesh, mat);
        }

        /// <summary>
        /// An empty transform used as a rotation joint. localPos is relative to the parent.
        /// </summary>
        private static Transform Pivot(string name, Transform parent, Vector3 localPos, int layer)
        {
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go.transform;
        }

        /// <summary>블록으로 만든 임시 R6 모델. 항상 false 를 돌려준다(사용자 모델이 아님).</summary>
        private bool BuildBlockModel(Material src, int layer)
        {
            // Hip and leg pivots sit at y = 2, the top of the legs. Legs hang from _model, not
            // _hip, so bending the torso doesn't swing them.
            Material torso = Mat(src, new Color(0.62f, 0.12f, 0.14f), "Boss14Torso");
            Material skin = Mat(src, new Color(0.96f, 0.80f, 0.55f), "Boss14Skin");
            Material legs = Mat(src, new Color(0.13f, 0.14f, 0.20f), "Boss14Legs");
            Material dark = Mat(src, new Color(0.05f, 0.05f, 0.06f), "Boss14Dark");

            _hip = Pivot("Hip", _model, new Vector3(0f, 2f, 0f), layer);
            // The torso box spans y 0 to 2 above the hip pivot, putting the neck pivot at its top.
            Block("Torso", _hip, layer, torso, (new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 1f)));

            _neck = Pivot("Neck", _hip, new Vector3(0f, 2f, 0f), layer);
            Block("Head", _neck, layer, skin, (new Vector3(0f, 0.6f, 0f), new Vector3(1.2f, 1.2f, 1.2f)));
            // The eyes and mouth sit at z 0.61, just in front of the head's front face at 0.6, so
            // they don't z-fight.
            Block("Face", _neck, layer, dark,
                (new Vector3(-0.25f, 0.75f, 0.61f), new Vector3(0.18f, 0.25f, 0.04f)),
                (new Vector3(0.25f, 0.75f, 0.61f), new Vector3(0.18f, 0.25f, 0.04f)),
                (new Vector3(0f, 0.38f, 0.61f), new Vector3(0.5f, 0.08f, 0.04f)));

            // Shoulders sit 1.5 up and 1.5 out. Each arm box is centred 0.5 below, so the arm's
            // top lines up with the torso's top and the joint is inside the arm.
            _lSh = Pivot("LShoulder", _hip, new Vector3(-1.5f, 1.5f, 0f), layer);
            Block("LArm", _lSh, layer, skin, (new Vector3(0f, -0.5f, 0f), new Vector3(1f, 2f, 1f)));
            _rSh = Pivot("RShoulder", _hip, new Vector3(1.5f, 1.5f, 0f), layer);
            Block("RArm", _rSh, layer, skin, (new Vector3(0f, -0.5f, 0f), new Vector3(1f, 2f, 1f)));

            _lHip = Pivot("LHip", _model, new Vector3(-0.5f, 2f, 0f), layer);
            Block("LLeg", _lHip, layer, legs, (new Vector3(0f, -1f, 0f), new Vector3(1f, 2f, 1f)));
            _rHip = Pivot("RHip", _model, new Vector3(0.5f, 2f, 0f), layer);
            Block("RLeg", _rHip, layer, legs, (new Vector3(0f, -1f, 0f), new Vector3(1f, 2f, 1f)));

            // These restate the geometry above: head top 5.2, hand 1.5 below the shoulder, arm 1
            // wide.
            _modelHeight = 5.2f;
            _handOffset = new Vector3(0f, -1.5f, 0f);
            _armWidth = 1f;
            return false;
        }

        /// <summary>plugin/V2/V2 Model/ 의 사용자 OBJ 로 만든 R6 리그 모델. 실패하면 false(블록 모델로 돌아간다).</summary>
        private bool BuildUserModel(Material src, int layer)
        {
            // Needs at least six parts: torso, head and four limbs. With fewer, the caller falls
            // back to the block model.
            string modelDir = Path.Combine(Path.Combine(Plugin.PluginDir, "V2"), "V2 Model");
            AvatarAssets asset = null;
            try { asset = AvatarAssets.LoadFirstObjInFolder(modelDir); }
            catch (Exception e) { Plugin.Log.LogError($"[Boss14] 모델 로드 실패: {e}"); }
            if (asset == null || asset.PartOrder.Count < 6)
            {
                Plugin.Log.LogInfo($"[Boss14] 사용자 모델 없음 ({modelDir}) → 블록 임시 모델");
                return false;
            }

            List<AvatarAssets.Part> parts = new List<AvatarAssets.Part>();
            // Assumes every name in PartOrder has an entry in Parts.
            foreach (string pn in asset.PartOrder) { parts.Add(asset.Parts[pn]); }
            List<AvatarAssets.Part> rest = new List<AvatarAssets.Part>(parts);

            // 몸통 = (2,2,1), 팔/다리 = (1,2,1) 에 크기가 가장 가까운 파트
            rest.Sort((p, q) => SizeMismatch(p, new Vector3(2f, 2f, 1f)).CompareTo(SizeMismatch(q, new Vector3(2f, 2f, 1f))));
            AvatarAssets.Part tor = rest[0]; rest.RemoveAt(0);
            rest.Sort((p, q) => SizeMismatch(p, new Vector3(1f, 2f, 1f)).CompareTo(SizeMismatch(q, new Vector3(1f, 2f, 1f))));
            // The four parts nearest 1x2x1 become limbs. The six-part minimum leaves five in rest,
            // so the range always exists.
            List<AvatarAssets.Part> limbs = rest.GetRange(0, 4); rest.RemoveRange(0, 4);
            // Sorted by centre height, highest first: the top two are arms and the bottom two are
            // legs.
            limbs.Sort((p, q) => q.OriginalCenter.y.CompareTo(p.OriginalCenter.y));
            AvatarAssets.Part kA = limbs[0], kB = limbs[1], kC = limbs[2], kD = limbs[3];
            // The pair member with the smaller x is taken as left, in the OBJ's own axes.
            AvatarAssets.Part lArm = kA.OriginalCenter.x < kB.OriginalCenter.x ? kA : kB;
            AvatarAssets.Part rArm = lArm == kA ? kB : kA;
            AvatarAssets.Part lLeg = kC.OriginalCenter.x < kD.OriginalCenter.x ? kC : kD;
            AvatarAssets.Part rLeg = lLeg == kC ? kD : kC;
            // Head candidates must have their centre at or above the torso top. A part that is
            // exactly 1.2 cubed and centred over the torso scores 0.
            float headMinY = tor.OriginalCenter.y + tor.Size.y * 0.5f;
            AvatarAssets.Part head = null; float bestCost = float.MaxValue;
            foreach (AvatarAssets.Part p in rest)
            {
                if (p.OriginalCenter.y < headMinY) { continue; }
                float score = SizeMismatch(p, new Vector3(1.2f, 1.2f, 1.2f))
                            + new Vector2(p.OriginalCenter.x - tor.OriginalCenter.x, p.OriginalCenter.z - tor.OriginalCenter.z).magnitude;
                if (score < bestCost) { bestCost = score; head = p; }
            }
            if (head == null)
            {
                Plugin.Log.LogWarning("[Boss14] 사용자 모델에서 머리를 못 찾음 → 블록 임시 모델");
                return false;
            }

            // 발을 y=0 으로, 몸통 중심을 x=0,z=0 으로
            asset.GetCombinedBounds(out Vector3 min, out Vector3 max);
            // x and z come from the torso centre. The y term subtracts half of the second bounds
            // output from the first, which is the bottom when those are center and size, as
            // LoadWeapon reads them.
            Vector3 origin = new Vector3(tor.OriginalCenter.x, min.y - max.y * 0.5f, tor.OriginalCenter.z);
            Vector3 Local(Vector3 p) { return p - origin; }

            Vector3 torL = Local(tor.OriginalCenter), torS = tor.Size;
            // The hip pivot is at the torso's bottom. Bones under _hip subtract
            // _hip.localPosition, because their positions are worked out in model space.
            _hip = Pivot("Hip", _model, new Vector3(torL.x, torL.y - torS.y * 0.5f, torL.z), layer);
            Vector3 headL = Local(head.OriginalCenter);
            _neck = Pivot("Neck", _hip, new Vector3(headL.x, torL.y + torS.y * 0.5f, headL.z) - _hip.localPosition, layer);
            Vector3 lAL = Local(lArm.OriginalCenter), rAL = Local(rArm.OriginalCenter);
            // The shoulder pivot is half an arm-width below the arm's top, like the block model's
            // 0.5 for a width of 1, so the arm swings about a point inside it.
            _lSh = Pivot("LShoulder", _hip, new Vector3(lAL.x, lAL.y + lArm.Size.y * 0.5f - lArm.Size.x * 0.5f, lAL.z) - _hip.localPosition, layer);
            _rSh = Pivot("RShoulder", _hip, new Vector3(rAL.x, rAL.y + rArm.Size.y * 0.5f - rArm.Size.x * 0.5f, rAL.z) - _hip.localPosition, layer);
            Vector3 lLL = Local(lLeg.OriginalCenter), rLL = Local(rLeg.OriginalCenter);
            // Leg pivots sit at each leg's top and are children of _model.
            _lHip = Pivot("LHip", _model, new Vector3(lLL.x, lLL.y + lLeg.Size.y * 0.5f, lLL.z), layer);
            _rHip = Pivot("RHip", _model, new Vector3(rLL.x, rLL.y + rLeg.Size.y * 0.5f, rLL.z), layer);
            // Maps each chosen part to the bone it hangs from. Parts not in this map are
            // decorations.
            Dictionary<AvatarAssets.Part, Transform> sockets = new Dictionary<AvatarAssets.Part, Transform>
            {
                { tor, _hip }, { head, _neck }, { lArm, _lSh }, { rArm, _rSh }, { lLeg, _lHip }, { rLeg, _rHip },
            };

            // 나머지(장식) 파트는 중심이 가장 가까운 소켓 파트에 단다
            List<string> decorations = new List<string>();
            // Parts are matched by reference. Each decoration hangs on the socket whose part
            // centre is nearest by squared distance, with _hip as the starting pick.
            foreach (AvatarAssets.Part p in parts)
            {
                if (!sockets.TryGetValue(p, out Transform bone))
                {
                    float best = float.MaxValue;
                    bone = _hip;
                    foreach (KeyValuePair<AvatarAssets.Part, Transform> kv in sockets)
                    {
                        float dd = (kv.Key.OriginalCenter - p.OriginalCenter).sqrMagnitude;
                        if (dd < best) { best = dd; bone = kv.Value; }
                    }
                    decorations.Add(p.Name + "→" + bone.name);
                }
                Material m = ViewAnim.MakeMaterial(src, p.Texture, p.Tint, "Boss14_" + p.Name);
                GameObject go = ViewAnim.MakeMeshObject(p.Name, bone, layer, p.Mesh, m);
                // Cancels the bone's own offset, so every part keeps its original place in model
                // space while the bones are at rest.
                go.transform.localPosition = Local(p.OriginalCenter) - ModelLocal(bone);
            }

            _modelHeight = max.y;
            // The hand end lies one arm length below the top, less the half-width the shoulder
            // pivot was lowered by.
            _handOffset = new Vector3(0f, -(rArm.Size.y - rArm.Size.x * 0.5f), 0f); // 팔 소켓에서 손 끝
            // Floored at 0.3, so block fallback weapons never shrink to nothing on a thin arm.
            _armWidth = Mathf.Max(0.3f, rArm.Size.x);
            Plugin.Log.LogInfo($"[Boss14] 사용자 모델 부위: 머리={head.Name}, 몸통={tor.Name}, 왼팔={lArm.Name}, 오른팔={rArm.Name}, 왼다리={lLeg.Name}, 오른다리={rLeg.Name}, " +
                               $"장식=[{string.Join(", ", decorations)}], 전체 높이={max.y:F2} stud, 파트 {parts.Count}개");
            return true;
        }

        /// <summary>_model 기준으로 본 트랜스폼의 로컬 위치(부모 localPosition 합).</summary>
        private Vector3 ModelLocal(Transform t)
        {
            // Adds up localPosition only, ignoring rotation and scale. That holds while
            // BuildUserModel runs, before any bone is rotated.
            Vector3 p = Vector3.zero;
            while (t != null && t != _model) { p += t.localPosition; t = t.parent; }
            return p;
        }

        /// <summary>
        /// For example, size (1, 2, 1.2) against (1, 2, 1) gives 0.2.
        /// </summary>
        internal static float SizeMismatch(AvatarAssets.Part p, Vector3 want)
        {
            Vector3 s = p.Size;
            return Mathf.Abs(s.x - want.x) + Mathf.Abs(s.y - want.y) + Mathf.Abs(s.z - want.z);
        }

        /// <summary>사용자 무기 모델(plugin/V2/Pistol, V2/Rocket, V2/Linked Sword)을 팔에 붙인다.
        /// 불러오지 못한 무기는 블록 모델로 만든다.</summary>
        private void BuildWeapons(Material src, int layer)
        {
            // The gun and launcher both hang on the right shoulder and the sword on the left. The
            // kind codes 0, 1 and 2 choose how LoadWeapon finds the grip.
            string root = Path.Combine(Plugin.PluginDir, "V2");
            _gun = LoadWeapon(Path.Combine(root, "Pistol"), "Pistol", _rSh, src, layer, 0, out _gunMuzzle);
            _launcher = LoadWeapon(Path.Combine(root, "Rocket"), "Rocket", _rSh, src, layer, 1, out _launcherMuzzle);
            _sword = LoadWeapon(Path.Combine(root, "Linked Sword"), "Sword", _lSh, src, layer, 2, out _swordTip);

            // 못 만든 무기는 블록으로 (모델 치수 기준)
            float w = _armWidth; Vector3 off = _handOffset;
            // Each missing weapon becomes boxes placed relative to the hand end and scaled by arm
            // width, with its tip pivot for shooting or effects.
            Material metal = Mat(src, new Color(0.22f, 0.23f, 0.26f), "Boss14Metal");
            if (_gun == null)
            {
                _gun = Holder("Gun", _rSh, layer);
                Block("GunBody", _gun.transform, layer, metal,
                    (off + new Vector3(0f, -0.65f, 0.35f) * w, new Vector3(0.32f, 1.5f, 0.38f) * w),
                    (off + new Vector3(0f, -0.05f, 0.05f) * w, new Vector3(0.28f, 0.35f, 0.7f) * w));
                _gunMuzzle = Pivot("Muzzle", _gun.transform, off + new Vector3(0f, -1.45f, 0.35f) * w, layer);
            }
            if (_launcher == null)
            {
                _launcher = Holder("Launcher", _rSh, layer);
                Block("Tube", _launcher.transform, layer, Mat(src, new Color(0.18f, 0.32f, 0.16f), "Boss14Launcher"),
                    (off + new Vector3(0f, -0.4f, 0.85f) * w, new Vector3(0.75f, 3.2f, 0.75f) * w));
                _launcherMuzzle = Pivot("LMuzzle", _launcher.transform, off + new Vector3(0f, -2.2f, 0.85f) * w, layer);
            }
            if (_sword == null)
            {
                _sword = Holder("Sword", _lSh, layer);
                Block("Blade", _sword.transform, layer, Mat(src, new Color(0.75f, 0.85f, 0.95f), "Boss14Blade"),
                    (off + new Vector3(0f, -2f, 0f) * w, new Vector3(0.14f, 3.2f, 0.55f) * w));
                Block("Guard", _sword.transform, layer, Mat(src, new Color(0.95f, 0.72f, 0.25f), "Boss14Gold"),
                    (off + new Vector3(0f, -0.3f, 0f) * w, new Vector3(0.25f, 0.18f, 1.2f) * w));
                _swordTip = Pivot("Tip", _sword.transform, off + new Vector3(0f, -3.6f, 0f) * w, layer);
            }
            // Starts with the pistol showing and the launcher hidden.
            ShowWeapon(0);
        }

        private static GameObject Holder(string name, Transform parent, int layer)
        {
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Maps the weapon's +x to the arm's -y, down toward the hand, +y to the arm's +z and +z to
        /// the arm's -x. A barrel along +x therefore points past the hand.
        /// </summary>
        private static readonly Quaternion GunToArm = Quaternion.LookRotation(new Vector3(-1f, 0f, 0f), new Vector3(0f, 0f, 1f));
        /// <summary>
        /// Turns the weapon upside down, so a blade modelled along +y points down the arm, past the
        /// hand.
        /// </summary>
        private static readonly Quaternion SwordToArm = Quaternion.Euler(180f, 0f, 0f);

        /// <summary>무기 모델을 불러와 손잡이를 손 끝에 맞춰 팔에 붙인다.
        /// kind: 0=피스톨, 1=로켓 발사기, 2=검.</summary>
        private GameObject LoadWeapon(string folder, string name, Transform arm, Material src, int layer, int kind, out Transform tip)
        {
            // tip stays null when nothing loads. The caller then builds a block weapon with its
            // own tip.
            tip = null;
            AvatarAssets a = null;
            try { a = AvatarAssets.LoadFirstObjInFolder(folder); }
            catch (Exception e) { Plugin.Log.LogError($"[Boss14] 무기 로드 실패 ({folder}): {e}"); }
            if (a == null || a.PartOrder.Count == 0)
            {
                Plugin.Log.LogInfo($"[Boss14] 무기 모델 없음 ({folder}) → 블록 임시 무기");
                return null;
            }

            GameObject weapon = Holder(name, arm, layer);
            // Here the two outputs are used as the bounds' centre and size, which sets the grip
            // and tip maths below.
            a.GetCombinedBounds(out Vector3 center, out Vector3 size);

            // 파트들을 전체 중심 기준으로 모은다.
            GameObject frame = Holder(name + "Frame", weapon.transform, layer);
            // Every vertex is collected, moved into the frame's centred space, so the grip search
            // can look at the real shape.
            List<Vector3> all = new List<Vector3>();
            foreach (string pn in a.PartOrder)
            {
                AvatarAssets.Part p = a.Parts[pn];
                Material m = ViewAnim.MakeMaterial(src, p.Texture, p.Tint, "Boss14_" + name + "_" + pn);
                GameObject go = ViewAnim.MakeMeshObject(pn, frame.transform, layer, p.Mesh, m);
                go.transform.localPosition = p.OriginalCenter - center;
                foreach (Vector3 v in p.Mesh.vertices) { all.Add(v + p.OriginalCenter - center); }
            }

            bool flipped = false;
            Quaternion weapToArm;
            Vector3 grip, tipOffset;
            // The sword grip is 13.5% of the height up from the bottom, and its tip is the top
            // end.
            if (kind == 2) // 검 — 손잡이를 손 끝에, 날은 위로
            {
                weapToArm = SwordToArm;
                grip = new Vector3(0f, -size.y * 0.5f + size.y * 0.135f, 0f);
                tipOffset = new Vector3(0f, size.y * 0.5f, 0f);
            }
            else
            {
                weapToArm = GunToArm;
                float minY = float.MaxValue;
                foreach (Vector3 v in all) { minY = Mathf.Min(minY, v.y); }
                if (kind == 0)
                {
                    // 피스톨: 양 끝(x)에서 아래로 더 내려간 쪽을 손잡이로 보고, +x 쪽이면 뒤집는다.
                    float backband = size.x * 0.2f;
                    // Finds the lowest vertex within 20% of the width at each end. If the +x end
                    // reaches more than 10% of the height lower, that end is the handle. For
                    // example, with size.y 1, lows of -0.5 at +x and -0.3 at -x flip it.
                    float bottomAtMinX = float.MaxValue, bottomAtMaxX = float.MaxValue;
                    foreach (Vector3 v in all)
                    {
                        if (v.x <= -size.x * 0.5f + backband) { bottomAtMinX = Mathf.Min(bottomAtMinX, v.y); }
                        if (v.x >= size.x * 0.5f - backband) { bottomAtMaxX = Mathf.Min(bottomAtMaxX, v.y); }
                    }
                    flipped = bottomAtMaxX < bottomAtMinX - size.y * 0.1f;
                    // The grip is fixed on the -x side. A flipped frame is rotated 180° about y,
                    // which moves a +x handle there.
                    grip = new Vector3(-size.x * 0.38f, -size.y * 0.15f, 0f);
                }
                else
                {
                    // 로켓 발사기: 밑면 정점들의 평균 x 를 손잡이 위치로, 뒤집기는 설정값.
                    float sum = 0f; int count = 0;
                    // Averages the x of vertices within 5% of the height above the lowest point,
                    // taking that as where the hand holds the launcher.
                    foreach (Vector3 v in all)
                    {
                        if (v.y <= minY + size.y * 0.05f) { sum += v.x; count++; }
                    }
                    float midX = count > 0 ? sum / count : 0f;
                    flipped = Plugin.Instance.Boss14RocketFlip.Value;
                    grip = new Vector3(flipped ? -midX : midX, -size.y * 0.2f, 0f);
                }
                // The muzzle is always at the +x end. After a flip, the frame's rotation has moved
                // the barrel there.
                tipOffset = new Vector3(size.x * 0.5f, kind == 1 ? size.y * 0.05f : size.y * 0.25f, 0f);
                if (flipped) { frame.transform.localRotation = Quaternion.Euler(0f, 180f, 0f); }
            }

            weapon.transform.localRotation = weapToArm;
            // Shifts the holder so the rotated grip point lands exactly on the hand end.
            weapon.transform.localPosition = _handOffset - weapToArm * grip;
            tip = Pivot(name + "Tip", weapon.transform, tipOffset, layer);
            Plugin.Log.LogInfo($"[Boss14] 무기 '{name}' ({folder}): size={size}, grip={grip}, flip={flipped}, 파트 {a.PartOrder.Count}개");
            return weapon;
        }

        /// <summary>무기 전환: 1 = 로켓 발사기, 그 밖에는 권총. 검은 항상 보인다.</summary>
        private void ShowWeapon(int w)
        {
            // Only calls SetActive when the state actually changes, since Think calls this every
            // frame. Any value other than 1 shows the pistol.
            if (_gun != null && _gun.activeSelf != (w != 1)) { _gun.SetActive(w != 1); }
            if (_launcher != null && _launcher.activeSelf != (w == 1)) { _launcher.SetActive(w == 1); }
            if (_sword != null && !_sword.activeSelf) { _sword.SetActive(true); }
        }

        // ---------------------------------------------------------------- 두뇌

        private Vector3 PlayerPos
        {
            // Falls back to a point 10 units in front of the boss when there is no player.
            get
            {
                NewMovement nm = NewMovement.Instance;
                return nm != null ? nm.transform.position : transform.position + transform.forward * 10f;
            }
        }

        /// <summary>
        /// Aiming uses the camera position, or one unit above the player's position without a
        /// camera.
        /// </summary>
        private Vector3 PlayerHead
        {
            get
            {
                CameraController cam = CameraController.Instance;
                return cam != null ? cam.transform.position : PlayerPos + Vector3.up;
            }
        }

        /// <summary>
        /// The hider runs even while V2's own code is in control.
        /// </summary>
        private void Update()
        {
            if (!_ready || _v2 == null) { return; }
            _hider.Tick();
            _hider.Apply(true);

            bool controlling = Controlling;
            // The hand-off check comes before the pause early-out, so _wasControlling always
            // follows the latest value.
            if (_wasControlling && !controlling) { OnReleased(); }
            _wasControlling = controlling;
            if (!controlling || Time.timeScale <= 0f) { return; }

            // Runs before Think because SetHorizontalVelocity does nothing while the Rigidbody is
            // kinematic.
            EnsureRigidbodyMode();
            Think();
        }

        /// <summary>제어를 원작 V2 코드로 넘길 때 공격 이펙트와 패리 상태를 정리한다.</summary>
        private void OnReleased()
        {
            // _state is set directly without SetState. If control comes back with _nextAttack
            // already past, an attack starts at once.
            ClearAttackFx();
            if (_enemy != null) { _enemy.parryable = false; }
            if (_parryFlash != null) { Destroy(_parryFlash); }
            _state = State.Move;
            ShowWeapon(0);
            Plugin.Log.LogInfo($"[Boss14] 원작 V2 코드로 넘김 (active={_v2.active}, escaping={EscapingRef(_v2)}, dead={DeadRef(_v2)}, " +
                               $"health={(_enemy != null ? _enemy.health : -1f)})");
        }

        // -------------------------------------------------------- 전투

        private float DiffMul
        {
            // Difficulty 0 gives 0.85, 1 gives 0.92, 2 gives 1.0, 3 gives 1.07 and 4 or more gives
            // 1.15. Wind-ups and delays divide by it, and speeds multiply by it.
            get
            {
                if (_difficulty <= 0) { return 0.85f; }
                if (_difficulty == 1) { return 0.92f; }
                if (_difficulty >= 4) { return 1.15f; }
                return _difficulty >= 3 ? 1.07f : 1.0f;
            }
        }

        private void SetState(State s)
        {
            _state = s;
            _stateT = Time.time;
        }

        /// <summary>
        /// Seconds since the last SetState.
        /// </summary>
        private float InState { get { return Time.time - _stateT; } }

        private void Think()
        {
            // Direction and distance are flattened onto the ground. When the player is within 1
            // cm, dir falls back to the current forward so it never becomes zero.
            Vector3 pos = transform.position;
            Vector3 toPlayer = PlayerPos - pos;
            toPlayer.y = 0f;
            float dist = toPlayer.magnitude;
            Vector3 dir = dist > 0.01f ? toPlayer / dist : transform.forward;

            switch (_state)
            {
                case State.Move:
                    ShowWeapon(0);
                    Strafe(dir, dist);
                    Face(dir);
                    // Only the Move state starts attacks. Every attack chain returns to Move
                    // through Recover or Stunned.
                    if (Time.time >= _nextAttack) { StartAttack(dist); }
                    break;

                case State.GunWindup:
                    Brake(); Face(dir);
                    if (InState >= 0.32f / DiffMul)
                    {
                        // Two shots at difficulty 0, four at 4 and above, otherwise three. Setting
                        // _nextShot to now makes the first shot fire on the next frame.
                        _shotsLeft = _difficulty <= 0 ? 2 : (_difficulty >= 4 ? 4 : 3);
                        _nextShot = Time.time;
                        SetState(State.GunFire);
                    }
                    break;

                case State.GunFire:
                    Brake(); Face(dir);
                    if (Time.time >= _nextShot && _shotsLeft > 0)
                    {
                        // The first shot removes the wind-up flashes parented to the muzzle.
                        ClearAttackFx();
                        FireBullet();
                        _shotsLeft--;
                        _nextShot = Time.time + 0.24f / DiffMul;
                    }
                    // Waits one more interval after the last shot, so the final bullet gets its
                    // full gap before recovery. At difficulty 2 that is 3 shots 0.24 s apart, then
                    // Recover for 0.2 s.
                    if (_shotsLeft <= 0 && Time.time >= _nextShot) { EndAttack(0.2f); }
                    break;

                case State.RocketWindup:
                    ShowWeapon(1);
                    Brake(); Face(dir);
                    if (InState >= 0.6f / DiffMul)
                    {
                        // Difficulty 3 and up fires two rockets, 0.45 s apart, and this gap is not
                        // scaled by difficulty.
                        _shotsLeft = _difficulty >= 3 ? 2 : 1;
                        _nextShot = Time.time;
                        SetState(State.RocketFire);
                    }
                    break;

                case State.RocketFire:
                    ShowWeapon(1);
                    Brake(); Face(dir);
                    if (Time.time >= _nextShot && _shotsLeft > 0)
                    {
                        ClearAttackFx();
                        FireRocket();
                        _shotsLeft--;
                        _nextShot = Time.time + 0.45f;
                    }
                    if (_shotsLeft <= 0 && Time.time >= _nextShot) { EndAttack(0.3f); }
                    break;

                case State.SlashWindup:
                    ShowWeapon(2);
                    Brake(); Face(dir);
                    // The parry check comes before any movement, so a parried boss skips the rest
                    // of this frame's state logic.
                    if (CheckParried()) { break; }
                    // The dash effect is spawned without a parent, so ClearAttackFx doesn't remove
                    // it.
                    if (InState >= 0.42f / DiffMul) { SetState(State.Dash); SpawnFx(_dashFx, transform, false); }
                    break;

                case State.Dash:
                    ShowWeapon(2);
                    if (CheckParried()) { break; }
                    Face(dir);
                    // For example, 36 × 1.15 is about 41 units per second at difficulty 4. The
                    // dash ends within 2.5 units or after 0.75 s, whichever comes first.
                    SetHorizontalVelocity(dir * (36f * DiffMul));
                    if (dist < 2.5f || InState > 0.75f)
                    {
                        _slashHit = false;
                        SetState(State.Slash);
                    }
                    break;

                case State.Slash:
                    ShowWeapon(2);
                    if (CheckParried()) { break; }
                    // The forward drift starts at 6 and falls linearly to 0 at 0.2 s. Face isn't
                    // called, so the swing direction is locked.
                    SetHorizontalVelocity(dir * 6f * Mathf.Max(0f, 1f - InState / 0.2f));
                    // The hit can land only between 0.05 s and 0.2 s into the slash, and only
                    // once.
                    if (!_slashHit && InState >= 0.05f && InState <= 0.2f) { TrySlashHit(dir, dist); }
                    if (InState >= 0.25f)
                    {
                        // Closes the parry window before recovering, so later parryable changes
                        // aren't read as a parry.
                        StopParryable();
                        EndAttack(0.3f);
                    }
                    break;

                case State.Recover:
                    Brake(); Face(dir);
                    if (InState >= _recoverTime) { SetState(State.Move); }
                    break;

                case State.Stunned:
                    // No braking here, so the knockback from CheckParried carries the boss.
                    // Control comes back after 1.1 s and the next attack after another 0.8 s.
                    if (InState >= 1.1f) { SetState(State.Move); _nextAttack = Time.time + 0.8f; }
                    break;
            }
        }

        private void EndAttack(float recover)
        {
            ClearAttackFx();
            _recoverTime = recover;
            SetState(State.Recover);
            // For example, recover 0.2 at difficulty 2 allows the next attack 0.5 to 0.85 s after
            // this call, counting the Recover time.
            _nextAttack = Time.time + recover + UnityEngine.Random.Range(0.3f, 0.65f) / DiffMul;
        }

        private void StartAttack(float dist)
        {
            // 거리별 가중치: 가까우면 베기, 멀면 로켓
            float wGun, wRocket, wSlash;
            // Close range favours slashing and long range favours rockets. Each band's weights add
            // up to 1.
            if (dist < 9f) { wGun = 0.3f; wRocket = 0.1f; wSlash = 0.6f; }
            else if (dist < 22f) { wGun = 0.45f; wRocket = 0.3f; wSlash = 0.25f; }
            else { wGun = 0.45f; wRocket = 0.5f; wSlash = 0.05f; }

            // 같은 공격이 2번 이상 이어지면 그 공격은 뺀다
            if (_sameCount >= 2)
            {
                // With _sameCount at 2 the last attack has already run twice in a row, so a third
                // is ruled out.
                if (_lastAttack == 0) { wGun = 0f; }
                if (_lastAttack == 1) { wRocket = 0f; }
                if (_lastAttack == 2) { wSlash = 0f; }
            }
            if (_rocketPrefab == null) { wRocket = 0f; }
            if (_bulletPrefab == null) { wGun = 0f; }

            // If every weight is 0, the total is floored to 0.001 and both comparisons fail, so
            // the choice falls through to slash. For example, at 15 units with no repeat, a roll
            // of 0.6 lands in [0.45, 0.75) and picks rocket.
            float roll = UnityEngine.Random.value * Mathf.Max(0.001f, wGun + wRocket + wSlash);
            int choice = roll < wGun ? 0 : (roll < wGun + wRocket ? 1 : 2);
            _sameCount = choice == _lastAttack ? _sameCount + 1 : 1;
            _lastAttack = choice;

            switch (choice)
            {
                case 0:
                    SetState(State.GunWindup);
                    SpawnFlash(_v2.gunFlash, _gunMuzzle);
                    SpawnFx(_gunPrepFx, _gunMuzzle, true);
                    // The gun and rocket wind-ups only show the parry flash. Enemy.parryable is
                    // opened for the slash alone.
                    SpawnFx(_parryFlashPrefab, _gunMuzzle, true);
                    break;
                case 1:
                    SetState(State.RocketWindup);
                    SpawnFx(_rocketPrepFx, _launcherMuzzle, true);
                    SpawnFx(_parryFlashPrefab, _launcherMuzzle, true);
                    break;
                default:
                    SetState(State.SlashWindup);
                    StartParryable();
                    SpawnFx(_slashPrepFx, _swordTip, true);
                    break;
            }
        }

        /// <summary>플레이어 주위를 도는 이동: 멀면 다가가고 가까우면 물러나며, 도는 방향은 가끔 바뀐다.</summary>
        private void Strafe(Vector3 dir, float dist)
        {
            if (Time.time >= _nextCircleFlip)
            {
                _circleDir = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                _nextCircleFlip = Time.time + UnityEngine.Random.Range(1.5f, 3.5f);
            }
            // At 18 units or more the boss fully approaches, at 10 or less it fully backs off, and
            // at 14 it only circles. At 16, forward is 0.5.
            float forward = Mathf.Clamp((dist - 14f) * 0.25f, -1f, 1f);
            Vector3 lateral = Vector3.Cross(Vector3.up, dir) * _circleDir;
            Vector3 want = (dir * forward + lateral * 0.8f).normalized;
            // For example, movementSpeed 10 gives 15, clamped to 13–22, then scaled by difficulty.
            float speed = Mathf.Clamp(_v2.movementSpeed * 1.5f, 13f, 22f) * DiffMul;
            SetHorizontalVelocity(want * speed);
        }

        private void Brake()
        {
            if (_rb == null) { return; }
            // Runs once per frame. At 60 fps, four frames cut horizontal speed to about 0.52
            // (0.85⁴), and vertical speed is left alone.
            Vector3 v = _rb.velocity;
            v.x *= 0.85f; v.z *= 0.85f;
            _rb.velocity = v;
        }

        private void EnsureRigidbodyMode()
        {
            // Looked up by type name and cast to Behaviour, so no navigation reference is needed.
            if (_nma == null) { _nma = GetComponent("NavMeshAgent") as Behaviour; }
            bool changed = false;
            // Both are forced back every controlling frame. Only the first change is logged.
            if (_nma != null && _nma.enabled) { _nma.enabled = false; changed = true; }
            if (_rb != null && _rb.isKinematic) { _rb.isKinematic = false; changed = true; }
            if (changed && !_rbModeLogged)
            {
                _rbModeLogged = true;
                Plugin.Log.LogInfo("[Boss14] V2 를 Rigidbody 이동 모드로 바꿈 (NavMeshAgent 끔, isKinematic=false)");
            }
        }

        private void SetHorizontalVelocity(Vector3 h)
        {
            if (_rb == null || _rb.isKinematic) { return; }
            // Keeps the current vertical velocity, so gravity and falling go on while the boss
            // steers.
            _rb.velocity = new Vector3(h.x, _rb.velocity.y, h.z);
        }

        private void Face(Vector3 dir)
        {
            if (dir.sqrMagnitude < 0.0001f) { return; }
            Quaternion want = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
            // Starts from the current yaw alone, dropping any pitch or roll, and turns at most
            // 720° per second toward the player.
            transform.rotation = Quaternion.RotateTowards(Quaternion.Euler(0f, transform.eulerAngles.y, 0f), want, 720f * Time.deltaTime);
        }

        private void SpawnFlash(GameObject prefab, Transform at)
        {
            if (prefab == null || at == null) { return; }
            // Parented and tracked, so ClearAttackFx removes it when the shot fires or the attack
            // ends.
            GameObject fx = Instantiate(prefab, at.position, at.rotation);
            fx.transform.SetParent(at, true);
            _attackFx.Add(fx);
        }

        private void ClearAttackFx()
        {
            // The null check skips objects Unity has already destroyed.
            foreach (GameObject go in _attackFx)
            {
                if (go != null) { Destroy(go); }
            }
            _attackFx.Clear();
        }

        /// <summary>이펙트를 만든다: GameObject/Component 는 복제하고(parent 면 공격 이펙트로 붙여 둔다),
        /// AudioClip 은 그 자리에서 재생한다.</summary>
        private void SpawnFx(UnityEngine.Object fx, Transform at, bool parent)
        {
            if (fx == null || at == null) { return; }
            GameObject prefab = fx as GameObject;
            // For a Component, its whole GameObject is cloned.
            if (prefab == null && fx is Component c) { prefab = c.gameObject; }
            if (prefab != null)
            {
                GameObject go = Instantiate(prefab, at.position, at.rotation);
                // Only parented spawns go into _attackFx. Unparented ones, like the dash effect,
                // are left to their own lifetime.
                if (parent)
                {
                    go.transform.SetParent(at, true);
                    _attackFx.Add(go);
                }
                if (!_fxLogged.Contains(fx.name))
                {
                    _fxLogged.Add(fx.name);
                    Plugin.Log.LogInfo($"[Boss14] 효과 생성: {fx.name} ({fx.GetType().Name})");
                }
                return;
            }
            // Any other Object type is ignored.
            if (fx is AudioClip clip) { AudioSource.PlayClipAtPoint(clip, at.position, 1f); }
        }

        // ------------------------------------------------------- 사격

        private Vector3 Predict(Vector3 from, float speed)
        {
            PlayerTracker pt = PlayerTracker.Instance;
            // The lead time is half the flight time, capped at 0.5 s. For example, 30 units at
            // speed 60 is 0.5 s of flight, so the lead is 0.25 s. A speed of 0 or less means no
            // lead.
            float travel = speed > 0.1f ? Vector3.Distance(from, PlayerHead) / speed : 0f;
            if (pt != null)
            {
                // Any exception from the tracker falls back to aiming straight at the camera.
                try { return pt.PredictPlayerPosition(Mathf.Min(travel, 1f) * 0.5f, true); } catch { }
            }
            return PlayerHead;
        }

        /// <summary>권총 한 발: 플레이어의 예측 위치를 노려 원작 총알을 쏜다.</summary>
        private void FireBullet()
        {
            if (_bulletPrefab == null || _gunMuzzle == null) { return; }
            Vector3 from = _gunMuzzle.position;
            Projectile speedRef = _bulletPrefab.GetComponent<Projectile>();
            // The bullet prefab's own speed feeds the lead calculation. 60 is used if it has no
            // Projectile.
            float speed = speedRef != null ? speedRef.speed : 60f;
            Vector3 aim = Predict(from, speed);
            GameObject bullet = Instantiate(_bulletPrefab, from, Quaternion.LookRotation(aim - from));
            if (bullet.TryGetComponent<Projectile>(out var proj))
            {
                if (_eid != null)
                {
                    // The enemy type, target and damage modifier are copied from the V2's
                    // EnemyIdentifier.
                    proj.safeEnemyType = _eid.enemyType;
                    proj.target = _eid.target;
                    proj.damage *= _eid.totalDamageModifier;
                }
                // Difficulty 1 slows bullets to 75% and difficulty 0 to 50%.
                if (_difficulty == 1) { proj.speed *= 0.75f; }
                else if (_difficulty <= 0) { proj.speed *= 0.5f; }
                // Forces these flags on the copy so the player can parry and deflect the shots.
                proj.unparryable = false;
                proj.undeflectable = false;
            }
            // The muzzle flash is neither parented nor tracked.
            if (_muzzleFlashPrefab != null) { Instantiate(_muzzleFlashPrefab, from, _gunMuzzle.rotation); }
            // Triggers the recoil that LateUpdate passes to BossPose.
            _kick = 1f;
        }

        private void FireRocket()
        {
            if (_rocketPrefab == null || _launcherMuzzle == null) { return; }
            Vector3 from = _launcherMuzzle.position;
            // The lead assumes a speed of 40, and the rocket spawns one unit ahead of the muzzle
            // along the aim.
            Vector3 dir = (Predict(from, 40f) - from).normalized;
            GameObject go = Instantiate(_rocketPrefab, from + dir * 1f, Quaternion.LookRotation(dir));
            if (go.TryGetComponent<Grenade>(out var gre))
            {
                if (_eid != null)
                {
                    // The null-conditional skips the add when the rocket has no ignore list.
                    gre.ignoreEnemyType?.Add(_eid.enemyType);
                    gre.originEnemy = _eid;
                    gre.totalDamageMultiplier = _eid.totalDamageModifier;
                }
                // Difficulty 1 slows rockets to 80% and difficulty 0 to 60%.
                if (_difficulty == 1) { gre.rocketSpeed *= 0.8f; }
                else if (_difficulty <= 0) { gre.rocketSpeed *= 0.6f; }
            }
            _kick = 1f;
        }

        // ---------------------------------------------------- 베기 · 패리

        /// <summary>패리 가능 윈도우를 연다 — Enemy.parryable 을 켜고 머리 위와 칼끝에 패리 표시를 띄운다.</summary>
        private void StartParryable()
        {
            // Without an Enemy there is no window, so _parryArmed stays false and CheckParried
            // never fires.
            if (_enemy == null) { return; }
            _enemy.parryable = true;
            _parryArmed = true;
            if (_parryFlashPrefab != null && _neck != null)
            {
                // The marker sits 0.6 model units above the neck, scaled, follows the head and is
                // cleared with the other attack effects.
                _parryFlash = Instantiate(_parryFlashPrefab, _neck.position + Vector3.up * 0.6f * _scale, Quaternion.identity);
                _parryFlash.transform.SetParent(_neck, true);
                _attackFx.Add(_parryFlash);
            }
            SpawnFx(_parryFlashPrefab, _swordTip, true);
        }

        private void StopParryable()
        {
            // Must run before any non-parry exit from the slash. Otherwise CheckParried would take
            // the parryable flag, turned off elsewhere, as a parry.
            if (_enemy != null) { _enemy.parryable = false; }
            _parryArmed = false;
        }

        /// <summary>윈도우 중에 parryable 이 꺼졌으면 패리당한 것 — 기절하고 뒤로 밀려난다.</summary>
        private bool CheckParried()
        {
            // A parry is inferred only from Enemy.parryable going false while the window is armed.
            // Anything else that clears the flag during the window also counts.
            if (!_parryArmed || _enemy == null || _enemy.parryable) { return false; }
            _parryArmed = false;
            SetState(State.Stunned);
            ClearAttackFx();
            // Pushed 14 units per second backward. The Stunned state doesn't brake, so the push
            // carries.
            Vector3 knock = -transform.forward * 14f;
            SetHorizontalVelocity(knock);
            Plugin.Log.LogInfo("[Boss14] 검 베기 패리당함 → 기절");
            return true;
        }

        private void TrySlashHit(Vector3 dir, float dist)
        {
            // Hits only within 4.5 units and within 80° of where the boss faces.
            if (dist > 4.5f) { return; }
            Vector3 toP = PlayerPos - transform.position; toP.y = 0f;
            if (Vector3.Angle(transform.forward, toP) > 80f) { return; }
            NewMovement nm = NewMovement.Instance;
            if (nm == null) { return; }
            _slashHit = true;
            // For example, a melee setting of 30 with a damage modifier of 1.5 rounds to 45.
            int dmg = Mathf.RoundToInt(Plugin.Instance.Boss14MeleeDamage.Value * (_eid != null ? _eid.totalDamageModifier : 1f));
            nm.GetHurt(dmg, true, 1f, false, false, 0.35f);
            Plugin.Log.LogInfo($"[Boss14] 검 베기 명중: 피해 {dmg}");
        }

        // -------------------------------------------------------- 애니메이션

        private void LateUpdate()
        {
            // Runs every frame after Init, even while V2's own code has control, so the figure
            // keeps animating through the intro and the hand-off.
            if (!_ready || _model == null) { return; }
            float dt = Time.deltaTime;

            Vector3 vel = _rb != null ? _rb.velocity : Vector3.zero;
            Vector3 localVel = transform.InverseTransformDirection(new Vector3(vel.x, 0f, vel.z));
            // Full run speed counts at 8 units per second. The run cycle advances 4 to 11 units
            // per second.
            float speedN = Mathf.Clamp01(localVel.magnitude / 8f);
            _runPhase += dt * Mathf.Lerp(4f, 11f, speedN);
            _kick = Mathf.MoveTowards(_kick, 0f, dt * 6f);

            Vector3 aimTarget = PlayerHead;
            Vector3 from = _rSh != null ? _rSh.position : transform.position;
            Vector3 d = aimTarget - from;
            // The elevation from the right shoulder to the player's head, in degrees. For example,
            // 5 up and 5 across gives 45.
            float aimPitch = Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;

            bool live = Controlling;
            // While not in control, the pose falls back to Move at time 0.
            int poseType = live ? (int)_state : (int)State.Move;
            float poseT = live ? InState : 0f;
            // 인트로: 땅에 닿기 전엔 낙하 자세(10), 닿은 뒤엔 착지 자세(11)
            if (!live && _v2.inIntro)
            {
                // A failed field read counts as not grounded until the fallback below.
                bool hitGround;
                try { hitGround = IntroHitGroundRef(_v2); } catch { hitGround = false; }
                // After 0.5 s, a vertical speed under 0.3 is taken as landed.
                if (!hitGround && Time.time - _initTime > 0.5f && Mathf.Abs(vel.y) < 0.3f)
                { hitGround = true; } // introHitGround 를 못 읽었을 때 대비
                // The landing time is recorded once and never reset, so the draw pose's time runs
                // from the first landing.
                if (hitGround && _introLandT < 0f) { _introLandT = Time.time; }
                poseType = hitGround ? BossPose.IntroDraw : BossPose.IntroAir;
                poseT = hitGround ? Time.time - _introLandT : 0f;
                speedN = 0f;
            }
            BossPose.Get(poseType, poseT, aimPitch, _runPhase, speedN, _kick, out BossPose.Pose target);
            if (!live)
            {
                // During the intro or while inactive, the pistol shows.
                if (_v2.inIntro || !_v2.active) { ShowWeapon(0); }
            }

            // 자세별 보간 속도
            float poseRate;
            // The intro draw pose blends at 22 per second and the fast slash at 40. Everything
            // else blends at 16.
            switch (poseType)
            {
                case BossPose.IntroDraw: poseRate = 22f; break; // 착지
                case (int)State.Slash: poseRate = 40f; break;
                default: poseRate = 16f; break;
            }
            // Exponential smoothing that doesn't depend on frame rate: at rate 16 and 60 fps, each
            // frame moves about 23% of the way to the target.
            float rate = 1f - Mathf.Exp(-poseRate * dt);
            _cHip = Vector3.Lerp(_cHip, target.Hip, rate);
            _cNeck = Vector3.Lerp(_cNeck, target.Neck, rate);
            _cLSh = Vector3.Lerp(_cLSh, target.LSh, rate);
            _cRSh = Vector3.Lerp(_cRSh, target.RSh, rate);
            // The legs blend faster, at 30, to keep up with the run cycle.
            float legRate = 1f - Mathf.Exp(-30f * dt);
            _cLHip = Vector3.Lerp(_cLHip, target.LHip, legRate);
            _cRHip = Vector3.Lerp(_cRHip, target.RHip, legRate);

            // 인트로 중에는 모델을 플레이어 쪽으로 돌린다
            float wantYaw = 0f;
            // Outside the intro wantYaw stays 0, so the extra turn eases back out.
            if (!live && _v2.inIntro)
            {
                Vector3 toP = PlayerPos - transform.position; toP.y = 0f;
                Vector3 fwdV = transform.forward; fwdV.y = 0f;
                if (toP.sqrMagnitude > 0.01f && fwdV.sqrMagnitude > 0.01f)
                { wantYaw = Vector3.SignedAngle(fwdV, toP, Vector3.up); }
            }
            _lookYaw = Mathf.LerpAngle(_lookYaw, wantYaw, 1f - Mathf.Exp(-10f * dt));
            // Re-applied every frame, so changes to the yaw setting take effect live.
            _model.localRotation = Quaternion.Euler(0f, Plugin.Instance.Boss14ModelYaw.Value + _lookYaw, 0f);

            // Unity's bool check skips bones that were never built or were destroyed.
            if (_hip) { _hip.localRotation = Quaternion.Euler(_cHip); }
            if (_neck) { _neck.localRotation = Quaternion.Euler(_cNeck); }
            if (_lSh) { _lSh.localRotation = Quaternion.Euler(_cLSh); }
            if (_rSh) { _rSh.localRotation = Quaternion.Euler(_cRSh); }
            if (_lHip) { _lHip.localRotation = Quaternion.Euler(_cLHip); }
            if (_rHip) { _rHip.localRotation = Quaternion.Euler(_cRHip); }
        }

        private void OnDestroy()
        {
            // Turns the parry flag off if the window is still armed when the component goes away,
            // so the V2 isn't left parryable.
            if (_enemy != null && _parryArmed) { _enemy.parryable = false; }
        }
    }
}
