/*
 * Replaces a Punch arm's blast with a jetpack. JetpackArm attaches to the Punch object, builds
 * side packs, two flame pairs and a point light on the given block, and sizes the flames each
 * frame from a dash timer, the motor's busy state and random flicker. OnPunchStart launches the
 * player along the camera direction, with a cooldown. A Harmony prefix on Punch.BlastCheck sends a
 * held button to JetpackMotor, a component created on demand on the player. JetpackMotor rises for
 * a configured time, then forces downward velocity each physics step until grounded or 2.5 s have
 * passed, and on a grounded landing damages, breaks and marks the area.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// 제트팩 켠 팔 (너클블래스터 대체). 팔 양옆의 팩에서 불꽃이 분출하고, 뿜는 세기가 랜덤으로 흔들린다.
    /// 좌클릭 = 전방 대시(땅에서는 낮게),
    /// 길게 누르면 로켓슬램(위로 솟구쳤다가 바로 아래로 내리꽂아 착지 지점 폭발).
    /// </summary>
    internal class JetpackArm : MonoBehaviour
    {
        private Punch _punch;
        private RobloxArm _arm;
        private readonly List<Transform> _flames = new List<Transform>();
        private readonly List<Transform> _flameCores = new List<Transform>();
        private Light _light;
        /// <summary>
        /// Starting at -10 means neither a burst nor a cooldown is active before the first dash.
        /// </summary>
        private float _burstUntil = -10f;
        private float _nextDash = -10f;
        /// <summary>
        /// Static, and set by every Build, so the most recently attached arm supplies the material
        /// that JetpackMotor.Land passes to ShockwaveRing.
        /// </summary>
        internal static Material SourceMat;

        internal static void Attach(Punch punch, RobloxArm arm, Transform block, Material sourceMat, int layer)
        {
            // Refuses to attach twice to the same Punch object.
            if (punch == null || block == null || punch.GetComponent<JetpackArm>() != null) return;
            var ja = punch.gameObject.AddComponent<JetpackArm>();
            ja._punch = punch;
            ja._arm = arm;
            ja.Build(block, sourceMat, layer);
            Plugin.Log.LogInfo("제트팩 팔 부착 (너클블래스터 대체): " + punch.gameObject.name);
        }

        private void Build(Transform block, Material sourceMat, int layer)
        {
            SourceMat = sourceMat;
            var tex = Texture2D.whiteTexture;
            var metal = ViewAnim.MakeMaterial(sourceMat, tex, new Color(0.42f, 0.44f, 0.48f, 1f), "RobloxJetpackMetal");
            var red = ViewAnim.MakeMaterial(sourceMat, tex, new Color(0.85f, 0.12f, 0.10f, 1f), "RobloxJetpackRed");
            var flame = ViewAnim.MakeMaterial(sourceMat, tex, new Color(1f, 0.45f, 0.05f, 1f), "RobloxJetpackFire");
            var core = ViewAnim.MakeMaterial(sourceMat, tex, new Color(1f, 0.93f, 0.55f, 1f), "RobloxJetpackCore");
            // 불꽃 재질에 emission (속성이 있는 셰이더에서만)
            foreach (var m in new[] { flame, core })
            {
                // Each emission setting is applied only when the shader has that property.
                if (m.HasProperty("_EmissiveTex"))
                    m.SetTexture("_EmissiveTex", Texture2D.whiteTexture); // 백색 텍스처를 곱해서 원래 색 유지
                m.EnableKeyword("EMISSIVE");
                if (m.HasProperty("_EmissiveColor"))
                    m.SetColor("_EmissiveColor", m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white);
                if (m.HasProperty("_EmissiveIntensity")) m.SetFloat("_EmissiveIntensity", 2f);
            }

            // 팩 본체 (팔 양옆)
            var b = new BlockMeshBuilder(2);
            // Packs are mirrored at x = ±0.66. Submesh 0 takes metal and submesh 1 takes red,
            // matching the material array set below.
            foreach (float side in new[] { -1f, 1f })
            {
                b.AddBox(new Vector3(side * 0.66f, 0.25f, 0f), new Vector3(0.32f, 1.00f, 0.55f), 0);
                b.AddBox(new Vector3(side * 0.66f, -0.05f, 0f), new Vector3(0.36f, 0.12f, 0.6f), 1);   // 밴드
                b.AddBox(new Vector3(side * 0.66f, 0.82f, 0f), new Vector3(0.24f, 0.16f, 0.4f), 0);    // 머리
            }
            ViewAnim.MakeMeshObject("JetpackBody", block, layer, b.Build("RobloxJetpack"), metal)
                .GetComponent<MeshRenderer>().sharedMaterials = new[] { metal, red };

            var fb = new BlockMeshBuilder(1);
            // A unit cube raised by half its height puts its base at the local origin, so scaling
            // y in LateUpdate stretches the flame upward from y = 0.9 without moving its base.
            fb.AddBox(new Vector3(0f, 0.5f, 0f), Vector3.one, 0);
            var flameMesh = fb.Build("RobloxJetFlame");
            foreach (float side in new[] { -1f, 1f })
            {
                var f = ViewAnim.MakeMeshObject("Flame", block, layer, flameMesh, flame);
                f.transform.localPosition = new Vector3(side * 0.66f, 0.9f, 0f);
                _flames.Add(f.transform);
                var c = ViewAnim.MakeMeshObject("FlameCore", block, layer, flameMesh, core);
                c.transform.localPosition = new Vector3(side * 0.66f, 0.9f, 0f);
                _flameCores.Add(c.transform);
            }

            var lgo = new GameObject("JetLight");
            lgo.layer = layer;
            lgo.transform.SetParent(block, false);
            lgo.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            _light = lgo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.55f, 0.15f);
            _light.range = 2f;
            // The light starts dark; LateUpdate sets its intensity every frame.
            _light.intensity = 0f;
        }

        /// 좌클릭 전방 대시
        internal void OnPunchStart()
        {
            var plugin = Plugin.Instance;
            if (!plugin.JetEnabled.Value || Time.time < _nextDash) return;
            var nm = MonoSingleton<NewMovement>.Instance;
            var camT = ViewAnim.CamTransform();
            if (nm == null || camT == null || nm.dead) return;
            var motor = JetpackMotor.Get(nm);
            // No dashes while a rocket slam is running.
            if (motor.Busy) return;
            var fwd = camT.forward;
            if (nm.gc != null && nm.gc.onGround) // 땅에서는 낮게
            {
                // On the ground, downward aim is removed and upward aim is halved. For example,
                // forward (0.6, -0.8, 0) becomes (1, 0, 0). Aiming straight down would leave a
                // zero vector, so the raw forward is used instead.
                fwd.y = Mathf.Max(0f, fwd.y) * 0.5f;
                fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : camT.forward;
            }
            nm.Launch(fwd, plugin.JetDashSpeed.Value, true);
            _nextDash = Time.time + plugin.JetDashCooldown.Value;
            // 0.35 s must match the divisor in LateUpdate, so the burst fades from 1 over exactly
            // this window.
            _burstUntil = Time.time + 0.35f;
            motor.PlaySound("dash", 0.7f);
            var cc = MonoSingleton<CameraController>.Instance;
            if (cc != null) cc.CameraShake(0.25f);
        }

        /// BlastCheck patch: 누르는 동안이면 작렬 대신 로켓슬램 시작하고 false
        internal bool OnBlastCheck()
        {
            if (!Plugin.Instance.JetEnabled.Value) return true;
            // Reads Punch's private fields by name through Traverse. Returning true lets the
            // original BlastCheck run when the jetpack is off or the button is not held.
            var held = Traverse.Create(_punch).Field("heldAction").GetValue<InputAction>();
            if (held == null || !held.IsPressed()) return true;
            Traverse.Create(_punch).Field("holdingInput").SetValue(false);
            var nm = MonoSingleton<NewMovement>.Instance;
            if (nm != null && !nm.dead) JetpackMotor.Get(nm).StartRocketSlam();
            // Returning false from the prefix skips the original BlastCheck.
            return false;
        }

        private void LateUpdate()
        {
            var nm = MonoSingleton<NewMovement>.Instance;
            var motor = nm != null ? nm.GetComponent<JetpackMotor>() : null;
            // The idle burst is 0.12; after a dash it fades linearly from 1. For example, 0.1 s
            // after a dash, 0.25 / 0.35 ≈ 0.71, so total ≈ 0.75 × flicker.
            float burst = 0.12f;
            if (Time.time < _burstUntil)
                burst = Mathf.Max(burst, (_burstUntil - Time.time) / 0.35f);
            if (motor != null && motor.Busy) burst = 1f;
            float flicker = Random.Range(0.8f, 1.2f); // 분출 세기 랜덤
            float total = (0.15f + 0.85f * burst) * flicker;
            // Build adds flames and cores in pairs, so both lists have the same count.
            for (int i = 0; i < _flames.Count; i++)
            {
                _flames[i].localScale = new Vector3(0.22f, total, 0.36f);
                _flameCores[i].localScale = new Vector3(0.12f, total * 0.6f, 0.2f);
            }
            // When idle, the intensity is about 0.3 + 2.5 × 0.12 × flicker ≈ 0.6; while busy it
            // reaches up to 3.3.
            if (_light != null) _light.intensity = 0.3f + 2.5f * burst * flicker;
        }
    }

    /// <summary>
    /// 로켓슬램: 제트팩으로 솟구쳐 올랐다가 아래로 내리꽂아 착지 지점에서 폭발.
    /// 움직임은 NewMovement.Launch와 물리만 쓴다 — 카메라 동결/변경 없음.
    /// 단계: 상승 → 하강 → 착지 폭발.
    /// </summary>
    [DefaultExecutionOrder(500)]
    internal class JetpackMotor : MonoBehaviour
    {
        private NewMovement _nm;
        private Phase _phase = Phase.None;
        private float _phaseStart;
        private AudioSource _aud;
        /// <summary>
        /// Static, so the sound folder is loaded once, on the first PlaySound call, and shared by
        /// every motor.
        /// </summary>
        private static Dictionary<string, List<AudioClip>> _sounds;

        internal bool Busy => _phase != Phase.None;
        /// <summary>
        /// Static so the arm pose code can read it without a motor reference; Stop resets it to 0.
        /// </summary>
        internal static int ArmPhase { get; private set; } // 1=상승 2=하강 (팔 포즈용)

        internal static JetpackMotor Get(NewMovement nm)
        {
            // The first call adds the motor and a non-spatial AudioSource; later calls return the
            // existing component. Only this path sets _nm, and FixedUpdate does nothing while _nm
            // is null.
            var m = nm.GetComponent<JetpackMotor>();
            if (m == null)
            {
                m = nm.gameObject.AddComponent<JetpackMotor>();
                m._nm = nm;
                m._aud = nm.gameObject.AddComponent<AudioSource>();
                m._aud.playOnAwake = false;
                m._aud.spatialBlend = 0f;
            }
            return m;
        }

        internal void PlaySound(string key, float volume)
        {
            if (_sounds == null)
            {
                string dir = System.IO.Path.Combine(System.IO.Path.Combine(
                    System.IO.Path.Combine(Plugin.PluginDir, "Weapons"), "Jetpack"), "Sounds");
                _sounds = WavLoader.LoadFolder(dir);
                Plugin.Log.LogInfo($"제트팩 소리: {dir} → {_sounds.Count}종");
            }
            // A missing key or an empty clip list plays nothing.
            if (_aud == null || !_sounds.TryGetValue(key, out var clips) || clips.Count == 0) return;
            _aud.pitch = Random.Range(0.95f, 1.05f);
            _aud.PlayOneShot(clips[Random.Range(0, clips.Count)], volume);
        }

        internal void StartRocketSlam()
        {
            // A slam already in progress cannot be restarted.
            if (Busy) return;
            var plugin = Plugin.Instance;
            _phase = Phase.Up;
            _phaseStart = Time.time;
            ArmPhase = 1;
            _nm.Launch(Vector3.up, plugin.JetUpSpeed.Value, true);
            PlaySound("boost", 0.75f);
            var cc = MonoSingleton<CameraController>.Instance;
            if (cc != null) cc.CameraShake(0.3f);
        }

        private void FixedUpdate()
        {
            if (_phase == Phase.None || _nm == null) return;
            var plugin = Plugin.Instance;
            // Cancels the slam if the player dies or the mode turns off.
            if (_nm.dead || !ModeManager.IsActive) { Stop(); return; }
            float t = Time.time - _phaseStart;
            var rb = _nm.rb;

            if (_phase == Phase.Up)
            {
                // The rise phase only waits; its upward velocity came from the Launch in
                // StartRocketSlam.
                if (t >= plugin.JetUpTime.Value)
                {
                    _phase = Phase.Slam;
                    _phaseStart = Time.time;
                    ArmPhase = 2;
                    PlaySound("dash", 0.6f);
                }
                return;
            }

            // 하강: 조준 방향으로 조금 나아가며 아래로 꽂는다
            var camT = ViewAnim.CamTransform();
            var fwd = camT != null ? camT.forward : Vector3.forward;
            fwd.y = 0f;
            // Looking straight up or down leaves no horizontal part, so the slam becomes purely
            // vertical.
            fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.zero;
            // Velocity is overwritten on every physics step: 10 units/s horizontally plus the
            // configured downward speed.
            rb.velocity = fwd * 10f + Vector3.down * plugin.JetSlamSpeed.Value;
            bool grounded = _nm.gc != null && _nm.gc.onGround;
            // A ground contact counts only after 0.03 s in the slam phase. After 2.5 s the motor
            // lands anyway, ungrounded, which skips the explosion.
            if ((grounded && t > 0.03f) || t > 2.5f) Land(grounded);
        }

        private void Land(bool grounded)
        {
            var plugin = Plugin.Instance;
            // Uses the ground check's position when present, otherwise a point one unit below the
            // player.
            var landPos = _nm.gc != null ? _nm.gc.transform.position : _nm.transform.position + Vector3.down;
            Stop();
            if (_nm.rb != null) // 감속 착지 (죽지 않게)
                _nm.rb.velocity = new Vector3(_nm.rb.velocity.x * 0.2f, 0f, _nm.rb.velocity.z * 0.2f);
            if (!grounded) return;
            float r = plugin.JetSlamRadius.Value;
            int hit = RobloxMelee.HitSphere(landPos + Vector3.up * 0.5f, r, plugin.JetSlamDamage.Value,
                Vector3.up * plugin.JetSlamForce.Value, "heavypunch", null);
            int broke = 0;
            // Breakables are searched within 60% of the hit radius, on all layers and including
            // triggers; r = 5 gives 3.
            foreach (var c in Physics.OverlapSphere(landPos, r * 0.6f, ~0, QueryTriggerInteraction.Collide))
            {
                // Looks for Breakable on the collider first, then on its parents.
                var b = c != null ? (c.GetComponent<Breakable>() ?? c.GetComponentInParent<Breakable>()) : null;
                if (b != null && !b.broken && !b.unbreakable && !b.precisionOnly && !b.specialCaseOnly)
                {
                    // Objects flagged knuckleBlasterIgnoreDurability are broken with 999999
                    // instead of the slam damage.
                    b.Break(b.knuckleBlasterIgnoreDurability ? 999999f : plugin.JetSlamDamage.Value);
                    broke++;
                }
            }
            ShockwaveRing.Spawn(landPos + Vector3.up * 0.05f, r, JetpackArm.SourceMat,
                new Color(1f, 0.5f, 0.1f, 1f));
            var cc = MonoSingleton<CameraController>.Instance;
            if (cc != null) cc.CameraShake(1.3f);
            PlaySound("slam", 0.9f);
            Plugin.Log.LogInfo($"제트팩 내리꽂기 착지: hit={hit}, broke={broke}, radius={r}, point={landPos}");
        }

        private void Stop()
        {
            _phase = Phase.None;
            ArmPhase = 0;
        }

        /// <summary>
        /// Resets the phase and ArmPhase, so a disabled motor never leaves the arm pose stuck.
        /// </summary>
        private void OnDisable() { Stop(); }

        private enum Phase { None, Up, Slam }
    }

    [HarmonyPatch(typeof(Punch), "BlastCheck")]
    internal static class JetpackBlastCheckPatch
    {
        private static bool Prefix(Punch __instance)
        {
            // Returning true runs the original BlastCheck when the mode is inactive or the Punch
            // has no JetpackArm.
            if (!ModeManager.IsActive || __instance == null) return true;
            var ja = __instance.GetComponent<JetpackArm>();
            return ja == null || ja.OnBlastCheck();
        }
    }
}
