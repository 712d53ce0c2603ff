/*
 * Keeps the mod's own progress (unlocked weapons, entry count, currency, unlock flag) as indented
 * JSON in a RobloxMode folder under the BepInEx config path. Load returns the stored data, or a
 * new default object. Save writes the whole object each time. Unlock adds a weapon id and saves at
 * once, so each new unlock goes to disk right away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// 모드 자체 세이브. BepInEx config 폴더/RobloxMode/save.json 에 저장.
    /// 원작 세이브와는 분리되어 있다.
    /// </summary>
    [Serializable]
    internal class ModSaveData
    {
        public int Version = 1;
        public List<string> UnlockedWeapons = new List<string>();
        public int EnterCount = 0;
        public int Currency = 0;
        public bool RobloxUnlocked = false;

        private static string Dir => Path.Combine(BepInEx.Paths.ConfigPath, "RobloxMode");
        private static string FilePath => Path.Combine(Dir, "save.json");

        public static ModSaveData Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    ModSaveData d = JsonConvert.DeserializeObject<ModSaveData>(File.ReadAllText(FilePath));
                    if (d != null)
                    {
                        // A file with "UnlockedWeapons": null would leave the list null, and
                        // IsUnlocked and Unlock would then throw.
                        if (d.UnlockedWeapons == null) d.UnlockedWeapons = new List<string>();
                        return d;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogError("save.json 로드 실패, 새로 생성: " + e); return new ModSaveData(); }
            // On a missing or "null" file, a default save is written right away. A file that could
            // not be read or parsed is left as it is.
            ModSaveData fresh = new ModSaveData();
            fresh.Save();
            return fresh;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // The JSON is written to a .tmp file first, so a failed write does not touch
                // save.json. File.Move cannot overwrite, so the old file is deleted first.
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
            catch (Exception e) { Plugin.Log.LogError("save.json 저장 실패: " + e); }
        }

        public bool IsUnlocked(string weaponId) { return UnlockedWeapons.Contains(weaponId); }

        public void Unlock(string weaponId)
        {
            // Ids are stored once. A duplicate unlock returns early and does not write the file.
            if (UnlockedWeapons.Contains(weaponId)) return;
            UnlockedWeapons.Add(weaponId);
            Save();
        }
    }
}
