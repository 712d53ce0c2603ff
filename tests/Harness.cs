// Boots the plug-in once per process (Harmony patches are global) in a fresh game folder, through the
// start's host, and offers the host-side steps the tests share.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using GalvaDex.RobloxMode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class GameFixture
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "robloxmode-tests-" + Guid.NewGuid().ToString("N"));

        public GameFixture()
        {
            Host.Boot(Folder);
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    public static class Game
    {
        /// <summary>Runs the start's commands in order; returns what the last one printed.</summary>
        public static string Do(params string[] commands)
        {
            string output = "";
            foreach (string c in commands) output = Host.Do(c);
            return output;
        }

        /// <summary>A known state: the slot, the unlock, released buttons, then the scene loaded and run a little.</summary>
        public static void Start(int slot, string scene, bool unlocked = false, float seconds = 0.6f)
        {
            GameHost.Fire1.Up();
            GameHost.Fire2.Up();
            GameHost.PunchButton.Up();
            Time.timeScale = 1f;
            Plugin.Instance.SaveData.RobloxUnlocked = unlocked;
            Plugin.Instance.SaveData.Save();
            Do("slot " + slot, "scene " + scene, "wait " + seconds);
        }

        /// <summary>The first object named so under root (inactive ones too), or null.</summary>
        public static Transform Part(GameObject root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        /// <summary>Revolver beams spawned in this scene, gone ones included.</summary>
        public static int Beams() => GameHost.Spawned.Count(g => g.name.StartsWith("RevolverBeam"));

        /// <summary>The plug-in's log so far (the loader writes it to the game folder).</summary>
        public static string Log() => File.ReadAllText(Path.Combine(GameFixture.Folder, "BepInEx", "LogOutput.log"));

        /// <summary>Runs frames until done holds, at most `frames`; fails if it never does.</summary>
        public static void Until(Func<bool> done, int frames = 400)
        {
            for (int i = 0; i < frames && !done(); i++) Engine.Frame();
            Assert.True(done());
        }

        /// <summary>Runs the start as its own process in a game folder, feeding it the commands; returns its output.</summary>
        public static string RunStart(string folder, params string[] commands) => RunStartFrom(AppContext.BaseDirectory, folder, commands);

        /// <summary>A copy of the output folder (the start, the plug-in and its data), for a run with other plug-in data.</summary>
        public static string CopyOutput()
        {
            string bin = Path.Combine(Path.GetTempPath(), "robloxmode-bin-" + Guid.NewGuid().ToString("N"));
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(bin, Path.GetRelativePath(AppContext.BaseDirectory, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            return bin;
        }

        /// <summary>The same, from another output folder (a copy with other plug-in data).</summary>
        public static string RunStartFrom(string bin, string folder, params string[] commands)
        {
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(bin, "Example.dll")}\" \"{folder}\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
            };
            using Process p = Process.Start(psi);
            foreach (string c in commands) p.StandardInput.WriteLine(c);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }
}
