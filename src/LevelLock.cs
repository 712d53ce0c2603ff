/*
 * Two Harmony prefixes stop scene changes into locked levels while the Roblox save slot is active,
 * by asking LevelLock.IsBlocked and skipping the game's method when it says yes. Block then stores
 * the level name and an expiry time in static fields and sends the player back to the main menu.
 * DrawMessage reads those same fields on each GUI pass and shows a centred notice until the time
 * runs out. Block must run before DrawMessage has anything to show, because the expiry starts at
 * -1.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// 진입 잠금 — Roblox 슬롯에서는 잠긴 레벨로 넘어가는 씬 로드를 원천 차단.
    ///  · SceneHelper.LoadSceneAsync, OptionsManager.ChangeLevelWithPosition 두 곳을 막는다.
    /// 잠글 레벨 목록은 Plugin.LockedLevels 설정값을 쓴다.
    /// </summary>
    [HarmonyPatch(typeof(SceneHelper), nameof(SceneHelper.LoadSceneAsync))]
    internal static class LoadSceneAsyncLockPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the game's LoadSceneAsync. __result is set to null so
        /// the caller gets no coroutine.
        /// </summary>
        private static bool Prefix(string sceneName, ref Coroutine __result)
        {
            // Returning true lets the game's method run unchanged for every scene that is not
            // locked.
            if (!LevelLock.IsBlocked(sceneName)) return true;
            __result = null;
            LevelLock.Block(sceneName);
            return false;
        }
    }

    [HarmonyPatch(typeof(OptionsManager), nameof(OptionsManager.ChangeLevelWithPosition))]
    internal static class ChangeLevelWithPositionLockPatch
    {
        private static bool Prefix(string levelname)
        {
            // The same check as the LoadSceneAsync prefix. This method has no result to set, so it
            // only returns false.
            if (!LevelLock.IsBlocked(levelname)) return true;
            LevelLock.Block(levelname);
            return false;
        }
    }

    internal static class LevelLock
    {
        private static float _messageUntil = -1f;
        private static string _messageLevel = "";
        private static GUIStyle _titleStyle;
        private static GUIStyle _bodyStyle;
        private static Texture2D _bgTex;

        private const string MainMenuScene = "Main Menu";

        /// <summary>지금 로드하려는 씬이 Roblox 슬롯에서 잠긴 레벨인가.</summary>
        internal static bool IsBlocked(string sceneName)
        {
            // Nothing is blocked unless the plugin is loaded, the Roblox slot is the current one
            // and a name was given.
            if (!Plugin.Loaded || !ModeManager.IsActive || string.IsNullOrEmpty(sceneName)) return false;
            Plugin p = Plugin.Instance;
            if (!p.LockEnabled.Value) return false;
            string name = Sanitize(sceneName);
            // Entries can be separated by commas or semicolons. For example, "6-3; 7-1" gives
            // "6-3" and " 7-1", and the second is trimmed below.
            string[] entries = p.LockedLevels.Value.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in entries)
            {
                string entry = raw.Trim();
                // An entry made only of spaces is empty after trimming and is skipped, so it can
                // never match.
                if (entry.Length == 0) continue;
                // "6-3" / "Level 6-3" 양쪽 다 매칭
                if (string.Equals(name, entry, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Level " + entry, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string Sanitize(string sceneName)
        {
            // If SanitizeLevelPath throws for any reason, the raw name is used instead. The lock
            // check and the message still work.
            try { return SceneHelper.SanitizeLevelPath(sceneName); }
            catch { return sceneName; }
        }

        /// <summary>차단: 잠금 메시지를 띄우고, 아직 Main Menu가 아니면 원작 방식으로 메인 메뉴로 되돌린다.</summary>
        internal static void Block(string sceneName)
        {
            Plugin p = Plugin.Instance;
            string name = Sanitize(sceneName);
            // The 6-character "Level " prefix is removed, so "Level 6-3" is stored as "6-3".
            // DrawMessage adds "Level " back in front.
            _messageLevel = name.StartsWith("Level ", StringComparison.OrdinalIgnoreCase) ? name.Substring(6) : name;
            // The message lasts at least one second. It uses unscaled time, so it still counts
            // down when timeScale is 0.
            _messageUntil = Time.unscaledTime + Mathf.Max(1f, p.LockMessageTime.Value);
            Plugin.Log.LogInfo("[LevelLock] Roblox 슬롯에서 '" + name + "' 진입 차단 (현재 씬 '" + SceneHelper.CurrentScene + "')");
            // When already in the main menu the message is only shown, and the menu is not loaded
            // a second time.
            if (!ModeManager.IsInMainMenu)
            {
                // 막힌 씬 로드 때문에 timeScale 이 0 으로 남아 메인 메뉴가 얼어붙어 보일 수 있다 → 직접 1 로 세운다.
                Time.timeScale = 1f;
                SceneHelper.LoadScene(MainMenuScene, false);
            }
        }

        /// <summary>HUD 위에 잠금 메시지를 그린다. Plugin.OnGUI에서 호출.</summary>
        internal static void DrawMessage()
        {
            // Before any Block call, _messageUntil is -1, so nothing is drawn.
            if (Time.unscaledTime > _messageUntil) return;
            // The styles and background texture are made once, on the first draw. GUI.skin can
            // only be read inside OnGUI.
            if (_titleStyle == null)
            {
                _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                _titleStyle.normal.textColor = new Color(1f, 0.25f, 0.20f);
                _bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                _bodyStyle.normal.textColor = Color.white;
                _bgTex = new Texture2D(1, 1);
                _bgTex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.8f));
                _bgTex.Apply();
            }
            // Alpha is 1 while more than 0.5 s remain. With 0.25 s left it is 0.5, and it is 0
            // once time is up.
            float alpha = Mathf.Clamp01((_messageUntil - Time.unscaledTime) / 0.5f);   // 마지막 0.5초에 페이드아웃
            // The old GUI.color is put back at the end, so other OnGUI drawing is not faded.
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);

            float w = 640f, h = 170f;
            // The 640×170 box is centred on the screen. On a 1920×1080 screen it starts at (640,
            // 455).
            Rect box = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            GUI.DrawTexture(box, _bgTex);
            GUI.Label(new Rect(box.x + 20f, box.y + 18f, w - 40f, 50f), "UNDER DEVELOPMENT", _titleStyle);
            GUI.Label(new Rect(box.x + 20f, box.y + 72f, w - 40f, 80f), "Level " + _messageLevel + " is still in development for Roblox Mode.\nIt can't be played on the Roblox save yet.", _bodyStyle);

            GUI.color = prev;
        }
    }
}
