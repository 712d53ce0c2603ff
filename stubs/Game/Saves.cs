// Stand-in for the game's saves and scene loading: GameProgressSaver (slot folders under <game folder>/Saves),
// the slot data it reads, SceneHelper and OptionsManager.ChangeLevelWithPosition.
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

// What a slot folder holds.
public class SlotData
{
    public bool exists;
    public string lastLevel = "";

    public override string ToString() => exists ? "SlotData(" + lastLevel + ")" : "SlotData(empty)";
}

public static class GameProgressSaver
{
    public static int currentSlot;

    private const string ProgressFile = "progress.txt";

    private static string SavePath => SlotPath(currentSlot);

    public static void SetSlot(int slot) { currentSlot = slot; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WipeSlot(int slot)
    {
        string path = SlotPath(slot);
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }

    private static SlotData GetDirectorySlotData(string path)
    {
        var data = new SlotData();
        string file = Path.Combine(path, ProgressFile);
        if (!File.Exists(file)) return data;
        data.exists = true;
        data.lastLevel = File.ReadAllText(file).Trim();
        return data;
    }

    // Host side: the folder of a slot (0-based).
    public static string SlotPath(int slot) => Path.Combine(Engine.GameFolder ?? "", "Saves", "Slot" + (slot + 1));

    internal static SlotData GetSlotData(int slot) => GetDirectorySlotData(SlotPath(slot));

    // Playing a level writes the progress file into the current slot's folder.
    internal static void SaveLevel(string level)
    {
        if (string.IsNullOrEmpty(Engine.GameFolder)) return;
        Directory.CreateDirectory(SavePath);
        File.WriteAllText(Path.Combine(SavePath, ProgressFile), level);
    }
}

public static class SceneHelper
{
    public static string CurrentScene => Engine.SceneName;

    public static void LoadScene(string sceneName, bool noBlocker = false)
    {
        LoadSceneAsync(sceneName, noBlocker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Coroutine LoadSceneAsync(string sceneName, bool noSplash = false)
    {
        Engine.LoadScene(SanitizeLevelPath(sceneName));
        return new Coroutine();
    }

    // "Assets/Scenes/Level 1-1.unity" -> "Level 1-1".
    public static string SanitizeLevelPath(string scene)
    {
        string s = (scene ?? "").Trim();
        int slash = s.LastIndexOfAny(new[] { '/', '\\' });
        if (slash >= 0) s = s.Substring(slash + 1);
        if (s.EndsWith(".unity")) s = s.Substring(0, s.Length - ".unity".Length);
        return s;
    }
}

public static class OptionsManager
{
    // Loads a level and puts the player at the given spot there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ChangeLevelWithPosition(string levelname, Vector3 position)
    {
        Scenes.PendingSpawn = position;
        SceneHelper.LoadScene(levelname);
    }
}
