/*
 * Acts as the BepInEx entry point: Awake binds over three hundred config entries, migrates older
 * cfg files, resets every entry except ReturnSlot and ConfigVersion to its default and keeps it
 * there, loads ModSaveData and applies the assembly's Harmony patches. Tick and DrawGUI are called
 * from outside this class. Tick polls the toggle key, runs RobloxUnlock.Tick, and at most every
 * half second of unscaled time scans the scene for Punch, Shotgun, Nailgun, Revolver and
 * Railcannon components, adding a replacement component to each one not yet handled.
 * OnWeaponEnabled runs the same attach logic at once for a single weapon. Weapon models are found
 * by a "Folder/Variant" key under the plugin's Weapons directory and cached per key; the avatar
 * model is loaded once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace GalvaDex.RobloxMode;

/// <summary>
/// BepInEx identifies the plugin by PluginGuid. Awake also uses the same string as the id of its
/// Harmony instance, so the patches applied there are registered under this plugin's id.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
	public const string PluginGuid = "com.galvadex.robloxmode";

	public const string PluginName = "RobloxMode";

	public const string PluginVersion = "1.2.24";

	/// <summary>
	/// Serves two purposes: it is the default of the ToggleKey entry, and it is the value Awake
	/// writes back when the cfg holds F8 or None.
	/// </summary>
	private const Key DefaultToggleKey = Key.F9;

	/// <summary>
	/// Seconds of Time.unscaledTime that must pass between two full scene searches in Scan, so the
	/// FindObjectsOfType calls run at most twice a second however often Tick is called.
	/// </summary>
	private const float ScanInterval = 0.5f;

	/// <summary>
	/// Folder names directly under PluginDir/Weapons. A weapon key is one of these, a slash and a
	/// variant name, such as Piercer/Marksman. GetWeaponAssets turns the slash into the platform
	/// path separator.
	/// </summary>
	private const string RevolverFolder = "Piercer";

	private const string RevolverAltFolder = "Piercer Alt";

	private const string ShotgunFolder = "ShotGun";

	private const string NailgunFolder = "NailGun";

	/// <summary>
	/// Indexed by Revolver.gunVariation through VariantName. An index outside 0 to 2 becomes
	/// "Variant" plus the number, so gunVariation 3 gives the key Piercer/Variant3.
	/// </summary>
	private static readonly string[] RevolverVariantNames = new string[3] { "Normal", "Marksman", "Sharpshooter" };

	/// <summary>
	/// Index 0 is the same text as RevolverAltFolder, so the plain alt revolver's key is Piercer
	/// Alt/Piercer Alt. TryAttachRevolver also tries that key first as a fallback for every alt
	/// variant that has no model of its own.
	/// </summary>
	private static readonly string[] RevolverAltVariantNames = new string[3] { "Piercer Alt", "Marksman Alt", "Sharpshooter Alt" };

	/// <summary>
	/// Indexed by Shotgun.variation. Index 0 doubles as the base model key ShotGun/Core Eject. That
	/// key is the shared model for the other two variants and the only model variation 2 ever gets.
	/// </summary>
	private static readonly string[] ShotgunVariantNames = new string[3] { "Core Eject", "Pump Charge", "Sawed-On" };

	/// <summary>
	/// Indexed by Nailgun.variation. For index 2, TryAttachNailgun builds the key for logging only
	/// and never reads that folder.
	/// </summary>
	private static readonly string[] NailgunVariantNames = new string[3] { "OverHeat", "Attractor", "JumpStart" };

	/// <summary>
	/// Assigned at the start of Awake. It stays null until BepInEx has created this component.
	/// </summary>
	internal static Plugin Instance;

	/// <summary>
	/// Raised only at the end of Awake, after the config lock, the save data load and Harmony
	/// patching. OnWeaponEnabled does nothing while it is false.
	/// </summary>
	internal static bool Loaded;

	/// <summary>
	/// The plugin's BepInEx logger, held in a static so static members such as ResetToDefault's
	/// callers and other types can log without the instance.
	/// </summary>
	internal static ManualLogSource Log;

	/// <summary>
	/// Awake rejects values 0 to 4 and writes 98 instead. Like every non-exempt entry, LockConfig
	/// then holds it at its default of 98.
	/// </summary>
	internal ConfigEntry<int> ReservedSlot;

	internal ConfigEntry<bool> LockEnabled;

	/// <summary>
	/// Unlock section. Its value is only bound here; RobloxUnlock.Tick and RobloxUnlock.DrawMessage
	/// are the calls made from this class for that feature.
	/// </summary>
	internal ConfigEntry<string> UnlockLevel;

	internal ConfigEntry<float> UnlockItemHeight;

	internal ConfigEntry<bool> UnlockUseCustomPos;

	internal ConfigEntry<Vector3> UnlockCustomPos;

	internal ConfigEntry<bool> UnlockAlways;

	internal ConfigEntry<Key> UnlockRecordKey;

	internal ConfigEntry<bool> AllowToggleKey;

	/// <summary>
	/// Reset to its default by migration step 19, then held at that default by the lock like the
	/// other LevelLock entries.
	/// </summary>
	internal ConfigEntry<string> LockedLevels;

	internal ConfigEntry<float> LockMessageTime;

	/// <summary>
	/// One of the two entries the lock leaves alone, so the value read from the cfg and any write
	/// made at run time both survive. DrawGUI shows it one-based, so index 0 appears as slot 1.
	/// </summary>
	internal ConfigEntry<int> ReturnSlot;

	/// <summary>
	/// HandleToggleKey reads this on every call to pick the key it polls. Awake never lets it stay
	/// F8 or None.
	/// </summary>
	internal ConfigEntry<Key> ToggleKey;

	/// <summary>
	/// File name joined to PluginDir/Avatar by GetAvatar. It is read only on the first GetAvatar
	/// call, because later calls return the cached result.
	/// </summary>
	internal ConfigEntry<string> AvatarObj;

	internal ConfigEntry<float> BobAmount;

	internal ConfigEntry<float> BobFrequency;

	internal ConfigEntry<float> SwayAmount;

	internal ConfigEntry<float> SwayMaxOffset;

	internal ConfigEntry<float> SwaySmooth;

	/// <summary>
	/// Scan gives Punch objects a RobloxArm only while this is on and the avatar has at least one
	/// part.
	/// </summary>
	internal ConfigEntry<bool> LArmEnabled;

	internal ConfigEntry<string> LArmPart;

	internal ConfigEntry<float> LArmWorldPerStud;

	/// <summary>
	/// The six Idle X/Y/Z and Punch X/Y/Z entries were reset by migration step 2, and IdleZ again
	/// by step 3.
	/// </summary>
	internal ConfigEntry<float> LArmIdleX;

	internal ConfigEntry<float> LArmIdleY;

	internal ConfigEntry<float> LArmIdleZ;

	internal ConfigEntry<float> LArmIdlePitch;

	internal ConfigEntry<float> LArmIdleYaw;

	internal ConfigEntry<float> LArmIdleRoll;

	internal ConfigEntry<float> LArmIdleTwist;

	internal ConfigEntry<float> LArmPunchX;

	internal ConfigEntry<float> LArmPunchY;

	internal ConfigEntry<float> LArmPunchZ;

	internal ConfigEntry<float> LArmPunchPitch;

	internal ConfigEntry<float> LArmPunchYaw;

	internal ConfigEntry<float> LArmPunchRoll;

	internal ConfigEntry<float> LArmPunchTwist;

	internal ConfigEntry<float> LArmWindupFallback;

	internal ConfigEntry<float> LArmMaxHold;

	internal ConfigEntry<float> LArmReturnDuration;

	internal ConfigEntry<float> LArmBreathAmount;

	internal ConfigEntry<float> LArmBreathSpeed;

	/// <summary>
	/// When off, TryAttachRevolver returns at its first check and revolvers keep their own look.
	/// </summary>
	internal ConfigEntry<bool> PEnabled;

	internal ConfigEntry<float> PWorldPerStud;

	internal ConfigEntry<float> PPosX;

	internal ConfigEntry<float> PPosY;

	internal ConfigEntry<float> PPosZ;

	internal ConfigEntry<float> PRotX;

	internal ConfigEntry<float> PRotY;

	internal ConfigEntry<float> PRotZ;

	internal ConfigEntry<bool> PArmEnabled;

	internal ConfigEntry<string> PArmPart;

	internal ConfigEntry<float> PArmHandX;

	internal ConfigEntry<float> PArmHandY;

	internal ConfigEntry<float> PArmHandZ;

	internal ConfigEntry<float> PArmPitch;

	internal ConfigEntry<float> PArmYaw;

	internal ConfigEntry<float> PArmRoll;

	internal ConfigEntry<float> PArmGripDepth;

	internal ConfigEntry<float> PDrawDuration;

	internal ConfigEntry<float> PFireInterval;

	internal ConfigEntry<float> PAltFireInterval;

	internal ConfigEntry<float> PAltDamageMultiplier;

	internal ConfigEntry<float> PAltRecoilScale;

	internal ConfigEntry<float> PAltShakeScale;

	internal ConfigEntry<float> PAltSoundPitch;

	/// <summary>
	/// Enum entry, so the cfg holds one of the RobloxRevolver.RightClickMode names. Migration step
	/// 17 reset it.
	/// </summary>
	internal ConfigEntry<RobloxRevolver.RightClickMode> PRightClickMode;

	internal ConfigEntry<float> PChargeTime;

	internal ConfigEntry<float> PSuperCooldown;

	internal ConfigEntry<float> PSuperDamageMultiplier;

	internal ConfigEntry<float> PSuperRecoilScale;

	internal ConfigEntry<float> PChargeShake;

	internal ConfigEntry<int> PBurstCount;

	internal ConfigEntry<float> PBurstInterval;

	internal ConfigEntry<float> PBurstCooldown;

	internal ConfigEntry<int> PFanShots;

	internal ConfigEntry<float> PFanInterval;

	internal ConfigEntry<float> PFanSpread;

	internal ConfigEntry<float> PFanDamage;

	internal ConfigEntry<float> PFanReload;

	internal ConfigEntry<float> PFanReloadMin;

	internal ConfigEntry<bool> PFanBreakGlass;

	internal ConfigEntry<float> PFanCant;

	internal ConfigEntry<bool> PHideLeftArm;

	internal ConfigEntry<bool> Boss14Enabled;

	internal ConfigEntry<float> Boss14Scale;

	internal ConfigEntry<float> Boss14ModelYaw;

	internal ConfigEntry<float> Boss14MeleeDamage;

	internal ConfigEntry<bool> Boss14TestAllSlots;

	internal ConfigEntry<bool> Boss14RocketFlip;

	internal ConfigEntry<bool> PReloadAnim;

	internal ConfigEntry<float> PDamageMultiplier;

	internal ConfigEntry<float> PPitch;

	internal ConfigEntry<float> PShake;

	internal ConfigEntry<float> PRecoilBack;

	internal ConfigEntry<float> PRecoilAngle;

	internal ConfigEntry<float> PRecoilRecovery;

	/// <summary>
	/// Turns on the last fallback in TryAttachRevolver, which uses the Piercer/Normal model for any
	/// revolver still without one.
	/// </summary>
	internal ConfigEntry<bool> PShareModel;

	internal ConfigEntry<bool> PHud;

	internal ConfigEntry<float> PHudX;

	internal ConfigEntry<float> PHudY;

	internal ConfigEntry<float> PHudZ;

	internal ConfigEntry<float> PHudSize;

	internal ConfigEntry<float> MColaHeight;

	internal ConfigEntry<Color> MColaColor;

	internal ConfigEntry<Color> MColaLabelColor;

	internal ConfigEntry<float> MColaSpinSpeed;

	internal ConfigEntry<bool> MHeldCola;

	internal ConfigEntry<float> MHeldHeight;

	internal ConfigEntry<float> MHeldX;

	internal ConfigEntry<float> MHeldY;

	internal ConfigEntry<float> MHeldZ;

	internal ConfigEntry<float> MHeldRotX;

	internal ConfigEntry<float> MHeldRotY;

	internal ConfigEntry<float> MHeldRotZ;

	internal ConfigEntry<int> SMaxBounces;

	internal ConfigEntry<float> SChargeTime;

	internal ConfigEntry<float> SCooldown;

	internal ConfigEntry<float> SReloadTime;

	internal ConfigEntry<float> MReloadTime;

	internal ConfigEntry<bool> STwirl;

	internal ConfigEntry<float> STwirlSpeed;

	internal ConfigEntry<float> STwirlDirection;

	internal ConfigEntry<float> STwirlPivotX;

	internal ConfigEntry<float> STwirlPivotY;

	/// <summary>
	/// The version MigrateConfig brings a cfg up to. A cfg whose ConfigVersion is already this
	/// value or higher skips migration.
	/// </summary>
	private const int CurrentConfigVersion = 19;

	/// <summary>
	/// Exempt from the lock. Otherwise LockConfig would reset it to 0 and every launch would run
	/// all migration steps again.
	/// </summary>
	internal ConfigEntry<int> ConfigVersion;

	/// <summary>
	/// When off, TryAttachShotgun returns at its first check.
	/// </summary>
	internal ConfigEntry<bool> REnabled;

	/// <summary>
	/// When no model is found, this decides the outcome. Off means the shotgun gets a WeaponSkip
	/// marker; on means RobloxRifle is still attached, with null assets.
	/// </summary>
	internal ConfigEntry<bool> RUsePlaceholder;

	internal ConfigEntry<float> RWorldPerStud;

	internal ConfigEntry<float> RPosX;

	internal ConfigEntry<float> RPosY;

	internal ConfigEntry<float> RPosZ;

	internal ConfigEntry<float> RRotX;

	internal ConfigEntry<float> RRotY;

	internal ConfigEntry<float> RRotZ;

	internal ConfigEntry<float> RGripX;

	internal ConfigEntry<float> RGripY;

	internal ConfigEntry<float> RGripZ;

	internal ConfigEntry<float> RMuzzleX;

	internal ConfigEntry<float> RMuzzleY;

	internal ConfigEntry<float> RMuzzleZ;

	internal ConfigEntry<float> ROneHandTilt;

	internal ConfigEntry<float> RLeftHandX;

	internal ConfigEntry<float> RLeftHandY;

	internal ConfigEntry<float> RLeftHandZ;

	internal ConfigEntry<float> RLeftArmPitch;

	internal ConfigEntry<float> RLeftArmYaw;

	internal ConfigEntry<float> RLeftArmRoll;

	internal ConfigEntry<Color> RBodyColor;

	internal ConfigEntry<Color> RAccentColor;

	internal ConfigEntry<float> RFireRate;

	internal ConfigEntry<float> RSpread;

	internal ConfigEntry<float> RDamageMultiplier;

	internal ConfigEntry<int> RMagazineSize;

	internal ConfigEntry<float> RReloadTime;

	internal ConfigEntry<float> RPitch;

	internal ConfigEntry<float> RShake;

	internal ConfigEntry<float> RRecoilBack;

	internal ConfigEntry<float> RRecoilAngle;

	internal ConfigEntry<float> RRecoilRecovery;

	internal ConfigEntry<float> RDrawDuration;

	internal ConfigEntry<float> RGrenadeCooldown;

	internal ConfigEntry<float> RGrenadeSpeed;

	internal ConfigEntry<float> RGrenadeArc;

	/// <summary>
	/// When the variant folder has no model, this lets TryAttachShotgun fall back to the
	/// ShotGun/Core Eject model and pass isSibling as true.
	/// </summary>
	internal ConfigEntry<bool> RShareModel;

	internal ConfigEntry<string> RUnderbarrelPart;

	internal ConfigEntry<float> RUnderOffsetY;

	internal ConfigEntry<bool> RHud;

	internal ConfigEntry<float> RHudY;

	internal ConfigEntry<float> RHudForward;

	internal ConfigEntry<float> RHudSize;

	internal ConfigEntry<float> RMagX;

	internal ConfigEntry<float> RMagY;

	internal ConfigEntry<float> RMagZ;

	internal ConfigEntry<float> PCWorldPerStud;

	internal ConfigEntry<float> PCPosX;

	internal ConfigEntry<float> PCPosY;

	internal ConfigEntry<float> PCPosZ;

	internal ConfigEntry<float> PCRightArmPitch;

	internal ConfigEntry<float> PCRightArmYaw;

	internal ConfigEntry<float> PCLeftArmPitch;

	internal ConfigEntry<float> PCLeftArmYaw;

	internal ConfigEntry<float> PCRotY;

	internal ConfigEntry<float> PCGripX;

	internal ConfigEntry<float> PCGripY;

	internal ConfigEntry<float> PCGripZ;

	internal ConfigEntry<float> PCMuzzleX;

	internal ConfigEntry<float> PCMuzzleY;

	internal ConfigEntry<float> PCMuzzleZ;

	internal ConfigEntry<float> PCLeftHandX;

	internal ConfigEntry<float> PCLeftHandY;

	internal ConfigEntry<float> PCLeftHandZ;

	internal ConfigEntry<float> PCCooldown;

	internal ConfigEntry<float> PCGripDepth;

	internal ConfigEntry<float> PCOverpumpRange;

	internal ConfigEntry<float> PCForeEndZMin;

	internal ConfigEntry<float> PCForeEndZMax;

	internal ConfigEntry<float> PCForeEndYMin;

	internal ConfigEntry<float> PCForeEndYMax;

	internal ConfigEntry<int> PCPellets;

	internal ConfigEntry<float> PCSpread;

	internal ConfigEntry<float> PCPumpDelay;

	internal ConfigEntry<float> PCPumpSlide;

	internal ConfigEntry<Color> PCTubeColor;

	internal ConfigEntry<Color> PCGripColor;

	internal ConfigEntry<float> SOTick;

	internal ConfigEntry<float> SODamagePerTick;

	internal ConfigEntry<float> SORadius;

	internal ConfigEntry<float> SOReach;

	internal ConfigEntry<float> SOGrindHandX;

	internal ConfigEntry<float> SOGrindHandY;

	internal ConfigEntry<float> SOGrindHandZ;

	internal ConfigEntry<float> SOGrindPitch;

	internal ConfigEntry<float> SOGrindYaw;

	internal ConfigEntry<float> SOGrindHeldRotX;

	internal ConfigEntry<float> SOSawBlade;

	internal ConfigEntry<float> SOSawScale;

	internal ConfigEntry<Color> SOBodyColor;

	internal ConfigEntry<Color> SOBarColor;

	internal ConfigEntry<float> SOHeldX;

	internal ConfigEntry<float> SOHeldY;

	internal ConfigEntry<float> SOHeldZ;

	internal ConfigEntry<float> SOHeldRotX;

	internal ConfigEntry<float> SOHeldRotY;

	internal ConfigEntry<float> SOHeldRotZ;

	internal ConfigEntry<float> SOObjScale;

	internal ConfigEntry<float> SOThrowSpeed;

	internal ConfigEntry<float> SOThrowRange;

	internal ConfigEntry<float> SOThrowRadius;

	internal ConfigEntry<float> SOThrowDamagePerTick;

	internal ConfigEntry<float> SOGrindTime;

	internal ConfigEntry<float> SOThrowCooldown;

	internal ConfigEntry<float> SOThrownWorldPerStud;

	internal ConfigEntry<float> SOThrownSpin;

	internal ConfigEntry<float> SOPunchRange;

	internal ConfigEntry<float> SOPunchDamageMultiplier;

	internal ConfigEntry<float> SOObjGripX;

	internal ConfigEntry<float> SOObjGripY;

	internal ConfigEntry<float> SOObjGripZ;

	internal ConfigEntry<float> SOIdlePitch;

	internal ConfigEntry<float> SOIdleYaw;

	internal ConfigEntry<float> HudScale;

	internal ConfigEntry<float> HudMarginX;

	internal ConfigEntry<float> HudMarginY;

	internal ConfigEntry<HudModeKind> HudMode;

	internal ConfigEntry<float> HudFollowStiffness;

	internal ConfigEntry<float> HudTiltMax;

	internal ConfigEntry<float> HudOffsetX;

	internal ConfigEntry<float> HudOffsetY;

	internal ConfigEntry<float> HudBackAlpha;

	internal ConfigEntry<bool> HeldItemFollow;

	internal ConfigEntry<float> HeldItemX;

	internal ConfigEntry<float> HeldItemY;

	internal ConfigEntry<float> HeldItemZ;

	internal ConfigEntry<float> HeldItemScale;

	internal ConfigEntry<bool> DHObjUseTexture;

	internal ConfigEntry<Color> DHObjColor;

	/// <summary>
	/// When off, TryAttachNailgun returns at its first check.
	/// </summary>
	internal ConfigEntry<bool> MEnabled;

	internal ConfigEntry<float> MDrawDuration;

	internal ConfigEntry<float> MGripInset;

	internal ConfigEntry<bool> MHud;

	internal ConfigEntry<bool> MLowerLeftArm;

	internal ConfigEntry<float> MLeftArmHold;

	internal ConfigEntry<float> MHudSize;

	internal ConfigEntry<float> DHScale;

	internal ConfigEntry<float> DHSwingTime;

	internal ConfigEntry<float> DHDamage;

	internal ConfigEntry<float> DHReach;

	internal ConfigEntry<float> DHRadius;

	internal ConfigEntry<float> DHHeal;

	internal ConfigEntry<bool> DHSounds;

	internal ConfigEntry<bool> DHLungeFx;

	internal ConfigEntry<float> DHSoundVolume;

	internal ConfigEntry<float> DHLungeSpeed;

	internal ConfigEntry<float> DHLungeTime;

	internal ConfigEntry<float> DHLungeDamage;

	internal ConfigEntry<float> DHLungeCooldown;

	internal ConfigEntry<bool> DHLungeFlat;

	internal ConfigEntry<string> DHHitter;

	internal ConfigEntry<Color> DHBladeColor;

	internal ConfigEntry<Color> DHGuardColor;

	internal ConfigEntry<Color> DHHandleColor;

	internal ConfigEntry<float> DHObjGripX;

	internal ConfigEntry<float> DHObjGripY;

	internal ConfigEntry<float> DHObjGripZ;

	internal ConfigEntry<float> DHObjRotX;

	internal ConfigEntry<float> DHObjRotY;

	internal ConfigEntry<float> DHObjRotZ;

	internal ConfigEntry<float> DHObjScale;

	internal ConfigEntry<float> BHScale;

	internal ConfigEntry<float> BHSwingTime;

	internal ConfigEntry<float> BHDamage;

	internal ConfigEntry<float> BHReach;

	internal ConfigEntry<float> BHRadius;

	internal ConfigEntry<float> BHChargeTime;

	internal ConfigEntry<float> BHCooldown;

	internal ConfigEntry<float> BHWaveRadiusMin;

	internal ConfigEntry<float> BHWaveRadiusMax;

	internal ConfigEntry<float> BHWaveDamageMin;

	internal ConfigEntry<float> BHWaveDamageMax;

	internal ConfigEntry<string> BHHitter;

	internal ConfigEntry<Color> BHHeadColor;

	internal ConfigEntry<Color> BHTrimColor;

	internal ConfigEntry<Color> BHHandleColor;

	internal ConfigEntry<Color> BHWaveColor;

	internal ConfigEntry<float> BHObjGripX;

	internal ConfigEntry<float> BHObjGripY;

	internal ConfigEntry<float> BHObjGripZ;

	internal ConfigEntry<float> BHObjRotX;

	internal ConfigEntry<float> BHObjRotY;

	internal ConfigEntry<float> BHObjRotZ;

	internal ConfigEntry<float> BHObjScale;

	internal ConfigEntry<float> FJabTime;

	internal ConfigEntry<float> FJabDamage;

	internal ConfigEntry<float> FReach;

	internal ConfigEntry<float> FRadius;

	internal ConfigEntry<float> FChargeTime;

	internal ConfigEntry<float> FHeavyDamageMin;

	internal ConfigEntry<float> FHeavyDamageMax;

	internal ConfigEntry<float> FHeavyCooldown;

	internal ConfigEntry<bool> FHeavyBreaks;

	internal ConfigEntry<bool> JetEnabled;

	/// <summary>
	/// When off, TryAttachRailcannon returns at its first check.
	/// </summary>
	internal ConfigEntry<bool> CoilEnabled;

	internal ConfigEntry<float> CoilScale;

	internal ConfigEntry<float> CoilRadius;

	internal ConfigEntry<float> CoilPosX;

	internal ConfigEntry<float> CoilPosY;

	internal ConfigEntry<float> CoilPosZ;

	internal ConfigEntry<float> CoilFloatHeight;

	internal ConfigEntry<float> CoilFloatSpeed;

	internal ConfigEntry<float> CoilFloatTime;

	internal ConfigEntry<float> CoilFallDamage;

	internal ConfigEntry<float> CoilFallDamagePerMeter;

	internal ConfigEntry<bool> RocketArmEnabled;

	internal ConfigEntry<float> RocketArmScale;

	internal ConfigEntry<float> RocketArmCooldown;

	internal ConfigEntry<float> RocketArmHoldTime;

	internal ConfigEntry<float> RocketArmSpeedMul;

	internal ConfigEntry<float> RocketArmJumpSpeed;

	internal ConfigEntry<float> RocketArmJumpRadius;

	internal ConfigEntry<float> RocketArmJumpDamage;

	internal ConfigEntry<float> JetDashSpeed;

	internal ConfigEntry<float> JetDashCooldown;

	internal ConfigEntry<float> JetUpSpeed;

	internal ConfigEntry<float> JetUpTime;

	internal ConfigEntry<float> JetSlamSpeed;

	internal ConfigEntry<float> JetSlamRadius;

	internal ConfigEntry<float> JetSlamDamage;

	internal ConfigEntry<float> JetSlamForce;

	internal ConfigEntry<string> FHitter;

	/// <summary>
	/// Loaded in Awake after the config is locked and before Harmony patching.
	/// </summary>
	internal ModSaveData SaveData;

	/// <summary>
	/// Created with PluginGuid as its id.
	/// </summary>
	private Harmony _harmony;

	/// <summary>
	/// Result of the single avatar load. It may be null, and it may have zero parts, which Scan
	/// treats the same as no avatar for the arm.
	/// </summary>
	private AvatarAssets _avatar;

	/// <summary>
	/// Set before the avatar load is tried, so a failed or null load is remembered and never
	/// retried in this process.
	/// </summary>
	private bool _avatarLoadAttempted;

	/// <summary>
	/// Maps a weapon key to its loaded model. Null values are stored too, recording keys whose
	/// folder gave no model or threw while loading.
	/// </summary>
	private readonly Dictionary<string, AvatarAssets> _weaponAssets = new Dictionary<string, AvatarAssets>();

	/// <summary>
	/// Unscaled time before which Scan returns without searching.
	/// </summary>
	private float _nextScan;

	/// <summary>
	/// Built on the first DrawGUI call and reused afterwards.
	/// </summary>
	private GUIStyle _labelStyle;

	/// <summary>
	/// Key state seen by the previous HandleToggleKey call, used to detect the up-to-down edge.
	/// </summary>
	private bool _toggleKeyWasDown;

	internal const bool SettingsLocked = true;

	/// <summary>
	/// True only while OnLockedSettingChanged writes a default back. It makes the handler ignore
	/// any change event raised by its own write.
	/// </summary>
	private bool _reverting;

	/// <summary>
	/// Directory of this plugin's assembly, recomputed on each access. GetAvatar and
	/// GetWeaponAssets resolve their Avatar and Weapons folders under it.
	/// </summary>
	internal static string PluginDir => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

	/// <summary>
	/// Order matters. Entries must be bound before MigrateConfig and the two checks read them.
	/// LockConfig runs after those fixes. Loaded is raised last, so OnWeaponEnabled ignores any
	/// call made while setup is still in progress.
	/// </summary>
	private void Awake()
	{
		// MigrateConfig and the checks further down log through the static Log, so it is assigned
		// before any of them run.
		Instance = this;
		Log = Logger;
		// Config.Bind returns the entry holding the cfg file's value when that section and key
		// already exist, and creates it with the given default otherwise. That default is also the
		// value LockConfig restores.
		ReservedSlot = Config.Bind<int>("Save", "ReservedSlotIndex", 98, "Roblox 모드 전용 세이브 슬롯 인덱스. 실제 폴더는 Saves/Slot{인덱스+1} (기본 98 -> Slot99). 기존 슬롯(0~4)과 겹치면 안 됨.");
		ReturnSlot = Config.Bind<int>("Save", "ReturnSlotIndex", 0, "Roblox 모드 종료 시 돌아갈 일반 슬롯 인덱스 (0~4). 모드 진입 시 자동 기록됨.");
		UnlockLevel = Config.Bind<string>("Unlock", "Level", "Level 8-4", "로블록스 세이브 해금 아이템(내 아바타 미니어처)을 숨길 레벨 (일반 세이브 슬롯에서만 나옴)");
		UnlockItemHeight = Config.Bind<float>("Unlock", "ItemHeight", 1.2f, "아바타 미니어처 키 (월드 단위)");
		Boss14Enabled = Config.Bind<bool>("Boss14", "Enabled", true, "로블록스 슬롯에서 1-4 보스(V2)를 Roblox 보스로 교체 (체력·녹아웃·레벨 진행은 원작 V2 그대로, 움직임·공격·겉모습만 새로)");
		Boss14Scale = Config.Bind<float>("Boss14", "Scale", 1f, "보스 모델 크기 배율 (1 = 원작 V2 키에 맞춤)");
		Boss14ModelYaw = Config.Bind<float>("Boss14", "ModelYaw", 0f, "보스 모델 방향 보정 (도). 사용자 OBJ 가 뒤를 보면 180");
		Boss14MeleeDamage = Config.Bind<float>("Boss14", "MeleeDamage", 30f, "검 베기 피해");
		Boss14TestAllSlots = Config.Bind<bool>("Boss14", "TestInAllSlots", false, "테스트용: 일반 세이브 슬롯의 1-4 에서도 보스 교체 (배포용 빌드에선 항상 꺼짐)");
		Boss14RocketFlip = Config.Bind<bool>("Boss14", "RocketFlip", false, "로켓런처 모델 앞뒤 뒤집기 (로켓이 뒤로 나가 보이면 true)");
		UnlockUseCustomPos = Config.Bind<bool>("Unlock", "UseCustomPosition", false, "true 면 CustomPosition 에 놓음 (false = 8-4 는 기본 자리 (-18.12, 3.50, 303.42), 다른 레벨은 시작 위치 뒤쪽 자동 배치)");
		UnlockCustomPos = Config.Bind<Vector3>("Unlock", "CustomPosition", Vector3.zero, "직접 지정 위치 (월드 좌표)");
		UnlockAlways = Config.Bind<bool>("Unlock", "AlwaysUnlocked", false, "테스트용: 해금 조건 없이 ROBLOX 슬롯 표시");
		UnlockRecordKey = Config.Bind<Key>("Unlock", "RecordKey", Key.None, "해금 레벨 안에서 이 키를 누르면 지금 서 있는 자리를 CustomPosition 으로 저장하고 UseCustomPosition 을 켬 (None = 끔)");
		AllowToggleKey = Config.Bind<bool>("Input", "AllowToggleKey", false, "테스트용: 메인 메뉴에서 ToggleKey(F9)로 로블록스 모드 입장/종료 허용 (1.2.0 부터 기본은 세이브 슬롯 메뉴로만 입장)");
		LockEnabled = Config.Bind<bool>("LevelLock", "Enabled", true, "로블록스 세이브 슬롯에서 개발 중인 레벨 진입 막기 (영어 안내 문구 표시)");
		LockedLevels = Config.Bind<string>("LevelLock", "Levels", "Level 2-3", "막을 레벨 씬 이름 (쉼표로 여러 개, 'Level ' 생략 가능. 예: Level 2-3, 2-4). 1.2.21: 레일캐논을 얻는 2-2 까지 열고 2-3 부터 막음");
		LockMessageTime = Config.Bind<float>("LevelLock", "MessageTime", 4f, "안내 문구 표시 시간(초)");
		ToggleKey = Config.Bind<Key>("Input", "ToggleKey", DefaultToggleKey, "메인 메뉴에서 Roblox 모드 진입/종료 키. F8은 게임 콘솔 키라 사용 불가.");
		AvatarObj = Config.Bind<string>("Avatar", "ObjFile", "player0001.obj", "plugins/GalvaDex-RobloxMode/Avatar 폴더 안의 Roblox OBJ 파일 이름");
		BobAmount = Config.Bind<float>("ViewModel", "BobAmount", 0.025f, "걸을 때 흔들림 크기 (월드 단위)");
		BobFrequency = Config.Bind<float>("ViewModel", "BobFrequency", 9f, "걸을 때 흔들림 속도");
		SwayAmount = Config.Bind<float>("ViewModel", "SwayAmount", 1f, "시점 돌릴 때 팔/총 관성 흔들림 배율 (0 = 끔)");
		SwayMaxOffset = Config.Bind<float>("ViewModel", "SwayMaxOffset", 0.04f, "관성 흔들림 최대 이동량 (월드 단위)");
		SwaySmooth = Config.Bind<float>("ViewModel", "SwaySmooth", 10f, "관성 흔들림 따라오는 속도 (클수록 빠름)");
		LArmEnabled = Config.Bind<bool>("LeftArm", "Enabled", true, "Roblox 모드에서 V1 왼팔을 Roblox 팔로 교체 (자체 애니메이션)");
		LArmPart = Config.Bind<string>("LeftArm", "PartName", "Rig4", "OBJ 그룹 이름 (R6: Rig4 = 왼팔)");
		LArmWorldPerStud = Config.Bind<float>("LeftArm", "WorldPerStud", 0.3f, "1 stud 당 화면 크기");
		LArmIdleX = Config.Bind<float>("LeftArm", "IdleHandX", -0.34f, "대기 시 손 위치 X (카메라 기준, 오른쪽 +)");
		LArmIdleY = Config.Bind<float>("LeftArm", "IdleHandY", -0.32f, "대기 시 손 위치 Y (위 +)");
		LArmIdleZ = Config.Bind<float>("LeftArm", "IdleHandZ", 0.85f, "대기 시 손 위치 Z (앞 +)");
		LArmIdlePitch = Config.Bind<float>("LeftArm", "IdlePitch", -130f, "대기 시 팔 기울기 (-90 수평, -180 수직)");
		LArmIdleYaw = Config.Bind<float>("LeftArm", "IdleYaw", 15f, "대기 시 팔 좌우 각도");
		LArmIdleRoll = Config.Bind<float>("LeftArm", "IdleRoll", 0f, "대기 시 팔 옆 기울기");
		LArmIdleTwist = Config.Bind<float>("LeftArm", "IdleTwist", 0f, "대기 시 팔 길이축 비틀기 (도)");
		LArmPunchX = Config.Bind<float>("LeftArm", "PunchHandX", -0.12f, "펀치 최대 손 위치 X");
		LArmPunchY = Config.Bind<float>("LeftArm", "PunchHandY", -0.16f, "펀치 최대 손 위치 Y");
		LArmPunchZ = Config.Bind<float>("LeftArm", "PunchHandZ", 1.35f, "펀치 최대 손 위치 Z");
		LArmPunchPitch = Config.Bind<float>("LeftArm", "PunchPitch", -95f, "펀치 시 팔 기울기");
		LArmPunchYaw = Config.Bind<float>("LeftArm", "PunchYaw", 5f, "펀치 시 팔 좌우 각도");
		LArmPunchRoll = Config.Bind<float>("LeftArm", "PunchRoll", 0f, "펀치 시 팔 옆 기울기");
		LArmPunchTwist = Config.Bind<float>("LeftArm", "PunchTwist", 90f, "펀치 시 팔 길이축 비틀기 (도). 90 = 코르크스크루 펀치");
		LArmWindupFallback = Config.Bind<float>("LeftArm", "WindupFallback", 0.08f, "키 입력→최대로 뻗기 시간(초). 원작 타격 시점(ActiveStart)을 실측하면 그 값을 대신 사용 (첫 펀치에만 쓰임)");
		LArmMaxHold = Config.Bind<float>("LeftArm", "MaxHold", 0.25f, "최대로 뻗은 채 유지하는 최대 시간(초). 보통은 원작 타격 끝(ActiveEnd)에 맞춰 복귀");
		LArmReturnDuration = Config.Bind<float>("LeftArm", "ReturnDuration", 0.2f, "펀치 후 제자리로 돌아오는 시간(초)");
		LArmBreathAmount = Config.Bind<float>("LeftArm", "BreathAmount", 0.008f, "대기 숨쉬기 동작 크기 (0 = 끔)");
		LArmBreathSpeed = Config.Bind<float>("LeftArm", "BreathSpeed", 1.6f, "대기 숨쉬기 동작 속도");
		PEnabled = Config.Bind<bool>("Pistol", "Enabled", true, "Roblox 모드에서 리볼버를 Roblox 권총으로 교체. Weapons/Piercer/{Normal|Marksman|Sharpshooter}[ Alt] 폴더에 OBJ가 있는 변형만 교체");
		PWorldPerStud = Config.Bind<float>("Pistol", "WorldPerStud", 0.3f, "1 stud 당 화면 크기");
		PPosX = Config.Bind<float>("Pistol", "PosX", 0.28f, "총 중심 X (카메라 기준, 오른쪽 +)");
		PPosY = Config.Bind<float>("Pistol", "PosY", -0.27f, "총 중심 Y (위 +)");
		PPosZ = Config.Bind<float>("Pistol", "PosZ", 0.62f, "총 중심 Z (앞 +)");
		PRotX = Config.Bind<float>("Pistol", "RotX", 0f, "총 모델 회전 X");
		PRotY = Config.Bind<float>("Pistol", "RotY", -90f, "총 모델 회전 Y (기본 -90: 모델 +X 총구 -> 화면 앞)");
		PRotZ = Config.Bind<float>("Pistol", "RotZ", 0f, "총 모델 회전 Z");
		PArmEnabled = Config.Bind<bool>("Pistol", "ArmEnabled", true, "총 쥔 Roblox 오른팔 표시");
		PArmPart = Config.Bind<string>("Pistol", "ArmPartName", "Rig3", "오른팔 OBJ 그룹 이름");
		PArmHandX = Config.Bind<float>("Pistol", "ArmHandX", 0f, "손 끝 위치 보정 X (stud, 손잡이 기준)");
		PArmHandY = Config.Bind<float>("Pistol", "ArmHandY", 0f, "손 끝 위치 보정 Y (stud)");
		PArmHandZ = Config.Bind<float>("Pistol", "ArmHandZ", 0f, "손 끝 위치 보정 Z (stud)");
		PArmPitch = Config.Bind<float>("Pistol", "ArmPitch", -90f, "오른팔 기울기 (-90 = 앞으로 수평, Roblox 도구 드는 자세)");
		PArmYaw = Config.Bind<float>("Pistol", "ArmYaw", -6f, "오른팔 좌우 각도 (- = 안쪽)");
		PArmRoll = Config.Bind<float>("Pistol", "ArmRoll", 0f, "오른팔 비틀기");
		PArmGripDepth = Config.Bind<float>("Pistol", "ArmGripDepth", 0.35f, "손잡이가 팔 끝에서 안쪽으로 들어간 깊이 (stud). 클수록 총이 팔 쪽으로 깊이 박힘");
		PDrawDuration = Config.Bind<float>("Pistol", "DrawDuration", 0.3f, "꺼내기 애니메이션 길이(초)");
		PFireInterval = Config.Bind<float>("Pistol", "FireInterval", 0.15f, "좌클릭 단발 간격(초)");
		PAltFireInterval = Config.Bind<float>("Pistol", "AltFireInterval", 1f, "Alt(슬랩) 리볼버 좌클릭 간격(초). 원작 Alt 약 1초 (위키 수치 — 게임 코드에선 애니메이션 이벤트라 확인 불가)");
		PAltDamageMultiplier = Config.Bind<float>("Pistol", "AltDamageMultiplier", 1f, "Alt 빔 데미지 추가 배율. Alt 는 원작 Alt 빔 프리팹(원작 2.5 데미지)을 그대로 쓰므로 1 = 원작과 같음");
		PAltRecoilScale = Config.Bind<float>("Pistol", "AltRecoilScale", 1.8f, "Alt 좌클릭 반동 배율 (일반 = 1)");
		PAltShakeScale = Config.Bind<float>("Pistol", "AltShakeScale", 2.5f, "Alt 좌클릭 화면 흔들림 배율 (ScreenShake 에 곱함)");
		PAltSoundPitch = Config.Bind<float>("Pistol", "AltSoundPitch", 1f, "Alt 발사음 피치 (원작 Alt 발사음 재사용, 1 = 원래 음)");
		PRightClickMode = Config.Bind<RobloxRevolver.RightClickMode>("Pistol", "RightClickMode", RobloxRevolver.RightClickMode.Fan, "피어서 우클릭 능력. Fan = 패닝(누르고 있으면 빠른 연사 후 재장전) / Charge = 누르고 있다가 완충 후 떼면 관통 강화탄 / Burst = 점사");
		PChargeTime = Config.Bind<float>("Pistol", "ChargeTime", 0.8f, "차지샷 완충 시간(초)");
		PSuperCooldown = Config.Bind<float>("Pistol", "SuperCooldown", 2.5f, "차지샷 발사 후 재충전 대기(초). 대기 중엔 총이 어두워짐");
		PSuperDamageMultiplier = Config.Bind<float>("Pistol", "SuperDamageMultiplier", 1f, "강화탄 데미지 추가 배율 (DamageMultiplier 와 곱해짐)");
		PSuperRecoilScale = Config.Bind<float>("Pistol", "SuperRecoilScale", 2.2f, "강화탄 반동 배율");
		PChargeShake = Config.Bind<float>("Pistol", "ChargeShake", 0.004f, "충전 중 총 떨림 크기 (월드 단위)");
		PBurstCount = Config.Bind<int>("Pistol", "BurstCount", 3, "우클릭 점사 발수 (RightClickMode=Burst 일 때)");
		PBurstInterval = Config.Bind<float>("Pistol", "BurstInterval", 0.08f, "점사 발 간격(초)");
		PBurstCooldown = Config.Bind<float>("Pistol", "BurstCooldown", 0.6f, "점사 후 대기(초)");
		PFanShots = Config.Bind<int>("Pistol", "FanShots", 6, "패닝 최대 발 수 (리볼버 6발)");
		PFanInterval = Config.Bind<float>("Pistol", "FanInterval", 0.07f, "패닝 발 간격(초)");
		PFanSpread = Config.Bind<float>("Pistol", "FanSpread", 4f, "패닝 탄 퍼짐 (도)");
		PFanDamage = Config.Bind<float>("Pistol", "FanDamage", 0.7f, "패닝 한 발 데미지 배율 (일반 사격 = 1)");
		PFanReload = Config.Bind<float>("Pistol", "FanReload", 1.2f, "패닝을 최대 발 수(FanShots)까지 다 쐈을 때 재장전 시간(초). 1.2.8: 쏜 발 수에 비례 (1발 = FanReloadMin). 재장전 중엔 좌클릭도 안 됨");
		PFanReloadMin = Config.Bind<float>("Pistol", "FanReloadMin", 0.35f, "패닝을 1발만 쐈을 때 재장전 시간(초). 발 수가 늘수록 FanReload 까지 늘어남");
		PFanBreakGlass = Config.Bind<bool>("Pistol", "FanBreakGlass", true, "패닝 탄이 유리(와 약한 Breakable)를 깸");
		PFanCant = Config.Bind<float>("Pistol", "FanCant", 30f, "패닝 중 권총을 옆으로 눕히는 각도 (도)");
		PHideLeftArm = Config.Bind<bool>("Pistol", "HideLeftArm", true, "권총을 들고 있을 때 왼팔을 화면 아래로 숨김 (F 펀치·제트팩·장전할 때만 나옴)");
		PReloadAnim = Config.Bind<bool>("Pistol", "ReloadAnimation", true, "탄창 갈기 장전 애니메이션 (피어서 패닝 끝난 뒤, 샤프슈터 레이저 발사 뒤, 마크스맨 마지막 콜라 던진 뒤)");
		PDamageMultiplier = Config.Bind<float>("Pistol", "DamageMultiplier", 1f, "리볼버 빔 데미지 배율");
		PPitch = Config.Bind<float>("Pistol", "SoundPitch", 1f, "발사음 피치 (리볼버 소리 재사용)");
		PShake = Config.Bind<float>("Pistol", "ScreenShake", 0.15f, "발사 시 화면 흔들림");
		PRecoilBack = Config.Bind<float>("Pistol", "RecoilBack", 0.06f, "반동 뒤로 밀림 (월드 단위)");
		PRecoilAngle = Config.Bind<float>("Pistol", "RecoilAngle", 14f, "반동 총구 들림 (도)");
		PRecoilRecovery = Config.Bind<float>("Pistol", "RecoilRecovery", 6f, "반동 회복 속도");
		PShareModel = Config.Bind<bool>("Pistol", "ShareModel", true, "마크스맨/샤프슈터 등 변형 폴더에 OBJ 가 없으면 Piercer/Normal 모델을 그대로 사용 (색 변경 없음)");
		PHud = Config.Bind<bool>("Pistol", "Hud", true, "권총 모델 위에 현재 변형과 우클릭 능력 상태 표시");
		PHudX = Config.Bind<float>("Pistol", "HudX", 0.3f, "HUD 위치 X (stud, 총 모델 뒤끝 기준, + = 총구 쪽)");
		PHudY = Config.Bind<float>("Pistol", "HudY", 0.35f, "HUD 위치 Y (stud, 총 모델 윗면 기준, + = 위)");
		PHudZ = Config.Bind<float>("Pistol", "HudZ", 0f, "HUD 위치 Z (stud, 총 모델 옆 방향)");
		PHudSize = Config.Bind<float>("Pistol", "HudSize", 0.014f, "HUD 글자 한 줄 높이 (월드 단위)");
		MColaHeight = Config.Bind<float>("Marksman", "ColaHeight", 0.45f, "블록시 콜라 캔 높이 (월드 단위)");
		MColaColor = Config.Bind<Color>("Marksman", "ColaColor", new Color(0.85f, 0.08f, 0.1f, 1f), "콜라 캔 몸통 색");
		MColaLabelColor = Config.Bind<Color>("Marksman", "ColaLabelColor", new Color(0.95f, 0.95f, 0.95f, 1f), "콜라 캔 라벨 띠 색");
		MColaSpinSpeed = Config.Bind<float>("Marksman", "ColaSpinSpeed", 900f, "던진 콜라 캔 회전 속도 (도/초, 0 = 회전 안 함)");
		MHeldCola = Config.Bind<bool>("Marksman", "HeldCola", true, "마크스맨을 들고 있으면 왼손에 콜라 캔을 듦 (던질 수 있는 콜라가 있을 때). 1.2.11: Pistol.HideLeftArm 이 켜져 있으면 왼팔과 같이 숨음");
		MReloadTime = Config.Bind<float>("Marksman", "ReloadTime", 0.9f, "1.2.11: 마지막 콜라(게이지 100 미만)를 던진 뒤 탄창 갈기 장전 시간(초). 콜라 맞히기를 막지 않도록 장전 중에도 좌클릭 가능 (쏘면 장전 동작 취소)");
		MHeldHeight = Config.Bind<float>("Marksman", "HeldHeight", 1.6f, "손에 든 캔 높이 (stud)");
		MHeldX = Config.Bind<float>("Marksman", "HeldX", 0f, "손에 든 캔 위치 X (stud, 팔 끝 기준, 팔 로컬)");
		MHeldY = Config.Bind<float>("Marksman", "HeldY", 0.1f, "손에 든 캔 위치 Y (stud, + = 팔 안쪽)");
		MHeldZ = Config.Bind<float>("Marksman", "HeldZ", 0f, "손에 든 캔 위치 Z (stud)");
		MHeldRotX = Config.Bind<float>("Marksman", "HeldRotX", 90f, "손에 든 캔 회전 X (90 = 팔과 수직으로 쥠)");
		MHeldRotY = Config.Bind<float>("Marksman", "HeldRotY", 0f, "손에 든 캔 회전 Y");
		MHeldRotZ = Config.Bind<float>("Marksman", "HeldRotZ", 0f, "손에 든 캔 회전 Z");
		SMaxBounces = Config.Bind<int>("Sharpshooter", "MaxBounces", 3, "완충 후 떼면 레이저가 튕기는 횟수 (원작 샤프슈터 최대 3)");
		SChargeTime = Config.Bind<float>("Sharpshooter", "ChargeTime", 0.7f, "우클릭 완충 시간(초). 완충 전에 떼면 취소");
		SCooldown = Config.Bind<float>("Sharpshooter", "Cooldown", 1.5f, "반사 레이저 발사 후 재사용 대기(초)");
		SReloadTime = Config.Bind<float>("Sharpshooter", "ReloadTime", 0.9f, "1.2.11: 반사 레이저 발사 뒤(돌리기 끝난 뒤) 탄창 갈기 장전 시간(초). 장전 중엔 좌클릭 안 됨");
		STwirl = Config.Bind<bool>("Sharpshooter", "Twirl", true, "충전 중 원작처럼 권총 돌리기 (발사 후 한 바퀴 마저 돌고 멈춤)");
		STwirlSpeed = Config.Bind<float>("Sharpshooter", "TwirlSpeed", 1f, "돌리기 속도 배율 (1200 x (충전량 + 0.5) 도/초)");
		STwirlDirection = Config.Bind<float>("Sharpshooter", "TwirlDirection", 1f, "돌리는 방향. 1 = 총구가 아래로 먼저, -1 = 위로 먼저");
		STwirlPivotX = Config.Bind<float>("Sharpshooter", "TwirlPivotX", 0f, "회전 중심 보정 X (stud, 기본 = 방아쇠울 근처, + = 총구 쪽)");
		STwirlPivotY = Config.Bind<float>("Sharpshooter", "TwirlPivotY", 0f, "회전 중심 보정 Y (stud)");
		REnabled = Config.Bind<bool>("Rifle", "Enabled", true, "Roblox 모드에서 샷건을 Roblox 돌격소총으로 교체 (Weapons/ShotGun/{변형} 에 OBJ 있는 변형)");
		RUsePlaceholder = Config.Bind<bool>("Rifle", "UsePlaceholderModel", false, "Weapons/ShotGun/{Core Eject|Pump Charge|Sawed-On} 에 OBJ 가 없을 때도 블록 임시 소총으로 교체");
		RWorldPerStud = Config.Bind<float>("Rifle", "WorldPerStud", 0.36f, "1 stud 당 화면 크기");
		RPosX = Config.Bind<float>("Rifle", "PosX", 0.24f, "총 중심 X (카메라 기준, 오른쪽 +)");
		RPosY = Config.Bind<float>("Rifle", "PosY", -0.3f, "총 중심 Y (위 +)");
		RPosZ = Config.Bind<float>("Rifle", "PosZ", 0.85f, "총 중심 Z (앞 +)");
		RRotX = Config.Bind<float>("Rifle", "RotX", 0f, "OBJ 모델 회전 X");
		RRotY = Config.Bind<float>("Rifle", "RotY", 180f, "OBJ 모델 회전 Y (Core Eject.obj: 총구가 Unity -Z → 180)");
		RRotZ = Config.Bind<float>("Rifle", "RotZ", 0f, "OBJ 모델 회전 Z");
		RGripX = Config.Bind<float>("Rifle", "GripX", 0f, "OBJ 모델 손잡이 위치 X (stud, 모델 중심 기준, 회전 전)");
		RGripY = Config.Bind<float>("Rifle", "GripY", -0.25f, "OBJ 모델 손잡이 위치 Y");
		RGripZ = Config.Bind<float>("Rifle", "GripZ", 0.82f, "OBJ 모델 손잡이 위치 Z");
		RMuzzleX = Config.Bind<float>("Rifle", "MuzzleX", 0f, "OBJ 모델 총구 위치 X (stud, 모델 중심 기준, 회전 전)");
		RMuzzleY = Config.Bind<float>("Rifle", "MuzzleY", 0.28f, "OBJ 모델 총구 위치 Y");
		RMuzzleZ = Config.Bind<float>("Rifle", "MuzzleZ", -1.7f, "OBJ 모델 총구 위치 Z");
		ROneHandTilt = Config.Bind<float>("Rifle", "OneHandTilt", 8f, "보조 손으로 펀치하는 동안 소총이 한 손으로 들려 기우는 각도(도)");
		RLeftHandX = Config.Bind<float>("Rifle", "LeftHandX", 0.1f, "왼손 위치 X (stud, 모델 중심 기준, 회전 전) — 총열 아래 유탄발사기");
		RLeftHandY = Config.Bind<float>("Rifle", "LeftHandY", -0.1f, "왼손 위치 Y");
		RLeftHandZ = Config.Bind<float>("Rifle", "LeftHandZ", -0.4f, "왼손 위치 Z");
		RLeftArmPitch = Config.Bind<float>("Rifle", "LeftArmPitch", -100f, "왼팔 기울기 (-90 수평)");
		RLeftArmYaw = Config.Bind<float>("Rifle", "LeftArmYaw", 30f, "왼팔 좌우 각도 (+ = 손이 오른쪽으로)");
		RLeftArmRoll = Config.Bind<float>("Rifle", "LeftArmRoll", 0f, "왼팔 비틀기");
		RBodyColor = Config.Bind<Color>("Rifle", "PlaceholderBodyColor", new Color(0.35f, 0.37f, 0.4f, 1f), "임시 모델 몸통 색");
		RAccentColor = Config.Bind<Color>("Rifle", "PlaceholderAccentColor", new Color(0.1f, 0.1f, 0.12f, 1f), "임시 모델 총열/탄창 색");
		RFireRate = Config.Bind<float>("Rifle", "FireRate", 10f, "초당 발사 수");
		RSpread = Config.Bind<float>("Rifle", "Spread", 1.2f, "탄 퍼짐 (도)");
		RDamageMultiplier = Config.Bind<float>("Rifle", "DamageMultiplier", 0.3f, "발당 데미지 = 리볼버 빔 데미지 x 이 값");
		RMagazineSize = Config.Bind<int>("Rifle", "MagazineSize", 30, "탄창 크기 (0 = 무한)");
		RReloadTime = Config.Bind<float>("Rifle", "ReloadTime", 1.2f, "자동 재장전 시간(초)");
		RPitch = Config.Bind<float>("Rifle", "SoundPitch", 1.7f, "발사음 피치 (리볼버 소리 재사용)");
		RShake = Config.Bind<float>("Rifle", "ScreenShake", 0.05f, "발사 시 화면 흔들림");
		RRecoilBack = Config.Bind<float>("Rifle", "RecoilBack", 0.03f, "반동 뒤로 밀림 (월드 단위)");
		RRecoilAngle = Config.Bind<float>("Rifle", "RecoilAngle", 5f, "반동 총구 들림 (도)");
		RRecoilRecovery = Config.Bind<float>("Rifle", "RecoilRecovery", 8f, "반동 회복 속도");
		RDrawDuration = Config.Bind<float>("Rifle", "DrawDuration", 0.35f, "꺼내기 애니메이션 길이(초)");
		RGrenadeCooldown = Config.Bind<float>("Rifle", "GrenadeCooldown", 3f, "유탄 재사용 대기(초)");
		RGrenadeSpeed = Config.Bind<float>("Rifle", "GrenadeSpeed", 45f, "유탄 발사 속도");
		RGrenadeArc = Config.Bind<float>("Rifle", "GrenadeArc", 0.12f, "유탄 위쪽 각도 보정 (0 = 직선)");
		RShareModel = Config.Bind<bool>("Rifle", "ShareModel", true, "Pump Charge / Sawed-On 폴더에 OBJ 가 없으면 Core Eject 모델을 그대로 사용 (총열 아래 부착물만 변형별로 교체)");
		RUnderbarrelPart = Config.Bind<string>("Rifle", "UnderbarrelPart", "Union1", "OBJ 에서 총열 아래 유탄발사기 파트 이름 (Pump/Sawed-On 에서 숨기고 부착물로 교체)");
		RUnderOffsetY = Config.Bind<float>("Rifle", "UnderbarrelOffsetY", 0f, "펌프 산탄총/칼 부착물 높이 보정 (stud)");
		RHud = Config.Bind<bool>("Rifle", "Hud", true, "소총 모델 위에 현재 변형과 부착물 상태 표시 (화면에는 탄약만)");
		RHudY = Config.Bind<float>("Rifle", "HudY", 0.9f, "HUD 높이 (stud, 손잡이 기준 위)");
		RHudForward = Config.Bind<float>("Rifle", "HudForward", 0.3f, "HUD 앞뒤 위치 (stud, 손잡이 기준 총구 방향 +)");
		RHudSize = Config.Bind<float>("Rifle", "HudSize", 0.014f, "HUD 글자 한 줄 높이 (월드 단위)");
		RMagX = Config.Bind<float>("Rifle", "MagX", 0f, "재장전 때 왼손이 잡는 탄창 아래 끝 X (stud, 모델 중심 기준, 회전 전)");
		RMagY = Config.Bind<float>("Rifle", "MagY", -0.52f, "탄창 아래 끝 Y");
		RMagZ = Config.Bind<float>("Rifle", "MagZ", 0.12f, "탄창 아래 끝 Z");
		PCWorldPerStud = Config.Bind<float>("PumpCharge", "WorldPerStud", 0.145f, "Pump Charge.obj 산탄총 1 stud 당 화면 크기 (모델 길이 8.3 stud, 0.145 = 돌격소총과 같은 길이 1.2)");
		PCPosX = Config.Bind<float>("PumpCharge", "PosX", 0.22f, "산탄총 중심 X (카메라 기준, 오른쪽 +)");
		PCPosY = Config.Bind<float>("PumpCharge", "PosY", -0.22f, "산탄총 중심 Y (위 +)");
		PCPosZ = Config.Bind<float>("PumpCharge", "PosZ", 0.8f, "산탄총 중심 Z (앞 +)");
		PCRightArmPitch = Config.Bind<float>("PumpCharge", "RightArmPitch", -150f, "오른팔 기울기 (-90 수평, -120 = 아래에서 받침. 수평이면 팔이 가는 총을 가림)");
		PCRightArmYaw = Config.Bind<float>("PumpCharge", "RightArmYaw", 15f, "오른팔 좌우 각도");
		PCLeftArmPitch = Config.Bind<float>("PumpCharge", "LeftArmPitch", -150f, "왼팔 기울기");
		PCLeftArmYaw = Config.Bind<float>("PumpCharge", "LeftArmYaw", -30f, "왼팔 좌우 각도");
		PCRotY = Config.Bind<float>("PumpCharge", "RotY", 180f, "Pump Charge.obj 회전 Y (총구 Unity -Z → 180)");
		PCGripX = Config.Bind<float>("PumpCharge", "GripX", 0f, "Pump Charge.obj 오른손(손목) 위치 X (stud, 모델 중심 기준, 회전 전)");
		PCGripY = Config.Bind<float>("PumpCharge", "GripY", -0.25f, "오른손 위치 Y (낮을수록 총이 손 위로 올라감)");
		PCGripZ = Config.Bind<float>("PumpCharge", "GripZ", 1.5f, "오른손 위치 Z");
		PCMuzzleX = Config.Bind<float>("PumpCharge", "MuzzleX", 0f, "총구 위치 X");
		PCMuzzleY = Config.Bind<float>("PumpCharge", "MuzzleY", 0.5f, "총구 위치 Y");
		PCMuzzleZ = Config.Bind<float>("PumpCharge", "MuzzleZ", -4.11f, "총구 위치 Z");
		PCLeftHandX = Config.Bind<float>("PumpCharge", "LeftHandX", 0f, "왼손(펌프 손잡이) 위치 X");
		PCLeftHandY = Config.Bind<float>("PumpCharge", "LeftHandY", -0.1f, "왼손 위치 Y");
		PCLeftHandZ = Config.Bind<float>("PumpCharge", "LeftHandZ", -1.8f, "왼손 위치 Z");
		PCCooldown = Config.Bind<float>("PumpCharge", "Cooldown", 0.8f, "산탄 재사용 대기(초)");
		PCGripDepth = Config.Bind<float>("PumpCharge", "GripDepth", 0.15f, "손잡이/앞 손잡이가 손 끝에서 안쪽으로 들어간 깊이 (stud)");
		PCOverpumpRange = Config.Bind<float>("PumpCharge", "OverpumpRange", 150f, "과펌프(충전 3) 탄 사거리 — 맞은 곳(적/벽)에서 폭발, 안 맞으면 사거리 끝");
		PCForeEndZMin = Config.Bind<float>("PumpCharge", "ForeEndZMin", -2.8f, "펌프 때 움직이는 앞 손잡이 범위 Z 최소 (stud, 모델 중심 기준)");
		PCForeEndZMax = Config.Bind<float>("PumpCharge", "ForeEndZMax", -0.8f, "앞 손잡이 범위 Z 최대");
		PCForeEndYMin = Config.Bind<float>("PumpCharge", "ForeEndYMin", 0.05f, "앞 손잡이 범위 Y 최소");
		PCForeEndYMax = Config.Bind<float>("PumpCharge", "ForeEndYMax", 0.47f, "앞 손잡이 범위 Y 최대");
		PCPellets = Config.Bind<int>("PumpCharge", "Pellets", 12, "산탄 발 수 (원작 샷건 탄 프리팹 사용)");
		PCSpread = Config.Bind<float>("PumpCharge", "SpreadMultiplier", 1f, "퍼짐 배율 (원작 Shotgun.spread x 이 값)");
		PCPumpDelay = Config.Bind<float>("PumpCharge", "PumpDelay", 0.15f, "발사 후 펌프 동작 시작까지(초)");
		PCPumpSlide = Config.Bind<float>("PumpCharge", "PumpSlide", 0.6f, "펌프 때 앞 손잡이가 뒤로 당겨지는 거리 (stud)");
		PCTubeColor = Config.Bind<Color>("PumpCharge", "TubeColor", new Color(0.22f, 0.22f, 0.24f, 1f), "총열 아래 산탄총 총열 색");
		PCGripColor = Config.Bind<Color>("PumpCharge", "GripColor", new Color(0.42f, 0.26f, 0.13f, 1f), "펌프 손잡이 색");
		SOTick = Config.Bind<float>("SawedOn", "DamageTick", 0.08f, "전기톱이 같은 적을 다시 때리는 간격(초). 닿은 순간 첫 타는 바로 들어감");
		SODamagePerTick = Config.Bind<float>("SawedOn", "DamagePerTick", 0.3f, "전기톱 한 번 데미지 배율 (원작 기본 펀치 = 1)");
		SORadius = Config.Bind<float>("SawedOn", "Radius", 1.5f, "전기톱 판정 반경");
		SOReach = Config.Bind<float>("SawedOn", "Reach", 1.6f, "전기톱 판정 중심 (카메라 앞 거리)");
		SOGrindHandX = Config.Bind<float>("SawedOn", "GrindHandX", -0.14f, "우클릭(갈기) 때 왼손 위치 X (카메라 기준)");
		SOGrindHandY = Config.Bind<float>("SawedOn", "GrindHandY", -0.32f, "갈기 왼손 위치 Y");
		SOGrindHandZ = Config.Bind<float>("SawedOn", "GrindHandZ", 0.95f, "갈기 왼손 위치 Z");
		SOGrindPitch = Config.Bind<float>("SawedOn", "GrindPitch", -100f, "갈기 왼팔 기울기");
		SOGrindYaw = Config.Bind<float>("SawedOn", "GrindYaw", 10f, "갈기 왼팔 좌우 각도");
		SOGrindHeldRotX = Config.Bind<float>("SawedOn", "GrindHeldRotX", 70f, "갈기 때 전기톱 회전 X (평소 HeldRotX 에서 이 값으로, 클수록 날이 앞으로)");
		SOSawBlade = Config.Bind<float>("SawedOn", "BladeLength", 1.6f, "전기톱 날 길이 (stud)");
		SOSawScale = Config.Bind<float>("SawedOn", "Scale", 1f, "전기톱 크기 배율");
		SOBodyColor = Config.Bind<Color>("SawedOn", "BodyColor", new Color(0.95f, 0.55f, 0.1f, 1f), "전기톱 몸체 색");
		SOBarColor = Config.Bind<Color>("SawedOn", "BarColor", new Color(0.7f, 0.72f, 0.75f, 1f), "전기톱 날 색");
		SOHeldX = Config.Bind<float>("SawedOn", "HeldX", 0f, "전기톱 위치 X (stud, 팔 끝 기준, 팔 로컬)");
		SOHeldY = Config.Bind<float>("SawedOn", "HeldY", 0.2f, "전기톱 위치 Y (stud, + = 팔 안쪽)");
		SOHeldZ = Config.Bind<float>("SawedOn", "HeldZ", 0f, "전기톱 위치 Z (stud)");
		SOHeldRotX = Config.Bind<float>("SawedOn", "HeldRotX", 45f, "전기톱 회전 X (90 = 날이 손 끝 방향, 45 = 날이 위로 45도)");
		SOHeldRotY = Config.Bind<float>("SawedOn", "HeldRotY", 0f, "전기톱 회전 Y");
		SOHeldRotZ = Config.Bind<float>("SawedOn", "HeldRotZ", 0f, "전기톱 회전 Z");
		SOObjScale = Config.Bind<float>("SawedOn", "ObjScale", 1.1f, "Sawed-On.obj 손에 든 전기톱 크기 (stud 배율, 모델 길이 4.9 stud)");
		SOThrowSpeed = Config.Bind<float>("SawedOn", "ThrowSpeed", 55f, "던진 전기톱 속도 (돌아올 땐 x1.3)");
		SOThrowRange = Config.Bind<float>("SawedOn", "ThrowRange", 30f, "던진 전기톱 최대 거리");
		SOThrowRadius = Config.Bind<float>("SawedOn", "ThrowRadius", 1.6f, "던진 전기톱 판정 반경");
		SOThrowDamagePerTick = Config.Bind<float>("SawedOn", "ThrowDamagePerTick", 0.4f, "던진 전기톱 한 번 데미지 배율 (DamageTick 간격)");
		SOGrindTime = Config.Bind<float>("SawedOn", "GrindTime", 0.6f, "적에 닿으면 그 자리에서 갈아내는 시간(초)");
		SOThrowCooldown = Config.Bind<float>("SawedOn", "ThrowCooldown", 1.5f, "전기톱이 돌아와 잡힌 뒤 재사용 대기(초)");
		SOThrownWorldPerStud = Config.Bind<float>("SawedOn", "ThrownWorldPerStud", 0.45f, "던진 전기톱 1 stud 당 월드 크기");
		SOThrownSpin = Config.Bind<float>("SawedOn", "ThrownSpin", 1440f, "던진 전기톱 회전 속도 (도/초)");
		SOPunchRange = Config.Bind<float>("SawedOn", "PunchRange", 6f, "돌아오는 전기톱을 피드배커로 칠 수 있는 거리");
		SOPunchDamageMultiplier = Config.Bind<float>("SawedOn", "PunchDamageMultiplier", 1.5f, "피드배커로 쳐서 다시 날린 전기톱 데미지 배율");
		SOObjGripX = Config.Bind<float>("SawedOn", "ObjGripX", 0f, "Sawed-On.obj 손잡이(뒤) 위치 X (stud, 모델 중심 기준)");
		SOObjGripY = Config.Bind<float>("SawedOn", "ObjGripY", -0.18f, "Sawed-On.obj 손잡이 위치 Y");
		SOObjGripZ = Config.Bind<float>("SawedOn", "ObjGripZ", -2.35f, "Sawed-On.obj 손잡이 위치 Z (날 방향 = +Z)");
		SOIdlePitch = Config.Bind<float>("SawedOn", "IdlePitch", -120f, "전기톱 들고 있을 때 왼팔 기울기 (-90 수평)");
		SOIdleYaw = Config.Bind<float>("SawedOn", "IdleYaw", 20f, "전기톱 들고 있을 때 왼팔 좌우 각도");
		HudScale = Config.Bind<float>("Hud", "Scale", 1f, "화면 무기 HUD 글자 크기 배율 (1080p 기준)");
		HudMarginX = Config.Bind<float>("Hud", "MarginX", 20f, "(Mode=Screen) 화면 오른쪽에서 떨어진 거리 (픽셀, 1080p 기준)");
		HudMarginY = Config.Bind<float>("Hud", "MarginY", 150f, "(Mode=Screen) 화면 아래에서 떨어진 거리 (픽셀, 1080p 기준). 탄약 표시 위");
		HudMode = Config.Bind<HudModeKind>("Hud", "Mode", HudModeKind.Weapon, "Weapon = 무기를 따라다님 (1.2.5 기본), Screen = 화면 오른쪽 아래 고정");
		HudFollowStiffness = Config.Bind<float>("Hud", "FollowStiffness", 260f, "(Mode=Weapon) 따라오는 빠르기. 클수록 바로 붙음, 작을수록 늦게 따라옴");
		HudTiltMax = Config.Bind<float>("Hud", "TiltMax", 6f, "(Mode=Weapon) 움직일 때 기울어지는 최대 각도(도). 0 = 안 기울어짐");
		HudOffsetX = Config.Bind<float>("Hud", "OffsetX", -80f, "(Mode=Weapon) 무기 기준점에서 가로 이동 (픽셀, 1080p 기준)");
		HudOffsetY = Config.Bind<float>("Hud", "OffsetY", 16f, "(Mode=Weapon) 무기 기준점 위로 띄우는 거리 (픽셀, 1080p 기준)");
		HudBackAlpha = Config.Bind<float>("Hud", "BackgroundAlpha", 0.55f, "HUD 배경 상자 불투명도 (0 = 상자 없음)");
		HeldItemFollow = Config.Bind<bool>("HeldItem", "FollowRobloxHand", true, "F 로 집은 아이템(해골 등)을 Roblox 왼손 위치로 옮김 (V1 손 위치 대신)");
		HeldItemX = Config.Bind<float>("HeldItem", "OffsetX", 0f, "아이템 위치 보정 X (카메라 기준, 손 끝에서, 월드 단위)");
		HeldItemY = Config.Bind<float>("HeldItem", "OffsetY", 0.06f, "아이템 위치 보정 Y (위 +)");
		HeldItemZ = Config.Bind<float>("HeldItem", "OffsetZ", 0.06f, "아이템 위치 보정 Z (앞 +)");
		HeldItemScale = Config.Bind<float>("HeldItem", "Scale", 0.6f, "손에 든 아이템 크기 배율 (원작 크기 = 1). 내려놓으면 원래 크기");
		MEnabled = Config.Bind<bool>("Melee", "Enabled", true, "Roblox 모드에서 네일건을 근접 무기로 교체 (Attractor = 다크하트 검, Overheat = 밴 해머, JumpStart = 주먹). 모델: Weapons/NailGun/{Attractor|OverHeat|JumpStart}/*.obj, 없으면 블록 임시 모델");
		MDrawDuration = Config.Bind<float>("Melee", "DrawDuration", 0.3f, "꺼내기 애니메이션 길이(초)");
		MGripInset = Config.Bind<float>("Melee", "GripInset", 0.45f, "무기 손잡이가 팔 끝에서 안쪽으로 들어간 깊이 (stud). R6 팔 길이 2 stud, 0.45 = 주먹 가운데");
		MHud = Config.Bind<bool>("Melee", "Hud", true, "화면 오른쪽 아래에 무기 이름과 우클릭 능력 상태 표시");
		MLowerLeftArm = Config.Bind<bool>("Melee", "LowerLeftArm", true, "검·해머를 휘두르거나 충전하는 동안 왼팔을 화면 아래로 내림 (날이 왼팔에 가려지지 않게)");
		MLeftArmHold = Config.Bind<float>("Melee", "LeftArmHold", 0.35f, "동작이 끝난 뒤 왼팔이 다시 올라오기까지(초). 연속으로 휘두르면 계속 내려가 있음");
		MHudSize = Config.Bind<float>("Melee", "HudSize", 0.014f, "HUD 글자 한 줄 높이 (월드 단위)");
		DHScale = Config.Bind<float>("DarkHeart", "Scale", 0.9f, "검 크기 (stud 배율, 블록 임시 검 길이 4.7 stud)");
		DHSwingTime = Config.Bind<float>("DarkHeart", "SwingTime", 0.4f, "좌클릭 베기 한 번 시간(초). 누르고 있으면 내려베기·올려베기 번갈아");
		DHDamage = Config.Bind<float>("DarkHeart", "Damage", 1.2f, "베기 데미지 배율 (원작 기본 펀치 = 1)");
		DHReach = Config.Bind<float>("DarkHeart", "Reach", 2f, "베기 판정 중심 (카메라 앞 거리)");
		DHRadius = Config.Bind<float>("DarkHeart", "Radius", 1.6f, "베기 판정 반경");
		DHHeal = Config.Bind<float>("DarkHeart", "HealPerHit", 3f, "적 1명 맞힐 때마다 회복하는 체력 (흡혈, 0 = 끔)");
		DHSounds = Config.Bind<bool>("DarkHeart", "Sounds", true, "다크하트 전용 소리 (Weapons/NailGun/Attractor/Sounds/*.wav: draw, swing1~3, hit, lunge, heal). 같은 이름 .wav 로 바꿔 넣으면 그 소리 사용");
		DHSoundVolume = Config.Bind<float>("DarkHeart", "SoundVolume", 1f, "다크하트 소리 크기 배율");
		DHLungeFx = Config.Bind<bool>("DarkHeart", "LungeEffect", true, "돌진 이펙트 (칼끝 검붉은 잔상 + 속도선 + 붉은 빛)");
		DHLungeSpeed = Config.Bind<float>("DarkHeart", "LungeSpeed", 40f, "우클릭 돌진 속도 (NewMovement.Launch)");
		DHLungeTime = Config.Bind<float>("DarkHeart", "LungeTime", 0.3f, "돌진 찌르기 판정 시간(초)");
		DHLungeDamage = Config.Bind<float>("DarkHeart", "LungeDamage", 2f, "돌진 찌르기 데미지 배율 (적마다 한 번)");
		DHLungeCooldown = Config.Bind<float>("DarkHeart", "LungeCooldown", 1.2f, "돌진 재사용 대기(초)");
		DHLungeFlat = Config.Bind<bool>("DarkHeart", "LungeFlat", true, "돌진을 수평으로만 (false = 바라보는 방향 그대로, 위/아래 포함)");
		DHHitter = Config.Bind<string>("DarkHeart", "Hitter", "punch", "데미지 종류 문자열 (스타일 점수/적 반응에 쓰임). punch / heavypunch / hammer / chainsawzone 등");
		DHBladeColor = Config.Bind<Color>("DarkHeart", "BladeColor", new Color(0.12f, 0.1f, 0.14f, 1f), "임시 검 날 색");
		DHGuardColor = Config.Bind<Color>("DarkHeart", "GuardColor", new Color(0.55f, 0.05f, 0.08f, 1f), "임시 검 가드/폼멜/날 가운데 띠 색");
		DHHandleColor = Config.Bind<Color>("DarkHeart", "HandleColor", new Color(0.08f, 0.08f, 0.08f, 1f), "임시 검 손잡이 색");
		DHObjUseTexture = Config.Bind<bool>("DarkHeart", "ObjUseTexture", false, "OBJ 모델 텍스처 사용 (false = 텍스처 없이 ObjColor 단색)");
		DHObjColor = Config.Bind<Color>("DarkHeart", "ObjColor", new Color(0.05f, 0.05f, 0.06f, 1f), "OBJ 모델 단색 (ObjUseTexture=false 일 때). 기본 검정");
		DHObjGripX = Config.Bind<float>("DarkHeart", "ObjGripX", 0f, "OBJ 모델 손잡이 위치 X (stud, 모델 중심 기준, 회전 전)");
		DHObjGripY = Config.Bind<float>("DarkHeart", "ObjGripY", -1.6f, "OBJ 모델 손잡이 위치 Y (Attractor.obj: 손잡이 y -2.2~-1.1, 가드 -0.9, 날 끝 +2.2)");
		DHObjGripZ = Config.Bind<float>("DarkHeart", "ObjGripZ", 0f, "OBJ 모델 손잡이 위치 Z");
		DHObjRotX = Config.Bind<float>("DarkHeart", "ObjRotX", 0f, "OBJ 모델 회전 X (날이 +Z 를 향하게. Attractor.obj: (0,90,90) = 날 모델 +Y → +Z, 날 넓은 면 X → Y (1.1.2: 날 길이축으로 90도 돌림))");
		DHObjRotY = Config.Bind<float>("DarkHeart", "ObjRotY", 90f, "OBJ 모델 회전 Y");
		DHObjRotZ = Config.Bind<float>("DarkHeart", "ObjRotZ", 90f, "OBJ 모델 회전 Z");
		DHObjScale = Config.Bind<float>("DarkHeart", "ObjScale", 1f, "OBJ 모델 크기 배율 (Scale 과 곱해짐)");
		BHScale = Config.Bind<float>("BanHammer", "Scale", 1.1f, "해머 크기 (stud 배율, 블록 임시 해머 길이 5 stud). 1.2.5: 0.9 → 1.1");
		BHSwingTime = Config.Bind<float>("BanHammer", "SwingTime", 0.75f, "좌클릭 내려찍기 한 번 시간(초)");
		BHDamage = Config.Bind<float>("BanHammer", "Damage", 3f, "내려찍기 데미지 배율");
		BHReach = Config.Bind<float>("BanHammer", "Reach", 2.2f, "내려찍기 판정 중심 (카메라 앞 거리)");
		BHRadius = Config.Bind<float>("BanHammer", "Radius", 2f, "내려찍기 판정 반경");
		BHChargeTime = Config.Bind<float>("BanHammer", "ChargeTime", 1f, "우클릭 완충 시간(초)");
		BHCooldown = Config.Bind<float>("BanHammer", "Cooldown", 0.5f, "충격파 후 재사용 대기(초)");
		BHWaveRadiusMin = Config.Bind<float>("BanHammer", "WaveRadiusMin", 3f, "충격파 반경 (충전 0)");
		BHWaveRadiusMax = Config.Bind<float>("BanHammer", "WaveRadiusMax", 8f, "충격파 반경 (완충)");
		BHWaveDamageMin = Config.Bind<float>("BanHammer", "WaveDamageMin", 1f, "충격파 데미지 배율 (충전 0)");
		BHWaveDamageMax = Config.Bind<float>("BanHammer", "WaveDamageMax", 4f, "충격파 데미지 배율 (완충)");
		BHHitter = Config.Bind<string>("BanHammer", "Hitter", "hammer", "데미지 종류 문자열 (hammer = 원작 잭해머)");
		BHHeadColor = Config.Bind<Color>("BanHammer", "HeadColor", new Color(0.3f, 0.3f, 0.33f, 1f), "임시 해머 머리 색");
		BHTrimColor = Config.Bind<Color>("BanHammer", "TrimColor", new Color(0.85f, 0.7f, 0.2f, 1f), "임시 해머 테두리 색");
		BHHandleColor = Config.Bind<Color>("BanHammer", "HandleColor", new Color(0.4f, 0.25f, 0.12f, 1f), "임시 해머 자루 색");
		BHWaveColor = Config.Bind<Color>("BanHammer", "WaveColor", new Color(1f, 0.6f, 0.2f, 1f), "충격파 색");
		BHObjGripX = Config.Bind<float>("BanHammer", "ObjGripX", 0f, "OBJ 모델 손잡이 위치 X (stud, 모델 중심 기준, 회전 전)");
		BHObjGripY = Config.Bind<float>("BanHammer", "ObjGripY", -2.6f, "OBJ 모델 손잡이 위치 Y (Overheat.obj: 자루 y -3.2~0.5, 머리 0.5~3.2)");
		BHObjGripZ = Config.Bind<float>("BanHammer", "ObjGripZ", 0f, "OBJ 모델 손잡이 위치 Z");
		BHObjRotX = Config.Bind<float>("BanHammer", "ObjRotX", 0f, "OBJ 모델 회전 X (자루가 +Z, 머리가 +Z 끝)");
		BHObjRotY = Config.Bind<float>("BanHammer", "ObjRotY", 90f, "OBJ 모델 회전 Y (Overheat.obj: (0,90,90) = 자루 +Y → +Z, 머리 긴 축 X → Y)");
		BHObjRotZ = Config.Bind<float>("BanHammer", "ObjRotZ", 90f, "OBJ 모델 회전 Z");
		BHObjScale = Config.Bind<float>("BanHammer", "ObjScale", 0.55f, "OBJ 모델 크기 배율 (Scale 과 곱해짐. Overheat.obj 길이 6.35 stud → 0.55 = 3.5 stud)");
		FJabTime = Config.Bind<float>("Fists", "JabTime", 0.2f, "좌클릭 잽 간격(초). 오른손·왼손 번갈아");
		FJabDamage = Config.Bind<float>("Fists", "JabDamage", 0.7f, "잽 데미지 배율");
		FReach = Config.Bind<float>("Fists", "Reach", 1.8f, "주먹 판정 중심 (카메라 앞 거리)");
		FRadius = Config.Bind<float>("Fists", "Radius", 1.3f, "주먹 판정 반경");
		FChargeTime = Config.Bind<float>("Fists", "ChargeTime", 0.8f, "우클릭 강펀치 완충 시간(초)");
		FHeavyDamageMin = Config.Bind<float>("Fists", "HeavyDamageMin", 1.5f, "강펀치 데미지 배율 (충전 0)");
		FHeavyDamageMax = Config.Bind<float>("Fists", "HeavyDamageMax", 5f, "강펀치 데미지 배율 (완충)");
		FHeavyCooldown = Config.Bind<float>("Fists", "HeavyCooldown", 0.4f, "강펀치 후 재사용 대기(초)");
		FHeavyBreaks = Config.Bind<bool>("Fists", "HeavyBreaks", true, "강펀치로 부술 수 있는 오브젝트(유리·나무판자 등 원작 Breakable) 부수기 — 원작 너클블래스터 규칙");
		RocketArmEnabled = Config.Bind<bool>("RocketArm", "Enabled", true, "너클블래스터(빨간 팔) → 로켓런처 팔. F = 로켓 발사, 길게 누르기 = 로켓 점프 (false = Jetpack 설정의 제트팩 펀치)");
		RocketArmScale = Config.Bind<float>("RocketArm", "Scale", 0.65f, "팔에 든 로켓런처 모델 크기 (stud 배율)");
		RocketArmCooldown = Config.Bind<float>("RocketArm", "Cooldown", 0.9f, "로켓 발사·로켓 점프 재사용 대기(초). 대기 중엔 원작 펀치만");
		RocketArmHoldTime = Config.Bind<float>("RocketArm", "HoldTime", 0.35f, "이 시간(초) 넘게 누르고 있으면 길게 누르기(발밑 조준 → 로켓 점프), 그 전에 떼면 로켓 발사");
		RocketArmSpeedMul = Config.Bind<float>("RocketArm", "RocketSpeed", 1.3f, "로켓 속도 배율 (원작 거터탱크 로켓 기준)");
		RocketArmJumpSpeed = Config.Bind<float>("RocketArm", "JumpSpeed", 45f, "로켓 점프 속도 (NewMovement.Launch)");
		RocketArmJumpRadius = Config.Bind<float>("RocketArm", "JumpRadius", 6f, "로켓 점프 폭발 반경 (적 피해·부수기)");
		RocketArmJumpDamage = Config.Bind<float>("RocketArm", "JumpDamage", 2f, "로켓 점프 폭발 데미지");
		CoilEnabled = Config.Bind<bool>("Coil", "Enabled", true, "레일캐논 → 로블록스 코일. 모델: Weapons/RailGun/{Fusion Coil|Gravity Coil|Speed Coil}/*.obj, 없으면 블록 나선");
		CoilScale = Config.Bind<float>("Coil", "Length", 0.75f, "팔에 장착한 코일 길이 (stud 배율, 스프링 축 방향)");
		CoilRadius = Config.Bind<float>("Coil", "Radius", 1.4f, "팔에 장착한 코일 굵기 (stud 배율). 팔(1 stud)을 감싸려면 1.3 이상");
		CoilPosX = Config.Bind<float>("Coil", "HandX", 0.24f, "주먹(쉬는 자세) X (카메라 기준, 오른쪽 +)");
		CoilPosY = Config.Bind<float>("Coil", "HandY", -0.31f, "주먹 Y (위 +)");
		CoilPosZ = Config.Bind<float>("Coil", "HandZ", 0.62f, "주먹 Z (앞 +)");
		CoilFloatHeight = Config.Bind<float>("Coil", "FloatHeight", 6f, "그래비티 코일: 작살 박힌 적이 떠오르는 최대 높이(m)");
		CoilFloatSpeed = Config.Bind<float>("Coil", "FloatSpeed", 4f, "그래비티 코일: 떠오르는 속도(m/s)");
		CoilFloatTime = Config.Bind<float>("Coil", "FloatTime", 3f, "그래비티 코일: 최대 떠 있는 시간(초). 작살 드릴이 먼저 끝나면 그때 떨어짐");
		CoilFallDamage = Config.Bind<float>("Coil", "FallDamage", 2f, "그래비티 코일: 착지 낙하 피해 기본값");
		CoilFallDamagePerMeter = Config.Bind<float>("Coil", "FallDamagePerMeter", 0.3f, "그래비티 코일: 떨어진 높이 1m 당 추가 피해");
		JetEnabled = Config.Bind<bool>("Jetpack", "Enabled", true, "너클블래스터(빨간 팔) → 제트팩 펀치. 펀치 = 앞으로 돌진, 길게 누르기 = 솟구쳤다 내리꽂기 + 착지 충격파 (false = 원작 너클블래스터)");
		JetDashSpeed = Config.Bind<float>("Jetpack", "DashSpeed", 55f, "펀치 돌진 속도 (NewMovement.Launch)");
		JetDashCooldown = Config.Bind<float>("Jetpack", "DashCooldown", 0.5f, "돌진 재사용 대기(초). 펀치 자체 쿨타임은 원작 그대로");
		JetUpSpeed = Config.Bind<float>("Jetpack", "UpSpeed", 40f, "길게 누르기: 솟구치는 속도");
		JetUpTime = Config.Bind<float>("Jetpack", "UpTime", 0.35f, "길게 누르기: 솟구치는 시간(초) 뒤 내리꽂기 시작");
		JetSlamSpeed = Config.Bind<float>("Jetpack", "SlamSpeed", 90f, "내리꽂는 속도");
		JetSlamRadius = Config.Bind<float>("Jetpack", "SlamRadius", 10f, "착지 충격파 반경");
		JetSlamDamage = Config.Bind<float>("Jetpack", "SlamDamage", 3f, "착지 충격파 데미지 배율");
		JetSlamForce = Config.Bind<float>("Jetpack", "SlamForce", 12000f, "착지 충격파로 적을 띄우는 힘");
		FHitter = Config.Bind<string>("Fists", "Hitter", "punch", "데미지 종류 문자열");
		// Bound after every other entry because MigrateConfig, called next, resets entries through
		// these fields and needs all of them bound. Its default of 0 means a cfg without this key
		// runs every migration step.
		ConfigVersion = Config.Bind<int>("Internal", "ConfigVersion", 0, "내부용. 수정하지 말 것");
		MigrateConfig();
		// F8 and None are both refused. A cfg holding ToggleKey = F8 is rewritten to F9 and saved
		// at once, with a warning in the log.
		if (ToggleKey.Value == Key.F8 || ToggleKey.Value == Key.None)
		{
			Log.LogWarning($"ToggleKey={ToggleKey.Value} 는 사용 불가 (F8 = 게임 콘솔). {DefaultToggleKey}로 변경.");
			ToggleKey.Value = DefaultToggleKey;
			Config.Save();
		}
		// Indexes 0 to 4 are the regular slots. A cfg value of 3 becomes 98 and is saved at once.
		// Values above 4, or below 0, pass this check unchanged.
		if (ReservedSlot.Value >= 0 && ReservedSlot.Value <= 4)
		{
			Log.LogWarning($"ReservedSlotIndex={ReservedSlot.Value} 는 기본 슬롯 범위(0~4)와 겹침. 98로 강제 변경.");
			ReservedSlot.Value = 98;
			Config.Save();
		}
		// Runs after the two fixes above. It resets every non-exempt entry that still differs from
		// its default, then subscribes the handler that reverts later changes.
		LockConfig();
		SaveData = ModSaveData.Load();
		_harmony = new Harmony(PluginGuid);
		try
		{
			// PatchAll applies every Harmony patch class found in this assembly.
			_harmony.PatchAll(typeof(Plugin).Assembly);
			// Only counts what GetPatchedMethods returns, for the log line below.
			int patchedCount = 0;
			foreach (MethodBase patchedMethod in _harmony.GetPatchedMethods())
			{
				patchedCount++;
			}
			Log.LogInfo($"Harmony 패치 적용: {patchedCount}개 메서드");
		}
		catch (Exception ex)
		{
			// A patch failure is logged but not rethrown. Loaded is still set and the runner still
			// created, so loading goes on without the failed patching.
			Log.LogError($"Harmony 패치 실패 (펀치 애니메이션 동기화 일부 비활성): {ex}");
		}
		Loaded = true;
		RobloxModeRunner.EnsureExists();
		Log.LogInfo($"{PluginName} {PluginVersion} loaded. Active={ModeManager.IsActive}, CurrentSlot={GameProgressSaver.currentSlot}, ToggleKey={ToggleKey.Value}, Dir={PluginDir}");
	}

	/// <summary>
	/// Steps that run here write through BoxedValue before LockConfig subscribes its change
	/// handler, so none of these resets is reported by that handler.
	/// </summary>
	private void MigrateConfig()
	{
		// Each step below is a "< N" test with no else, so a file at version v runs every step
		// above v in order. For example, a file at v12 runs steps 13 through 19. Adding a step
		// means adding a "< N" block and raising CurrentConfigVersion.
		if (ConfigVersion.Value >= CurrentConfigVersion)
		{
			// Also returns for a cfg carrying a higher number than CurrentConfigVersion, which is
			// left unchanged.
			return;
		}
		if (ConfigVersion.Value < 2)
		{
			// A fresh cfg has ConfigVersion 0 and runs this and every later step. For such a file
			// the entries already hold their defaults, so the values do not change.
			ResetToDefault(LArmIdleX, LArmIdleY, LArmIdleZ, LArmPunchX, LArmPunchY, LArmPunchZ);
			ResetToDefault(PArmHandY, PArmPitch, PArmYaw);
		}
		if (ConfigVersion.Value < 3)
		{
			ResetToDefault(LArmIdleZ);
		}
		if (ConfigVersion.Value < 4)
		{
			ResetToDefault(RRotY, RUsePlaceholder);
		}
		if (ConfigVersion.Value < 5)
		{
			ResetToDefault(RWorldPerStud, RPosX, RPosY, RPosZ);
		}
		if (ConfigVersion.Value < 6)
		{
			ResetToDefault(RWorldPerStud, RPosZ, PPosZ);
		}
		if (ConfigVersion.Value < 7)
		{
			ResetToDefault(RLeftArmPitch, RPosY);
		}
		// Resets the same two entries as the < 7 step. A file at 6 or lower runs both, a file at 7
		// runs only this one.
		if (ConfigVersion.Value < 8)
		{
			ResetToDefault(RLeftArmPitch, RPosY);
		}
		// No < 9 step exists, so a file at version 8 or 9 starts with this one.
		if (ConfigVersion.Value < 10)
		{
			ResetToDefault(SORadius, SOReach, SOSawBlade);
		}
		if (ConfigVersion.Value < 11)
		{
			ResetToDefault(SOObjScale, PCWorldPerStud);
		}
		// PCWorldPerStud is also reset in the < 11 and < 13 steps. A file at 10 or lower gets it
		// reset several times in a row, which leaves the same default.
		if (ConfigVersion.Value < 12)
		{
			ResetToDefault(PCWorldPerStud, PCGripY, PCLeftHandY);
			ResetToDefault(SOObjScale, SOHeldRotX, SOIdlePitch, SOIdleYaw);
		}
		if (ConfigVersion.Value < 13)
		{
			ResetToDefault(PCWorldPerStud, PCPosX, PCPosY, PCPosZ, PCRightArmPitch, PCRightArmYaw, PCLeftArmPitch, PCLeftArmYaw);
			ResetToDefault(PCGripY, PCGripZ, PCLeftHandY, PCLeftHandZ, PCPumpSlide);
		}
		if (ConfigVersion.Value < 14)
		{
			ResetToDefault(MGripInset, DHScale, BHScale);
			ResetToDefault(DHObjGripX, DHObjGripY, DHObjGripZ, DHObjRotX, DHObjRotY, DHObjRotZ, DHObjScale);
			ResetToDefault(BHObjGripX, BHObjGripY, BHObjGripZ, BHObjRotX, BHObjRotY, BHObjRotZ, BHObjScale);
			ResetToDefault(SOTick);
		}
		if (ConfigVersion.Value < 15)
		{
			ResetToDefault(DHObjRotX, DHObjRotY, DHObjRotZ);
		}
		if (ConfigVersion.Value < 16)
		{
			ResetToDefault(BHObjScale);
		}
		if (ConfigVersion.Value < 17)
		{
			ResetToDefault(PRightClickMode);
		}
		if (ConfigVersion.Value < 18)
		{
			ResetToDefault(BHScale);
		}
		if (ConfigVersion.Value < 19)
		{
			ResetToDefault(LockedLevels);
		}
		// Logs the version read from the file before the next line overwrites it, for example v12
		// → v19.
		Log.LogInfo($"설정 마이그레이션: v{ConfigVersion.Value} → v{CurrentConfigVersion}");
		ConfigVersion.Value = CurrentConfigVersion;
		// Saves immediately so the new version number is on disk even if nothing else saves the
		// config later.
		Config.Save();
	}

	/// <summary>
	/// Pins the configuration. Every bound entry except the exempt ones is set back to its default,
	/// the number of changed entries is logged, and a SettingChanged handler keeps reverting later
	/// edits. A cfg holding Pistol.FireInterval = 0.1 is read as 0.1, reset here to 0.15 and
	/// counted once.
	/// </summary>
	private void LockConfig()
	{
		int resetCount = 0;
		// Iterates a copy of the keys, so the loop never enumerates the config's own key
		// collection while it writes entries.
		foreach (ConfigDefinition item in new List<ConfigDefinition>(Config.Keys))
		{
			ConfigEntryBase configEntryBase = Config[item];
			// object.Equals compares the boxed values by type and value. An entry already at its
			// default is neither written nor counted.
			if (!IsLockExempt(configEntryBase) && !object.Equals(configEntryBase.BoxedValue, configEntryBase.DefaultValue))
			{
				resetCount++;
				configEntryBase.BoxedValue = configEntryBase.DefaultValue;
			}
		}
		// Subscribed only after the reset loop, so the handler sees none of the loop's writes.
		// From here on, any value change on this config file reaches OnLockedSettingChanged.
		Config.SettingChanged += OnLockedSettingChanged;
		// Writes the reset values to the cfg file, so the file on disk shows the defaults rather
		// than the values that were ignored.
		Config.Save();
		Log.LogInfo($"배포용 빌드: 설정 잠금 (cfg 에서 바뀐 값 {resetCount}개 무시, 기본값 사용)");
	}

	/// <summary>
	/// Compares references against the two entry objects bound in Awake. LockConfig and
	/// OnLockedSettingChanged both use it, so the same two entries are exempt at load and at run
	/// time.
	/// </summary>
	private bool IsLockExempt(ConfigEntryBase e)
	{
		return e == ReturnSlot || e == ConfigVersion;
	}

	/// <summary>
	/// Runs for every SettingChanged event of this config file. A non-exempt entry changed to
	/// anything but its default is written straight back: setting SawedOn.ThrowRange to 40 at run
	/// time returns it to 30 and logs the Section.Key. A change back to the default passes.
	/// </summary>
	private void OnLockedSettingChanged(object sender, SettingChangedEventArgs a)
	{
		// Ignores the event raised while this method writes a default itself, as well as events
		// with null arguments.
		if (!_reverting && a != null && a.ChangedSetting != null)
		{
			ConfigEntryBase changedSetting = a.ChangedSetting;
			if (!IsLockExempt(changedSetting) && !object.Equals(changedSetting.BoxedValue, changedSetting.DefaultValue))
			{
				// The finally block clears the flag even if the write throws. Otherwise every
				// later change would be skipped.
				_reverting = true;
				try
				{
					changedSetting.BoxedValue = changedSetting.DefaultValue;
				}
				finally
				{
					_reverting = false;
				}
				Log.LogInfo("배포용 빌드: 설정 변경 막음 (" + changedSetting.Definition.Section + "." + changedSetting.Definition.Key + ")");
			}
		}
	}

	/// <summary>
	/// Accepts entries of any value type through ConfigEntryBase. Listing an entry in several calls
	/// just resets it again to the same default.
	/// </summary>
	private static void ResetToDefault(params ConfigEntryBase[] entries)
	{
		foreach (ConfigEntryBase configEntryBase in entries)
		{
			configEntryBase.BoxedValue = configEntryBase.DefaultValue;
		}
	}

	/// <summary>
	/// Runs the optional toggle-key poll first, then RobloxUnlock.Tick, then Scan. Scan does its
	/// own gating on mode state and time.
	/// </summary>
	internal void Tick()
	{
		// When this is off, HandleToggleKey is not called, so the key is not polled and
		// _toggleKeyWasDown keeps its last value.
		if (AllowToggleKey.Value)
		{
			HandleToggleKey();
		}
		RobloxUnlock.Tick();
		Scan();
	}

	private void HandleToggleKey()
	{
		Keyboard current = Keyboard.current;
		// Keyboard.current is null when the Input System has no keyboard device. In that case
		// nothing is polled.
		if (current == null)
		{
			return;
		}
		bool isPressed = current[ToggleKey.Value].isPressed;
		// Only the call where the key goes from up to down counts, so holding it across many
		// frames toggles once. Key states down, down, up, down over four calls give presses on the
		// first and fourth.
		bool justPressed = isPressed && !_toggleKeyWasDown;
		// Stored before the main-menu check. A press made outside the menu is therefore consumed,
		// and holding it while the menu opens does not toggle.
		_toggleKeyWasDown = isPressed;
		if (!justPressed)
		{
			return;
		}
		string currentScene = SceneHelper.CurrentScene;
		Log.LogInfo($"ToggleKey pressed. Scene='{currentScene}', Slot={GameProgressSaver.currentSlot}, Active={ModeManager.IsActive}");
		// Toggling is only done from the main menu. Anywhere else the press is logged and dropped.
		if (!ModeManager.IsInMainMenu)
		{
			Log.LogInfo("메인 메뉴가 아니므로 무시");
		}
		else
		{
			ModeManager.Toggle();
		}
	}

	/// <summary>
	/// Sweeps the scene for supported components and hands each one to its attach method. It relies
	/// on those methods, and on the RobloxArm check here, to skip objects that were already
	/// handled.
	/// </summary>
	private void Scan()
	{
		if (!ModeManager.IsActive || ModeManager.IsInMainMenu)
		{
			return;
		}
		// Uses unscaled time, so the throttle keeps counting when Time.timeScale changes. A scan
		// at 10.2 s sets the next allowed scan to 10.7 s.
		if (Time.unscaledTime < _nextScan)
		{
			return;
		}
		_nextScan = Time.unscaledTime + ScanInterval;
		// The avatar is loaded on the first scan or the first OnWeaponEnabled call, not in Awake.
		// Later calls return the cached result, possibly null.
		AvatarAssets avatar = GetAvatar();
		if (LArmEnabled.Value && avatar != null && avatar.Parts.Count > 0)
		{
			// FindObjectsOfType without the includeInactive flag returns only components on active
			// objects. A weapon or arm that is inactive now is picked up by a later scan or by
			// OnWeaponEnabled.
			Punch[] punches = Object.FindObjectsOfType<Punch>();
			foreach (Punch punch in punches)
			{
				// Keeps a Punch from getting a second RobloxArm on every later scan.
				if (punch.GetComponent<RobloxArm>() == null)
				{
					punch.gameObject.AddComponent<RobloxArm>().Init(punch, avatar);
				}
			}
		}
		// Weapons are attached even when the avatar is null. Each attach method passes the avatar
		// on as it is.
		Shotgun[] shotguns = Object.FindObjectsOfType<Shotgun>();
		for (int i = 0; i < shotguns.Length; i++)
		{
			TryAttachShotgun(shotguns[i], avatar);
		}
		Nailgun[] nailguns = Object.FindObjectsOfType<Nailgun>();
		for (int i = 0; i < nailguns.Length; i++)
		{
			TryAttachNailgun(nailguns[i], avatar);
		}
		Revolver[] revolvers = Object.FindObjectsOfType<Revolver>();
		for (int i = 0; i < revolvers.Length; i++)
		{
			TryAttachRevolver(revolvers[i], avatar);
		}
		Railcannon[] railcannons = Object.FindObjectsOfType<Railcannon>();
		for (int i = 0; i < railcannons.Length; i++)
		{
			TryAttachRailcannon(railcannons[i], avatar);
		}
	}

	/// <summary>
	/// Attaches at once for one weapon instead of waiting up to ScanInterval for the next scan. The
	/// TryAttach methods check for their component, so a later scan that finds the same weapon does
	/// nothing.
	/// </summary>
	internal void OnWeaponEnabled(MonoBehaviour weapon)
	{
		// Returns while Awake is unfinished, outside the active mode, in the main menu, or for a
		// null weapon. The null test uses Unity's overload, so a destroyed component also counts
		// as null.
		if (!Loaded || !ModeManager.IsActive || ModeManager.IsInMainMenu || weapon == null)
		{
			return;
		}
		try
		{
			AvatarAssets avatar = GetAvatar();
			// The type tests run in this order. A component of any other type falls through and
			// nothing happens.
			if (weapon is Revolver rev)
			{
				TryAttachRevolver(rev, avatar);
			}
			else if (weapon is Shotgun sg)
			{
				TryAttachShotgun(sg, avatar);
			}
			else if (weapon is Nailgun ng)
			{
				TryAttachNailgun(ng, avatar);
			}
			else if (weapon is Railcannon rc)
			{
				TryAttachRailcannon(rc, avatar);
			}
		}
		catch (Exception ex)
		{
			// Exceptions from attaching are logged with the weapon's type name and not passed back
			// to the caller.
			Log.LogError($"무기 즉시 교체 실패 ({weapon.GetType().Name}): {ex}");
		}
	}

	private void TryAttachRevolver(Revolver rev, AvatarAssets avatar)
	{
		// The WeaponSkip marker records that no model was found for this revolver. Without it,
		// every scan every 0.5 s would repeat the lookups and the log line.
		if (!PEnabled.Value || rev.GetComponent<RobloxRevolver>() != null || rev.GetComponent<WeaponSkip>() != null)
		{
			return;
		}
		// An alt Sharpshooter (altVersion true, gunVariation 2) gives Piercer Alt/Sharpshooter
		// Alt. A plain Marksman gives Piercer/Marksman.
		string variantKey = RevolverVariantKey(rev);
		AvatarAssets avatarAssets = GetWeaponAssets(variantKey);
		// Only alt revolvers try these two fallbacks, in order, and the first one with parts is
		// used. For gunVariation 2 they are Piercer Alt/Piercer Alt, then Piercer/Sharpshooter
		// Alt.
		if ((avatarAssets == null || avatarAssets.Parts.Count == 0) && rev.altVersion)
		{
			string[] fallbackKeys = new string[2]
			{
				RevolverAltFolder + "/" + RevolverAltVariantNames[0],
				RevolverFolder + "/" + VariantName(RevolverVariantNames, rev.gunVariation) + " Alt"
			};
			foreach (string fallbackKey in fallbackKeys)
			{
				AvatarAssets weaponAssets = GetWeaponAssets(fallbackKey);
				if (weaponAssets != null && weaponAssets.Parts.Count > 0)
				{
					Log.LogInfo("리볼버 '" + rev.gameObject.name + "' variant=" + variantKey + ": 전용 모델 없음 → " + fallbackKey + " 모델 사용");
					avatarAssets = weaponAssets;
					break;
				}
			}
		}
		// Last resort for any revolver, alt or not, while sharing is on. A Normal revolver with no
		// model looks up its own key again here and just gets the cached empty result.
		if ((avatarAssets == null || avatarAssets.Parts.Count == 0) && PShareModel.Value)
		{
			AvatarAssets sharedAssets = GetWeaponAssets(RevolverFolder + "/" + RevolverVariantNames[0]);
			if (sharedAssets != null && sharedAssets.Parts.Count > 0)
			{
				Log.LogInfo("리볼버 '" + rev.gameObject.name + "' variant=" + variantKey + ": 전용 모델 없음 → Piercer/" + RevolverVariantNames[0] + " 모델 공유");
				avatarAssets = sharedAssets;
			}
		}
		if (avatarAssets == null || avatarAssets.Parts.Count == 0)
		{
			// From now on this revolver returns at the top check, both in later scans and in
			// OnWeaponEnabled.
			rev.gameObject.AddComponent<WeaponSkip>();
			Log.LogInfo("리볼버 '" + rev.gameObject.name + "' variant=" + variantKey + ": 모델 폴더 없음 → 원본 유지");
		}
		else
		{
			// Init gets the revolver's own variant key even when the model came from a fallback,
			// plus the avatar, which may be null.
			rev.gameObject.AddComponent<RobloxRevolver>().Init(rev, variantKey, avatarAssets, avatar);
		}
	}

	private void TryAttachShotgun(Shotgun sg, AvatarAssets avatar)
	{
		if (!REnabled.Value || sg.GetComponent<RobloxRifle>() != null || sg.GetComponent<WeaponSkip>() != null)
		{
			return;
		}
		string variantKey = ShotgunVariantKey(sg);
		string baseKey = ShotgunFolder + "/" + ShotgunVariantNames[0];
		// Variation 2 always takes its model from the base key. It keeps variantKey
		// ShotGun/Sawed-On while modelKey is ShotGun/Core Eject, so isSibling starts true.
		string modelKey = ((sg.variation == 2) ? baseKey : variantKey);
		AvatarAssets avatarAssets = GetWeaponAssets(modelKey);
		// hasModel is true whenever a model with parts was found, including the variant's own
		// model. Init receives the assets only when it is true.
		bool hasModel = avatarAssets != null && avatarAssets.Parts.Count > 0;
		bool isSibling = modelKey != variantKey;
		// Variation 1 with no ShotGun/Pump Charge model but a Core Eject model attaches with the
		// Core Eject parts and isSibling true. For variation 0 the base key is its own key, so
		// this second lookup just returns the same cached result.
		if (!hasModel && RShareModel.Value)
		{
			AvatarAssets weaponAssets = GetWeaponAssets(baseKey);
			if (weaponAssets != null && weaponAssets.Parts.Count > 0)
			{
				avatarAssets = weaponAssets;
				hasModel = true;
				isSibling = true;
			}
		}
		// With no model, the placeholder setting decides: off marks the shotgun skipped, on
		// attaches RobloxRifle with null assets.
		if (!hasModel && !RUsePlaceholder.Value)
		{
			sg.gameObject.AddComponent<WeaponSkip>();
			Log.LogInfo($"샷건 '{sg.gameObject.name}' variation={sg.variation} → {variantKey}: 모델 없음 → 원본 유지");
		}
		else
		{
			Log.LogInfo($"샷건 '{sg.gameObject.name}' variation={sg.variation} → {variantKey}");
			// The key passed to Init is the shotgun's own variant key, not modelKey.
			sg.gameObject.AddComponent<RobloxRifle>().Init(sg, variantKey, hasModel ? avatarAssets : null, avatar, isSibling);
		}
	}

	/// <summary>
	/// Unlike the revolver and shotgun paths, there is no WeaponSkip here. While enabled, every
	/// Nailgun gets RobloxMelee, with a model or with null assets.
	/// </summary>
	private void TryAttachNailgun(Nailgun ng, AvatarAssets avatar)
	{
		if (!MEnabled.Value || ng.GetComponent<RobloxMelee>() != null)
		{
			return;
		}
		int variation = ng.variation;
		string variantName = VariantName(NailgunVariantNames, variation);
		string variantKey = NailgunFolder + "/" + variantName;
		// Variation 0 reads NailGun/OverHeat and variation 1 reads NailGun/Attractor. Variation 2
		// passes null without touching the disk. An out-of-range variation reads a
		// NailGun/Variant{n} folder.
		AvatarAssets avatarAssets = ((variation == 2) ? null : GetWeaponAssets(variantKey));
		Log.LogInfo($"네일건 '{ng.gameObject.name}' variation={variation} alt={ng.altVersion} → {variantKey}");
		ng.gameObject.AddComponent<RobloxMelee>().Init(ng, variantKey, avatarAssets, avatar);
	}

	/// <summary>
	/// While enabled, this always attaches RobloxCoil, even when the lookup found nothing. The log
	/// line records whether parts were found.
	/// </summary>
	private void TryAttachRailcannon(Railcannon rc, AvatarAssets avatar)
	{
		if (!CoilEnabled.Value || rc.GetComponent<RobloxCoil>() != null)
		{
			return;
		}
		// The folder names come from RobloxCoil.VariantFolders. An out-of-range variation gives
		// RailGun/Variant{n}.
		string key = "RailGun/" + VariantName(RobloxCoil.VariantFolders, rc.variation);
		AvatarAssets weaponAssets = GetWeaponAssets(key);
		Log.LogInfo($"레일캐논 '{rc.gameObject.name}' variation={rc.variation} → {key} (모델 {((weaponAssets != null && weaponAssets.Parts.Count > 0) ? "있음" : "없음 → 블록 나선")})");
		rc.gameObject.AddComponent<RobloxCoil>().Init(rc, weaponAssets, avatar);
	}

	private static string ShotgunVariantKey(Shotgun sg)
	{
		return ShotgunFolder + "/" + VariantName(ShotgunVariantNames, sg.variation);
	}

	/// <summary>
	/// Bounds-checked lookup. Indexes out of range, negatives included, give names such as
	/// Variant-1 or Variant5 instead of throwing.
	/// </summary>
	private static string VariantName(string[] names, int v)
	{
		if (v < 0 || v >= names.Length)
		{
			return "Variant" + v;
		}
		return names[v];
	}

	/// <summary>
	/// altVersion picks both the folder and the names array. gunVariation 1 gives Piercer
	/// Alt/Marksman Alt when alt, and Piercer/Marksman otherwise.
	/// </summary>
	private static string RevolverVariantKey(Revolver rev)
	{
		if (rev.altVersion)
		{
			return RevolverAltFolder + "/" + VariantName(RevolverAltVariantNames, rev.gunVariation);
		}
		return RevolverFolder + "/" + VariantName(RevolverVariantNames, rev.gunVariation);
	}

	/// <summary>
	/// Reads the disk at most once per key for the life of the process. Piercer/Normal resolves to
	/// PluginDir/Weapons/Piercer/Normal using the platform separator. A load exception is logged
	/// and cached as null, so that folder is not tried again until restart.
	/// </summary>
	internal AvatarAssets GetWeaponAssets(string variantKey)
	{
		// TryGetValue also hits stored nulls, so a missing model costs one disk lookup per key,
		// not one per scan.
		if (_weaponAssets.TryGetValue(variantKey, out var value))
		{
			return value;
		}
		string folder = Path.Combine(PluginDir, "Weapons", variantKey.Replace('/', Path.DirectorySeparatorChar));
		AvatarAssets avatarAssets = null;
		try
		{
			avatarAssets = AvatarAssets.LoadFirstObjInFolder(folder);
		}
		catch (Exception ex)
		{
			Log.LogError($"무기 모델 로드 실패 ({folder}): {ex}");
		}
		_weaponAssets[variantKey] = avatarAssets;
		// The log shows the part count when assets were returned. It shows a none marker only for
		// null, so assets with zero parts still log "0 parts".
		Log.LogInfo("무기 모델 [" + variantKey + "] " + folder + " → " + ((avatarAssets != null) ? (avatarAssets.Parts.Count + " parts") : "없음"));
		return avatarAssets;
	}

	/// <summary>
	/// Loads PluginDir/Avatar plus the AvatarObj file name on the first call only; the default name
	/// gives PluginDir/Avatar/player0001.obj. Every later call returns the stored result, null
	/// included.
	/// </summary>
	internal AvatarAssets GetAvatar()
	{
		if (_avatarLoadAttempted)
		{
			return _avatar;
		}
		// Set before the attempt, so an exception thrown by the load does not lead to a retry on
		// the next call.
		_avatarLoadAttempted = true;
		string path = Path.Combine(PluginDir, "Avatar", AvatarObj.Value);
		Log.LogInfo("아바타 로드: " + path);
		try
		{
			_avatar = AvatarAssets.Load(path);
		}
		catch (Exception ex)
		{
			Log.LogError($"아바타 로드 실패: {ex}");
			_avatar = null;
		}
		return _avatar;
	}

	/// <summary>
	/// Uses GUI calls, which Unity only allows during OnGUI, so its caller must run it from OnGUI.
	/// The screen HUD and the two message overlays are drawn on every call. The toggle label only
	/// appears in the main menu with AllowToggleKey on.
	/// </summary>
	internal void DrawGUI()
	{
		GunHud.DrawScreen();
		LevelLock.DrawMessage();
		RobloxUnlock.DrawMessage();
		if (_labelStyle == null)
		{
			// Created once and then reused. Building it needs GUI.skin, which is only available
			// during OnGUI, so it cannot be made in Awake.
			_labelStyle = new GUIStyle(GUI.skin.label)
			{
				fontSize = 18,
				fontStyle = FontStyle.Bold
			};
		}
		bool isActive = ModeManager.IsActive;
		if (ModeManager.IsInMainMenu && AllowToggleKey.Value)
		{
			_labelStyle.normal.textColor = Color.white;
			// The label text depends on whether the mode is active. The return slot is shown
			// one-based, so ReturnSlot 0 reads as slot 1.
			string content = (isActive ? string.Format("[{0}] Exit Roblox Mode (return to slot {1})", ToggleKey.Value, ReturnSlot.Value + 1) : $"[{ToggleKey.Value}] Enter Roblox Mode");
			// Drawn in a fixed 700 by 30 rectangle at (10, 10) in GUI coordinates, top-left of the
			// screen.
			GUI.Label(new Rect(10f, 10f, 700f, 30f), content, _labelStyle);
		}
	}
}
