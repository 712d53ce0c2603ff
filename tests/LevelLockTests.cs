// The level lock (LevelLock.cs): in slot 98 loading "Level 2-3" is refused with a notice and a trip to the
// main menu; other levels and normal slots load as usual.
using System.Linq;
using GalvaDex.RobloxMode;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class LevelLockTests
    {
        /// <summary>
        /// Two drawn texts joined by " | ", each at full alpha, exactly as Drawn formats them.
        /// </summary>
        const string Notice = "UNDER DEVELOPMENT @1 | Level 2-3 is still in development for Roblox Mode.\nIt can't be played on the Roblox save yet. @1";

        /// <summary>
        /// Lists each text drawn in the last GUI pass with its alpha in "0.#" form: 1 prints "1"
        /// and 0.45 prints "0.5". A pass with no text gives "".
        /// </summary>
        static string Drawn() => string.Join(" | ", GUI.LastPass.Where(d => d.Text != null).Select(d => $"{d.Text} @{d.Color.a:0.#}"));

        [Fact]
        public void Slot98_Level23Refused_NoticeAndMainMenu()
        {
            Game.Start(98, "Level 2-2");
            Assert.Equal("Level 2-2", SceneHelper.CurrentScene);
            Time.timeScale = 0f;
            // The refused load returns null instead of an operation and puts the time scale back
            // to 1 from 0, so the trip to the menu can run.
            Assert.Null(SceneHelper.LoadSceneAsync("Level 2-3"));
            Assert.Equal(1f, Time.timeScale);
            Game.Do("wait 0.05");
            Assert.Equal("Main Menu", SceneHelper.CurrentScene);
            Assert.Equal(Notice, Drawn());
            Game.Do("wait 3.7");
            // At about 3.75 s the notice is fading, and its alpha shows as 0.x.
            Assert.Contains("UNDER DEVELOPMENT @0.", Drawn());
            Game.Do("wait 0.4");
            // By about 4.15 s nothing is drawn.
            Assert.Equal("", Drawn());
        }

        [Fact]
        public void ChangeLevelPath_LowerCaseName_AlreadyInMenu_AllRefused()
        {
            Game.Start(98, "Level 1-1");
            // The change-level command with a lower-case name is refused the same way.
            Game.Do("changelevel level 2-3", "wait 0.05");
            Assert.Equal("Main Menu", SceneHelper.CurrentScene);
            Assert.Equal(Notice, Drawn());

            Game.Do("wait 4.1", "menu");
            SaveSlotMenu menu = GameHost.SlotMenu;
            Time.timeScale = 0.5f;
            Game.Do("scene Level 2-3");
            // Already in the menu: no reload happens, the same SlotMenu instance stays, and the
            // time scale is left at 0.5.
            Assert.Same(menu, GameHost.SlotMenu);
            Assert.Equal(0.5f, Time.timeScale);
            Assert.Equal(Notice, Drawn());
            Time.timeScale = 1f;
            // The time scale is restored and the notice is left to run out, so later tests start
            // with nothing drawn.
            Game.Do("wait 4.1");
        }

        [Fact]
        public void NormalSlot_Level23Loads_BothPaths()
        {
            Game.Start(0, "Level 2-3");
            Assert.Equal("Level 2-3", SceneHelper.CurrentScene);
            Game.Do("scene Level 1-1", "changelevel Level 2-3");
            Assert.Equal("Level 2-3", SceneHelper.CurrentScene);
            // The normal slot loads Level 2-3 through both paths, places the player at (0, 1, 0)
            // and draws no notice.
            Assert.Equal(new Vector3(0f, 1f, 0f), GameHost.Player.transform.position);
            Assert.Equal("", Drawn());
        }
    }
}
