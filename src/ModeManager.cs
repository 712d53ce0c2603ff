namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// Roblox 모드 on/off. 전용 세이브 슬롯으로 전환하고, 종료 시 원래 슬롯으로 되돌린다.
    /// </summary>
    internal static class ModeManager
    {
        private const string MainMenuScene = "Main Menu";

        /// <summary>현재 로드된 세이브 슬롯이 Roblox 슬롯인지.</summary>
        public static bool IsActive
        {
            // Active depends only on the current slot number, so the reserved slot counts as
            // Roblox mode however it was loaded.
            get { return Plugin.Loaded && GameProgressSaver.currentSlot == Plugin.Instance.ReservedSlot.Value; }
        }

        public static bool IsInMainMenu
        {
            get { return SceneHelper.CurrentScene == MainMenuScene; }
        }

        /// <summary>켜져 있으면 종료, 꺼져 있으면 진입.</summary>
        public static void Toggle()
        {
            if (IsActive)
            {
                Exit();
                return;
            }
            Enter();
        }

        /// <summary>원작 플레이와 격리하기 위한 별도 세이브 슬롯으로 전환해서 시작한다.</summary>
        public static void Enter()
        {
            Plugin p = Plugin.Instance;
            int current = GameProgressSaver.currentSlot;
            int slot = p.ReservedSlot.Value;
            // Already on the reserved slot: nothing changes and EnterCount is not incremented.
            if (current == slot) return;
            // Only slots 0 to 4 are remembered. For any other slot, the previously stored
            // ReturnSlot is kept.
            if (current >= 0 && current <= 4)
            {
                p.ReturnSlot.Value = current; // 돌아갈 슬롯 기억
                p.Config.Save();
            }
            Plugin.Log.LogInfo("Enter Roblox Mode: slot " + current + " -> " + slot);
            p.SaveData.EnterCount++;
            p.SaveData.Save();
            // The slot is switched before the menu reload, so the reload happens on the new slot.
            GameProgressSaver.SetSlot(slot);
            SceneHelper.LoadScene(MainMenuScene, false);
        }

        /// <summary>종료: 원래 쓰던 세이브 슬롯으로 되돌린다.</summary>
        public static void Exit()
        {
            int backup = Plugin.Instance.ReturnSlot.Value;
            // An out-of-range stored slot falls back to slot 0.
            if (backup < 0 || backup > 4) backup = 0;
            Plugin.Log.LogInfo("Exit Roblox Mode: slot " + GameProgressSaver.currentSlot + " -> " + backup);
            GameProgressSaver.SetSlot(backup);
            SceneHelper.LoadScene(MainMenuScene, false);
        }
    }
}
