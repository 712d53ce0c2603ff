// The ROBLOX row in the save-slot menu (RobloxSaveSlot.cs): shown once unlocked or in slot 98, select enters
// the mode, delete asks its own question, confirming wipes slot 98 and revokes the unlock.
using System.IO;
using System.Linq;
using GalvaDex.RobloxMode;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the save-slot menu with Game commands and checks the row for slot 98. The row appears
    /// once the unlock is set or while slot 98 is the current slot. Selecting it enters the mode,
    /// and a confirmed delete removes the slot folder and writes the unlock flag back to false. The
    /// tests share the "game" collection, so xUnit runs them one at a time against one game state;
    /// that is why the first test resets ReturnSlot in a finally block.
    /// </summary>
    [Collection("game")]
    public class MenuTests
    {
        static string Slot99 => GameProgressSaver.SlotPath(98);

        /// <summary>
        /// Reads the flag from save.json on disk, so the asserts check what was persisted and not
        /// only the in-memory state.
        /// </summary>
        static bool SavedUnlock() => (bool)JObject.Parse(File.ReadAllText(Path.Combine(GameFixture.Folder, "BepInEx", "config", "RobloxMode", "save.json")))["RobloxUnlocked"];

        /// <summary>
        /// Counts the menu rows for slot 98; the row must appear at most once.
        /// </summary>
        static int RobloxRows() => GameHost.SlotRows().Count(r => r.SlotIndex == 98);

        [Fact]
        public void UnlockedRow_SelectEntersMode_DeleteInsideWipesAndReturns()
        {
            // Playing slot 98 in a level first gives it a save, which the row later shows as its
            // state.
            Game.Start(98, "Level 1-1");
            // ReturnSlot picks the slot a wipe from inside the mode falls back to; the value 3 is
            // asserted after the confirm below.
            Plugin.Instance.ReturnSlot.Value = 3;
            try
            {
                Game.Start(3, "Main Menu", unlocked: true);
                Game.Do("menu");
                SlotRow row = GameHost.FindRow(98);
                Assert.Equal("ROBLOX", row.Label);
                Assert.Equal("Level 1-1", row.State);
                // Six rows in all, the slot 98 row included exactly once.
                Assert.Equal(6, GameHost.SlotRows().Count);

                Game.Do("select 98");
                Assert.Equal(98, GameHost.CurrentSlot);
                Assert.True(ModeManager.IsActive);
                // The current slot's state gets the " (SELECTED)" suffix.
                Assert.Equal("Level 1-1 (SELECTED)", GameHost.FindRow(98).State);

                Game.Do("delete 98");
                // Deleting this row opens its own consent text rather than the one used for normal
                // slots.
                Assert.Equal("Are you sure you want to <color=red>DELETE THE ROBLOX SLOT</color>?", GameHost.SlotMenu.WipeConsentText);
                SaveSlotMenu before = GameHost.SlotMenu;
                Game.Do("confirm");
                // Wiping the slot that is in use switches to ReturnSlot (3), ends the mode,
                // revokes the unlock, removes the folder and reloads the main menu, so a new menu
                // instance replaces the old one.
                Assert.Equal(3, GameHost.CurrentSlot);
                Assert.False(ModeManager.IsActive);
                Assert.False(SavedUnlock());
                Assert.False(Directory.Exists(Slot99));
                Assert.Equal("Main Menu", SceneHelper.CurrentScene);
                Assert.NotSame(before, GameHost.SlotMenu);
            }
            finally { Plugin.Instance.ReturnSlot.Value = 0; }
        }

        [Fact]
        public void NoRowWithoutUnlock_BlankRowInSlot98_OneRowAfterReload()
        {
            // Starts with no save in slot 98, so only the missing unlock can be keeping the row
            // hidden.
            if (Directory.Exists(Slot99)) Directory.Delete(Slot99, true);
            Game.Start(0, "Main Menu");
            Game.Do("menu");
            Assert.Equal(0, RobloxRows());

            Game.Start(98, "Main Menu");
            Game.Do("menu");
            // Slot 98 as the current slot shows its row even without the unlock, and EMPTY because
            // no save was written.
            Assert.Equal("EMPTY (SELECTED)", GameHost.FindRow(98).State);

            // Selecting the already current slot twice reloads it; the row count must stay at one,
            // with no duplicate.
            Game.Do("select 98", "select 98");
            Assert.Equal(1, RobloxRows());
        }

        [Fact]
        public void WipeFromAnotherSlot_RunsMenusWipe_StillRevokesUnlock()
        {
            Game.Start(98, "Level 1-1");
            Game.Start(1, "Main Menu", unlocked: true);
            // Slot 1 is current here, so the delete runs from a normal slot.
            Game.Do("menu", "delete 98");
            SaveSlotMenu menu = GameHost.SlotMenu;
            Game.Do("confirm");
            Assert.Equal(1, GameHost.CurrentSlot);
            // The same menu instance remains and its consent box closes, because the current slot
            // never changed and nothing reloaded.
            Assert.Same(menu, GameHost.SlotMenu);
            Assert.False(menu.WipeConsentOpen);
            Assert.False(Directory.Exists(Slot99));
            Assert.False(SavedUnlock());
            // The unlock is revoked and slot 98 is not current, so the row disappears.
            Assert.Equal(0, RobloxRows());
        }
    }
}
