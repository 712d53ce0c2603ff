/*
 * Replaces a NailGun-type host's first-person view with a floating Roblox arm that holds a melee
 * weapon, reads the fire buttons and deals damage in spheres in front of the camera. Init builds
 * the arm, the weapon model or placeholder, a tip marker, two audio sources and a HUD, and ends by
 * setting _ready; Update and LateUpdate do nothing until then. Each frame, Update syncs host
 * visibility, then HandleInput stamps start times and cooldowns, then UpdateHits fires each attack
 * once when its normalized time passes a hit constant. LateUpdate turns the same timestamps into a
 * pose by sampling keyframe splines, and places the arm, weapon, lunge effect and HUD from it.
 * Sounds come from a Darkheart WAV folder, the nailgun's snap sound, the game's Punch or a
 * shotgun's shoot sound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// Replaces the NailGun host's visuals with a floating Roblox arm holding a melee weapon
    /// (Ban Hammer, Darkheart or Fists). The host's renderers and canvases are hidden through
    /// HostHider while the mode is active; the weapon is an external OBJ model or a block placeholder.
    ///
    /// Darkheart lunges forward on alt fire and heals on hits.
    /// Ban Hammer charges a shockwave through the alt fire.
    /// Fists alternate left and right jabs and charge a heavy punch on alt fire.
    /// </summary>
    class RobloxMelee : MonoBehaviour
    {
        /// <summary>
        /// Set to this instance on every active Update and cleared when the mode turns off, on
        /// disable and on destroy; with several instances, the one whose Update ran last wins.
        /// </summary>
        public static RobloxMelee Active;
        /// <summary>
        /// Left-jab punch-curve progress, recomputed every active frame for Fists and held at 0 for
        /// the other kinds or while inactive.
        /// </summary>
        internal static float LeftJabK;
        /// <summary>
        /// Eases between 0 and 1 at a rate of 1/0.12 per second, so a full move takes 0.12 s; it
        /// rises only while MLowerLeftArm is on and a non-fist action happened less than
        /// MLeftArmHold seconds ago.
        /// </summary>
        internal static float LeftArmAwayK;

        /// <summary>
        /// Normalized times at which a hit fires, matched to key times: HammerHitT 0.53 is the
        /// HammerStrike key in HammerSmash, HammerReleaseHitT 0.2 is the HammerStrike key in
        /// HammerRelease, FistJabHitT 0.28 is the extended jab key and FistHeavyHitT 0.2 the
        /// extended heavy key; SwordHitT 0.34 falls between the slash keys at 0.30 and 0.36.
        /// </summary>
        internal const float SwordHitT = 0.34f;
        /// <summary>
        /// The lunge animation runs 1.7 times as long as the damaging lunge window, so with
        /// DHLungeTime 0.3 hits stop at 0.3 s but the pose plays for 0.51 s, and slashes wait until
        /// it ends.
        /// </summary>
        internal const float SwordLungeAnimScale = 1.7f;
        internal const float HammerHitT = 0.53f;
        internal const float HammerReleaseHitT = 0.2f;
        internal const float FistJabHitT = 0.28f;
        internal const float FistHeavyHitT = 0.2f;

        /// <summary>
        /// Picked in Init from the nailgun variation: 0 gives BanHammer, 2 gives Fists and any
        /// other value gives DarkHeart.
        /// </summary>
        internal enum Kind
        {
            BanHammer,
            DarkHeart,
            Fists
        }

        /// <summary>
        /// Indexed by the variation clamped to 0..2 in UpdateHud, not by Kind; the order 0, 1, 2
        /// lines up with the variation-to-kind mapping in Init.
        /// </summary>
        static readonly string[] Titles = { "BAN HAMMER", "DARKHEART", "FISTS" };
        static readonly Color[] TitleColors = { new Color(0.4f, 1f, 0.4f), new Color(0.35f, 0.75f, 1f), new Color(1f, 0.4f, 0.35f) };

        /// <summary>
        /// Filled once in Init from the host's children; ApplyVisibility toggles forceRenderingOff
        /// on each renderer and enabled on each canvas.
        /// </summary>
        readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
        readonly List<Canvas> _hiddenCanvases = new List<Canvas>();

        Behaviour _host;
        Nailgun _nailgun;
        Kind _kind;
        /// <summary>
        /// Raw nailgun variation, or 1 when the host is not a Nailgun, which then maps to
        /// DarkHeart.
        /// </summary>
        int _variation;
        string _variantKey;
        /// <summary>
        /// Half of the arm part's largest dimension in studs; the default of 1 matches the 1x2x1
        /// block arm built when no avatar part is found.
        /// </summary>
        float _armHalfLen = 1f;
        /// <summary>
        /// Last time a non-fist attack, charge or lunge was in progress, read by Update to decide
        /// whether the left arm stays lowered.
        /// </summary>
        float _lastActionTime = -10f;

        HostHider _hider;
        GameObject _root;
        GameObject _armObj, _holder;
        Transform _tipMarker;
        AudioSource _aud, _aud2;
        Material _sourceMat;
        int _layer;
        /// <summary>
        /// _ready becomes true only at the end of Init and gates Update, LateUpdate and the
        /// OnEnable refresh.
        /// </summary>
        bool _usingObj, _ready;
        /// <summary>
        /// Start of the draw animation; input is ignored for the first 60% of MDrawDuration after
        /// it, and the diagnostic log waits 1.5 s after it.
        /// </summary>
        float _drawStart = -10f;
        GunHud _hud;
        bool _diagLogged;
        LungeFx _lungeFx;

        // Hit timing
        float _swingStart = -10f, _swingTime = 0.4f;
        /// <summary>
        /// Incremented per swing; its parity picks SwordSlashA or SwordSlashB for Darkheart and
        /// right or left jab for Fists.
        /// </summary>
        int _swingIndex;
        bool _swingHitDone;
        /// <summary>
        /// Earliest time the primary button may start the next swing or jab.
        /// </summary>
        float _nextSwingTime;
        /// <summary>
        /// Release timeline shared by the hammer shockwave (0.55 s) and the heavy punch (0.4 s);
        /// the -10 start keeps Releasing false until the first release.
        /// </summary>
        float _releaseStart = -10f, _releaseTime = 0.5f;
        float _lungeStart = -10f;
        /// <summary>
        /// Enemies already damaged by the current lunge; cleared in StartLunge, so each enemy takes
        /// lunge damage once per lunge even though lunge hits are checked every frame.
        /// </summary>
        readonly HashSet<EnemyIdentifier> _lungeHit = new HashSet<EnemyIdentifier>();
        /// <summary>
        /// Earliest time the alt action may start again; BuildHudState also shows the remaining
        /// seconds of it as the cooldown.
        /// </summary>
        float _altReadyTime;
        /// <summary>
        /// Time at which a delayed Darkheart swing clip should play, or -1 when none is queued.
        /// </summary>
        float _pendingSwingSound = -1f;

        // Charge shockwave (ban hammer)
        bool _charging, _releaseHitDone;
        float _chargeStart;
        /// <summary>
        /// _charge is the live 0..1 fill while holding; _releaseCharge freezes it at release for
        /// the damage, force and radius lerps.
        /// </summary>
        float _charge, _releaseCharge;

        /// <summary>
        /// Static, so only the first Breakable broken by a heavy punch is logged across all
        /// instances.
        /// </summary>
        static bool _breakLogged;

        /// <summary>
        /// Start of the current left jab; -10 keeps the left fist idle until the first left jab.
        /// </summary>
        float _leftJabStart = -10f;
        /// <summary>
        /// Starts true so no left-jab hit is dealt before any left jab has begun.
        /// </summary>
        bool _leftHitDone = true;

        /// <summary>
        /// Re-enabling restarts the draw animation and its input lockout; before Init has run, only
        /// the timestamp changes.
        /// </summary>
        void OnEnable()
        {
            _drawStart = Time.time;
            if (_ready)
            {
                bool active = IsActive();
                ApplyVisibility(active);
                if (active && _kind == Kind.DarkHeart) PlayDH("draw", 0.55f, 0.97f, 1.03f);
            }
        }

        /// <summary>
        /// Clears the shared static values and cancels any charge so a held charge does not resume
        /// after re-enabling; the other timestamps are left as they are.
        /// </summary>
        void OnDisable()
        {
            if (Active == this) Active = null;
            LeftJabK = 0f;
            LeftArmAwayK = 0f;
            _charging = false;
            _charge = 0f;
        }

        /// <summary>
        /// Mode is on only when both the plugin's MEnabled config and ModeManager report active.
        /// </summary>
        bool IsActive()
        {
            return Plugin.Instance.MEnabled.Value && ModeManager.IsActive;
        }

        /// <summary>
        /// Called every frame, so each write checks the current state first and only changes
        /// something when the mode flips; active hides the host's renderers and canvases, disables
        /// the host component and shows _root, inactive does the reverse.
        /// </summary>
        void ApplyVisibility(bool active)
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
            // Disabling the host Behaviour stops its Unity callbacks such as Update while the
            // melee view is shown.
            if (_host != null && _host.enabled == active) _host.enabled = !active;
            if (_root != null && _root.activeSelf != active) _root.SetActive(active);
        }

        // ================= pose keys (position / euler / wrist / twist = local hands, Roblox Motor6D converted) =================

        internal struct Pose
        {
            /// <summary>
            /// Hand is the hand position relative to the camera in stud units, scaled by
            /// PWorldPerStud when placed; Euler is the arm rotation.
            /// </summary>
            public Vector3 Hand;
            public Vector3 Euler;
            /// <summary>
            /// Wrist and Twist drive the weapon holder's local X and Y rotation in LateUpdate;
            /// every fist pose keeps them at 0.
            /// </summary>
            public float Wrist;
            public float Twist;

            public Pose(float x, float y, float z, float pitch, float yaw, float roll, float wrist, float twist = 0f)
            {
                Hand = new Vector3(x, y, z);
                Euler = new Vector3(pitch, yaw, roll);
                Wrist = wrist;
                Twist = twist;
            }

            /// <summary>
            /// Unclamped, so a t outside 0..1 extrapolates past either pose instead of stopping at
            /// it.
            /// </summary>
            public static Pose Lerp(Pose a, Pose b, float t)
            {
                Pose p;
                p.Hand = Vector3.LerpUnclamped(a.Hand, b.Hand, t);
                // Rotation is interpolated as a quaternion rather than per Euler angle.
                p.Euler = Quaternion.SlerpUnclamped(Quaternion.Euler(a.Euler), Quaternion.Euler(b.Euler), t).eulerAngles;
                p.Wrist = Mathf.LerpUnclamped(a.Wrist, b.Wrist, t);
                p.Twist = Mathf.LerpUnclamped(a.Twist, b.Twist, t);
                return p;
            }
        }

        /// <summary>
        /// T is a normalized 0..1 time; Sample needs each array sorted ascending, with at least two
        /// keys.
        /// </summary>
        internal struct Key
        {
            public float T;
            public Pose P;

            public Key(float t, Pose p)
            {
                T = t;
                P = p;
            }
        }

        // Roblox joint values: position(x,y,z) + angles(pitch,yaw,roll), converted to local-right-hand components.
        internal static readonly Pose SwordIdle = new Pose(0.28f, -0.3f, 0.68f, -119f, -5f, 0f, 56f, -19f);
        /// <summary>
        /// Winds up to 0.22, cuts across between 0.30 and 0.48 where the SwordHitT hit lands,
        /// holds, then returns to idle; played on odd swing indices.
        /// </summary>
        internal static readonly Key[] SwordSlashA =
        {
            new Key(0f, SwordIdle),
            new Key(0.12f, new Pose(0.35f, -0.13f, 0.63f, -131f, 1f, 0f, 29f, 31f)),
            new Key(0.22f, new Pose(0.38f, -0.08f, 0.6f, -135f, 4f, 0f, 25f, 36f)),
            new Key(0.30f, new Pose(0.22f, -0.18f, 0.82f, -121f, -9f, 0f, 81f, -32f)),
            new Key(0.36f, new Pose(0.06f, -0.30f, 0.84f, -113f, -19f, 0f, 46f, -113f)),
            new Key(0.48f, new Pose(0f, -0.38f, 0.74f, -109f, -25f, 0f, 37f, -158f)),
            new Key(0.60f, new Pose(0.02f, -0.37f, 0.72f, -111f, -25f, 0f, 36f, -163f)),
            new Key(0.82f, new Pose(0.18f, -0.32f, 0.7f, -116f, -13f, 0f, 69f, -24f)),
            new Key(1.00f, SwordIdle)
        };
        /// <summary>
        /// A cut in the opposite direction, with Twist moving positive instead of negative; played
        /// on even swing indices.
        /// </summary>
        internal static readonly Key[] SwordSlashB =
        {
            new Key(0f, SwordIdle),
            new Key(0.14f, new Pose(0.06f, -0.34f, 0.64f, -115f, -24f, 0f, 137f, 36f)),
            new Key(0.22f, new Pose(0.04f, -0.36f, 0.62f, -114f, -27f, 0f, 141f, 38f)),
            new Key(0.30f, new Pose(0.18f, -0.22f, 0.84f, -118f, -11f, 0f, 74f, 66f)),
            new Key(0.36f, new Pose(0.36f, -0.10f, 0.78f, -126f, 2f, 0f, 37f, 82f)),
            new Key(0.48f, new Pose(0.42f, -0.05f, 0.70f, -132f, 7f, 0f, 22f, 43f)),
            new Key(0.60f, new Pose(0.41f, -0.07f, 0.69f, -131f, 6f, 0f, 25f, 40f)),
            new Key(0.82f, new Pose(0.34f, -0.22f, 0.68f, -124f, 0f, 0f, 58f, 11f)),
            new Key(1.00f, SwordIdle)
        };
        /// <summary>
        /// Sampled with LungeAnimT; the thrust reaches its furthest Z of 1.16 at 0.30 and holds
        /// there until 0.55, so the VFX flash window in LateUpdate (0.1 to 0.62) covers the held
        /// thrust.
        /// </summary>
        internal static readonly Key[] SwordLungeKeys =
        {
            new Key(0f, SwordIdle),
            new Key(0.12f, new Pose(0.32f, -0.27f, 0.56f, -126f, -2f, 0f, 86f, 46f)),
            new Key(0.30f, new Pose(0.19f, -0.27f, 1.16f, -109f, -7f, 0f, 122f, 105f)),
            new Key(0.55f, new Pose(0.20f, -0.28f, 1.13f, -109f, -7f, 0f, 121f, 107f)),
            new Key(0.80f, new Pose(0.25f, -0.3f, 0.86f, -113f, -6f, 0f, 60f, -42f)),
            new Key(1.00f, SwordIdle)
        };
        internal static readonly Pose SwordLunge = new Pose(0.19f, -0.27f, 1.16f, -109f, -7f, 0f, 58f, -75f);

        /// <summary>
        /// These three hammer poses are shared by HammerSmash, HammerRelease and the charge raise
        /// in CurrentPose.
        /// </summary>
        internal static readonly Pose HammerIdle = new Pose(0.4f, -0.5f, 0.68f, -104f, 5f, 0f, 57f, -1f);
        internal static readonly Pose HammerRaised = new Pose(0.46f, -0.16f, 0.62f, -129f, 11f, 0f, 72f, 50f);
        internal static readonly Pose HammerStrike = new Pose(0.18f, -0.46f, 0.86f, -103f, -11f, 0f, 131f, 12f);
        /// <summary>
        /// Lifts to HammerRaised by 0.30 and lands on HammerStrike at 0.53, the same time as
        /// HammerHitT, so the damage lines up with the visible impact.
        /// </summary>
        internal static readonly Key[] HammerSmash =
        {
            new Key(0f, HammerIdle),
            new Key(0.08f, new Pose(0.42f, -0.56f, 0.64f, -99f, 7f, 0f, 61f, -0f)),
            new Key(0.30f, HammerRaised),
            new Key(0.40f, new Pose(0.47f, -0.13f, 0.6f, -132f, 13f, 0f, 72f, 43f)),
            new Key(0.47f, new Pose(0.36f, -0.18f, 0.76f, -123f, 2f, 0f, 88f, 71f)),
            new Key(0.53f, HammerStrike),
            new Key(0.60f, new Pose(0.2f, -0.4f, 0.84f, -107f, -10f, 0f, 125f, 15f)),
            new Key(0.72f, new Pose(0.21f, -0.45f, 0.85f, -104f, -9f, 0f, 129f, 15f)),
            new Key(0.87f, new Pose(0.32f, -0.47f, 0.75f, -105f, -2f, 0f, 78f, -7f)),
            new Key(1.00f, HammerIdle)
        };
        /// <summary>
        /// Starts from HammerRaised, which the charge pose eases into, so letting go of alt
        /// continues from the raised hammer without a jump.
        /// </summary>
        internal static readonly Key[] HammerRelease =
        {
            new Key(0f, HammerRaised),
            new Key(0.12f, new Pose(0.36f, -0.18f, 0.76f, -123f, 2f, 0f, 88f, 71f)),
            new Key(0.20f, HammerStrike),
            new Key(0.30f, new Pose(0.2f, -0.39f, 0.84f, -108f, -10f, 0f, 124f, 15f)),
            new Key(0.45f, new Pose(0.21f, -0.45f, 0.85f, -104f, -9f, 0f, 129f, 15f)),
            new Key(0.78f, new Pose(0.32f, -0.47f, 0.75f, -105f, -2f, 0f, 78f, -7f)),
            new Key(1.00f, HammerIdle)
        };

        /// <summary>
        /// FistPulled is the target of the charge pull-back and the first key of FistHeavyKeys, so
        /// a heavy punch starts where the charge left the fist.
        /// </summary>
        internal static readonly Pose FistIdle = new Pose(0.24f, -0.28f, 0.62f, -118f, -22f, 0f, 0f, 0f);
        internal static readonly Pose FistPulled = new Pose(0.33f, -0.24f, 0.52f, -128f, -36f, 18f, 0f, 0f);
        /// <summary>
        /// Also sampled for the left fist, mirrored by MirrorPose in GetLeftFistPose.
        /// </summary>
        internal static readonly Key[] FistJabKeys =
        {
            new Key(0f, FistIdle),
            new Key(0.10f, new Pose(0.27f, -0.31f, 0.55f, -124f, -26f, 6f, 0f, 0f)),
            new Key(0.28f, new Pose(0.07f, -0.2f, 1.06f, -93f, 4f, -14f, 0f, 0f)),
            new Key(0.38f, new Pose(0.09f, -0.21f, 1f, -95f, 2f, -12f, 0f, 0f)),
            new Key(0.66f, new Pose(0.18f, -0.25f, 0.76f, -108f, -12f, -4f, 0f, 0f)),
            new Key(1.00f, FistIdle)
        };
        internal static readonly Key[] FistHeavyKeys =
        {
            new Key(0f, FistPulled),
            new Key(0.08f, new Pose(0.29f, -0.23f, 0.64f, -120f, -22f, 10f, 0f, 0f)),
            new Key(0.20f, new Pose(0.02f, -0.17f, 1.16f, -90f, 10f, -20f, 0f, 0f)),
            new Key(0.42f, new Pose(0.04f, -0.18f, 1.11f, -92f, 8f, -17f, 0f, 0f)),
            new Key(0.72f, new Pose(0.16f, -0.24f, 0.78f, -108f, -10f, -5f, 0f, 0f)),
            new Key(1.00f, FistIdle)
        };

        /// <summary>
        /// Finds the segment around t and evaluates a Catmull-Rom spline through its neighbours;
        /// for SwordLungeKeys at t 0.4 the loop stops at i 2 (0.30 to 0.55), u is 0.1/0.25 = 0.4,
        /// and keys 1 to 4 feed the spline.
        /// </summary>
        internal static Pose Sample(Key[] keys, float t)
        {
            int count = keys.Length;
            // Times at or beyond either end return that end key unchanged, so the first and last
            // poses hold.
            if (t <= keys[0].T) return keys[0].P;
            if (t >= keys[count - 1].T) return keys[count - 1].P;
            int i = 0;
            while (i < count - 2 && t > keys[i + 1].T) i++;
            float dt = keys[i + 1].T - keys[i].T;
            // The 0.0001 floor keeps two keys with equal times from dividing by zero.
            float u = (t - keys[i].T) / Mathf.Max(0.0001f, dt);

            // Catmull-Rom spline (epsilon guard for near-duplicate key times)
            Pose p0 = keys[Mathf.Max(0, i - 1)].P;
            // At the first and last segment the missing outer neighbour reuses the nearest end
            // key, so no index leaves the array.
            Pose p1 = keys[i].P;
            Pose p2 = keys[i + 1].P;
            Pose p3 = keys[Mathf.Min(count - 1, i + 2)].P;

            Pose result;
            // The spline passes through p1 at u 0 and p2 at u 1 but can overshoot between them.
            result.Hand = CR(p0.Hand, p1.Hand, p2.Hand, p3.Hand, u);
            result.Wrist = CR(p0.Wrist, p1.Wrist, p2.Wrist, p3.Wrist, u);
            result.Twist = CR(p0.Twist, p1.Twist, p2.Twist, p3.Twist, u);

            // Anchor the four quaternions to one hemisphere before the spline.
            Quaternion anchor = Quaternion.Euler(p1.Euler);
            // q and -q are the same rotation; flipping each quaternion to agree in sign with its
            // neighbour keeps the component-wise spline from swinging through near-zero values.
            Quaternion q0 = Align(Quaternion.Euler(p0.Euler), anchor);
            Quaternion q1 = anchor;
            Quaternion q2 = Align(Quaternion.Euler(p2.Euler), q1);
            Quaternion q3 = Align(Quaternion.Euler(p3.Euler), q2);
            // Splining the four components and renormalizing gives a unit quaternion close to a
            // smooth rotation path.
            Vector4 qv = CR(V(q0), V(q1), V(q2), V(q3), u).normalized;
            // Stored back as Euler angles; LateUpdate turns them into a quaternion again.
            result.Euler = new Quaternion(qv.x, qv.y, qv.z, qv.w).eulerAngles;
            return result;
        }

        static Vector4 V(Quaternion q) { return new Vector4(q.x, q.y, q.z, q.w); }

        /// <summary>
        /// Returns q negated when its dot product with refQ is negative, otherwise q as is.
        /// </summary>
        static Quaternion Align(Quaternion q, Quaternion refQ)
        {
            return Quaternion.Dot(q, refQ) < 0f ? new Quaternion(-q.x, -q.y, -q.z, -q.w) : q;
        }

        /// <summary>
        /// Uniform Catmull-Rom: at t 0 the expression reduces to b and at t 1 to c, since the a and
        /// d terms cancel there.
        /// </summary>
        static float CR(float a, float b, float c, float d, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * ((2f * b) + (-a + c) * t + (2f * a - 5f * b + 4f * c - d) * t2 + (-a + 3f * b - 3f * c + d) * t3);
        }

        static Vector3 CR(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
        {
            return new Vector3(CR(a.x, b.x, c.x, d.x, t), CR(a.y, b.y, c.y, d.y, t), CR(a.z, b.z, c.z, d.z, t));
        }

        static Vector4 CR(Vector4 a, Vector4 b, Vector4 c, Vector4 d, float t)
        {
            return new Vector4(CR(a.x, b.x, c.x, d.x, t), CR(a.y, b.y, c.y, d.y, t), CR(a.z, b.z, c.z, d.z, t), CR(a.w, b.w, c.w, d.w, t));
        }

        /// <summary>
        /// Exposes the weapon kind chosen from the variation in Init.
        /// </summary>
        internal Kind WeaponKind { get { return _kind; } }

        /// <summary>
        /// Must run once after the component is added; it builds every child object and ends by
        /// setting _ready and applying visibility, and before that Update and LateUpdate return
        /// straight away.
        /// </summary>
        public void Init(Behaviour host, string variantKey, AvatarAssets weaponAssets, AvatarAssets avatar)
        {
            _host = host;
            _nailgun = host as Nailgun;
            _variantKey = variantKey;
            var p = Plugin.Instance;

            // A non-Nailgun host gets variation 1, which becomes DarkHeart through the mapping on
            // the next line.
            _variation = _nailgun != null ? _nailgun.variation : 1;
            _kind = _variation == 0 ? Kind.BanHammer : (_variation == 2 ? Kind.Fists : Kind.DarkHeart);
            // Key for the one-time hierarchy dump, combining the host object's name and the
            // variant.
            string resKey = host.gameObject.name + "/" + variantKey;

            // HashSet.Add returns false for a key it already holds, so the hierarchy is dumped
            // once per host name and variant for the session.
            if (Dumped.Add(resKey)) DumpHierarchy(host, variantKey);

            // source material + draw list from original renderers
            Material mat = null;
            Material fallback = null;
            int layer = host.gameObject.layer;
            // Includes inactive children; every mesh, skinned and sprite renderer is hidden, while
            // the material search prefers the first skinned renderer with a shader name starting
            // ULTRAKILL/Master (taking its layer too) and otherwise uses the first skinned
            // renderer's material.
            foreach (var r in host.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer || r is SpriteRenderer)) continue;
                _hiddenRenderers.Add(r);
                Material cand = r.sharedMaterial;
                // Sprite renderers are hidden but never chosen as the material source; mat can
                // stay null when the host has no skinned renderer.
                if (cand == null || r is SpriteRenderer) continue;
                if (mat == null && r is SkinnedMeshRenderer && cand.shader != null && cand.shader.name.StartsWith("ULTRAKILL/Master"))
                {
                    mat = cand;
                    layer = r.gameObject.layer;
                }
                else if (fallback == null && r is SkinnedMeshRenderer)
                {
                    fallback = cand;
                }
            }
            if (mat == null) mat = fallback;
            _sourceMat = mat;
            _layer = layer;

            // Canvases are collected inactive or not; ApplyVisibility turns them off only while
            // the mode is active.
            _hiddenCanvases.AddRange(host.GetComponentsInChildren<Canvas>(true));

            // Parented to the host with local coordinates kept, so it follows the host; everything
            // built below hangs from it and goes away when OnDestroy destroys it.
            _root = new GameObject("RobloxMelee_" + variantKey);
            _root.layer = layer;
            _root.transform.SetParent(host.transform, false);

            AvatarAssets.Part arm;
            // Takes the arm mesh from the avatar part named by PArmPart; its largest size sets
            // _armHalfLen, which places both the arm and the weapon grip.
            if (avatar != null && avatar.Parts.TryGetValue(p.PArmPart.Value, out arm))
            {
                _armHalfLen = Mathf.Max(arm.Size.x, Mathf.Max(arm.Size.y, arm.Size.z)) * 0.5f;
                var armMat = ViewAnim.MakeMaterial(mat, arm.Texture, Color.white, "RobloxRightArmMat");
                _armObj = ViewAnim.MakeMeshObject("RightArm", _root.transform, layer, arm.Mesh, armMat);
            }
            else
            {
                // Fallback skin-coloured 1x2x1 block whose half height equals the default
                // _armHalfLen of 1.
                var armMesh = new BlockMeshBuilder(1);
                armMesh.AddBox(Vector3.zero, new Vector3(1f, 2f, 1f), 0);
                var armMat = ViewAnim.MakeMaterial(mat, Texture2D.whiteTexture, new Color(1f, 0.8f, 0.6f, 1f), "RobloxRightArmMat");
                _armObj = ViewAnim.MakeMeshObject("RightArm", _root.transform, layer, armMesh.Build("RobloxArmBlock"), armMat);
            }

            // Fists build no holder, weapon or tip, so _holder and _tipMarker stay null for that
            // kind.
            if (_kind != Kind.Fists && _armObj != null)
            {
                _holder = new GameObject("MeleeWeapon");
                _holder.layer = layer;
                _holder.transform.SetParent(_armObj.transform, false);

                // The OBJ path is taken only when the weapon assets have at least one part.
                _usingObj = weaponAssets != null && weaponAssets.Parts.Count > 0;
                float bladeLength;
                if (_usingObj)
                {
                    var model = weaponAssets.BuildModel("Model", _holder.transform, layer, mat, true);
                    Vector3 grip, rot;
                    float scale;
                    // Optionally replace Darkheart's OBJ materials with one solid material tinted from config.
                    if (_kind == Kind.DarkHeart && !p.DHObjUseTexture.Value)
                    {
                        var solid = ViewAnim.MakeMaterial(mat, Texture2D.whiteTexture, p.DHObjColor.Value, "RobloxDarkheartSolid");
                        foreach (var r in model.GetComponentsInChildren<Renderer>(true))
                        {
                            // One slot is made for each existing material slot, at least one, and
                            // each slot gets the same solid material.
                            var ms = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                            for (int k = 0; k < ms.Length; k++) ms[k] = solid;
                            r.sharedMaterials = ms;
                        }
                    }
                    // Config values give where the grip sits in model space, how the model is
                    // rotated and how it is scaled.
                    GetObjFrame(out grip, out rot, out scale);
                    model.transform.localRotation = Quaternion.Euler(rot);
                    model.transform.localScale = Vector3.one * scale;
                    // Shifts the model so its grip point lands on the holder origin; with grip
                    // (0,0,1), no rotation and scale 2 the model moves to (0,0,-2).
                    model.transform.localPosition = -(Quaternion.Euler(rot) * grip) * scale;
                    weaponAssets.GetCombinedBounds(out _, out Vector3 size);
                    // Blade length is 80% of the model's largest bound times its scale, and places
                    // the tip marker.
                    bladeLength = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * scale * 0.8f;
                }
                else
                {
                    // The placeholder reports its own length, 4.2 for the sword and 4.4 for the
                    // hammer.
                    bladeLength = BuildPlaceholder(_holder.transform);
                }

                var tipGo = new GameObject("Tip");
                tipGo.layer = layer;
                tipGo.transform.SetParent(_holder.transform, false);
                // The tip sits bladeLength along the holder's +Z, the direction both models point;
                // LateUpdate feeds its world position to the lunge VFX.
                tipGo.transform.localPosition = new Vector3(0f, 0f, bladeLength);
                _tipMarker = tipGo.transform;
            }

            if (_kind == Kind.DarkHeart)
            {
                // lunge VFX, see LungeFx
                _lungeFx = LungeFx.Create(_root.transform, layer);
            }

            // A 2D source (spatialBlend 0) on _root, routed to the host's mixer group when the
            // host has an AudioSource.
            _aud = _root.AddComponent<AudioSource>();
            _aud.playOnAwake = false;
            _aud.spatialBlend = 0f;
            var src = host.GetComponent<AudioSource>();
            if (src != null) _aud.outputAudioMixerGroup = src.outputAudioMixerGroup;

            // second voice channel so hit sounds overlap the swing sounds
            _aud2 = _root.AddComponent<AudioSource>();
            // Shares _aud's mixer group; PlayDH sends hit clips here so their pitch setting does
            // not land on _aud.
            _aud2.playOnAwake = false;
            _aud2.spatialBlend = 0f;
            _aud2.outputAudioMixerGroup = _aud.outputAudioMixerGroup;

            // The HUD is created under _root, so it hides and shows with the rest of the melee
            // view.
            _hud = GunHud.Create(_root.transform, layer, "\xADFC\xAC11 \xBBB4\xAE30");
            // Logs one summary of the setup: variation, alt flag, kind, layer, model source, arm
            // half length, snap sound and source material.
            Plugin.Log.LogInfo("[" + resKey + "] Roblox 근접 무기 부착: variation=" + _variation +
                ", alt=" + (_nailgun != null && _nailgun.altVersion) + ", 무기=" + _kind +
                ", layer=" + layer +
                ", model=" + (_kind == Kind.Fists ? "없음(주먹)" : (_usingObj ? "OBJ" : "placeholder")) + ", armHalfLen=" + _armHalfLen +
                ", snapSound=" + DescribeObj(_nailgun != null ? _nailgun.snapSound : null) +
                ", sourceMat=" + (mat != null ? mat.name + "/" + mat.shader.name : "null"));
            // Created after _root is fully built; ApplyVisibility calls its Apply and Update calls
            // its Tick.
            _hider = new HostHider(_host, _root.transform);
            _ready = true;
            _drawStart = Time.time;
            // The first visibility pass runs only once everything it toggles exists.
            ApplyVisibility(IsActive());

            // draw sound
            if (_kind == Kind.DarkHeart && IsActive()) PlayDH("draw", 0.55f, 0.97f, 1.03f);
        }

        /// <summary>
        /// Tells a real null, a destroyed Unity object and a live one apart for log text.
        /// </summary>
        static string DescribeObj(object o)
        {
            if (o == null) return "null";
            var u = o as Object;
            // A destroyed UnityEngine.Object still has a reference but compares equal to null
            // through Unity's overloaded ==; the object cast checks the raw reference.
            if ((object)u != null && u == null) return "destroyed"; // Unity fake null
            return o.GetType().Name + (u != null ? ":" + u.name : "");
        }

        /// <summary>
        /// Only the OBJ path calls this, and Fists never build a weapon, so any kind other than
        /// BanHammer reads the Darkheart config.
        /// </summary>
        void GetObjFrame(out Vector3 grip, out Vector3 rot, out float scale)
        {
            var p = Plugin.Instance;
            if (_kind == Kind.BanHammer)
            {
                grip  = new Vector3(p.BHObjGripX.Value, p.BHObjGripY.Value, p.BHObjGripZ.Value);
                rot   = new Vector3(p.BHObjRotX.Value, p.BHObjRotY.Value, p.BHObjRotZ.Value);
                scale = p.BHObjScale.Value;
            }
            else
            {
                grip  = new Vector3(p.DHObjGripX.Value, p.DHObjGripY.Value, p.DHObjGripZ.Value);
                rot   = new Vector3(p.DHObjRotX.Value, p.DHObjRotY.Value, p.DHObjRotZ.Value);
                scale = p.DHObjScale.Value;
            }
        }

        /// <summary>
        /// Solid-colour material built from the host's source material, used for each placeholder
        /// part.
        /// </summary>
        Material Mat(Color c, string name) { return ViewAnim.MakeMaterial(_sourceMat, Texture2D.whiteTexture, c, name); }

        // Placeholder when no OBJ is available. The model points along local +Z.
        // Returns the head distance from the grip so weapon-tip effects still have a socket.
        float BuildPlaceholder(Transform parent)
        {
            var p = Plugin.Instance;
            Mesh mesh;
            float length;
            Material[] mats;

            // Boxes are given as centre and size along +Z, and the last argument is the submesh
            // index into mats: 0 blade, 1 guard and trim, 2 handle.
            if (_kind == Kind.DarkHeart)
            {
                // slim knight sword along forward: handle at the grip, cross-guard, blade
                var b = new BlockMeshBuilder(3);
                b.AddBox(new Vector3(0f, 0f, 0f), new Vector3(0.22f, 0.22f, 0.9f), 2);              // handle
                b.AddBox(new Vector3(0f, 0f, -0.55f), new Vector3(0.32f, 0.32f, 0.2f), 1);           // pommel
                b.AddBox(new Vector3(0f, 0f, 0.52f), new Vector3(1.1f, 0.2f, 0.16f), 1);             // cross guard
                b.AddBox(new Vector3(0f, 0f, 2.3f), new Vector3(0.38f, 0.08f, 3.4f), 0);             // blade
                b.AddBox(new Vector3(0f, 0f, 4.12f), new Vector3(0.22f, 0.08f, 0.24f), 0);           // blade tip
                b.AddBox(new Vector3(0f, 0f, 2.1f), new Vector3(0.1f, 0.1f, 2.8f), 1);               // fuller line
                // The blade tip box ends at 4.12 + 0.12 = 4.24, close to the reported length of
                // 4.2.
                length = 4.2f;
                mats = new[] { Mat(p.DHBladeColor.Value, "RobloxDarkheartBlade"), Mat(p.DHGuardColor.Value, "RobloxDarkheartGuard"), Mat(p.DHHandleColor.Value, "RobloxDarkheartHandle") };
                mesh = b.Build("RobloxMelee_" + _kind);
            }
            else
            {
                // ban hammer: thin post along forward, big head at forward (nose), plates above & below
                var b = new BlockMeshBuilder(3);
                // The head body is centred at 3.75 with depth 1.2, so its front face is at 4.35,
                // close to the reported length of 4.4.
                b.AddBox(new Vector3(0f, 0f, 1.3f), new Vector3(0.24f, 0.24f, 3.8f), 2);             // handle post
                b.AddBox(new Vector3(0f, 0f, -0.7f), new Vector3(0.34f, 0.34f, 0.2f), 1);            // pommel
                b.AddBox(new Vector3(0f, 0f, 3.75f), new Vector3(1.1f, 2.4f, 1.2f), 0);              // head body
                b.AddBox(new Vector3(0f, 1.25f, 3.75f), new Vector3(1.2f, 0.14f, 1.3f), 1);          // top plate
                b.AddBox(new Vector3(0f, -1.25f, 3.75f), new Vector3(1.2f, 0.14f, 1.3f), 1);         // bottom plate
                length = 4.4f;
                mats = new[] { Mat(p.BHHeadColor.Value, "RobloxBanHammerHead"), Mat(p.BHTrimColor.Value, "RobloxBanHammerTrim"), Mat(p.BHHandleColor.Value, "RobloxBanHammerHandle") };
                mesh = b.Build("RobloxMelee_" + _kind);
            }

            var go = new GameObject("Placeholder");
            go.layer = _layer;
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Shadows are off so the held weapon casts and receives none.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.sharedMaterials = mats;
            return length;
        }

        /// <summary>
        /// EnsureExists runs before the _ready check, so it happens even for an instance that has
        /// not been initialized; after that the order is hider tick, visibility, input, hits,
        /// delayed sound, then the left-arm factors.
        /// </summary>
        void Update()
        {
            RobloxModeRunner.EnsureExists();
            if (!_ready) return;

            bool active = IsActive();
            if (_hider != null) _hider.Tick();
            ApplyVisibility(active);
            if (!active)
            {
                // While the mode is off, the shared statics are cleared every frame and no input
                // or hit logic runs.
                if (Active == this) Active = null;
                LeftJabK = 0f;
                LeftArmAwayK = 0f;
                return;
            }
            Active = this;

            HandleInput();
            UpdateHits();
            // Plays the Darkheart swing clip queued by StartSwing once its delay has passed.
            if (_pendingSwingSound > 0f && Time.time >= _pendingSwingSound)
            {
                _pendingSwingSound = -1f;
                PlayDH("swing", 0.6f, 0.93f, 1.08f);
            }

            // The left jab spans FJabTime*2, the same as a right jab's _swingTime; with FJabTime
            // 0.25 it lasts 0.5 s.
            float lp = (Time.time - _leftJabStart) / Mathf.Max(0.05f, Plugin.Instance.FJabTime.Value * 2f);
            LeftJabK = _kind == Kind.Fists ? ViewAnim.PunchCurve(lp, 0.3f, 0.5f) : 0f;

            // Fists never count as an action here, so they never lower the left arm.
            if (_kind != Kind.Fists && (Swinging || Releasing || Lunging || _charging)) _lastActionTime = Time.time;
            var p = Plugin.Instance;
            bool awayNow = p.MLowerLeftArm.Value && (Time.time - _lastActionTime) < p.MLeftArmHold.Value;
            // MoveTowards with deltaTime/0.12 moves the factor by at most that much per frame, so
            // 0 to 1 takes 0.12 s.
            LeftArmAwayK = Mathf.MoveTowards(LeftArmAwayK, awayNow ? 1f : 0f, Time.deltaTime / 0.12f);
        }

        static GunControl GC() { return MonoSingleton<GunControl>.Instance; }

        /// <summary>
        /// With a start of -10 these are false at launch, because the elapsed time is already over
        /// 10 s.
        /// </summary>
        bool Swinging { get { return Time.time - _swingStart < _swingTime; } }
        bool Releasing { get { return Time.time - _releaseStart < _releaseTime; } }
        /// <summary>
        /// Reads DHLungeTime live, so changing the config changes an ongoing lunge window.
        /// </summary>
        bool Lunging { get { return Time.time - _lungeStart < Plugin.Instance.DHLungeTime.Value; } }

        /// <summary>
        /// Not clamped: below 1 while the lunge animation plays, and above 1 afterwards and before
        /// the first lunge for lunge times under 5.88 s.
        /// </summary>
        float LungeAnimT
        {
            get
            {
                return (Time.time - _lungeStart) / Mathf.Max(
                    0.05f, Plugin.Instance.DHLungeTime.Value * SwordLungeAnimScale);
            }
        }

        /// <summary>
        /// Ignores input while paused, during the first 60% of the draw, while GunControl is not
        /// activated and when no InputManager exists.
        /// </summary>
        void HandleInput()
        {
            var p = Plugin.Instance;
            if (Time.timeScale <= 0f) return;
            if (Time.time - _drawStart < p.MDrawDuration.Value * 0.6f) return;

            var gc = GC();
            if (gc != null && !gc.activated) return;

            var im = MonoSingleton<InputManager>.Instance;
            if (im == null) return;

            bool primary = im.InputSource.Fire1.IsPressed;
            bool altHeld = im.InputSource.Fire2.IsPressed;
            bool altDown = im.InputSource.Fire2.WasPerformedThisFrame;

            if (_kind == Kind.DarkHeart)
            {
                // Alt on the press frame starts a lunge when off cooldown and not already lunging;
                // otherwise a held primary slashes only after the lunge animation has finished.
                if (altDown && Time.time >= _altReadyTime && !Lunging) StartLunge();
                else if (primary && LungeAnimT >= 1f && Time.time >= _nextSwingTime) StartSwing(p.DHSwingTime.Value);
                return;
            }

            if (_kind == Kind.BanHammer)
            {
                if (_charging)
                {
                    // Charge fills over BHChargeTime; with 1 s configured, releasing after 0.5 s
                    // gives a charge of 0.5.
                    _charge = Mathf.Clamp01((Time.time - _chargeStart) / Mathf.Max(0.05f, p.BHChargeTime.Value));
                    if (!altHeld)
                    {
                        _charging = false;
                        _releaseCharge = _charge;
                        _releaseStart = Time.time;
                        _releaseTime = 0.55f;
                        _releaseHitDone = false;
                        // The alt cooldown counts from the end of the 0.55 s release animation.
                        _altReadyTime = Time.time + _releaseTime + p.BHCooldown.Value;
                        // Primary swings are blocked until the release animation ends.
                        _nextSwingTime = Time.time + _releaseTime;
                        PlaySwing(0.7f);
                    }
                }
                else
                {
                    // Alt can begin a charge only when no swing or release is playing and the
                    // cooldown has passed; otherwise a held primary starts a smash.
                    if (altHeld && !Swinging && !Releasing && Time.time >= _altReadyTime)
                    {
                        _charging = true;
                        _chargeStart = Time.time;
                        _charge = 0f;
                    }
                    else if (primary && !Releasing && Time.time >= _nextSwingTime)
                    {
                        StartSwing(p.BHSwingTime.Value);
                    }
                }
                return;
            }

            if (_charging)
            {
                // Same charge and release flow as the hammer, but with FChargeTime, a 0.4 s
                // release and FHeavyCooldown.
                _charge = Mathf.Clamp01((Time.time - _chargeStart) / Mathf.Max(0.05f, p.FChargeTime.Value));
                if (!altHeld)
                {
                    _charging = false;
                    _releaseCharge = _charge;
                    _releaseStart = Time.time;
                    _releaseTime = 0.4f;
                    _releaseHitDone = false;
                    _altReadyTime = Time.time + _releaseTime + p.FHeavyCooldown.Value;
                    _nextSwingTime = Time.time + _releaseTime;
                    PlayPunchSwing(0.85f);
                }
                return;
            }

            // Unlike the hammer, a fist charge may start during a jab, since only Releasing and
            // the cooldown are checked.
            if (altHeld && !Releasing && Time.time >= _altReadyTime) { _charging = true; _chargeStart = Time.time; _charge = 0f; }
            else if (primary && !Releasing && Time.time >= _nextSwingTime)
            {
                // Odd indices start a right jab on the swing timeline lasting 2*cycle, even ones a
                // left jab; the next jab is allowed after one cycle, so with FJabTime 0.25 a right
                // jab at 0 s is followed by a left at 0.25 s while the right is half done.
                float cycle = p.FJabTime.Value;
                _swingIndex++;
                if ((_swingIndex & 1) == 1)
                {
                    _swingStart = Time.time; _swingTime = cycle * 2f; _swingHitDone = false;
                }
                else
                {
                    _leftJabStart = Time.time; _leftHitDone = false;
                }
                _nextSwingTime = Time.time + cycle;
                PlayPunchSwing(1f);
            }
        }

        /// <summary>
        /// Swing time is floored at 0.1 s; Darkheart can start the next slash after 85% of the
        /// swing, the hammer only after 100%, so DHSwingTime 0.4 allows a new slash after 0.34 s.
        /// </summary>
        void StartSwing(float time)
        {
            _swingStart = Time.time;
            _swingTime = Mathf.Max(0.1f, time);
            _swingIndex++;
            _swingHitDone = false;
            _nextSwingTime = Time.time + _swingTime * (_kind == Kind.BanHammer ? 1f : 0.85f);
            // With a custom swing clip it plays 22% into the swing, 0.088 s for a 0.4 s swing;
            // otherwise the snap sound plays at once.
            if (_kind == Kind.DarkHeart && HasDH("swing")) _pendingSwingSound = Time.time + _swingTime * 0.22f;
            else PlaySwing(_kind == Kind.BanHammer ? 0.75f : 1.1f);
        }

        /// <summary>
        /// Returns before changing any state when there is no camera; otherwise it stamps the
        /// lunge, clears the once-per-lunge set, sets the cooldown to lunge time plus lunge
        /// cooldown, and cancels any slash pose.
        /// </summary>
        void StartLunge()
        {
            var p = Plugin.Instance;
            var cam = ViewAnim.CamTransform();
            var nm = MonoSingleton<NewMovement>.Instance;
            if (cam == null) return;

            _lungeStart = Time.time;
            _lungeHit.Clear();
            _altReadyTime = Time.time + p.DHLungeTime.Value + p.DHLungeCooldown.Value;
            _swingStart = -10f;

            if (nm != null)
            {
                Vector3 dir = cam.forward;
                // With DHLungeFlat the launch direction loses its vertical part, falling back to
                // the raw camera forward when looking straight up or down leaves no horizontal
                // part.
                if (p.DHLungeFlat.Value)
                {
                    dir.y = 0f;
                    dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : cam.forward;
                }
                nm.Launch(dir, p.DHLungeSpeed.Value, true);
            }

            // custom lunge clip, else the generic swing sound
            if (!PlayDH("lunge", 0.7f, 0.96f, 1.04f)) PlaySwing(1.4f);
            // The VFX begins only when DHLungeFx is enabled; LateUpdate ticks it every frame
            // either way.
            if (_lungeFx != null && p.DHLungeFx.Value) _lungeFx.Begin();
            Shake(0.2f);
        }

        /// <summary>
        /// Each timed hit is guarded by a done flag reset when its attack starts, and fires once on
        /// the first frame its normalized time passes the matching hit constant.
        /// </summary>
        void UpdateHits()
        {
            var p = Plugin.Instance;

            switch (_kind)
            {
                case Kind.DarkHeart:
                {
                    if (!_swingHitDone && Swinging && SwingT >= SwordHitT)
                    {
                        _swingHitDone = true;
                        // A sphere of DHRadius centred DHReach ahead of the camera, pushing hit
                        // enemies forward with a force of 1500.
                        int hit = HitArea(p.DHReach.Value, p.DHRadius.Value, p.DHDamage.Value, 1500f, p.DHHitter.Value, null);
                        if (hit > 0)
                        {
                            // Healing scales with the number of enemies hit: DHHeal 5 and three
                            // enemies hit gives 15, rounded in Heal.
                            Heal(p.DHHeal.Value * hit);
                            Shake(0.15f);
                            PlayDHHit(p.DHHeal.Value > 0f);
                        }
                    }
                    // Lunge hits are checked every frame of the lunge at a fixed reach of 1.3,
                    // with _lungeHit so each enemy is hit once per lunge.
                    if (Lunging)
                    {
                        int hit = HitArea(1.3f, p.DHRadius.Value, p.DHLungeDamage.Value, 3000f, p.DHHitter.Value, _lungeHit);
                        if (hit > 0) { Heal(p.DHHeal.Value * hit); Shake(0.25f); PlayDHHit(p.DHHeal.Value > 0f); }
                    }
                    break;
                }

                case Kind.BanHammer:
                {
                    if (!_swingHitDone && Swinging && SwingT >= HammerHitT)
                    {
                        _swingHitDone = true;
                        int hit = HitArea(p.BHReach.Value, p.BHRadius.Value, p.BHDamage.Value, 6000f, p.BHHitter.Value, null);
                        // The shake is stronger on a hit, and the impact sound plays whether
                        // anything was hit or not.
                        Shake(hit > 0 ? 0.6f : 0.3f);
                        PlayImpact(0.8f);
                    }
                    if (!_releaseHitDone && Releasing && ReleaseT >= HammerReleaseHitT)
                    {
                        _releaseHitDone = true;
                        // The shockwave uses the charge frozen at release.
                        Shockwave(_releaseCharge);
                    }
                    break;
                }

                case Kind.Fists:
                {
                    if (!_swingHitDone && Swinging && SwingT >= FistJabHitT)
                    {
                        _swingHitDone = true;
                        int j1 = HitArea(p.FReach.Value, p.FRadius.Value, p.FJabDamage.Value, 1200f, p.FHitter.Value, null);
                        if (j1 > 0) Shake(0.1f);
                        PlayPunchHit(j1 > 0, p.FReach.Value + p.FRadius.Value);
                    }
                    // The left jab hits at the same fraction of its 2*FJabTime span as the right;
                    // with FJabTime 0.25 that is 0.14 s in.
                    if (!_leftHitDone && (Time.time - _leftJabStart) >= p.FJabTime.Value * 2f * FistJabHitT)
                    {
                        _leftHitDone = true;
                        int j2 = HitArea(p.FReach.Value, p.FRadius.Value, p.FJabDamage.Value, 1200f, p.FHitter.Value, null);
                        if (j2 > 0) Shake(0.1f);
                        PlayPunchHit(j2 > 0, p.FReach.Value + p.FRadius.Value);
                    }
                    if (!_releaseHitDone && Releasing && ReleaseT >= FistHeavyHitT)
                    {
                        _releaseHitDone = true;
                        // Damage and force scale with the frozen charge; a charge of 0.5 gives the
                        // midpoint damage and a force of 7500.
                        float dmg = Mathf.Lerp(p.FHeavyDamageMin.Value, p.FHeavyDamageMax.Value, _releaseCharge);
                        float reach = p.FReach.Value + 0.3f, radius = p.FRadius.Value * 1.2f;
                        int h = HitArea(reach, radius, dmg, Mathf.Lerp(3000f, 12000f, _releaseCharge), p.FHitter.Value, null);
                        // With FHeavyBreaks, broken objects add to the count, so breaking scenery
                        // alone still gives the hit shake and sound.
                        if (p.FHeavyBreaks.Value) h += BreakArea(reach, radius, dmg);
                        Shake(h > 0 ? 0.3f + 0.5f * _releaseCharge : 0.15f);
                        PlayPunchHit(h > 0, reach + radius);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Clamped to 0..1, with a small floor on the duration so zero never divides.
        /// </summary>
        float SwingT { get { return Mathf.Clamp01((Time.time - _swingStart) / Mathf.Max(0.01f, _swingTime)); } }
        float ReleaseT { get { return Mathf.Clamp01((Time.time - _releaseStart) / Mathf.Max(0.01f, _releaseTime)); } }

        /// <summary>
        /// Returns 0 without a camera; the hit sphere is centred reach units along the camera
        /// forward, and force points the same way.
        /// </summary>
        static int HitArea(float reach, float radius, float damage, float force, string hitter, HashSet<EnemyIdentifier> once)
        {
            var cam = ViewAnim.CamTransform();
            if (cam == null) return 0;
            return HitSphere(cam.position + cam.forward * reach, radius, damage, cam.forward * force, hitter, once);
        }

        /// <summary>Breaks Breakable objects in a sphere in front of the camera and along the crosshair ray.
        /// Unbreakable, precision-only and special-case ones are skipped.</summary>
        static int BreakArea(float reach, float radius, float damage)
        {
            // Returns the number of Breakables broken, 0 without a camera.
            var cam = ViewAnim.CamTransform();
            if (cam == null) return 0;
            // A set, so a Breakable found by both the sphere and the ray is broken once.
            var found = new HashSet<Breakable>();
            Vector3 point = cam.position + cam.forward * reach;
            // Every layer (~0) is searched and trigger colliders are included.
            foreach (var col in Physics.OverlapSphere(point, radius, ~0, QueryTriggerInteraction.Collide))
                AddBreakable(col, found);
            // The ray runs reach + radius, as far as the far edge of the sphere.
            foreach (var hit in Physics.RaycastAll(cam.position, cam.forward, reach + radius, ~0, QueryTriggerInteraction.Collide))
                AddBreakable(hit.collider, found);
            int n = 0;
            foreach (var b in found)
            {
                if (b == null || b.broken || b.unbreakable || b.precisionOnly || b.specialCaseOnly) continue;
                // Breakables flagged knuckleBlasterIgnoreDurability get a damage of 999999; the
                // rest get the punch damage.
                b.Break(b.knuckleBlasterIgnoreDurability ? 999999f : damage);
                n++;
                if (!_breakLogged)
                {
                    _breakLogged = true;
                    Plugin.Log.LogInfo("[Fists] 강펀치로 Breakable 부숨: '" + b.name + "' (weak=" + b.weak +
                        ", durability=" + b.durability + ", damage=" + damage.ToString("F1") + ")");
                }
            }
            return n;
        }

        /// <summary>
        /// Looks for a Breakable on the collider, then on its attached rigidbody, then on its
        /// parents, and adds the first one found.
        /// </summary>
        static void AddBreakable(Collider col, HashSet<Breakable> found)
        {
            if (col == null) return;
            var b = col.GetComponent<Breakable>();
            if (b == null && col.attachedRigidbody != null) b = col.attachedRigidbody.GetComponent<Breakable>();
            if (b == null) b = col.GetComponentInParent<Breakable>();
            if (b != null) found.Add(b);
        }

        /// <summary>
        /// found drops repeat colliders of one enemy within this call, while once drops enemies
        /// already hit in earlier calls; damage lands at the point on the collider bounds nearest
        /// the centre, and the return value counts distinct enemies damaged.
        /// </summary>
        internal static int HitSphere(Vector3 center, float radius, float damage, Vector3 force, string hitter, HashSet<EnemyIdentifier> once = null)
        {
            var gc = GC();
            var found = new HashSet<EnemyIdentifier>();
            int count = 0;
            foreach (var col in Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Collide))
            {
                if (col == null) continue;
                EnemyIdentifier eid = null;
                var idf = col.GetComponent<EnemyIdentifierIdentifier>();
                if (idf != null) eid = idf.eid;
                if (eid == null) eid = col.GetComponentInParent<EnemyIdentifier>();
                // Dead enemies and ones already hit in this call are skipped before the once set
                // is touched.
                if (eid == null || eid.dead || !found.Add(eid)) continue;
                if (once != null && !once.Add(eid)) continue;
                // hitter is set before DeliverDamage so the damage carries that tag.
                eid.hitter = hitter;
                Vector3 point = col.bounds.ClosestPoint(center);
                eid.DeliverDamage(col.gameObject, force, point, damage, false, 0f, gc != null ? gc.currentWeapon : null, false, false);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Rounds to whole health points: 0.4 rounds to 0 and heals nothing, 2.6 heals 3; a dead
        /// player is not healed.
        /// </summary>
        static void Heal(float amount)
        {
            int hp = Mathf.RoundToInt(amount);
            if (hp <= 0) return;
            var nm = MonoSingleton<NewMovement>.Instance;
            if (nm != null && !nm.dead) nm.GetHealth(hp, false, false, true);
        }

        /// <summary>
        /// Returns without a camera; the blast sits on the ground about 2 units ahead, and on top
        /// of the ring sphere the normal smash sphere is also applied, so an enemy inside both
        /// spheres is hit twice.
        /// </summary>
        void Shockwave(float charge)
        {
            var p = Plugin.Instance;
            var cam = ViewAnim.CamTransform();
            if (cam == null) return;

            Vector3 fwd = cam.forward;
            fwd.y = 0f;
            // Looking straight up or down leaves no horizontal forward, so world forward is used.
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            Vector3 origin = cam.position + fwd * 2f;

            // ground-anchored blast near the hammer strike
            Vector3 center = origin + Vector3.down * 1.5f;
            RaycastHit gh;
            // Snaps to environment ground found within 8 units below; otherwise the blast stays
            // 1.5 units under the origin.
            if (Physics.Raycast(origin, Vector3.down, out gh, 8f, LayerMaskDefaults.Get(LMD.Environment)))
                center = gh.point;

            float radius = Mathf.Lerp(p.BHWaveRadiusMin.Value, p.BHWaveRadiusMax.Value, charge);
            float dmg = Mathf.Lerp(p.BHWaveDamageMin.Value, p.BHWaveDamageMax.Value, charge);
            // Radius and damage lerp from min to max with the charge, and the upward force goes
            // from 4000 to 15000.
            int hit = HitSphere(center, radius, dmg, Vector3.up * Mathf.Lerp(4000f, 15000f, charge), p.BHHitter.Value, null);
            // and whatever the hammer head can still reach in front
            hit += HitArea(p.BHReach.Value, p.BHRadius.Value, p.BHDamage.Value, 6000f, p.BHHitter.Value, null);

            // The visual ring uses the same centre and radius as the damage sphere.
            ShockwaveRing.Spawn(center, radius, _sourceMat, p.BHWaveColor.Value);
            Shake(0.5f + charge * 1.2f);
            PlayImpact(Mathf.Lerp(0.8f, 0.5f, charge));
            Plugin.Log.LogInfo("밴 해머 충격파: charge=" + charge.ToString("F2") + ", radius=" + radius.ToString("F1") +
                ", dmg=" + dmg.ToString("F1") + ", hit=" + hit + ", point=" + center);
        }

        /// <summary>
        /// Plays the nailgun's snap sound at volume 0.5 with up to 7% pitch variation either way;
        /// without a nailgun nothing plays.
        /// </summary>
        void PlaySwing(float pitch)
        {
            PlaySound(_nailgun != null ? _nailgun.snapSound : null, 0.5f, pitch * UnityEngine.Random.Range(0.93f, 1.07f));
        }

        // ---------------- Darkheart sound pack (Weapons/NailGun/Attractor/Sounds/) ----------------

        static Dictionary<string, List<AudioClip>> _dhSounds;

        /// <summary>
        /// Loaded on first use and kept in a static field for every instance, even when empty; the
        /// keys looked up are draw, swing, lunge, hit and heal.
        /// </summary>
        static Dictionary<string, List<AudioClip>> DHSoundMap()
        {
            if (_dhSounds == null)
            {
                string dir = Path.Combine(Path.Combine(Path.Combine(Path.Combine(Plugin.PluginDir, "Weapons"), "NailGun"), "Attractor"), "Sounds");
                _dhSounds = WavLoader.LoadFolder(dir);
                var sb = new StringBuilder();
                foreach (var kv in _dhSounds) sb.Append(kv.Key).Append('×').Append(kv.Value.Count).Append(' ');
                Plugin.Log.LogInfo("다크하트 소리: " + dir + " → " + (sb.Length > 0 ? sb.ToString() : "없음 (예전 소리 사용)"));
            }
            return _dhSounds;
        }

        /// <summary>
        /// True only when DHSounds is on and the key has at least one clip; StartSwing uses it to
        /// choose a delayed clip over the snap sound.
        /// </summary>
        static bool HasDH(string key)
        {
            List<AudioClip> l;
            return Plugin.Instance.DHSounds.Value && DHSoundMap().TryGetValue(key, out l) && l.Count > 0;
        }

        /// <summary>Plays a custom Darkheart clip. Returns false when there isn't one (caller falls back).</summary>
        bool PlayDH(string key, float volume, float pitchMin, float pitchMax, bool second = false)
        {
            // Picks one clip at random from the key's list, sets the chosen source's pitch within
            // the range, and scales volume by DHSoundVolume.
            if (!Plugin.Instance.DHSounds.Value) return false;
            List<AudioClip> list;
            if (!DHSoundMap().TryGetValue(key, out list) || list.Count == 0) return false;
            var src = second && _aud2 != null ? _aud2 : _aud;
            if (src == null) return false;
            src.pitch = UnityEngine.Random.Range(pitchMin, pitchMax);
            src.PlayOneShot(list[UnityEngine.Random.Range(0, list.Count)],
                volume * Plugin.Instance.DHSoundVolume.Value);
            return true;
        }

        /// <summary>
        /// Time of the last heal clip; PlayDHHit waits 0.25 s between them.
        /// </summary>
        float _lastHealSound = -10f;

        /// <summary>Hit clip plus a heal clip when healing (rate-limited so several hits
        /// don't stack healing sounds at once).</summary>
        void PlayDHHit(bool healed)
        {
            // No heal clip plays unless a custom hit clip played first.
            if (!PlayDH("hit", 0.75f, 0.92f, 1.06f, true)) return; // no custom hit clip
            if (healed && Time.time - _lastHealSound > 0.25f)
            {
                _lastHealSound = Time.time;
                PlayDH("heal", 0.4f, 0.98f, 1.02f);
            }
        }

        // ---------------- Fists: sounds and hit effects borrowed from the game's Punch ----------------
        // The Punch comes from the active Roblox arm if it has one, otherwise from the scene;
        // its swing clip and normalHit / heavyHit prefabs are reused.

        Punch _punchRef;
        /// <summary>
        /// Makes the Punch sound details below log once per instance.
        /// </summary>
        bool _punchSoundLogged;

        /// <summary>
        /// Prefers the active Roblox arm's Punch on every call; otherwise it caches the first Punch
        /// in the scene, searching again while none has been found.
        /// </summary>
        Punch PunchForSound()
        {
            var ra = RobloxArm.ActiveArm;
            if (ra != null && ra.PunchRef != null) return ra.PunchRef;
            if (_punchRef == null) _punchRef = FindObjectOfType<Punch>();
            return _punchRef;
        }

        void PlayPunchSwing(float pitchMul)
        {
            var punch = PunchForSound();
            // Reads the Punch's private aud field through Harmony's Traverse to reuse its swing
            // clip and volume.
            var punchAud = punch != null ? Traverse.Create(punch).Field("aud").GetValue<AudioSource>() : null;
            if (!_punchSoundLogged)
            {
                _punchSoundLogged = true;
                Plugin.Log.LogInfo("주먹 소리: punch=" + (punch != null ? punch.name : "없음") +
                    ", aud=" + (punchAud != null && punchAud.clip != null ? punchAud.clip.name : "없음") +
                    ", heavyHit=" + (punch != null && punch.heavyHit != null ? punch.heavyHit.name : "없음") +
                    ", normalHit=" + (punch != null && punch.normalHit != null ? punch.normalHit.name : "없음"));
            }
            // Without a usable Punch clip it falls back to the snap sound at 1.3 times the pitch.
            if (punchAud == null || punchAud.clip == null || _aud == null) { PlaySwing(1.3f * pitchMul); return; }
            // Switches _aud to the Punch's mixer group, which then stays for every later sound on
            // _aud.
            if (punchAud.outputAudioMixerGroup != null) _aud.outputAudioMixerGroup = punchAud.outputAudioMixerGroup;
            _aud.pitch = UnityEngine.Random.Range(0.9f, 1.1f) * pitchMul;
            _aud.PlayOneShot(punchAud.clip, punchAud.volume);
        }

        /// <summary>
        /// An enemy hit spawns heavyHit; a miss spawns normalHit only when environment lies within
        /// range along the crosshair, and otherwise no sound plays; the prefab appears 0.6 units
        /// ahead of the camera.
        /// </summary>
        void PlayPunchHit(bool hitEnemy, float range)
        {
            var punch = PunchForSound();
            var cam = ViewAnim.CamTransform();
            if (punch == null || cam == null) return;
            AudioSource prefab = null;
            Vector3 pos = cam.position + cam.forward * 0.6f;
            if (hitEnemy)
            {
                prefab = punch.heavyHit;
            }
            else
            {
                RaycastHit hit;
                if (Physics.Raycast(cam.position, cam.forward, out hit, range, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                    prefab = punch.normalHit;
            }
            if (prefab != null) Instantiate(prefab, pos, Quaternion.identity);
        }

        /// <summary>
        /// Looks through GunControl's weapons for a Shotgun first, then for any loaded Shotgun
        /// object.
        /// </summary>
        void PlayImpact(float pitch)
        {
            // borrow the shotgun's shoot sound
            Shotgun shotgun = null;
            var gc = GC();
            if (gc != null && gc.allWeapons != null)
                foreach (var w in gc.allWeapons)
                {
                    if (w == null) continue;
                    if ((shotgun = w.GetComponent<Shotgun>()) != null) break;
                }
            if (shotgun == null)
            {
                // FindObjectsOfTypeAll also returns inactive objects, so a shotgun not in use can
                // still lend its sound.
                var all = Resources.FindObjectsOfTypeAll<Shotgun>();
                if (all.Length > 0) shotgun = all[0];
            }
            PlaySound(shotgun != null ? shotgun.shootSound : null, 0.6f, pitch);
        }

        /// <summary>
        /// Accepts an AudioClip, an AudioSource (its clip is played) or a GameObject (instantiated
        /// at the camera, with only the pitch applied); other types play nothing.
        /// </summary>
        void PlaySound(object clipObj, float volume, float pitch)
        {
            if (clipObj == null || _aud == null) return;

            var clip = clipObj as AudioClip;
            if (clip == null && clipObj is AudioSource src) clip = src.clip;

            if (clip != null)
            {
                _aud.pitch = pitch;
                _aud.PlayOneShot(clip, volume);
                return;
            }

            var go = clipObj as GameObject;
            if (go != null)
            {
                var cam = ViewAnim.CamTransform();
                var spawned = Instantiate(go, cam != null ? cam.position : transform.position, Quaternion.identity);
                var se = spawned.GetComponent<AudioSource>();
                if (se != null) se.pitch = pitch;
            }
        }

        /// <summary>
        /// Does nothing when there is no CameraController.
        /// </summary>
        static void Shake(float amount)
        {
            var cc = MonoSingleton<CameraController>.Instance;
            if (cc != null) cc.CameraShake(amount);
        }

        /// <summary>
        /// Builds this frame's right-hand pose from the timestamps set in HandleInput; for the
        /// hammer, charging wins over release, which wins over swing.
        /// </summary>
        internal Pose CurrentPose()
        {
            switch (_kind)
            {
                case Kind.BanHammer:
                {
                    if (_charging)
                    {
                        // The raise eases in over a fixed 0.25 s, not over BHChargeTime, and then
                        // jitters by up to 0.006 times the charge.
                        float k = ViewAnim.EaseOutCubic((Time.time - _chargeStart) / 0.25f);
                        Pose raised = Pose.Lerp(HammerIdle, HammerRaised, k);
                        raised.Hand += UnityEngine.Random.insideUnitSphere * (0.006f * _charge);
                        return raised;
                    }
                    if (Releasing) return Sample(HammerRelease, ReleaseT);
                    if (Swinging) return Sample(HammerSmash, SwingT);
                    return HammerIdle;
                }

                case Kind.DarkHeart:
                {
                    Pose sword;
                    float lt = LungeAnimT;
                    // The lunge pose overrides any slash while LungeAnimT is within 0..1.
                    if (lt >= 0f && lt < 1f) sword = Sample(SwordLungeKeys, lt);
                    else if (Swinging) sword = Sample((_swingIndex & 1) == 1 ? SwordSlashA : SwordSlashB, SwingT);
                    else sword = SwordIdle;
                    // idle breathing
                    float ph = Time.time * 1.6f;
                    // The breathing offsets apply in every sword state, including mid-slash and
                    // mid-lunge.
                    sword.Hand += new Vector3(Mathf.Sin(ph * 0.5f) * 0.004f, Mathf.Sin(ph) * 0.006f, 0f);
                    sword.Wrist += Mathf.Sin(ph * 0.8f) * 2f;
                    sword.Twist += Mathf.Cos(ph * 0.6f) * 2.5f;
                    return sword;
                }

                default:
                {
                    Pose fist;
                    if (_charging)
                    {
                        float k = ViewAnim.EaseOutCubic((Time.time - _chargeStart) / 0.25f);
                        fist = Pose.Lerp(FistIdle, FistPulled, k);
                        // Charging also pulls the fist back by up to (0.02, 0, -0.03) and jitters
                        // it with the charge.
                        fist.Hand += new Vector3(0.02f, 0f, -0.03f) * _charge + UnityEngine.Random.insideUnitSphere * (0.006f * _charge);
                    }
                    else if (Releasing) fist = Sample(FistHeavyKeys, ReleaseT);
                    else if (Swinging) fist = Sample(FistJabKeys, SwingT);
                    else fist = FistIdle;
                    fist.Hand += FistBreath(0f);
                    return fist;
                }
            }
        }

        /// <summary>
        /// Other classes can tell from this whether the left fist pose applies.
        /// </summary>
        internal bool IsFists { get { return _kind == Kind.Fists; } }

        /// <summary>
        /// The phase shifts the sway so the left fist (1.7) does not move in step with the right
        /// (0).
        /// </summary>
        static Vector3 FistBreath(float phase)
        {
            float t = Time.time * 2.4f + phase;
            return new Vector3(Mathf.Sin(t * 0.5f) * 0.006f, Mathf.Sin(t) * 0.008f, 0f);
        }

        /// <summary>
        /// Mirrors a right-hand pose across the vertical centre plane: X position, yaw and roll are
        /// negated, while pitch and Y, Z stay.
        /// </summary>
        static Pose MirrorPose(Pose pose)
        {
            pose.Hand.x = -pose.Hand.x;
            pose.Euler.y = -pose.Euler.y;
            pose.Euler.z = -pose.Euler.z;
            return pose;
        }

        /// <summary>
        /// Uses the same timing as LeftJabK and returns the idle pose outside the jab; Wrist and
        /// Twist are dropped since fists hold nothing.
        /// </summary>
        internal void GetLeftFistPose(out Vector3 hand, out Quaternion rot)
        {
            float t = (Time.time - _leftJabStart) / Mathf.Max(0.05f, Plugin.Instance.FJabTime.Value * 2f);
            Pose pose = t > 0f && t < 1f ? Sample(FistJabKeys, t) : FistIdle;
            pose = MirrorPose(pose);
            pose.Hand += FistBreath(1.7f);
            hand = pose.Hand;
            rot = Quaternion.Euler(pose.Euler);
        }

        /// <summary>
        /// Runs after every Update, so the pose reflects timestamps set this frame; it stops early
        /// while _root is hidden (mode off) or no arm exists.
        /// </summary>
        void LateUpdate()
        {
            if (!_ready || _root == null || !_root.activeSelf || _armObj == null) return;

            var p = Plugin.Instance;
            var cam = ViewAnim.CamTransform();
            if (cam == null) return;

            // drawK scales the draw offsets below: down 0.35 and back 0.1 on the hand, and 40
            // degrees of pitch.
            float drawK = ViewAnim.DrawK((Time.time - _drawStart) / Mathf.Max(0.01f, p.MDrawDuration.Value));

            Pose pose = CurrentPose();

            Vector3 swayPos; Quaternion swayRot;
            ViewAnim.GetLookSway(out swayPos, out swayRot);
            // Layers camera bob, look sway and the draw offset on top of the sampled hand
            // position.
            Vector3 relPos = pose.Hand + ViewAnim.Bob + swayPos + new Vector3(0f, -0.35f, -0.1f) * drawK;
            Quaternion relRot = swayRot * Quaternion.Euler(pose.Euler) * Quaternion.Euler(40f * drawK, 0f, 0f);

            // PWorldPerStud converts stud units to world units for both the hand position and the
            // arm length.
            float scale = p.PWorldPerStud.Value;
            ViewAnim.PlaceArmByHand(_armObj.transform, cam, relPos, relRot, _armHalfLen * scale, scale);

            if (_holder != null)
            {
                float s = _kind == Kind.BanHammer ? p.BHScale.Value : p.DHScale.Value;
                var h = _holder.transform;
                // The holder sits at the arm's lower end (-_armHalfLen on Y), moved in by
                // MGripInset, and turns by the pose's Wrist and Twist.
                h.localPosition = new Vector3(0f, -_armHalfLen + p.MGripInset.Value, 0f);
                h.localRotation = Quaternion.Euler(pose.Wrist, pose.Twist, 0f);
                h.localScale = Vector3.one * s;
            }

            if (_lungeFx != null)
            {
                float lt = LungeAnimT;
                // The flash shows only between 0.1 and 0.62 of the lunge animation, around the
                // held thrust.
                bool flash = p.DHLungeFx.Value && lt >= 0.1f && lt < 0.62f;
                // Without a tip marker the effect follows the hand position instead.
                Vector3 tipWorld = _tipMarker != null ? _tipMarker.position : cam.TransformPoint(relPos);
                _lungeFx.Tick(cam, tipWorld, flash);
            }

            UpdateHud(cam);

            // Logs each renderer under _root once per instance, 1.5 s after the draw starts.
            if (!_diagLogged && Time.time - _drawStart > 1.5f)
            {
                _diagLogged = true;
                var diag = new StringBuilder();
                foreach (var r in _root.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers that carry a TextMesh are left out of the list.
                    if (r is MeshRenderer && r.GetComponent<TextMesh>() != null) continue;
                    diag.Append("[").Append(r.name).Append(" active=").Append(r.gameObject.activeInHierarchy)
                        .Append(" layer=").Append(r.gameObject.layer)
                        .Append(" boundsCam=").Append(cam.InverseTransformPoint(r.bounds.center))
                        .Append(" size=").Append(r.bounds.size).Append("] ");
                }
                Plugin.Log.LogInfo("[" + _variantKey + "] 근접 무기 진단: kind=" + _kind + ", " + diag.ToString());
            }
        }

        /// <summary>
        /// The remaining alt cooldown comes from _altReadyTime and is shown with one decimal, such
        /// as 1.3s; the charge bar replaces it while charging.
        /// </summary>
        string BuildHudState()
        {
            float cd = _altReadyTime - Time.time;
            switch (_kind)
            {
                case Kind.BanHammer:
                    if (_charging) return ChargeBar("SLAM", _charge);
                    return cd > 0f ? "SLAM " + cd.ToString("F1") + "s" : "SLAM READY";
                case Kind.DarkHeart:
                    if (Lunging) return "LUNGE >>>";
                    return cd > 0f ? "LUNGE " + cd.ToString("F1") + "s" : "LUNGE READY";
                default:
                    if (_charging) return ChargeBar("HEAVY", _charge);
                    return cd > 0f ? "HEAVY " + cd.ToString("F1") + "s" : "HEAVY READY";
            }
        }

        /// <summary>
        /// Five slots filled by rounding k*5; Mathf.RoundToInt rounds halves to even, so 0.5 gives
        /// [##---] and 0.7 gives [####-].
        /// </summary>
        static string ChargeBar(string name, float k)
        {
            var sb = new StringBuilder(name).Append(" [");
            int filled = Mathf.RoundToInt(k * 5f);
            for (int i = 0; i < 5; i++) sb.Append(i < filled ? '#' : '-');
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Shows or hides the HUD from MHud each frame, and when shown places it 0.12 units above
        /// the arm's lower end along the camera's up.
        /// </summary>
        void UpdateHud(Transform cam)
        {
            if (_hud == null) return;
            var p = Plugin.Instance;
            bool vis = p.MHud.Value;
            _hud.SetVisible(vis);
            if (!vis) return;
            // grip position = weapon base, hovering just above it
            Vector3 basePos = _armObj.transform.TransformPoint(new Vector3(0f, -_armHalfLen, 0f)) + cam.up * 0.12f;
            // The clamp keeps any variation value inside the three titles.
            int idx = Mathf.Clamp(_variation, 0, Titles.Length - 1);
            _hud.Update(cam, basePos, p.MHudSize.Value, Titles[idx], TitleColors[idx], BuildHudState());
        }

        /// <summary>
        /// Destroying _root removes the arm, weapon, audio sources and HUD built in Init.
        /// </summary>
        void OnDestroy()
        {
            if (Active == this) Active = null;
            if (_root != null) Destroy(_root);
        }

        /// <summary>
        /// Static, so the hierarchy dump happens once per key for the whole session, across
        /// instances.
        /// </summary>
        static readonly HashSet<string> Dumped = new HashSet<string>();

        // ================= optional diagnostic dump =================

        static void DumpHierarchy(Behaviour host, string variantKey)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== " + host.GetType().Name + " 계층 덤프: '" + host.gameObject.name + "' variant=" + variantKey);
            DumpNode(host.transform, 0, sb);
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Lists each transform's components and layer, indented by depth; the depth &gt; 3 stop
        /// covers the host plus three levels below it.
        /// </summary>
        static void DumpNode(Transform t, int depth, StringBuilder sb)
        {
            if (depth > 3) return;
            sb.Append(' ', depth * 2).Append("- ").Append(t.name).Append(" [");
            foreach (var c in t.GetComponents<Component>()) if (c != null) sb.Append(c.GetType().Name).Append(' ');
            sb.Append("] layer=").Append(t.gameObject.layer).AppendLine();
            for (int i = 0; i < t.childCount; i++) DumpNode(t.GetChild(i), depth + 1, sb);
        }
    }
}
