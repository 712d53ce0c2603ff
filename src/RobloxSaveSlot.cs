/*
 * Adds an extra row to the save-slot menu for the configured reserved slot index, customises the
 * wipe prompt for that slot, cancels the unlock when it is wiped, and redirects a wipe made from
 * inside it. The OnEnable postfix clones the menu's template row. It fills the clone through
 * UpdateSlotState with data read for the reserved slot and points its select and delete buttons at
 * SelectSlot and ClearSlot with that index. RobloxRow holds the one cloned row: the ReloadMenu
 * prefix destroys and clears it so the next OnEnable can build a fresh one. When both the queued
 * slot and the active slot are the reserved one, the ConfirmWipe prefix wipes it, switches to
 * ReturnSlot and reloads the main menu instead of running the original.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using System;
using System.IO;
using System.Reflection;

namespace GalvaDex.RobloxMode
{
    // 메인 메뉴 슬롯 목록에 "ROBLOX" 줄 추가(이름 'ROBLOX', 선택, 삭제).
    // 저장 폴더가 없으면 빈 슬롯 데이터로 폴백.
    [HarmonyPatch(typeof(SaveSlotMenu), "OnEnable")]
    internal static class SaveSlotMenuOnEnablePatch
    {
        /// <summary>
        /// The single cloned row. While it is non-null, Postfix adds nothing, until the ReloadMenu
        /// prefix sets it back to null.
        /// </summary>
        internal static GameObject RobloxRow;

        private static void Postfix(SaveSlotMenu __instance)
        {
            try
            {
                if (!Plugin.Loaded) return;
                int slot = Plugin.Instance.ReservedSlot.Value;
                // The row appears if the mode is unlocked, or if the player is currently in the
                // reserved slot, so a locked slot stays visible while it is in use.
                if (!(RobloxUnlock.IsUnlocked || GameProgressSaver.currentSlot == slot)) return;
                if (RobloxRow != null) return;

                Component template = Traverse.Create(__instance).Field("templateRow").GetValue<Component>();
                if (template == null) return;
                // The clone gets the template's parent so it lands in the same list, and it is
                // activated explicitly because it copies the template's active state.
                Component uiComp = UnityEngine.Object.Instantiate(template, template.transform.parent);
                uiComp.gameObject.name = "RobloxSlotRow";
                uiComp.gameObject.SetActive(true);
                RobloxRow = uiComp.gameObject;
                Traverse st = Traverse.Create(uiComp);
                st.Field("slotIndex").SetValue(slot);
                object data = GetSlotData(slot);
                MethodInfo updateSlotState = AccessTools.Method(typeof(SaveSlotMenu), "UpdateSlotState");
                // If no data could be built, UpdateSlotState is skipped and the clone keeps
                // whatever the template showed.
                if (updateSlotState != null && data != null) updateSlotState.Invoke(__instance, new object[] { uiComp, data });
                // Set after UpdateSlotState so the label reads ROBLOX whatever that call wrote
                // into it.
                SetText(st.Field("slotNumberLabel").GetValue(), "ROBLOX");
                // The lambdas capture slot and __instance, and they look the method up at click
                // time; if it is not found, the click does nothing.
                AddClick(st.Field("selectButton").GetValue(), () =>
                {
                    var m = AccessTools.Method(typeof(SaveSlotMenu), "SelectSlot"); m?.Invoke(__instance, new object[] { slot });
                });
                AddClick(st.Field("deleteButton").GetValue(), () =>
                {
                    var m = AccessTools.Method(typeof(SaveSlotMenu), "ClearSlot"); m?.Invoke(__instance, new object[] { slot });
                });
                Plugin.Log.LogInfo($"[SlotMenu] ROBLOX 슬롯 줄 추가 (slot index {slot}, data='{data}')");
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so the rest of the menu still opens.
                Plugin.Log.LogError($"[SlotMenu] ROBLOX 줄 추가 실패: {e}");
            }
        }

        private static object GetSlotData(int slot)
        {
            // currentSlot is switched to the requested slot while SavePath is read and restored in
            // finally, even if reflection throws.
            int prev = GameProgressSaver.currentSlot;
            try
            {
                GameProgressSaver.currentSlot = slot;
                string savePath = Traverse.Create(typeof(GameProgressSaver)).Property("SavePath").GetValue<string>();
                if (!string.IsNullOrEmpty(savePath) && Directory.Exists(savePath))
                {
                    var m = AccessTools.Method(typeof(GameProgressSaver), "GetDirectorySlotData");
                    if (m != null) return m.Invoke(null, new object[] { savePath });
                }
                MethodInfo updateSlotState = AccessTools.Method(typeof(SaveSlotMenu), "UpdateSlotState");
                // Parameter index 1 is the slot-data type, the same position Postfix passes data
                // in.
                Type dataType = updateSlotState != null ? updateSlotState.GetParameters()[1].ParameterType : null;
                if (dataType == null) return null;
                // With nonPublic true, a non-public parameterless constructor is also accepted;
                // exists is then forced false to mark an empty slot.
                object d = Activator.CreateInstance(dataType, true);
                Traverse.Create(d).Field("exists").SetValue(false);
                return d;
            }
            finally
            {
                GameProgressSaver.currentSlot = prev;
            }
        }

        /// <summary>
        /// Sets any object's public text property by reflection; a null object or a missing
        /// property does nothing. Used for the row label and for the wipe prompt.
        /// </summary>
        internal static void SetText(object tmp, string text)
        {
            if (tmp == null) return;
            var p = tmp.GetType().GetProperty("text");
            p?.SetValue(tmp, text, null);
        }

        private static void AddClick(object button, UnityAction action)
        {
            if (button == null) return;
            var p = button.GetType().GetProperty("onClick");
            UnityEvent ev = p?.GetValue(button, null) as UnityEvent;
            if (ev == null) return;
            // RemoveAllListeners drops only runtime listeners, so listeners set in the inspector
            // on the template's button stay.
            ev.RemoveAllListeners();
            ev.AddListener(action);
        }
    }

    [HarmonyPatch(typeof(SaveSlotMenu), "ReloadMenu")]
    internal static class SaveSlotMenuReloadPatch
    {
        private static void Prefix()
        {
            // Destroy takes effect at frame end, so the field is cleared at once so that an
            // OnEnable later in the same frame is not blocked.
            if (SaveSlotMenuOnEnablePatch.RobloxRow != null) UnityEngine.Object.Destroy(SaveSlotMenuOnEnablePatch.RobloxRow);
            SaveSlotMenuOnEnablePatch.RobloxRow = null;
        }
    }

    [HarmonyPatch(typeof(SaveSlotMenu), "ClearSlot")]
    internal static class SaveSlotMenuClearPatch
    {
        private static void Postfix(SaveSlotMenu __instance, int slot)
        {
            if (!Plugin.Loaded) return;
            if (slot != Plugin.Instance.ReservedSlot.Value) return;
            object content = Traverse.Create(__instance).Field("wipeConsentContent").GetValue();
            // Runs after ClearSlot, so this text replaces the prompt for the reserved slot only.
            SaveSlotMenuOnEnablePatch.SetText(content, "Are you sure you want to <color=red>DELETE THE ROBLOX SLOT</color>?");
        }
    }

    [HarmonyPatch(typeof(GameProgressSaver), "WipeSlot")]
    internal static class WipeSlotPatch
    {
        /// <summary>
        /// Runs after every wipe of the reserved slot, including the one ConfirmWipePatch triggers,
        /// and saves the cleared unlock flag at once.
        /// </summary>
        private static void Postfix(int slot)
        {
            if (!Plugin.Loaded) return;
            if (slot != Plugin.Instance.ReservedSlot.Value) return;
            var d = Plugin.Instance.SaveData;
            if (d == null) return;
            bool was = d.RobloxUnlocked;
            d.RobloxUnlocked = false;
            d.Save();
            Plugin.Log.LogInfo($"[Unlock] 로블록스 슬롯 삭제 → 해금 취소 (이전 해금 상태 {was}). 다시 Level 8-4 에서 찾아야 함");
        }
    }

    [HarmonyPatch(typeof(SaveSlotMenu), "ConfirmWipe")]
    internal static class ConfirmWipePatch
    {
        private static bool Prefix(SaveSlotMenu __instance)
        {
            if (!Plugin.Loaded) return true;
            Plugin p = Plugin.Instance;
            int slot = p.ReservedSlot.Value;
            int queued = Traverse.Create(__instance).Field("queuedSlot").GetValue<int>();
            // Any other combination falls through to the original ConfirmWipe.
            if (queued != slot || GameProgressSaver.currentSlot != slot) return true;
            GameProgressSaver.WipeSlot(slot);
            int target = p.ReturnSlot.Value;
            // An out-of-range ReturnSlot, e.g. 7 or -1, becomes slot 0; the log prints target + 1
            // as the slot number shown to the player.
            if (target < 0 || target > 4) target = 0;
            Plugin.Log.LogInfo($"[Unlock] 로블록스 슬롯 안에서 로블록스 슬롯 삭제 → 슬롯 {target + 1} 로 이동");
            GameProgressSaver.SetSlot(target);
            SceneHelper.LoadScene("Main Menu", false);
            // Returning false skips the original ConfirmWipe.
            return false;
        }
    }
}
