// The start's host: boots the plug-in through the loader part in a game folder, loads "Main Menu", and
// plays the game's frames and the player's input from typed commands (one a line). The tests drive it too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using GalvaDex.RobloxMode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Host
    {
        public const string Help = "commands: scene NAME | changelevel NAME | slot N | menu | select N | delete N | confirm | "
            + "weapon KIND VAR [alt] | arm standard|vf1 | press|hold|release fire1|fire2|punch | key KEY down|up | "
            + "move X Y Z | look YAW PITCH | hurt ENEMY AMOUNT | wait SECONDS | status";

        /// <summary>
        /// Makes the folder, or leaves an existing one as it is, then sets up engine, host and
        /// loader in this order, loads the menu scene and runs one frame so the first Do starts
        /// after that load.
        /// </summary>
        public static void Boot(string gameFolder)
        {
            Directory.CreateDirectory(gameFolder);
            Engine.GameFolder = gameFolder;
            GameHost.Install();
            Chainloader.Initialize(gameFolder, typeof(Plugin).Assembly);
            SceneHelper.LoadScene("Main Menu");
            Engine.Frame();
        }

        /// <summary>Runs one command, then one frame; returns what it prints.</summary>
        public static string Do(string line)
        {
            // Empty entries are dropped, so "  press   fire1 " gives the words press and fire1; a
            // blank line returns "" and runs no frame.
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            // Everything after the command word, rejoined with single spaces, so "scene Level 1-1"
            // loads "Level 1-1".
            string rest = string.Join(" ", w.Skip(1));
            string output = "";
            // Only the command word is lower-cased here. A missing argument throws
            // IndexOutOfRangeException and a bad number throws FormatException out of Do, before
            // any frame runs.
            switch (w[0].ToLowerInvariant())
            {
                case "scene": SceneHelper.LoadScene(rest); break;
                case "changelevel": OptionsManager.ChangeLevelWithPosition(rest, new Vector3(0f, 1f, 0f)); break;
                case "slot": GameHost.SetSlot(Int(w[1])); break;
                case "menu": GameHost.OpenSlotMenu(); break;
                case "select": GameHost.ClickSelect(Int(w[1])); break;
                case "delete": GameHost.ClickDelete(Int(w[1])); break;
                case "confirm": GameHost.ConfirmWipe(); break;
                case "weapon":
                    // The alt flag is set only by a fourth word that is exactly "alt", and a null
                    // from SwitchWeapon is reported as "no such weapon".
                    output = GameHost.SwitchWeapon(w[1], Int(w[2]), w.Length > 3 && w[3] == "alt") == null ? "no such weapon" : ""; break;
                case "arm": GameHost.SwitchArm(w[1].ToLowerInvariant() == "vf1" ? FistType.VF1 : FistType.Standard); break;
                case "press": Button(w[1]).Tap(); break;
                case "hold": Button(w[1]).Down(); break;
                case "release": Button(w[1]).Up(); break;
                // The key name is matched to the Key enum ignoring case, and an unknown name
                // throws. The key is held down unless the third word is exactly "up", so "key
                // space" on its own presses it.
                case "key": Keyboard.current[Enum.Parse<Key>(w[1], true)].isPressed = w.Length < 3 || w[2] != "up"; break;
                case "move": GameHost.Teleport(new Vector3(Float(w[1]), Float(w[2]), Float(w[3]))); break;
                case "look": GameHost.Look(Float(w[1]), Float(w[2])); break;
                // Enemies are picked by list position, so "hurt 0 5" passes 5 as the damage
                // multiplier to the first one, with no force, at its own position.
                case "hurt": EnemyIdentifier e = GameHost.Enemies[Int(w[1])]; e.DeliverDamage(e.gameObject, Vector3.zero, e.transform.position, Float(w[2]), false); break;
                // wait and status return before the closing frame: wait already advances the
                // engine by the given seconds, and status only reads.
                case "wait": Engine.Run(Float(w[1])); return "";
                case "status": return Status();
                default: return Help;
            }
            Engine.Frame();
            return output;
        }

        static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Any name but fire1 or fire2, typos included, maps to the punch button.
        /// </summary>
        static InputButton Button(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "fire1": return GameHost.Fire1;
                case "fire2": return GameHost.Fire2;
                default: return GameHost.PunchButton;
            }
        }

        /// <summary>
        /// The slot rows appear only while the menu's own object is active, and player, enemy and
        /// weapon lines only when there is a player. TrimEnd drops the final newline.
        /// </summary>
        public static string Status()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"scene: {SceneHelper.CurrentScene}, slot: {GameHost.CurrentSlot}, mode: {(ModeManager.IsActive ? "on" : "off")}, unlocked: {(RobloxUnlock.IsUnlocked ? "yes" : "no")}");
            if (GameHost.SlotMenu != null && GameHost.SlotMenu.gameObject.activeSelf)
                sb.AppendLine("rows: " + string.Join(" | ", GameHost.SlotRows().Select(r => $"{r.SlotIndex} {r.Label}: {r.State}"))
                    + (GameHost.SlotMenu.WipeConsentOpen ? $"; wipe dialog: {GameHost.SlotMenu.WipeConsentText}" : ""));
            NewMovement nm = GameHost.Player;
            if (nm != null)
            {
                sb.AppendLine($"player: hp {nm.hp}, pos {nm.transform.position}, vel {nm.rb.velocity}, ground {nm.gc.onGround}");
                // A destroyed enemy compares equal to null under Unity's overloaded ==, so it
                // shows as "gone"; hit details appear only after a first hit.
                sb.AppendLine("enemies: " + string.Join("; ", GameHost.Enemies.Select(e => e == null ? "gone"
                    : $"{e.name} hp {e.GetComponent<Enemy>().health:0.##} at {e.transform.position}{(e.dead ? " dead" : "")}{(e.Hits > 0 ? $" (hits {e.Hits}, last '{e.LastHitter}')" : "")}")));
                sb.AppendLine($"weapon: {(GameHost.Guns.currentWeapon != null ? GameHost.Guns.currentWeapon.name : "none")}, arm: {GameHost.CurrentArm.type}, rev1charge: {WeaponCharges.Instance.rev1charge:0}");
            }
            // Only behaviours from the plug-in's own namespace are listed, minus Plugin and
            // RobloxModeRunner, each with extra state from Detail.
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
                if (b.GetType().Namespace == typeof(Plugin).Namespace && !(b is Plugin) && !(b is RobloxModeRunner))
                    sb.AppendLine($"attached: {b.GetType().Name} on {b.name} at {b.transform.position}{Detail(b)}");
            // Destroyed entries are skipped, and objects sharing a name are counted together with
            // only the last one's fields shown.
            foreach (var group in GameHost.Spawned.Where(g => g != null).GroupBy(g => g.name))
                sb.AppendLine($"spawned: {group.Count()} x {group.Key}{Fields(group.Last())}");
            foreach (GUI.Drawn d in GUI.LastPass)
                if (d.Text != null) sb.AppendLine($"drawn: \"{d.Text.Replace("\n", " / ")}\" alpha {d.Color.a:0.##}");
            return sb.ToString().TrimEnd();
        }

        // Camera-space positions of the plug-in's arm hand, so a punch can be followed; the Sawed-On saw's state;
        // the melee weapon's sounds; the cola's size and spin; the boss's state.
        static string Detail(MonoBehaviour b)
        {
            // The camera is looked up only when a player exists, and the hand is then printed in
            // camera-local coordinates, so its offset from the view reads directly.
            Transform cam = GameHost.Player != null ? CameraController.Instance.transform : null;
            if (b is RobloxArm arm && cam != null && arm.TryGetHandWorld(out Vector3 hand))
                return $", hand {cam.InverseTransformPoint(hand)}";
            if (b is RobloxRifle rifle && rifle.IsSaw) return $", saw {(RobloxRifle.SawInHand ? "in hand" : "thrown")}, rev {RobloxRifle.SawRev:0.##}";
            if (b is ThrownChainsaw saw) return ", " + typeof(ThrownChainsaw).GetField("_state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(saw);
            // Counts every clip the melee's child audio sources have played, by clip name, giving
            // for example "swing x2, hit x1".
            if (b is RobloxMelee) return ", sounds: " + string.Join(", ", b.GetComponentsInChildren<AudioSource>().SelectMany(a => a.Played)
                .GroupBy(c => c.name).Select(g => $"{g.Key} x{g.Count()}"));
            if (b is ColaSpin) return $", height {b.transform.lossyScale.y:0.##}, turned {b.transform.localEulerAngles}";
            if (b is RobloxBoss14 boss)
                return $", state {typeof(RobloxBoss14).GetField("_state", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(boss)}, controlling {boss.Controlling}";
            return "";
        }

        // The public fields of the game component on a spawned object.
        static string Fields(GameObject go)
        {
            // Searches all children, inactive ones too, for components from GameHost's assembly
            // and keeps the one with the most public instance fields. A tie goes to the first
            // found, because OrderByDescending is stable.
            Component c = go.GetComponentsInChildren<Component>(true).Where(x => x.GetType().Assembly == typeof(GameHost).Assembly)
                .OrderByDescending(x => x.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Length).FirstOrDefault();
            if (c == null) return "";
            IEnumerable<string> parts = c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Select(f =>
            {
                object v = f.GetValue(c);
                // Unity objects print by name and destroyed ones as "null"; collections print only
                // their count, such as "[3]", while a string is not an ICollection and prints
                // whole.
                if (v is Object o) v = o == null ? "null" : o.name;
                else if (v is System.Collections.ICollection col) v = "[" + col.Count + "]";
                return f.Name + "=" + (v ?? "null");
            });
            return $" (last {c.GetType().Name}: {string.Join(", ", parts)})";
        }
    }
}
