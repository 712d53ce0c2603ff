// The load job: Plugin.Awake as the loader calls it (binds, migrates, locks, loads save.json, patches,
// creates the runner), and the rules it rests on: the settings lock and save.json's error paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalvaDex.RobloxMode;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class LoadTests
    {
        /// <summary>
        /// The config folder under the BepInEx tree of a given game folder.
        /// </summary>
        static string ConfigDir(string folder) => Path.Combine(folder, "BepInEx", "config");

        // "Section.Key" -> (value, default value) from the cfg text.
        static Dictionary<string, (string value, string def)> ReadCfg(string folder)
        {
            var entries = new Dictionary<string, (string, string)>();
            string section = "", def = null;
            foreach (string line in File.ReadAllLines(Path.Combine(ConfigDir(folder), "com.galvadex.robloxmode.cfg")))
            {
                // A "[...]" line sets the section, and a "# Default value: " line (17 characters)
                // holds the default for the key that follows. A key line is split at the first " =
                // ". For "[LevelLock]", "# Default value: 4", "MessageTime = 4" the entry is
                // "LevelLock.MessageTime" → ("4", "4"). A key with no default line of its own
                // keeps the previous one.
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.StartsWith("# Default value: ")) def = line.Substring(17);
                else if (!line.StartsWith("#") && line.Contains(" = ")) entries[section + "." + line.Split(" = ")[0]] = (line.Substring(line.IndexOf(" = ") + 3), def);
            }
            return entries;
        }

        /// <summary>
        /// A new folder name per call, with 32 hex digits from the Guid, so runs never share files.
        /// </summary>
        static string Temp() => Path.Combine(Path.GetTempPath(), "robloxmode-load-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void FreshFolder_WritesDefaults_SavesLocked_PatchesAll_RunnerSurvivesScenes()
        {
            string folder = Temp();
            // RunStart runs a separate start in that folder and returns its output. A fresh folder
            // starts in the main menu on slot 0, with the mode off and nothing unlocked.
            string output = Game.RunStart(folder, "status");
            Assert.Contains("scene: Main Menu, slot: 0, mode: off, unlocked: no", output);
            Assert.Contains("Harmony 패치 적용: 24개 메서드", output);

            var cfg = ReadCfg(folder);
            // Over 300 entries. Every one but ConfigVersion is written at its default, and
            // ConfigVersion is checked on its own at 19.
            Assert.True(cfg.Count > 300);
            Assert.Equal("19", cfg["Internal.ConfigVersion"].value);
            foreach (var e in cfg.Where(e => e.Key != "Internal.ConfigVersion")) Assert.Equal(e.Value.def, e.Value.value);
            JObject save = JObject.Parse(File.ReadAllText(Path.Combine(ConfigDir(folder), "RobloxMode", "save.json")));
            // The fresh save.json starts locked.
            Assert.False((bool)save["RobloxUnlocked"]);
            Assert.Contains("RobloxMode 1.2.24 loaded", File.ReadAllText(Path.Combine(folder, "BepInEx", "LogOutput.log")));

            // 25 patch classes on 24 methods, all applied in this process too.
            var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).ToList();
            // These counts come from this test process's own Harmony state: 24 methods carry this
            // plug-in's patches, with 25 prefixes and postfixes in all, so one method carries two.
            Assert.Equal(24, patched.Count(i => i.Owners.Contains(Plugin.PluginGuid)));
            Assert.Equal(25, patched.Sum(i => i.Prefixes.Concat(i.Postfixes).Count(p => p.owner == Plugin.PluginGuid)));

            Game.Do("scene Level 1-1", "scene Main Menu");
            // After two scene loads there is still exactly one runner: it was neither destroyed
            // with a scene nor created again.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<RobloxModeRunner>());
        }

        [Fact]
        public void EditedCfg_LockedValueResetAtLoad_VersionAndReturnSlotKept()
        {
            string folder = Temp();
            Game.RunStart(folder);
            string path = Path.Combine(ConfigDir(folder), "com.galvadex.robloxmode.cfg");
            // Three edits: a locked entry from 4 to 7.5, the version back to 12, and the return
            // slot to 3.
            string text = File.ReadAllText(path)
                .Replace("MessageTime = 4", "MessageTime = 7.5")
                .Replace("ConfigVersion = 19", "ConfigVersion = 12")
                .Replace("ReturnSlotIndex = 0", "ReturnSlotIndex = 3");
            File.WriteAllText(path, text);

            string output = Game.RunStart(folder);
            // Loading migrates from the old version, and the lock line counts exactly one ignored
            // value, the edited MessageTime.
            Assert.Contains("설정 마이그레이션: v12 → v19", output);
            Assert.Contains("설정 잠금 (cfg 에서 바뀐 값 1개 무시", output);
            var cfg = ReadCfg(folder);
            // The locked value is back at its default of 4, the version has moved to 19, and the
            // return slot keeps 3.
            Assert.Equal("4", cfg["LevelLock.MessageTime"].value);
            Assert.Equal("19", cfg["Internal.ConfigVersion"].value);
            Assert.Equal("3", cfg["Save.ReturnSlotIndex"].value);
        }

        [Fact]
        public void RunTimeChange_LockedRevertedAndLogged_ReturnSlotStays()
        {
            Plugin p = Plugin.Instance;
            // Setting a locked entry while running is reverted at once to 4 and logged.
            p.LockMessageTime.Value = 9f;
            Assert.Equal(4f, p.LockMessageTime.Value);
            Assert.Contains("설정 변경 막음 (LevelLock.MessageTime)", Game.Log());
            // Writing through the Config file's indexer and BoxedValue is reverted too, here to
            // 1.2.
            p.Config[p.UnlockItemHeight.Definition].BoxedValue = 3f;
            Assert.Equal(1.2f, p.UnlockItemHeight.Value);

            p.ReturnSlot.Value = 2;
            Assert.Equal(2, p.ReturnSlot.Value);
            // ReturnSlot isn't locked. It is put back to 0 so later tests see the default.
            p.ReturnSlot.Value = 0;
        }

        [Fact]
        public void SaveJson_UnreadableOrNullList_StillGivesUsableData()
        {
            // The shared fixture's save.json. Its text is kept and written back in finally,
            // whatever the asserts do.
            string path = Path.Combine(ConfigDir(GameFixture.Folder), "RobloxMode", "save.json");
            string before = File.ReadAllText(path);
            try
            {
                // A partly written file: the session runs on defaults, and the file keeps its data.
                string partial = "{ \"RobloxUnlocked\": true, \"Currency\": 250, \"UnlockedWea";
                File.WriteAllText(path, partial);
                // The cut-off JSON can't be parsed, so Load gives defaults: locked, with a
                // non-null weapon list. The file keeps the partial text unchanged.
                ModSaveData fresh = ModSaveData.Load();
                Assert.False(fresh.RobloxUnlocked);
                Assert.NotNull(fresh.UnlockedWeapons);
                Assert.Equal(partial, File.ReadAllText(path));

                File.WriteAllText(path, "{ \"RobloxUnlocked\": true, \"UnlockedWeapons\": null }");
                // With an explicit null list, the unlock flag is kept and the list is still
                // usable.
                ModSaveData loaded = ModSaveData.Load();
                Assert.True(loaded.RobloxUnlocked);
                loaded.Unlock("pistol");
                // A new Load sees the weapon, so Unlock wrote it to the file.
                Assert.True(ModSaveData.Load().IsUnlocked("pistol"));
            }
            finally { File.WriteAllText(path, before); }
        }
    }
}
