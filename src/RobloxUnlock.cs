using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GalvaDex.RobloxMode
{
    // Drops the "Roblox Save" unlock pickup on its level and unlocks the save slot when
    // collected.
    internal static class RobloxUnlock
    {
        // Centre of the 8-4 level arena (centroid of the chasm pillars) - the spin/placement position
        // to use when no position has been recorded with the record key.
        internal static readonly Vector3 Level84Position = new Vector3(-18.12f, 3.5f, 303.42f);

        internal static bool IsUnlocked
        {
            // Plugin.Loaded is checked first so Plugin.Instance is never read before the plugin
            // loads.
            get { return Plugin.Loaded && (Plugin.Instance.SaveData.RobloxUnlocked || Plugin.Instance.UnlockAlways.Value); }
        }

        private static bool _recordWasDown;
        private static float _placeAt = -1f;
        private static GameObject _item;
        private static string _cachedScene = "";
        private static bool _hasCachedPos;
        private static Vector3 _cachedPos;

        internal static void Tick()
        {
            if (!Plugin.Loaded) return;
            string scene = SceneHelper.CurrentScene ?? "";
            bool inTarget = IsTargetScene(scene);

            // Position recorder (the unlock pickup key): while on the target level, pressing it records
            // your current position as the item's spot (saved to the config for next time).
            Key recordKey = Plugin.Instance.UnlockRecordKey.Value;
            Keyboard kb = Keyboard.current;
            // Edge-triggered: holding the key records only once, on the frame it goes down.
            bool recordDown = recordKey != Key.None && kb != null && kb[recordKey].isPressed;
            if (inTarget && recordDown && !_recordWasDown) RecordHere();
            _recordWasDown = recordDown;

            // Leaving the level, unlocking or an active mode cancels any pending placement, so the
            // 1.5 s delay restarts on the next visit.
            if (!inTarget || IsUnlocked || ModeManager.IsActive) { _placeAt = -1f; return; }
            // A destroyed item compares equal to null in Unity, so after a scene reload a fresh
            // one is placed.
            if (_item != null) return;

            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (nm == null) { _placeAt = -1f; return; }

            // The first qualifying frame only arms a 1.5 s unscaled delay, so pausing or slow
            // motion does not stretch it.
            if (_placeAt < 0f) { _placeAt = Time.unscaledTime + 1.5f; return; }
            if (Time.unscaledTime >= _placeAt)
            {
                _placeAt = -1f;
                Spawn(scene, nm);
            }
        }

        private static bool IsTargetScene(string scene)
        {
            if (string.IsNullOrEmpty(scene)) return false;
            string target = Plugin.Instance.UnlockLevel.Value.Trim();
            // Accepts "8-4" or "Level 8-4" in any case, with surrounding spaces trimmed.
            if (!target.StartsWith("Level ", System.StringComparison.OrdinalIgnoreCase)) target = "Level " + target;
            return string.Equals(scene, target, System.StringComparison.OrdinalIgnoreCase);
        }

        private static void Spawn(string scene, NewMovement nm)
        {
            Plugin plugin = Plugin.Instance;
            AvatarAssets avatar = plugin.GetAvatar();
            if (avatar == null || avatar.Parts.Count == 0)
            {
                Plugin.Log.LogError("[Unlock] 아바타 모델이 없어 해금 아이템을 만들 수 없음");
                // An empty placeholder fills _item so Tick stops retrying every frame while the
                // avatar is missing.
                _item = new GameObject("RobloxUnlockItem(none)");
                return;
            }

            // Where to put it:
            //  1. an explicit CustomPosition override (config) - always wins;
            //  2. the unlock level's hardcoded default (8-4's pillar center) - takes priority over any
            //     earlier spot so the Level 8-4-specific place is preserved;
            //  3. the spot chosen earlier on this level (survives restarts);
            //  4. otherwise, just behind your respawn point.
            Vector3 pos;
            string how;
            if (plugin.UnlockUseCustomPos.Value)
            {
                pos = plugin.UnlockCustomPos.Value;
                how = "설정 CustomPosition";
            }
            else if (string.Equals(scene, "Level 8-4", System.StringComparison.OrdinalIgnoreCase))
            {
                pos = Level84Position;
                how = "8-4 기본 자리";
            }
            else if (_hasCachedPos && _cachedScene == scene)
            {
                pos = _cachedPos;
                how = "이전에 고른 자리 (재시작)";
            }
            else
            {
                pos = BehindStart(nm);
                how = "시작 위치 뒤쪽";
                // Only the fallback spot is cached, so later spawns on this scene reuse it instead
                // of recomputing from a new respawn facing.
                _cachedScene = scene;
                _cachedPos = pos;
                _hasCachedPos = true;
            }

            _item = new GameObject("RobloxUnlockItem");
            Material src = FindWeaponMaterial();
            GameObject model = avatar.BuildModel("Avatar", _item.transform, 0, src, collidable: true);
            avatar.GetCombinedBounds(out _, out Vector3 ext);
            float vertical = ext.y;
            // Scales the model so its bounds' y extent becomes the configured height. With height
            // 2 and extent 4, the scale is 0.5. The 0.01 floor avoids dividing by zero on a flat
            // model.
            float s = Mathf.Max(0.01f, vertical);
            model.transform.localScale = Vector3.one * (plugin.UnlockItemHeight.Value / s);
            model.transform.localPosition = Vector3.zero;

            Light light = _item.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.3f, 0.85f, 1f);
            light.range = 7f;
            light.intensity = 3f;

            _item.transform.position = pos;
            _item.AddComponent<UnlockItem>();

            Vector3 delta = pos - nm.transform.position;
            Plugin.Log.LogInfo($"[Unlock] 해금 아이템 배치 ({how}): pos={pos}, 플레이어={nm.transform.position}, 거리={delta.magnitude:F1}m, " +
                               $"source={(src != null ? src.name + "/" + src.shader.name : "null")}, height={plugin.UnlockItemHeight.Value}");
        }

        // A spot just behind the respawn point, raised to the floor.
        private static Vector3 BehindStart(NewMovement nm)
        {
            LayerMask environmentMask = LayerMaskDefaults.Get(LMD.Environment);
            float half = Plugin.Instance.UnlockItemHeight.Value * 0.5f;
            Vector3 start = nm.transform.position;
            Vector3 back = nm.transform.forward;
            back.y = 0f;
            // Facing straight up or down leaves almost nothing after flattening, so world forward
            // is used instead.
            if (back.sqrMagnitude < 0.01f) back = Vector3.forward;
            back.Normalize();

            // Tries the 3 m ring before the 2 m ring, starting directly behind and swinging toward
            // the front.
            float[] distances = { 3f, 2f };
            float[] angles = { 180f, 135f, -135f, 90f, -90f, 45f, -45f, 0f };
            foreach (float dist in distances)
            foreach (float ang in angles)
            {
                Vector3 dir = Quaternion.Euler(0f, ang, 0f) * back;
                // Skips a direction whose path is blocked by environment geometry within the
                // distance plus 0.6 m.
                if (Physics.Raycast(start, dir, dist + 0.6f, environmentMask, QueryTriggerInteraction.Ignore)) continue;
                // Casts down from 0.5 m up, at most 8 m. The hit point is lifted by half the item
                // height plus 0.05 m so the item rests on the floor.
                if (Physics.Raycast(start + dir * dist + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 8f, environmentMask, QueryTriggerInteraction.Ignore))
                    return hit.point + Vector3.up * (half + 0.05f);
            }
            Plugin.Log.LogWarning("[Unlock] 시작 위치 주변에 놓을 바닥을 못 찾음 → 플레이어 바로 옆");
            return start + back * 1.5f;
        }

        // Borrow a material using the game's 'ULTRAKILL/Master' shader, preferring the equipped
        // weapon's renderers and falling back to any skinned renderer in the scene.
        private static Material FindWeaponMaterial()
        {
            GunControl gc = MonoSingleton<GunControl>.Instance;
            if (gc != null)
            {
                foreach (SkinnedMeshRenderer r in gc.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Material m = r != null ? r.sharedMaterial : null;
                    // Null is returned when nothing matches, and that value is passed on to
                    // BuildModel.
                    if (m != null && m.shader != null && m.shader.name.StartsWith("ULTRAKILL/Master")) return m;
                }
            }
            foreach (SkinnedMeshRenderer r in UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>())
            {
                Material m = r != null ? r.sharedMaterial : null;
                if (m != null && m.shader != null && m.shader.name.StartsWith("ULTRAKILL/Master")) return m;
            }
            return null;
        }

        // Record the position to spawn the item at: where you're standing now (raised to the floor),
        // used this session and persisted as CustomPosition for future runs.
        private static void RecordHere()
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (nm == null) return;
            Plugin plugin = Plugin.Instance;
            float half = plugin.UnlockItemHeight.Value * 0.5f;

            Vector3 spot = nm.transform.position;
            // Casts from 0.2 m above the feet, at most 6 m. With no hit, the raw player position
            // is stored unchanged.
            if (Physics.Raycast(spot + Vector3.up * 0.2f, Vector3.down, out RaycastHit hit, 6f,
                LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                spot = hit.point + Vector3.up * (half + 0.05f);

            plugin.UnlockCustomPos.Value = spot;
            // With this set, Spawn's first branch wins from now on, including on later runs.
            plugin.UnlockUseCustomPos.Value = true;
            plugin.Config.Save();
            _cachedPos = spot;

            if (_item != null)
            {
                _item.transform.position = spot;
                UnlockItem ui = _item.GetComponent<UnlockItem>();
                // The player is standing on the new spot, so without this the item would be
                // collected immediately.
                if (ui != null) ui.Disarm();
            }
            Plugin.Log.LogInfo($"[Unlock] 위치 기록: CustomPosition={spot}, UseCustomPosition=true");
            ShowMessage("POSITION SAVED", $"Unlock item position: {spot}", 3f);
        }

        internal static void Collect(Vector3 at)
        {
            Plugin plugin = Plugin.Instance;
            plugin.SaveData.RobloxUnlocked = true;
            plugin.SaveData.Save();
            Plugin.Log.LogInfo("[Unlock] 로블록스 세이브 해금!");

            // bonus-style feedback
            TimeController tc = MonoSingleton<TimeController>.Instance;
            if (tc != null) tc.ParryFlash();
            // FindObjectsOfTypeAll also returns inactive objects. Only the first Bonus with a
            // break effect is spawned.
            foreach (Bonus b in Resources.FindObjectsOfTypeAll<Bonus>())
            {
                if (b == null) continue;
                GameObject fx = Traverse.Create(b).Field("breakEffect").GetValue<GameObject>();
                if (fx != null) { UnityEngine.Object.Instantiate(fx, at, Quaternion.identity); break; }
            }

            ShowMessage("ROBLOX SAVE UNLOCKED", "You found your Roblox self.\nA new ROBLOX slot is now in the Save Slots menu.", 6f);
        }

        // ---------------- on-screen message ----------------
        private static float _messageUntil = -1f;
        private static string _messageTitle = "";
        private static string _messageBody = "";
        private static GUIStyle _titleStyle;
        private static GUIStyle _bodyStyle;
        private static Texture2D _bgTex;

        private static void ShowMessage(string title, string body, float seconds)
        {
            _messageTitle = title;
            _messageBody = body;
            _messageUntil = Time.unscaledTime + seconds;
        }

        internal static void DrawMessage()
        {
            if (Time.unscaledTime > _messageUntil) return;
            // Styles and the background texture are built lazily, because GUI.skin can only be
            // used during OnGUI.
            if (_titleStyle == null)
            {
                _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 36, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                _titleStyle.normal.textColor = new Color(0.3f, 0.85f, 1f);
                _bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                _bodyStyle.normal.textColor = Color.white;
                _bgTex = new Texture2D(1, 1);
                _bgTex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.8f));
                _bgTex.Apply();
            }

            float remaining = _messageUntil - Time.unscaledTime;
            Color prev = GUI.color;
            // Fades over the last half second. With 0.25 s left, alpha is 0.5.
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(remaining / 0.5f));
            float w = 660f, h = 170f;
            Rect box = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.22f, w, h);
            GUI.DrawTexture(box, _bgTex);
            GUI.Label(new Rect(box.x + 20f, box.y + 18f, w - 40f, 52f), _messageTitle, _titleStyle);
            GUI.Label(new Rect(box.x + 20f, box.y + 74f, w - 40f, 80f), _messageBody, _bodyStyle);
            // Restores the tint so later GUI drawing is unaffected.
            GUI.color = prev;
        }
    }

    // The spinning unlock pickup: collect it (walk near it) to unlock the Roblox save.
    internal class UnlockItem : MonoBehaviour
    {
        private Vector3 _base;
        private bool _done;
        private bool _disarmed;

        private void Start()
        {
            _base = transform.position;
        }

        internal void Disarm()
        {
            _disarmed = true;
            // Disarm follows a move to a recorded spot; the hover re-anchors there, however short the move.
            _base = transform.position;
        }

        private void Update()
        {
            if (_done) return;
            float t = Time.time;

            // hover / spin, anchored to an externally-updated base (e.g. after the record key moves it)
            if ((transform.position - _base).sqrMagnitude > 1f) _base = transform.position;
            transform.position = _base + Vector3.up * Mathf.Sin(t * 2f) * 0.12f;
            transform.rotation = Quaternion.Euler(0f, t * 90f, 0f);

            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (nm == null) return;
            Vector3 d = nm.transform.position - transform.position;

            // Right after a position is recorded you're standing on the item: move more than 3 m away
            // to re-arm it before it can be collected.
            if (_disarmed)
            {
                if (d.magnitude > 3f) _disarmed = false;
                return;
            }

            float verticalLimit = Plugin.Instance.UnlockItemHeight.Value * 0.5f + 1f;
            // Requires under 1.3 m horizontally and a vertical gap under half the height plus 1.5
            // m. With height 2, that is 2.5 m.
            if (new Vector2(d.x, d.z).magnitude < 1.3f && Mathf.Abs(d.y) < verticalLimit + 0.5f)
            {
                // Destroy only takes effect at the end of the frame, so this flag stops a second
                // Collect call before then.
                _done = true;
                RobloxUnlock.Collect(transform.position);
                Destroy(gameObject);
            }
        }
    }
}
