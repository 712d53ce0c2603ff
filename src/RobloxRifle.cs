/*
 * Swaps a host shotgun's view model for a rifle model while the mode is on, and gives the host
 * back its renderers, canvases and behaviour when the mode is off. Init collects what to hide,
 * picks a source material and builds the gun, muzzle, right arm, audio sources, HUD and an
 * ability-specific underbarrel, all under one child root. Each frame Update syncs visibility and,
 * while active, runs input, delayed pump sounds and saw damage in that order. LateUpdate then
 * poses the gun and both arms in camera space from springs, draw and reload progress and config
 * offsets. A few internal statics expose saw and active-rifle state to other code.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GalvaDex.RobloxMode;

/// <summary>
/// 로블록스 돌격소총.
/// 샷건 프리팹의 무기 그룹에 붙어, 모드가 켜지면 해당 무기의 렌더러와 UI를 숨기고
/// 로블록스 돌격소총 모델(번들 OBJ 또는 플레이스홀더)을 자식 그룹으로 만든다. 꺼지면 전부 원복.
/// 변종마다 우클릭 능력이 다르다.
/// </summary>
class RobloxRifle : MonoBehaviour
{
    /// <summary>
    /// Update sets this to the current instance every active frame. Update and OnDisable clear it
    /// only while it still points here, so one rifle going inactive never clears another rifle's
    /// claim.
    /// </summary>
    internal static RobloxRifle Active; // 현재 활성화된 라이플

    /// <summary>
    /// Each key is the object name plus the variant key. HashSet.Add returns false on a repeat, so
    /// each combination dumps its hierarchy at most once, across all instances.
    /// </summary>
    private static readonly HashSet<string> Dumped = new();
    /// <summary>
    /// UpdateHud indexes this array and VariantColors with the same clamped variation, so the two
    /// arrays must stay the same length and in the same order.
    /// </summary>
    private static readonly string[] VariantTitles = { "CORE EJECT", "PUMP CHARGE", "SAWED-ON" };
    private static readonly Color[] VariantColors =
    {
        new(0.35f, 0.75f, 1f), new(0.4f, 1f, 0.4f), new(1f, 0.4f, 0.35f)
    };

    /// <summary>
    /// Kept static so the thrown saw can report back without holding state here. ThrowSaw sets it
    /// false and OnSawCaught sets it true; while it is false, HandleInput refuses to rev and
    /// BuildHudState reports the saw as thrown.
    /// </summary>
    internal static bool SawInHand = true; // false면 톱이 날아간 상태
    /// <summary>
    /// Every ability except Saw keeps the left arm on the gun. LateUpdate uses this to decide
    /// whether to run the reload hand path, the left-arm placement and the punch blending.
    /// </summary>
    internal bool HoldsLeftArm => _ability != Ability.Saw;
    internal bool IsSaw => _ability == Ability.Saw;
    /// <summary>
    /// SawRev eases toward 1 while charging and toward 0 otherwise, taking 0.12 s for a full swing.
    /// It drives saw loop volume and pitch and the 0.3 damage gate. SawThrowK is a 0 to 1 to 0 sine
    /// bump over the 0.35 s after a throw.
    /// </summary>
    internal static float SawRev, SawThrowK;  // 톱 진동/회전 정도, 던지기 동작 진행

    /// <summary>
    /// Filled once in Init. ApplyVisibility flips forceRenderingOff on these renderers rather than
    /// disabling them, so the host's own enabled state is left alone.
    /// </summary>
    private readonly List<Renderer> _hiddenRenderers = new();
    private readonly List<Canvas> _hiddenCanvases = new();
    /// <summary>
    /// When true, variation 1 takes the Pump ability instead of the mesh-splitting Shotgun ability,
    /// even when bundled parts are present.
    /// </summary>
    private bool _sharedModel;              // 샷건 프리팹이 소총과 모델을 공유
    private Behaviour _host;                // 샷건1: Shotgun, 샷건2: ShotgunController
    private Shotgun _hostShotgun;           // 발사음/총알/수류탄/폭발 참조용
    private string _variantKey;
    private HostHider _hider;
    private GameObject _root;
    private GameObject _gunObj;
    private GameObject _armObj;             // 오른팔 Block
    private Transform _muzzle;
    private AudioSource _aud;
    private Material _sourceMat;
    private int _layer;
    /// <summary>
    /// Rewritten every LateUpdate from GetModelFrame. It serves as the rotation pivot, the
    /// right-hand placement point and the base of the HUD anchor.
    /// </summary>
    private Vector3 _gripLocal;             // 총기 모델 좌표계에서의 손잡이 지점
    private bool _usingObj;
    private bool _ready;
    private float _armHalfLen = 1f;
    private GunHud _hud;
    private GameObject _underPartObj;
    /// <summary>
    /// With a matching bundled part, this is the part's original center minus the combined bounds
    /// center of all parts. Otherwise it is the point 60% of the way from grip to muzzle, moved 0.3
    /// down.
    /// </summary>
    private Vector3 _underCenter;           // 모델 좌표계에서 아랫총신 부품의 중심
    private float _underLen = 1f;
    /// <summary>
    /// Unit vector from grip to muzzle with its height removed. It aims the underbarrel, sets the
    /// pump slide direction and offsets the HUD anchor.
    /// </summary>
    private Vector3 _fwdLocal = Vector3.forward;
    private Transform _attachRoot;
    private Transform _pumpGrip;
    /// <summary>
    /// Resting local position of the slide or pump grip. Pump and Shotgun motion is always an
    /// offset from this point.
    /// </summary>
    private Vector3 _pumpGripRest;

    // 발사/반동
    private float _drawStart = -10f;
    /// <summary>
    /// Compared against Time.time. It is shared by rifle bullets and the Shotgun ability's charged
    /// shot, so the two use one cooldown.
    /// </summary>
    private float _nextShotTime;
    private ViewAnim.Spring1 _recoilSpring;
    private ViewAnim.Spring1 _kickYaw;
    private ViewAnim.Spring1 _kickRoll;
    private int _ammo;
    /// <summary>
    /// A value of -1 means no reload. IsReloading needs a positive end time still in the future,
    /// and HandleInput refills the magazine on the first frame once that time has passed.
    /// </summary>
    private float _reloadEnd = -1f;
    private float _nextGrenadeTime;
    /// <summary>
    /// Set to between 0.7 and 1 on heavy shots. LateUpdate drains it at 3 per second, so a value of
    /// 1 fades out in about 0.33 s, and squares it into the pitch and pushback pulse.
    /// </summary>
    private float _grenadeKick;
    private float _nextAltTime;
    /// <summary>
    /// This can be set into the future to delay a pump. Until that moment, the pump phase computed
    /// from it stays negative and the slide holds still.
    /// </summary>
    private float _pumpAnimStart = -10f;
    private bool _pumpSoundPending;
    /// <summary>
    /// Charge steps from 0 to 3, capped in HandleInput. FireChargedShot consumes it and resets it
    /// to 0, and 3 means overpump.
    /// </summary>
    private int _charge;
    private bool _pump1Pending;
    private bool _pump2Pending;
    private bool _pumpAddsCharge;

    // 톱
    private AudioSource _sawAud;
    private AudioClip _sawClip;
    private bool _sawCharging;
    private float _sawReadyTime;

    // 변종: 0=코어 / 1=펌프 / 2=톱날
    private int _variation;
    // 코어(0): 좌클릭 총알 / 우클릭 유탄
    // 펌프(1): 좌클릭 총알 / 우클릭 펌프샷 (전용 모델이면 충전식 펌프 샷건)
    // 톱(2): 좌클릭 총알 / 우클릭 — 누르고 있으면 톱이 돌고, 떼면 던진다
    private enum Ability { Grenade, Pump, Saw, Shotgun }

    /// <summary>
    /// Fixed once in Init from the variation and model availability. Every per-frame branch (input,
    /// sounds, pose, HUD) switches on this value.
    /// </summary>
    private Ability _ability;

    /// <summary>
    /// Must run once after the component is added. Until its last lines set _ready, Update,
    /// LateUpdate and OnGUI do nothing. Order matters inside it: the gun object must exist before
    /// the muzzle and the underbarrel, _ability must be set before SetupUnderbarrel and
    /// SetupSawAudio, and _aud must exist before SetupSawAudio copies its mixer group.
    /// </summary>
    public void Init(Behaviour host, string variantKey, AvatarAssets weaponAssets, AvatarAssets avatar, bool sharedModel)
    {
        _sharedModel = sharedModel;
        _host = host;
        _hostShotgun = host as Shotgun;
        _variantKey = variantKey;
        var cfg = Plugin.Instance;
        var fullKey = gameObject.name + "/" + variantKey;

        if (Dumped.Add(fullKey))
        {
            DumpHierarchy(host, variantKey);
        }

        // 형제 렌더러는 forceRenderingOff로 숨기고 내 모델을 따로 그린다.
        // 머티리얼은 자식 렌더러 전부에서 후보를 모은다
        // (ULTRAKILL/Master 셰이더의 SkinnedMesh 우선, 없으면 SkinnedMesh의 아무 머티리얼).
        Material coreMat = null;
        Material anyMat = null;
        int hostLayer = host.gameObject.layer;
        // Inactive children are included, so they are hidden too. Only mesh, skinned and sprite
        // renderers are hidden; other renderer types stay visible. The first skinned renderer
        // whose shader name begins with the given prefix supplies both the material and the layer.
        // Failing that, the first skinned material is used, and plain mesh renderers never supply
        // one.
        foreach (var r in host.GetComponentsInChildren<Renderer>(true))
        {
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer) && !(r is SpriteRenderer)) continue;
            _hiddenRenderers.Add(r);
            var m = r.sharedMaterial;
            if (m == null || r is SpriteRenderer) continue;
            if (coreMat == null && r is SkinnedMeshRenderer && m.shader != null && m.shader.name.StartsWith("ULTRAKILL/Master"))
            {
                coreMat = m;
                hostLayer = r.gameObject.layer;
            }
            else if (anyMat == null && r is SkinnedMeshRenderer) anyMat = m;
        }
        // With no skinned renderer at all, the source material stays null, and the diagnostic log
        // prints "null" for it.
        if (coreMat == null) coreMat = anyMat;
        _sourceMat = coreMat;
        _layer = hostLayer;

        // 무기 선택 UI는 샷건의 캔버스라서 같이 숨긴다
        _hiddenCanvases.AddRange(host.GetComponentsInChildren<Canvas>(true));

        _root = new GameObject("RobloxRifle_" + variantKey);
        _root.layer = hostLayer;
        // The false argument keeps an identity local pose under the host. LateUpdate later writes
        // the gun's world pose directly, so only the layer and parenting matter here.
        _root.transform.SetParent(host.transform, false);

        // A null asset set, or one with zero parts, falls through to the built placeholder.
        _usingObj = weaponAssets != null && weaponAssets.Parts.Count > 0;
        if (_usingObj)
        {
            _gunObj = weaponAssets.BuildModel("Gun", _root.transform, hostLayer, coreMat, true);
        }
        else
        {
            BuildPlaceholder(coreMat, hostLayer);
        }

        // The muzzle is parented to the gun, so LateUpdate can set its local position in model
        // units and the gun's world scale carries it along.
        var muzzle = new GameObject("Muzzle");
        muzzle.transform.SetParent(_gunObj.transform, false);
        _muzzle = muzzle.transform;

        if (avatar != null && avatar.Parts.TryGetValue(cfg.PArmPart.Value, out var arm))
        {
            // Half of the arm part's longest side. For example, a size of (1, 2, 1) gives 1.
            // PlaceArmByHand uses this length to offset the arm from the hand.
            _armHalfLen = Mathf.Max(arm.Size.x, Mathf.Max(arm.Size.y, arm.Size.z)) * 0.5f;
            var mat = ViewAnim.MakeMaterial(coreMat, arm.Texture, Color.white, "RobloxRightArmMat");
            _armObj = ViewAnim.MakeMeshObject("RightArm", _root.transform, hostLayer, arm.Mesh, mat);
        }

        _aud = _root.AddComponent<AudioSource>();
        _aud.playOnAwake = false;
        // A spatial blend of 0 plays these sounds fully 2D, whatever the camera position.
        _aud.spatialBlend = 0f;
        var hostAud = host.GetComponent<AudioSource>();
        if (hostAud != null) _aud.outputAudioMixerGroup = hostAud.outputAudioMixerGroup;

        // A magazine size of 0 or less turns off ammo counting in HandleInput and the ammo readout
        // in OnGUI.
        _ammo = cfg.RMagazineSize.Value;

        // Variation 1 becomes Shotgun only with a dedicated bundled model, and otherwise Pump.
        // Variation 2 becomes Saw. Every other value, including a non-Shotgun host, becomes
        // Grenade.
        _variation = _hostShotgun != null ? _hostShotgun.variation : 0;
        switch (_variation)
        {
            case 1: _ability = (_usingObj && !_sharedModel) ? Ability.Shotgun : Ability.Pump; break; // 전용 모델이면 앞손잡이를 슬라이드로 쪼갠다
            case 2: _ability = Ability.Saw; break; // 톱날이 총의 앞손잡이 자리에 붙어 있다
            default: _ability = Ability.Grenade; break;
        }
        SetupUnderbarrel(weaponAssets);

        if (_ability == Ability.Saw) SetupSawAudio();

        _hud = GunHud.Create(_root.transform, hostLayer, "소총");
        var partsDiag = "";
        if (_usingObj)
        {
            // Only the combined bounds are logged here. SetupUnderbarrel reads the same bounds
            // again for its own offset.
            weaponAssets.GetCombinedBounds(out var c0, out var s0);
            partsDiag = $", objCenter={c0}, objSize={s0}, parts={weaponAssets.Parts.Count}";
        }
        var diagShotgun = HostOrAnyShotgun();
        Plugin.Log.LogInfo($"[{fullKey}] Roblox 돌격소총 부착: host={host.GetType().Name}, variation={_variation}, 부착물={_ability}, layer={hostLayer}, " +
                           $"model={(_usingObj ? "OBJ" : "placeholder")}{partsDiag}, " +
                           $"under={(_underPartObj != null ? _underPartObj.name : "없음")} center={_underCenter} len={_underLen} fwd={_fwdLocal}, " +
                           $"sourceMat={(coreMat != null ? coreMat.name + "/" + coreMat.shader.name : "null")}, " +
                           $"beam={(FindRevolver() != null ? "ok" : "없음")}, grenade={(diagShotgun != null && diagShotgun.grenade != null ? "ok" : "없음")}, " +
                           $"bullet={(diagShotgun != null && diagShotgun.bullet != null ? diagShotgun.bullet.name : "없음")}, " +
                           $"explosion={(diagShotgun != null && diagShotgun.explosion != null ? diagShotgun.explosion.name : "없음")}, " +
                           $"pump1={DescribeObj(diagShotgun != null ? diagShotgun.pump1sound : null)}, " +
                           $"shootSound={DescribeObj(diagShotgun != null ? diagShotgun.shootSound : null)}");

        // Visibility is applied immediately so the host is swapped on the same frame as Init, not
        // one Update later.
        _hider = new HostHider(_host, _root.transform);
        _ready = true;
        _drawStart = Time.time;
        ApplyVisibility(IsActive());
    }

    /// <summary>
    /// Unity objects overload ==, so a destroyed object is a non-null reference that still compares
    /// equal to null; that case is reported as "destroyed". Anything else gives its type name, plus
    /// ":name" for Unity objects.
    /// </summary>
    private static string DescribeObj(object o)
    {
        if (o == null) return "null";
        if (o is UnityEngine.Object uo && uo == null) return "destroyed";
        return o.GetType().Name + (o is UnityEngine.Object uo2 ? ":" + uo2.name : "");
    }

    /// <summary>
    /// Builds six boxes in two submeshes: submesh 0 takes the body color and submesh 1 the accent
    /// color. The grip box center (-0.45, -0.45, 0) matches the placeholder grip in GetModelFrame.
    /// The barrel's front face at 1.7 + 0.6 = 2.3 sits just behind the placeholder muzzle at x =
    /// 2.35.
    /// </summary>
    private void BuildPlaceholder(Material sourceMat, int layer)
    {
        var cfg = Plugin.Instance;
        var b = new BlockMeshBuilder(2);
        b.AddBox(new Vector3(0f, 0f, 0f), new Vector3(2.2f, 0.5f, 0.35f), 0); // receiver: 본체 색
        b.AddBox(new Vector3(-1.55f, -0.1f, 0f), new Vector3(0.9f, 0.45f, 0.3f), 0); // stock
        b.AddBox(new Vector3(1.7f, 0.08f, 0f), new Vector3(1.2f, 0.18f, 0.18f), 1); // barrel: 포인트 색
        b.AddBox(new Vector3(0.35f, -0.55f, 0f), new Vector3(0.35f, 0.7f, 0.25f), 1); // magazine
        b.AddBox(new Vector3(-0.45f, -0.45f, 0f), new Vector3(0.3f, 0.55f, 0.25f), 1); // grip
        b.AddBox(new Vector3(0.15f, 0.35f, 0f), new Vector3(0.5f, 0.2f, 0.12f), 1);
        var mesh = b.Build("RobloxRiflePlaceholder");

        var bodyMat = ViewAnim.MakeMaterial(sourceMat, Texture2D.whiteTexture, cfg.RBodyColor.Value, "RobloxRifleBody");
        var accentMat = ViewAnim.MakeMaterial(sourceMat, Texture2D.whiteTexture, cfg.RAccentColor.Value, "RobloxRifleAccent");

        _gunObj = new GameObject("Gun");
        _gunObj.layer = layer;
        _gunObj.transform.SetParent(_root.transform, false);
        _gunObj.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = _gunObj.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.sharedMaterials = new[] { bodyMat, accentMat };
    }

    /// <summary>
    /// Returns the grip point, the muzzle point and the base rotation, all in model space. Shotgun
    /// has its own grip, muzzle and yaw, but shares pitch and roll with the rifle config. The
    /// placeholder's -90 degree yaw turns its +X barrel axis to face camera forward.
    /// </summary>
    private void GetModelFrame(out Vector3 grip, out Vector3 muzzle, out Quaternion modelRot)
    {
        var cfg = Plugin.Instance;
        // 앞손잡이를 쪼갠 펌프 샷건: 전용 파라미터
        if (_ability == Ability.Shotgun)
        {
            grip = new Vector3(cfg.PCGripX.Value, cfg.PCGripY.Value, cfg.PCGripZ.Value);
            muzzle = new Vector3(cfg.PCMuzzleX.Value, cfg.PCMuzzleY.Value, cfg.PCMuzzleZ.Value);
            modelRot = Quaternion.Euler(cfg.RRotX.Value, cfg.PCRotY.Value, cfg.RRotZ.Value);
            return;
        }
        if (_usingObj)
        {
            grip = new Vector3(cfg.RGripX.Value, cfg.RGripY.Value, cfg.RGripZ.Value);
            muzzle = new Vector3(cfg.RMuzzleX.Value, cfg.RMuzzleY.Value, cfg.RMuzzleZ.Value);
            modelRot = Quaternion.Euler(cfg.RRotX.Value, cfg.RRotY.Value, cfg.RRotZ.Value);
        }
        else
        {
            // 플레이스홀더
            grip = new Vector3(-0.45f, -0.45f, 0f);
            muzzle = new Vector3(2.35f, 0.08f, 0f);
            modelRot = Quaternion.Euler(0f, -90f, 0f);
        }
    }

    private void SetupUnderbarrel(AvatarAssets weaponAssets)
    {
        var cfg = Plugin.Instance;
        GetModelFrame(out var grip, out var muzzle, out var modelRot);
        // Worked example with the placeholder: (2.35, 0.08, 0) - (-0.45, -0.45, 0) = (2.8, 0.53,
        // 0). Dropping the height gives (2.8, 0, 0), which normalizes to (1, 0, 0). A near-zero
        // difference falls back to Vector3.forward instead of normalizing noise.
        var d = muzzle - grip;
        d.y = 0f; // 부착 방향은 수평
        _fwdLocal = d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.forward;
        AvatarAssets.Part part = null;
        if (_usingObj && weaponAssets.Parts.TryGetValue(cfg.RUnderbarrelPart.Value, out part))
        {
            weaponAssets.GetCombinedBounds(out var gunCenterOrig, out _);
            _underCenter = part.OriginalCenter - gunCenterOrig;
            var axisW = new Vector3(Mathf.Abs(_fwdLocal.x), Mathf.Abs(_fwdLocal.y), Mathf.Abs(_fwdLocal.z));
            // The absolute forward axis projects the part's size onto the barrel direction, giving
            // its length along the gun, with a floor of 0.4. For example, a size of (1.2, 0.3,
            // 0.3) with a forward of (1, 0, 0) gives 1.2.
            _underLen = Mathf.Max(0.4f, Vector3.Dot(part.Size, axisW));

            // Looks up a child of the built gun that carries the part's name. If it is not found,
            // nothing gets hidden later.
            var orig = _gunObj.transform.Find(part.Name);
            _underPartObj = orig != null ? orig.gameObject : null;
        }
        else
        {
            _underCenter = Vector3.Lerp(grip, muzzle, 0.6f) + new Vector3(0f, -0.3f, 0f);
            _underLen = 1f;
        }

        // Shotgun splits the fore-end out of the mesh and stops here. Grenade keeps the original
        // part visible. Pump and Saw hide it, Saw then stops, and only Pump goes on to build a new
        // tube-and-grip assembly.
        if (_ability == Ability.Shotgun)
        {
            SplitForeEnd();
            return;
        }
        if (_ability == Ability.Grenade) return; // 코어는 원래 부품을 그대로 보여준다
        if (_underPartObj != null) _underPartObj.SetActive(false);
        if (_ability == Ability.Saw) return; // 톱날은 총 그대로

        var underbarrel = new GameObject("Underbarrel_" + _ability);
        underbarrel.layer = _layer;
        underbarrel.transform.SetParent(_gunObj.transform, false);
        underbarrel.transform.localPosition = _underCenter + new Vector3(0f, cfg.RUnderOffsetY.Value, 0f);
        // The attach root faces the flattened forward direction. Children built along local +Z,
        // such as the tube and the pump slide, therefore run along the barrel.
        underbarrel.transform.localRotation = Quaternion.LookRotation(_fwdLocal, Vector3.up);
        _attachRoot = underbarrel.transform;

        BuildPumpShotgun();
    }

    // 앞손잡이 상자(z/y 범위) 안에 통째로 든 삼각형을 떼어 슬라이드 그룹으로 옮긴다.
    private void SplitForeEnd()
    {
        // The box bounds are in gun-object space. Each vertex is shifted only by its mesh child's
        // localPosition, so the test ignores that child's rotation and scale.
        var cfg = Plugin.Instance;
        var zMin = cfg.PCForeEndZMin.Value; var zMax = cfg.PCForeEndZMax.Value;
        var yMin = cfg.PCForeEndYMin.Value; var yMax = cfg.PCForeEndYMax.Value;
        var slide = new GameObject("PumpSlide");
        slide.layer = _layer;
        slide.transform.SetParent(_gunObj.transform, false);
        _pumpGrip = slide.transform;
        // The slide starts at the gun origin. LateUpdate moves it backward along -_fwdLocal by the
        // configured slide distance.
        _pumpGripRest = Vector3.zero;
        int movedTris = 0, totalTris = 0;
        // The filter array is gathered before any fore-end pieces are added, so the pieces created
        // in this loop are never themselves split.
        foreach (var mf in _gunObj.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.transform.IsChildOf(slide.transform)) continue; // 이미 슬라이드로 옮긴 조각
            var mesh = mf.sharedMesh;
            if (mesh == null) continue;
            var local = mf.transform.localPosition; // 꼭짓점을 부모(_gunObj) 공간으로
            var verts = mesh.vertices;
            var keepTris = new List<int>[mesh.subMeshCount];
            var fwdTris = new List<int>[mesh.subMeshCount];
            bool anyFwd = false;
            for (int sm = 0; sm < mesh.subMeshCount; sm++)
            {
                keepTris[sm] = new List<int>();
                fwdTris[sm] = new List<int>();
                var idx = mesh.GetTriangles(sm);
                // Indices are walked in steps of three. The i + 2 bound stops at the last complete
                // triangle.
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    bool isFwd = true;
                    for (int k = 0; k < 3; k++)
                    {
                        var pw = verts[idx[i + k]] + local;
                        // A triangle moves only when all three of its vertices lie inside the z
                        // and y box. One vertex outside keeps the whole triangle on the body.
                        if (pw.z < zMin || pw.z > zMax || pw.y < yMin || pw.y > yMax) { isFwd = false; break; }
                    }
                    var dest = isFwd ? fwdTris[sm] : keepTris[sm];
                    dest.Add(idx[i]); dest.Add(idx[i + 1]); dest.Add(idx[i + 2]);
                    if (isFwd) anyFwd = true;
                }
                totalTris += idx.Length / 3;
                movedTris += fwdTris[sm].Count / 3;
            }
            // Meshes with no triangle in the box are left untouched. Otherwise both copies keep
            // the full vertex buffer and differ only in their index lists per submesh.
            if (!anyFwd) continue;
            var bodyMesh = Object.Instantiate(mesh); // 나머지
            var foreEndMesh = Object.Instantiate(mesh); // 앞손잡이 조각 (슬라이드에 붙는다)
            bodyMesh.name = mesh.name + "_Body";
            foreEndMesh.name = mesh.name + "_ForeEnd";
            for (int sm = 0; sm < mesh.subMeshCount; sm++)
            {
                bodyMesh.SetTriangles(keepTris[sm], sm);
                foreEndMesh.SetTriangles(fwdTris[sm], sm);
            }
            // The filter now points to the body copy; the source mesh asset is not modified.
            mf.sharedMesh = bodyMesh;
            var foreEndObj = new GameObject(mf.gameObject.name + "_ForeEnd");
            foreEndObj.layer = _layer;
            foreEndObj.transform.SetParent(slide.transform, false);
            // The fore-end copies the child's local transform under a slide sitting at zero. At
            // rest it therefore lines up exactly with where the triangles came from.
            foreEndObj.transform.localPosition = local;
            foreEndObj.transform.localRotation = mf.transform.localRotation;
            foreEndObj.transform.localScale = mf.transform.localScale;
            foreEndObj.AddComponent<MeshFilter>().sharedMesh = foreEndMesh;
            var srcRenderer = mf.GetComponent<MeshRenderer>();
            var foreEndRenderer = foreEndObj.AddComponent<MeshRenderer>();
            foreEndRenderer.shadowCastingMode = ShadowCastingMode.Off;
            foreEndRenderer.receiveShadows = false;
            if (srcRenderer != null) foreEndRenderer.sharedMaterials = srcRenderer.sharedMaterials;
        }
        Plugin.Log.LogInfo($"펌프 앞 손잡이 분리: {movedTris}/{totalTris} 삼각형 (상자 z[{zMin},{zMax}] y[{yMin},{yMax}])");
    }

    /// <summary>
    /// Creates a mesh object on the stored layer with shadows off. Every part built by
    /// BuildPumpShotgun goes through this helper.
    /// </summary>
    private GameObject MakePart(string name, Transform parent, Mesh mesh, Material[] mats)
    {
        var go = new GameObject(name) { layer = _layer };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.sharedMaterials = mats;
        return go;
    }

    private Material Mat(Color c, string name)
    {
        return ViewAnim.MakeMaterial(_sourceMat, Texture2D.whiteTexture, c, name);
    }

    private bool _diagLogged;

    // 아랫총신 자리에 튜브 + 펌프 그립 조립체
    private void BuildPumpShotgun()
    {
        var cfg = Plugin.Instance;
        // The tube is 15% longer than the underbarrel part, with a minimum of 1.3. For example, an
        // underbarrel length of 1 gives 1.3, and a length of 2 gives 2.3.
        var tubeLen = Mathf.Max(_underLen * 1.15f, 1.3f);
        // 튜브: 원통을 90도 눕혀 앞으로
        var tb = new BlockMeshBuilder(2);
        tb.AddCylinder(Vector3.zero, 0.13f, tubeLen, 14, 0);
        tb.AddCylinder(new Vector3(0f, tubeLen * 0.5f + 0.03f, 0f), 0.15f, 0.08f, 14, 1); // 총구 링
        var tube = MakePart("Tube", _attachRoot, tb.Build("RobloxPumpTube"),
            new[] { Mat(cfg.PCTubeColor.Value, "RobloxPumpTube"),
                    Mat(cfg.PCGripColor.Value * 0.6f + Color.black * 0.4f, "RobloxPumpRing") });
        // A 90 degree pitch turns the cylinder's +Y axis to the attach root's +Z. That puts the
        // ring, which sits at +Y, at the muzzle end.
        tube.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        // 펌프 그립: 블록 + 아래쪽 홈 3개
        var gb = new BlockMeshBuilder(1);
        gb.AddBox(Vector3.zero, new Vector3(0.34f, 0.32f, 0.6f), 0);
        for (int i = -1; i <= 1; i++) gb.AddBox(new Vector3(0f, -0.165f, i * 0.17f), new Vector3(0.3f, 0.04f, 0.07f), 0);
        var grip = MakePart("PumpGrip", _attachRoot, gb.Build("RobloxPumpGrip"), new[] { Mat(cfg.PCGripColor.Value, "RobloxPumpGrip") });
        // The grip rests slightly low and back by 12% of the tube length. With a tube length of
        // 1.3, that is z = -0.156.
        _pumpGripRest = new Vector3(0f, -0.02f, -tubeLen * 0.12f);
        grip.transform.localPosition = _pumpGripRest;
        _pumpGrip = grip.transform;
    }

    private void OnEnable()
    {
        // Restarting the draw timer also blocks input for the early part of the draw, because
        // HandleInput compares time against it.
        _drawStart = Time.time; // 꺼냈다 다시 보일 때도 뽑는 연출
        // OnEnable already runs when the component is added, before Init. The _ready check keeps
        // it from touching fields that are still unset.
        if (_ready) ApplyVisibility(IsActive());
    }

    /// <summary>
    /// Only the Saw variant resets the static saw values and its loop sound. That way, code reading
    /// SawRev or SawThrowK stops seeing motion once this component stops updating.
    /// </summary>
    private void OnDisable()
    {
        if (Active == this) Active = null;
        if (_ability == Ability.Saw)
        {
            SawRev = 0f;
            SawThrowK = 0f;
            _sawCharging = false;
            if (_sawAud != null && _sawAud.isPlaying) _sawAud.Stop();
        }
    }

    private bool IsActive()
    {
        return Plugin.Instance.REnabled.Value && ModeManager.IsActive;
    }

    /// <summary>
    /// Renderers are written every call. Canvases, the host behaviour and the root are written only
    /// when their state differs from the target, and each is null-checked because it can be
    /// destroyed externally.
    /// </summary>
    private void ApplyVisibility(bool active)
    {
        if (_hider != null) _hider.Apply(active);
        foreach (var r in _hiddenRenderers)
        {
            if (r != null) r.forceRenderingOff = active;
        }
        foreach (var c in _hiddenCanvases)
        {
            if (c != null && c.enabled == active) c.enabled = !active;
        }
        if (_host != null && _host.enabled == active) _host.enabled = !active;
        if (_root != null && _root.activeSelf != active) _root.SetActive(active);
    }

    private void Update()
    {
        // Called before the _ready check, so the runner is ensured even on frames before Init.
        RobloxModeRunner.EnsureExists();
        if (!_ready) return;
        var active = IsActive();
        // The hider is ticked before visibility is applied, so Apply acts on this frame's state.
        if (_hider != null) _hider.Tick();
        ApplyVisibility(active);
        if (!active)
        {
            if (Active == this) Active = null;
            return;
        }
        // Input runs before UpdatePumpSound. A pump that HandleInput starts this frame therefore
        // plays its first sound on the same frame.
        Active = this;
        HandleInput();
        UpdatePumpSound();
        UpdateSaw();
    }

    /// <summary>
    /// Returns the current GunControl singleton, which can be null. Every caller checks for null
    /// before reading weapons or the current weapon.
    /// </summary>
    private static GunControl GC() => MonoSingleton<GunControl>.Instance;

    // 리볼버 빔 프리팹: 무기 목록에서 먼저 찾고, 없으면 로드된 전체(비활성 포함)에서 찾는다.
    private static Revolver FindRevolver()
    {
        var gc = GC();
        if (gc != null && gc.allWeapons != null)
        {
            foreach (var go in gc.allWeapons)
            {
                if (go == null) continue;
                var rv = go.GetComponent<Revolver>();
                if (rv != null && rv.revolverBeam != null) return rv;
            }
        }
        foreach (var rv in Resources.FindObjectsOfTypeAll<Revolver>())
        {
            if (rv != null && rv.revolverBeam != null) return rv;
        }
        return null;
    }

    // grenade가 있는 샷건: 호스트 → 무기 목록 → 로드된 전체 순, 없으면 호스트
    private Shotgun HostOrAnyShotgun()
    {
        if (_hostShotgun != null && _hostShotgun.grenade != null) return _hostShotgun;
        var gc = GC();
        if (gc != null && gc.allWeapons != null)
        {
            foreach (var go in gc.allWeapons)
            {
                if (go == null) continue;
                var sg = go.GetComponent<Shotgun>();
                if (sg != null && sg.grenade != null) return sg;
            }
        }
        foreach (var sg in Resources.FindObjectsOfTypeAll<Shotgun>())
        {
            if (sg != null && sg.grenade != null) return sg;
        }
        return _hostShotgun;
    }

    // ===== 탄창/장전 =====
    private bool IsReloading => _reloadEnd > 0f && Time.time < _reloadEnd;

    private void HandleInput()
    {
        var cfg = Plugin.Instance;
        // Reload completion is checked before the pause, draw and activation gates. A finished
        // reload therefore refills on the first frame it can, even while input is blocked.
        if (_reloadEnd > 0f && Time.time >= _reloadEnd)
        {
            _reloadEnd = -1f;
            _ammo = cfg.RMagazineSize.Value;
        }
        if (Time.timeScale <= 0f) return;
        // For example, with a draw duration of 0.5 s, input is ignored for the first 0.3 s after
        // drawing.
        if (Time.time - _drawStart < cfg.RDrawDuration.Value * 0.6f) return; // 뽑는 동작 60% 동안 입력 무시
        var gc = GC();
        if (gc != null && !gc.activated) return;
        var input = MonoSingleton<InputManager>.Instance;
        if (input == null) return;

        var alt = input.InputSource.Fire2.WasPerformedThisFrame;

        if (_ability == Ability.Shotgun)
        {
            var busy = Time.time < _pumpAnimStart + PumpAnimTime; // 슬라이드 왕복 동안 다음 입력 차단
            // A right click adds a charge, up to 3, and starts a charging pump. Left fire needs
            // the slide idle and the cooldown passed. After a shot, the pump is scheduled
            // PCPumpDelay later without adding charge.
            if (alt && !busy) { if (_charge < 3) _charge++; StartPumpAnim(true); }
            else if (input.InputSource.Fire1.IsPressed && !busy && Time.time >= _nextShotTime && FireChargedShot())
            {
                _nextShotTime = Time.time + cfg.PCCooldown.Value;
                _pumpAnimStart = Time.time + cfg.PCPumpDelay.Value - 0.0001f; // 발사 뒤 지연을 두고 펌프
                _pumpAddsCharge = false;
                _pump1Pending = true;
                _pump2Pending = true;
            }
            // The Shotgun ability returns here, so it never fires rifle bullets and never uses the
            // magazine.
            return;
        }

        switch (_ability)
        {
            case Ability.Grenade:
                if (alt && Time.time >= _nextGrenadeTime && FireGrenade()) _nextGrenadeTime = Time.time + cfg.RGrenadeCooldown.Value;
                break;
            case Ability.Pump:
                if (alt && Time.time >= _nextAltTime && FirePumpShot()) _nextAltTime = Time.time + cfg.PCCooldown.Value;
                break;
            case Ability.Saw: // 누르고 있는 동안 돌리고, 떼면 던짐 (회수 전까지 다시 못 던진다)
                // Charging begins only while the saw is in hand and off cooldown. Releasing throws
                // only if that still holds, and losing that state cancels the charge. The saw
                // therefore cannot be thrown again until OnSawCaught runs.
                var heldHere = input.InputSource.Fire2.IsPressed;
                var canRev = SawInHand && Time.time >= _sawReadyTime; // 회수 후 쿨다운
                if (canRev && heldHere) _sawCharging = true;
                else if (_sawCharging && !heldHere)
                {
                    _sawCharging = false;
                    if (canRev) ThrowSaw();
                }
                if (!canRev) _sawCharging = false;
                // SawRev moves by Time.deltaTime / 0.12 per frame, so it takes 0.12 s to travel
                // the full 0 to 1 range.
                SawRev = Mathf.MoveTowards(SawRev, _sawCharging ? 1f : 0f, Time.deltaTime / 0.12f);
                break;
        }

        if (IsReloading) return;
        if (input.InputSource.Fire1.IsPressed && Time.time >= _nextShotTime)
        {
            FireBullet();
            // The interval is 1 / rate, with the rate floored at 1. A rate of 10 gives 0.1 s
            // between shots; rates below 1 become one shot per second. At most one shot fires per
            // frame.
            _nextShotTime = Time.time + 1f / Mathf.Max(1f, cfg.RFireRate.Value);
            if (cfg.RMagazineSize.Value > 0)
            {
                _ammo--;
                // When the last round is fired, the reload end time is scheduled, and IsReloading
                // then blocks fire until HandleInput refills the magazine.
                if (_ammo <= 0) _reloadEnd = Time.time + cfg.RReloadTime.Value;
            }
        }
    }

    /// <summary>
    /// Accepts an AudioClip, an AudioSource (its clip is used) or a GameObject prefab. The prefab
    /// is spawned at the camera, and volume and pitch are not applied to it. Any other type is
    /// ignored, and so is a null argument.
    /// </summary>
    private void PlaySound(object clipObj, float volume, float pitch)
    {
        if (clipObj == null || _aud == null) return;
        AudioClip clip = clipObj as AudioClip;
        if (clip == null && clipObj is AudioSource src) clip = src.clip;
        if (clip != null)
        {
            _aud.pitch = pitch;
            _aud.PlayOneShot(clip, volume);
            return;
        }
        if (clipObj is GameObject go)
        {
            var cam = ViewAnim.CamTransform();
            Object.Instantiate(go, cam != null ? cam.position : transform.position, Quaternion.identity);
        }
    }

    private static void Shake(float amount)
    {
        var cc = MonoSingleton<CameraController>.Instance;
        if (cc != null) cc.CameraShake(amount);
    }

    private void FireBullet()
    {
        var cfg = Plugin.Instance;
        var cam = ViewAnim.CamTransform();
        var rv = FindRevolver();
        if (cam == null || rv == null) return;

        float spread = cfg.RSpread.Value;
        // The shot rotates the camera by a random pitch and yaw, each within plus or minus RSpread
        // degrees. The beam starts at the camera, while alternateStartPoint draws it from the
        // muzzle.
        var rot = cam.rotation * Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f);
        var beamObj = Object.Instantiate(rv.revolverBeam, cam.position, rot);
        var beam = beamObj.GetComponent<RevolverBeam>();
        if (beam != null)
        {
            var gc = GC();
            if (gc != null) beam.sourceWeapon = gc.currentWeapon;
            beam.alternateStartPoint = _muzzle != null ? _muzzle.position : cam.position;
            beam.gunVariation = rv.gunVariation;
            beam.damage *= cfg.RDamageMultiplier.Value;
        }
        if (rv.gunShots != null && rv.gunShots.Length > 0)
        {
            // A random revolver shot clip plays at 0.95 to 1.05 times RPitch and volume 0.35.
            _aud.pitch = cfg.RPitch.Value * UnityEngine.Random.Range(0.95f, 1.05f);
            _aud.PlayOneShot(rv.gunShots[UnityEngine.Random.Range(0, rv.gunShots.Length)], 0.35f);
        }
        Shake(cfg.RShake.Value);

        // A negative spring value resets to 0 before 0.45 is added, and the result is capped at
        // 1.2. For example, 1.0 becomes 1.2, and -0.3 becomes 0.45. Velocity likewise gets +2 on
        // top of a non-negative value.
        _recoilSpring.X = Mathf.Min(1.2f, Mathf.Max(_recoilSpring.X, 0f) + 0.45f);
        _recoilSpring.V = Mathf.Max(_recoilSpring.V, 0f) + 2f;
        // One random side value drives both yaw and roll, so the two kicks lean the same way, with
        // extra random roll on top.
        float side = UnityEngine.Random.Range(-1f, 1f);
        _kickYaw.X += side * 0.25f;
        _kickRoll.X += side * 0.35f + UnityEngine.Random.Range(-0.2f, 0.2f);
    }

    // 우클릭: 샷건의 grenade 프리팹을 던진다
    private bool FireGrenade()
    {
        var cfg = Plugin.Instance;
        var cam = ViewAnim.CamTransform();
        var sg = HostOrAnyShotgun();
        if (cam == null || sg == null || sg.grenade == null)
        {
            Plugin.Log.LogWarning("유탄: 샷건 코어 탄 프리팹을 찾지 못함");
            return false;
        }
        // Grenade/Rigidbody는 루트나 자식 어느 쪽에 있을 수 있다
        var spawn = cam.position + cam.forward * 1.2f;
        // The grenade spawns 1.2 units ahead with a random orientation. The Grenade and Rigidbody
        // lookups search children too, because either one may live below the root.
        var obj = Object.Instantiate(sg.grenade, spawn, UnityEngine.Random.rotation);
        var g = obj.GetComponentInChildren<Grenade>();
        var gc = GC();
        if (g != null && gc != null) g.sourceWeapon = gc.currentWeapon;
        var rb = obj.GetComponent<Rigidbody>();
        if (rb == null) rb = obj.GetComponentInChildren<Rigidbody>();
        if (rb != null)
        {
            // The arc tilts the throw upward. For example, with a level look and an arc of 0.25,
            // the direction rises about 14 degrees. VelocityChange makes the speed independent of
            // mass.
            var dir = (cam.forward + Vector3.up * cfg.RGrenadeArc.Value).normalized;
            rb.AddForce(dir * cfg.RGrenadeSpeed.Value, ForceMode.VelocityChange);
            rb.AddTorque(UnityEngine.Random.insideUnitSphere * 30f, ForceMode.VelocityChange);
        }
        PlaySound(sg.shootSound, 0.7f, 0.8f); // 샷건 발사음을 낮춰서
        Shake(cfg.RShake.Value * 4f);
        _grenadeKick = 1f;
        // A false return from the failure branch above leaves the grenade cooldown untouched, so a
        // missing prefab never starts a cooldown.
        return true;
    }

    // 우클릭: 산탄. 펌프 소리는 PCPumpDelay 뒤에 난다
    private bool FirePumpShot()
    {
        var cfg = Plugin.Instance;
        var cam = ViewAnim.CamTransform();
        var sg = HostOrAnyShotgun();
        if (cam == null || sg == null || sg.bullet == null)
        {
            Plugin.Log.LogWarning("산탄: 샷건 탄 프리팹을 찾지 못함");
            return false;
        }
        var gc = GC();
        float spread = sg.spread * cfg.PCSpread.Value;
        // At least one pellet always fires. Each pellet is rotated randomly on all three axes
        // within the host shotgun's spread times PCSpread.
        int pellets = Mathf.Max(1, cfg.PCPellets.Value);
        for (int i = 0; i < pellets; i++)
        {
            var b = Object.Instantiate(sg.bullet, cam.position, cam.rotation);
            b.transform.Rotate(Random.Range(-spread, spread), Random.Range(-spread, spread), Random.Range(-spread, spread));
            var proj = b.GetComponent<Projectile>();
            if (proj != null)
            {
                proj.weaponType = "shotgun1";
                if (gc != null) proj.sourceWeapon = gc.currentWeapon;
            }
        }
        PlaySound(sg.shootSound, 0.8f, 1f); // 샷건 발사음
        Shake(cfg.RShake.Value * 5f);
        _grenadeKick = 0.85f;
        // This shot schedules a single pump sound, which UpdatePumpSound plays. LateUpdate holds
        // the Pump slide still while that sound is still pending.
        _pumpAnimStart = Time.time + cfg.PCPumpDelay.Value;
        _pumpSoundPending = true;
        return true;
    }

    /// <summary>
    /// The first half of this time pulls the slide and the second half returns it. The same window
    /// blocks Shotgun input and paces both pump sounds.
    /// </summary>
    private const float PumpAnimTime = 0.32f; // 슬라이드 당김→복귀 한 번

    // 슬라이드 펌프 애니메이션 시작 (addsCharge: 우클릭 충전)
    private void StartPumpAnim(bool addsCharge)
    {
        _pumpAnimStart = Time.time;
        _pumpAddsCharge = addsCharge;
        _pump1Pending = true;
        _pump2Pending = true;
    }

    // 슬라이드 당김 순간
    private void Pump1Sound()
    {
        var sg = HostOrAnyShotgun();
        if (sg == null) return;
        PlaySound(sg.pump1sound, 1f, 0.95f + Random.value * 0.1f);
        if (_pumpAddsCharge)
        {
            // 충전음: 샷건의 pumpChargeSound 프리팹을 생성해 충전 단계만큼 피치를 올린다
            var obj = Traverse.Create(sg).Field("pumpChargeSound").GetValue();
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null)
            {
                var cam = ViewAnim.CamTransform();
                var chargeAud = Object.Instantiate(go, cam != null ? cam.position : transform.position, Quaternion.identity).GetComponent<AudioSource>();
                if (chargeAud != null)
                {
                    chargeAud.pitch = 1f + _charge / 5f;
                    if (!chargeAud.isPlaying) chargeAud.Play();
                }
            }
            else
            {
                // A field value that is neither a GameObject nor a component goes to PlaySound,
                // which plays it if it is a clip and otherwise ignores it.
                PlaySound(obj, 0.8f, 1f + _charge / 5f);
            }
        }
    }

    // 슬라이드 복귀 순간
    private void Pump2Sound()
    {
        var sg = HostOrAnyShotgun();
        if (sg != null) PlaySound(sg.pump2sound, 1f, 0.95f + Random.value * 0.1f);
    }

    // 좌클릭: 충전 단계(0~2)에 따라 산탄, 3단계면 오버펌프(궤적 + 도달 지점 폭발)
    private bool FireChargedShot()
    {
        var cfg = Plugin.Instance;
        var cam = ViewAnim.CamTransform();
        var sg = HostOrAnyShotgun();
        if (cam == null || sg == null || sg.bullet == null)
        {
            Plugin.Log.LogWarning("산탄: 샷건 탄 프리팹을 찾지 못함");
            return false;
        }
        // The charge is consumed before firing. Since HandleInput caps it at 3, the table path
        // below only ever sees levels 0 to 2.
        var level = _charge;
        _charge = 0;
        var gc = GC();

        if (level >= 3) // 오버펌프
        {
            float range = cfg.PCOverpumpRange.Value;
            // With a hit, the endpoint stops 0.1 short of it, never below 0. With no hit, the
            // endpoint is the full overpump range.
            if (Physics.Raycast(cam.position, cam.forward, out var hit, range, LayerMaskDefaults.Get(LMD.EnvironmentAndBigEnemies), QueryTriggerInteraction.Ignore))
            {
                // 무언가에 닿으면 그 바로 앞에서 멈춘다
                range = Mathf.Max(0f, hit.distance - 0.1f);
            }
            var endPoint = cam.position + cam.forward * range;
            SpawnTracer(_muzzle != null ? _muzzle.position : cam.position, endPoint);

            if (sg.explosion != null)
            {
                // Every Explosion in the spawned prefab gets a fixed damage of 50, 1.5 times its
                // maximum size and full enemy damage.
                var exps = Object.Instantiate(sg.explosion, endPoint, cam.rotation).GetComponentsInChildren<Explosion>();
                foreach (var exp in exps)
                {
                    if (gc != null) exp.sourceWeapon = gc.currentWeapon;
                    exp.enemyDamageMultiplier = 1f;
                    exp.maxSize *= 1.5f;
                    exp.damage = 50;
                }
            }
            PlaySound(sg.shootSound, 1f, 0.75f + Random.value * 0.1f);
            Shake(cfg.RShake.Value * 8f);
            _grenadeKick = 1f;
            return true;
        }

        // 알갱이 수 / 확산 배율 / 사운드 피치
        int[] pellets = { 10, 16, 24 };
        float[] spreadMul = { 1.5f, 1f, 2f };
        float pitch = 1.2f - 0.2f * level;

        float spread = sg.spread * spreadMul[level];
        for (int i = 0; i < pellets[level]; i++)
        {
            var b = Object.Instantiate(sg.bullet, cam.position, cam.rotation);
            b.transform.Rotate(Random.Range(-spread, spread), Random.Range(-spread, spread), Random.Range(-spread, spread));
            var proj = b.GetComponent<Projectile>();
            if (proj != null)
            {
                proj.weaponType = "shotgun1";
                if (gc != null) proj.sourceWeapon = gc.currentWeapon;
            }
        }
        PlaySound(sg.shootSound, 0.8f, pitch * Random.Range(0.97f, 1.03f));
        Shake(cfg.RShake.Value * (4f + 2f * level));
        _grenadeKick = 0.7f + 0.1f * level;
        return true;
    }

    // 오버펌프 궤적: 사라지는 LineRenderer
    private static void SpawnTracer(Vector3 from, Vector3 to)
    {
        // If the shader cannot be found, no tracer is drawn. Otherwise each tracer gets its own
        // material, and the line widens from 0.25 to 0.6 toward the endpoint.
        var shader = Shader.Find("Sprites/Default");
        if (shader == null) return;
        var go = new GameObject("RobloxOverpumpTracer");
        var line = go.AddComponent<LineRenderer>();
        line.material = new Material(shader);
        line.positionCount = 2;
        line.SetPosition(0, from);
        line.SetPosition(1, to);
        line.startWidth = 0.25f;
        line.endWidth = 0.6f;
        line.startColor = new Color(1f, 0.85f, 0.3f, 1f);
        line.endColor = new Color(1f, 0.4f, 0.1f, 1f);
        line.shadowCastingMode = ShadowCastingMode.Off;
        go.AddComponent<TracerFade>();
    }

    private void UpdatePumpSound()
    {
        // 펌프 샷건: 슬라이드 당김/복귀 시점에 소리, 펌프(1): 우클릭 발사 후 지연 뒤에 난다
        if (_ability == Ability.Shotgun)
        {
            // For Shotgun, the first sound plays once the scheduled start is reached, at p = 0.
            // The second plays halfway, 0.16 s later. Each pending flag guarantees one play per
            // pump.
            var p = (Time.time - _pumpAnimStart) / PumpAnimTime; // 당김 0 → 복귀 0.5
            if (_pump1Pending && p >= 0f) { _pump1Pending = false; Pump1Sound(); }
            if (_pump2Pending && p >= 0.5f) { _pump2Pending = false; Pump2Sound(); }
            return;
        }
        // For the other abilities, only the Pump shot sets this flag. A single pump sound plays
        // once its delay has elapsed.
        if (!_pumpSoundPending || Time.time < _pumpAnimStart) return;
        _pumpSoundPending = false;
        var sg = HostOrAnyShotgun();
        if (sg != null) PlaySound(sg.pump1sound, 0.7f, 1f);
    }

    // 전기톱 루프음: 샷건의 비공개 필드에서 리플렉션으로 AudioClip을 찾는다
    private void SetupSawAudio()
    {
        // Two private fields are tried in order. The first that is an AudioClip, or an AudioSource
        // with a clip, supplies the loop. If neither does, no saw loop source is created, and the
        // thrown saw is handed a null clip.
        var sg = HostOrAnyShotgun();
        AudioClip clip = null;
        if (sg != null)
        {
            var env = Traverse.Create(sg).Field("environmentalSawSound").GetValue();
            var chainsaw = Traverse.Create(sg).Field("chainsawBroken").GetValue();
            foreach (var candidate in new[] { env, chainsaw })
            {
                clip = candidate as AudioClip;
                if (clip == null && candidate is AudioSource ac && ac.clip != null) clip = ac.clip;
                if (clip != null) break;
            }
            Plugin.Log.LogInfo($"전기톱 소리: environmentalSawSound={DescribeObj(env)}, chainsawBroken={DescribeObj(chainsaw)} → {(clip != null ? clip.name : "없음")}");
        }
        _sawClip = clip;
        if (clip == null)
        {
            return;
        }
        _sawAud = _root.AddComponent<AudioSource>();
        _sawAud.playOnAwake = false;
        _sawAud.spatialBlend = 0f;
        _sawAud.loop = true;
        _sawAud.clip = clip;
        if (_aud != null) _sawAud.outputAudioMixerGroup = _aud.outputAudioMixerGroup;
    }

    // 톱날 던지기: 손(없으면 카메라 앞)에서 ThrownChainsaw를 소환한다
    private void ThrowSaw()
    {
        var cfg = Plugin.Instance;
        var cam = ViewAnim.CamTransform();
        if (cam == null) return;
        // The default spawn point is 1 forward, 0.4 left and 0.3 down from the camera. If the
        // active arm can report its hand position, the saw spawns at the hand instead.
        var spawn = cam.position + cam.forward * 1f + cam.right * -0.4f + cam.up * -0.3f;
        var arm = RobloxArm.ActiveArm;
        if (arm != null && arm.TryGetHandWorld(out var hand)) spawn = hand;
        var gc = GC();
        ThrownChainsaw.Spawn(this, spawn, cam.forward, _sourceMat, _sawClip,
            _aud != null ? _aud.outputAudioMixerGroup : null, gc != null ? gc.currentWeapon : null);
        SawInHand = false;
        SawRev = 0f;
        // This start time drives the SawThrowK bump that UpdateSaw computes over the next 0.35 s.
        _sawThrowStart = Time.time;
        if (_sawAud != null && _sawAud.isPlaying) _sawAud.Stop();
        var sg = HostOrAnyShotgun();
        if (sg != null) PlaySound(sg.pump1sound, 0.6f, 1.5f);
        Shake(cfg.RShake.Value * 3f);
    }

    // 톱이 돌아와서 손에 잡혔을 때 (ThrownChainsaw가 호출)
    internal void OnSawCaught()
    {
        SawInHand = true;
        // The cooldown is always set, but the catch sound plays only while this component is
        // active and enabled.
        _sawReadyTime = Time.time + Plugin.Instance.SOThrowCooldown.Value; // 다시 돌리기까지 쿨다운
        var sg = HostOrAnyShotgun();
        if (sg != null && isActiveAndEnabled) PlaySound(sg.pump2sound, 0.6f, 1.3f);
    }

    // ===== 손에 든 톱: 돌리는 동안 앞쪽 구 안의 적에게 틱마다 피해 =====
    private readonly Dictionary<EnemyIdentifier, float> _sawNextHit = new(); // 적마다 다음 타격 가능 시각
    private float _sawThrowStart = -10f;

    private void UpdateSaw()
    {
        if (_ability != Ability.Saw) return;
        var cfg = Plugin.Instance;
        // SawThrowK is a sine arc over the throw window. For example, 0.175 s after a throw gives
        // tk = 0.5 and sin(pi/2) = 1. Outside the window it is 0.
        var tk = (Time.time - _sawThrowStart) / 0.35f;
        SawThrowK = tk >= 0f && tk <= 1f ? Mathf.Sin(tk * Mathf.PI) : 0f;
        if (_sawAud != null)
        {
            if (SawRev > 0.01f)
            {
                if (!_sawAud.isPlaying) _sawAud.Play();
                // Volume scales to 0.5 at full rev, and pitch runs from 0.8 to 1.25. The loop
                // stops once SawRev falls to 0.01 or below.
                _sawAud.volume = 0.5f * SawRev;
                _sawAud.pitch = Mathf.Lerp(0.8f, 1.25f, SawRev);
            }
            else if (_sawAud.isPlaying) _sawAud.Stop();
        }
        if (SawRev < 0.3f) return; // 충분히 돌 때만 벤다
        var cam = ViewAnim.CamTransform();
        if (cam == null) return;
        var center = cam.position + cam.forward * cfg.SOReach.Value;
        var gc = GC();
        var hit = new HashSet<EnemyIdentifier>();
        // The tick has a floor of 0.03 s. With a tick of 0.1, an enemy that stays in the sphere
        // takes damage about ten times per second.
        float now = Time.time, tick = Mathf.Max(0.03f, cfg.SOTick.Value);
        // The sphere sits SOReach ahead of the camera, queries every layer and includes triggers.
        // Each collider is mapped to an enemy through its identifier component or a parent.
        foreach (var c in Physics.OverlapSphere(center, cfg.SORadius.Value, -1, QueryTriggerInteraction.Collide))
        {
            if (c == null) continue;
            EnemyIdentifier eid = null;
            var eii = c.GetComponent<EnemyIdentifierIdentifier>();
            if (eii != null) eid = eii.eid;
            if (eid == null) eid = c.GetComponentInParent<EnemyIdentifier>();
            // The per-frame set stops an enemy with several colliders from being hit more than
            // once in a frame. The dictionary then gates each enemy to one hit per tick.
            if (eid == null || eid.dead || hit.Contains(eid)) continue;
            if (_sawNextHit.TryGetValue(eid, out var ready) && now < ready) continue;
            hit.Add(eid);
            _sawNextHit[eid] = now + tick;
            eid.hitter = "chainsawzone";
            var point = c.bounds.ClosestPoint(center);
            eid.DeliverDamage(c.gameObject, cam.forward * 2000f, point, cfg.SODamagePerTick.Value,
                false, 0f, gc != null ? gc.currentWeapon : null, false, false);
        }
        // Above 64 entries, the dictionary is emptied in one go, which also clears every pending
        // per-enemy cooldown.
        if (_sawNextHit.Count > 64) _sawNextHit.Clear();
        if (hit.Count > 0) Shake(cfg.RShake.Value * 2f);
    }

    /// <summary>
    /// The whole pose is built in camera-local space and converted to world once. Nothing runs
    /// while the root is hidden or before Init.
    /// </summary>
    private void LateUpdate()
    {
        if (!_ready || _root == null || !_root.activeSelf) return;
        var cfg = Plugin.Instance;
        var cam = ViewAnim.CamTransform();
        if (cam == null) return;

        GetModelFrame(out var grip, out var muzzle, out var modelRot);
        _gripLocal = grip;
        _muzzle.localPosition = muzzle;
        // s is world units per model stud. The Shotgun ability has its own value, and the same s
        // later scales the gun and its grip points.
        float s = _ability == Ability.Shotgun ? cfg.PCWorldPerStud.Value : cfg.RWorldPerStud.Value;

        // 뽑기 / 재장전 진행
        float drawK = ViewAnim.DrawK((Time.time - _drawStart) / Mathf.Max(0.01f, cfg.RDrawDuration.Value));
        float rt = -1f; // <0: 장전 아님
        if (IsReloading)
        {
            // Normalized reload progress from 0 to 1. For example, with a reload time of 2 s and
            // 0.5 s left, rt = 1 - 0.5 / 2 = 0.75.
            rt = Mathf.Clamp01(1f - (_reloadEnd - Time.time) / Mathf.Max(0.01f, cfg.RReloadTime.Value));
        }
        ReloadPose(rt, !HoldsLeftArm, out var reloadPos, out var reloadEuler);

        // ===== 반동 스프링 =====
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        float omega = cfg.RRecoilRecovery.Value * 3.6f; // 회복 속도 → 스프링 고유진동수
        _recoilSpring.Step(dt, omega, 0.65f);
        _kickYaw.Step(dt, omega * 0.8f, 0.55f);
        _kickRoll.Step(dt, omega * 0.8f, 0.55f);
        _grenadeKick = Mathf.MoveTowards(_grenadeKick, 0f, Time.deltaTime * 3f);

        float recoil = _recoilSpring.X;
        float yawPulse = _kickYaw.X * cfg.RRecoilAngle.Value * 0.4f;
        float rollPulse = _kickRoll.X * cfg.RRecoilAngle.Value * 0.6f;
        // Squaring the linear decay gives a sharper pulse. A kick of 0.5 contributes 0.25.
        float grenadePulse = _grenadeKick * _grenadeKick;

        // 톱은 왼팔 없이 한손 자세로 든다
        float oneHandK = _ability == Ability.Saw ? 1f : 0f;
        // 펌프 슬라이드 진행 0~1
        float pumpW = 0f;
        if (_ability == Ability.Shotgun)
        {
            var pt = (Time.time - _pumpAnimStart) / PumpAnimTime;
            // The phase rises from 0 to 1 over the first half and falls back over the second, both
            // through SmoothStep. Outside 0 to 1, pumpW stays 0 and the slide rests.
            if (pt >= 0f && pt <= 1f) pumpW = pt < 0.5f ? ViewAnim.SmoothStep(pt / 0.5f) : 1f - ViewAnim.SmoothStep((pt - 0.5f) / 0.5f);
            if (_pumpGrip != null) _pumpGrip.localPosition = _pumpGripRest - _fwdLocal * (cfg.PCPumpSlide.Value * pumpW);
        }
        else if (_ability == Ability.Pump)
        {
            var pt = (Time.time - _pumpAnimStart) / 0.25f;
            // The Pump slide follows one sine arc over 0.25 s, and stays still while its delayed
            // sound is still pending.
            if (pt >= 0f && pt <= 1f && !_pumpSoundPending) pumpW = Mathf.Sin(pt * Mathf.PI);
            if (_pumpGrip != null) _pumpGrip.localPosition = _pumpGripRest + new Vector3(0f, 0f, -cfg.PCPumpSlide.Value * pumpW);
        }

        ViewAnim.GetLookSway(out var sway, out var swayRot);

        // The jitter has an amplitude of 0.004 times recoil. For example, a recoil of 1.2 gives up
        // to plus or minus 0.0048 in x and y.
        var jitter = recoil > 0.01f ? new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f) * (0.004f * recoil) : Vector3.zero;
        var finalPos = (_ability == Ability.Shotgun ? new Vector3(cfg.PCPosX.Value, cfg.PCPosY.Value, cfg.PCPosZ.Value)
            : new Vector3(cfg.RPosX.Value, cfg.RPosY.Value, cfg.RPosZ.Value))
            + ViewAnim.Bob + sway
            + jitter
            + new Vector3(0f, -0.35f, -0.1f) * drawK + reloadPos + new Vector3(0f, 0f, -0.015f) * pumpW;

        // 왼팔 펀치 진행을 총에도 얹는다: 왼팔을 넘겨받는 무기만
        var arm = RobloxArm.ActiveArm;
        bool armVis = arm != null && arm.Block != null && arm.Block.gameObject.activeInHierarchy;
        // For left-arm guns with a visible arm, the punch progress is borrowed. Otherwise the
        // value is the one-hand factor: always 1 for Saw and 0 for the rest.
        float pk = armVis && HoldsLeftArm ? arm.PunchK : oneHandK;
        finalPos += new Vector3(0.020f, -0.025f, -0.020f) * pk;

        // Pitch combines recoil, the kick pulse, a 45 degree draw tilt, the reload pose and the
        // one-hand tilt. Roll adds a -12 degree draw roll, so at drawK = 1 the gun starts tipped
        // down and rolled.
        var finalRot = swayRot
            * Quaternion.Euler(-cfg.RRecoilAngle.Value * recoil - 18f * grenadePulse + 45f * drawK + reloadEuler.x
                + cfg.ROneHandTilt.Value * 0.5f * pk,
                reloadEuler.y + yawPulse,
                reloadEuler.z - cfg.ROneHandTilt.Value * pk + rollPulse - 12f * drawK);

        // 손잡이 지점을 기준으로 회전시키고 반동만큼 뒤로 민다
        var pivot = finalPos + modelRot * (_gripLocal * s);
        finalPos = pivot + finalRot * (finalPos - pivot)
            + new Vector3(0f, 0f, -cfg.RRecoilBack.Value * Mathf.Max(recoil, -0.3f) - 0.08f * grenadePulse);
        var finalRotFull = finalRot * modelRot;

        var gt = _gunObj.transform;
        gt.position = cam.TransformPoint(finalPos);
        gt.rotation = cam.rotation * finalRotFull;
        ViewAnim.SetWorldScale(gt, s);

        // 왼손이 잡는 지점 (총 모델 좌표)
        var leftGrip = _ability == Ability.Shotgun ? new Vector3(cfg.PCLeftHandX.Value, cfg.PCLeftHandY.Value, cfg.PCLeftHandZ.Value)
            : new Vector3(cfg.RLeftHandX.Value, cfg.RLeftHandY.Value, cfg.RLeftHandZ.Value);
        // The left hand rides the slide backward by the same distance as the pump grip, so it
        // stays on the moving fore-end.
        if (_ability == Ability.Pump || _ability == Ability.Shotgun) leftGrip += -_fwdLocal * (cfg.PCPumpSlide.Value * pumpW);
        float magW = 0f;
        // The reload hand path runs only for guns that hold the left arm; magW stays 0 otherwise.
        if (rt >= 0f && HoldsLeftArm) leftGrip = ReloadLeftHand(rt, leftGrip, new Vector3(cfg.RMagX.Value, cfg.RMagY.Value, cfg.RMagZ.Value), out magW);

        // 잡는 지점들을 카메라 공간으로
        var gripCam = cam.InverseTransformPoint(gt.TransformPoint(_gripLocal));
        var leftGripCam = cam.InverseTransformPoint(gt.TransformPoint(leftGrip));

        if (armVis && HoldsLeftArm) // 왼팔이 보일 때만
        {
            float lArmWorld = cfg.LArmWorldPerStud.Value;
            var lArmRot = _ability == Ability.Shotgun ? finalRot * Quaternion.Euler(cfg.PCLeftArmPitch.Value, cfg.PCLeftArmYaw.Value, cfg.RLeftArmRoll.Value)
                : finalRot * Quaternion.Euler(cfg.RLeftArmPitch.Value, cfg.RLeftArmYaw.Value, cfg.RLeftArmRoll.Value);
            // During a reload, the arm rotation blends by magW toward a fixed pose pitched -160
            // degrees.
            if (magW > 0f) lArmRot = Quaternion.Slerp(lArmRot, finalRot * Quaternion.Euler(-160f, 10f, 0f), magW); // 장전: 탄창 쪽으로 팔을 든다
            float lDepth = _ability == Ability.Shotgun ? cfg.PCGripDepth.Value : cfg.PArmGripDepth.Value;
            // The arm's center sits depth times the studs-to-world factor below the hand, along
            // the arm's own down axis.
            var lArmPos = leftGripCam + lArmRot * Vector3.down * (lDepth * lArmWorld); // 팔 중심은 손에서 depth만큼 아래
            var punchPos = lArmPos; var punchRot = lArmRot;
            if (pk > 0f)
            {
                arm.GetPunchPose(out var pp, out var pr);
                // With pk = 1, the arm is placed fully at the punch pose. LerpUnclamped also lets
                // values above 1 overshoot it.
                punchPos = Vector3.LerpUnclamped(lArmPos, pp, pk);
                punchRot = Quaternion.Slerp(lArmRot, pr, pk);
            }
            ViewAnim.PlaceArmByHand(arm.Block, cam, punchPos, punchRot, arm.HalfLenStud * lArmWorld, lArmWorld);
            arm.SyncHeldItem();
        }

        if (_armObj != null)
        {
            bool armEnabled = cfg.PArmEnabled.Value;
            // The config toggle is rechecked every frame, so switching it takes effect without
            // rebuilding.
            if (_armObj.activeSelf != armEnabled) _armObj.SetActive(armEnabled);
            if (armEnabled)
            {
                float worldPerStud = cfg.PWorldPerStud.Value;
                var armRot = _ability == Ability.Shotgun
                    ? finalRot * Quaternion.Euler(cfg.PCRightArmPitch.Value, cfg.PCRightArmYaw.Value, cfg.PArmRoll.Value)
                    : finalRot * Quaternion.Euler(cfg.PArmPitch.Value, cfg.PArmYaw.Value, cfg.PArmRoll.Value);
                float gDepth = _ability == Ability.Shotgun ? cfg.PCGripDepth.Value : cfg.PArmGripDepth.Value;
                var armPos = gripCam + armRot * Vector3.down * (gDepth * worldPerStud);
                ViewAnim.PlaceArmByHand(_armObj.transform, cam, armPos, armRot, _armHalfLen * worldPerStud, worldPerStud);
            }
        }
        UpdateHud(cam, gt);

        // This runs once per instance, 1.5 s after the first draw. The flag is never reset, so
        // re-enabling does not log again.
        if (!_diagLogged && Time.time - _drawStart > 1.5f)
        {
            _diagLogged = true;
            var vis = new StringBuilder();
            foreach (var r in _gunObj.GetComponentsInChildren<Renderer>(true))
            {
                vis.Append($"[{r.name} enabled={r.enabled} active={r.gameObject.activeInHierarchy} forceOff={r.forceRenderingOff} visible={r.isVisible} " +
                           $"layer={r.gameObject.layer} boundsCam={cam.InverseTransformPoint(r.bounds.center)} size={r.bounds.size} " +
                           $"shader={(r.sharedMaterial != null ? r.sharedMaterial.shader.name : "null")} color={(r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color") ? r.sharedMaterial.GetColor("_Color").ToString() : "-")}] ");
            }
            Plugin.Log.LogInfo($"[{_variantKey}] 모델 진단: ability={_ability}, s={s}, gunPosCam={cam.InverseTransformPoint(gt.position)}, gunLossy={gt.lossyScale}, {vis}");
        }
    }

    /// <summary>
    /// For example, with center 0.62 and width 0.06, t = 0.59 gives 0.5, and any t more than 0.06
    /// away gives 0.
    /// </summary>
    private static float Pulse(float t, float center, float width) =>
        Mathf.Max(0f, 1f - Mathf.Abs(t - center) / width); // 0~1~0 삼각 펄스

    /// <summary>
    /// Maps t from the a..b range onto 0..1, clamps it and eases it with SmoothStep. The value
    /// holds at 0 before a and at 1 after b.
    /// </summary>
    private static float Seg(float t, float a, float b) => ViewAnim.SmoothStep(Mathf.Clamp01((t - a) / (b - a)));

    // 재장전 자세: 들어갔다 나오는 기울기 + 탄창 삽입 시점의 짧은 펄스.
    // oneHand: 왼팔 없이 드는 톱, rt<0 장전 아님
    private static void ReloadPose(float rt, bool oneHand, out Vector3 pos, out Vector3 euler)
    {
        pos = Vector3.zero;
        euler = Vector3.zero;
        if (rt < 0f) return;
        // Fade ramps in over rt 0 to 0.15 and out over 0.82 to 1, and stays at full strength in
        // between.
        float fade = Seg(rt, 0f, 0.15f) * (1f - Seg(rt, 0.82f, 1f));
        if (!oneHand)
        {
            float dip = Pulse(rt, 0.62f, 0.06f);
            pos = new Vector3(-0.02f, -0.07f, -0.03f) * fade + new Vector3(0f, 0.015f, 0.01f) * dip;
            euler = new Vector3(-6f * fade - 7f * dip, -8f * fade, -25f * fade);
        }
        else
        {
            float dip = Pulse(rt, 0.6f, 0.08f);
            pos = new Vector3(0.03f, -0.13f, -0.04f) * fade + new Vector3(0f, 0.04f, 0.01f) * dip;
            euler = new Vector3(22f * fade - 18f * dip, 5f * fade, 30f * fade);
        }
    }

    // 장전 중 왼손 목표 지점:
    // 0.12~0.28 손잡이 → 탄창, 0.28~0.45 탄창 → 아래쪽, 0.55~0.62 다시 탄창, 0.7~0.86 손잡이로 복귀.
    // magW는 팔을 탄창 쪽 자세로 돌리는 비중
    private static Vector3 ReloadLeftHand(float rt, Vector3 hold, Vector3 mag, out float magW)
    {
        // The belly point sits 1.3 below and 0.25 ahead of the magazine. Between rt 0.45 and 0.55
        // the hand rests there, and between 0.62 and 0.7 it rests at the magazine.
        var belly = mag + new Vector3(0f, -1.3f, 0.25f);
        Vector3 target;
        if (rt < 0.28f) target = Vector3.Lerp(hold, mag, Seg(rt, 0.12f, 0.28f));
        else if (rt < 0.55f) target = Vector3.Lerp(mag, belly, Seg(rt, 0.28f, 0.45f));
        else if (rt < 0.7f) target = Vector3.Lerp(belly, mag, Seg(rt, 0.55f, 0.62f));
        else target = Vector3.Lerp(mag, hold, Seg(rt, 0.7f, 0.86f));
        // magW ramps in with the first reach and out with the final return. For example, at rt =
        // 0.5 it equals 1.
        magW = Seg(rt, 0.12f, 0.28f) * (1f - Seg(rt, 0.7f, 0.86f));
        return target;
    }

    // ===== 총 위 HUD =====
    private string BuildHudState()
    {
        switch (_ability)
        {
            case Ability.Shotgun:
                // For example, a charge of 2 gives "PUMP [##-]", and a charge of 3 gives "OVERPUMP
                // [###]".
                var sb = new StringBuilder(_charge >= 3 ? "OVERPUMP [" : "PUMP [");
                for (int i = 0; i < 3; i++) sb.Append(i < _charge ? '#' : '-');
                return sb.Append(']').ToString();
            case Ability.Pump:
                float rem = _nextAltTime - Time.time;
                return rem > 0f ? $"SHOTGUN {rem:F1}s" : "SHOTGUN READY";
            case Ability.Saw:
                if (!SawInHand) return "CHAINSAW THROWN";
                float cd = _sawReadyTime - Time.time;
                if (cd > 0f) return $"CHAINSAW {cd:F1}s";
                return SawRev > 0.7f ? "CHAINSAW >>>" : "CHAINSAW READY";
            default:
                float remain = _nextGrenadeTime - Time.time;
                return remain > 0f ? $"GRENADE {remain:F1}s" : "GRENADE READY";
        }
    }

    private void UpdateHud(Transform cam, Transform gt)
    {
        if (_hud == null) return;
        var cfg = Plugin.Instance;
        bool vis = cfg.RHud.Value;
        _hud.SetVisible(vis);
        if (!vis) return;
        // The anchor sits RHudY above the grip and RHudForward along the barrel, in model units,
        // before the gun transform maps it to world.
        var anchorLocal = _gripLocal + new Vector3(0f, cfg.RHudY.Value, 0f)
            + _fwdLocal * cfg.RHudForward.Value; // 총구 쪽으로 (HudY=위, HudForward=앞)
        // Clamping maps any variation outside the title range onto the nearest entry, so the HUD
        // always has a title and a color.
        int vi = Mathf.Clamp(_variation, 0, VariantTitles.Length - 1);
        _hud.Update(cam, gt.TransformPoint(anchorLocal), cfg.RHudSize.Value,
            VariantTitles[vi], VariantColors[vi], BuildHudState());
    }

    // 우하단 탄약 표시 (탄창을 쓸 때만, 충전식 펌프 샷건 제외)
    private void OnGUI()
    {
        if (!_ready || _root == null || !_root.activeSelf) return;
        var cfg = Plugin.Instance;
        // The readout shows only when the magazine is in use, and never for the Shotgun ability.
        if (cfg.RMagazineSize.Value <= 0 || _ability == Ability.Shotgun) return;
        string text = IsReloading ? "RELOADING..." : $"{_ammo} / {cfg.RMagazineSize.Value}";
        var style = new GUIStyle(GUI.skin.label)
        {
            fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerRight
        };
        style.normal.textColor = Color.white;
        // The label box is 500 by 30, with its right edge 20 px in from the screen edge and its
        // bottom 110 px up. Lower-right alignment pins the text to that corner.
        GUI.Label(new Rect(Screen.width - 520, Screen.height - 140, 500f, 30f), text, style);
    }

    private void OnDestroy()
    {
        // Destroying the root takes the gun, arm, HUD and both audio sources with it, because Init
        // and SetupSawAudio created them all under it.
        if (_root != null) Object.Destroy(_root);
    }

    private static void DumpHierarchy(Behaviour host, string variantKey)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== {host.GetType().Name} 계층 덤프: '{host.gameObject.name}' variant={variantKey}");
        DumpNode(host.transform, 0, sb);
        Plugin.Log.LogInfo(sb.ToString());
    }

    private static void DumpNode(Transform t, int depth, StringBuilder sb)
    {
        // The dump goes four levels deep: the host plus three levels of children. Null entries in
        // the component list are skipped.
        if (depth > 3) return;
        sb.Append(' ', depth * 2).Append("- ").Append(t.name).Append(" [");
        var comps = t.GetComponents<Component>();
        foreach (var c in comps)
        {
            if (c != null) sb.Append(c.GetType().Name).Append(' ');
        }
        sb.Append("] layer=").Append(t.gameObject.layer)
          .Append(" lpos=").Append(t.localPosition)
          .Append(" lscale=").Append(t.localScale)
          .AppendLine();
        for (int i = 0; i < t.childCount; i++) DumpNode(t.GetChild(i), depth + 1, sb);
    }
}
