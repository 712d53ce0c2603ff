// The unlock item on Level 8-4 (RobloxUnlock.cs, UnlockItem): placed on a normal slot before the unlock,
// collected by walking into it, which unlocks the Roblox save with its feedback and message.
using System.IO;
using System.Linq;
using GalvaDex.RobloxMode;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests the unlock item on Level 8-4. The item is placed about one second after the level
    /// loads on a normal slot, and only while the unlock is not yet set. It bobs and spins in place
    /// and is collected by walking into it. Collecting it writes the unlock to save.json, plays a
    /// parry flash and a break effect, and shows two lines of text that fade out. Each test ends by
    /// starting Main Menu, so later tests in the shared collection begin there.
    /// </summary>
    [Collection("game")]
    public class UnlockTests
    {
        static UnlockItem Item() => Object.FindObjectsOfType<UnlockItem>().SingleOrDefault();

        static string Drawn() => string.Join(" | ", GUI.LastPass.Where(d => d.Text != null).Select(d => $"{d.Text} @{d.Color.a:0.#}"));

        [Fact]
        public void Level84_ItemPlacedAfterDelay_WalkingIntoItUnlocks()
        {
            Game.Start(0, "Level 8-4");
            Assert.Null(Item());
            Game.Do("wait 1");
            UnlockItem item = Item();
            Assert.NotNull(item);
            Vector3 p = item.transform.position;
            Assert.Equal(-18.12f, p.x, 2);
            Assert.Equal(303.42f, p.z, 2);
            // The item bobs within 0.121 m around a height of 3.5.
            Assert.InRange(p.y, 3.5f - 0.121f, 3.5f + 0.121f);
            Bounds b = item.GetComponentsInChildren<MeshRenderer>().Select(r => r.bounds).Aggregate((x, y) => { x.Encapsulate(y); return x; });
            // The meshes together are 1.2 m tall.
            Assert.Equal(1.2f, b.size.y, 2);
            Light light = item.GetComponent<Light>();
            Assert.Equal(new Color(0.3f, 0.85f, 1f), light.color);
            Assert.Equal(7f, light.range);
            Assert.Equal(3f, light.intensity);
            Quaternion r0 = item.transform.rotation;
            Game.Do("wait 0.3");
            // 0.3 s later both its height and its rotation have changed.
            Assert.NotEqual(p.y, item.transform.position.y);
            Assert.NotEqual(r0, item.transform.rotation);

            int flashes = GameHost.ParryFlashes;
            // Standing 1.5 m from it along z does not collect it.
            Game.Do("move -18.12 3.5 304.92", "wait 0.1");
            Assert.False(RobloxUnlock.IsUnlocked);
            Game.Do("move -18.12 3.5 303.42", "wait 0.1");
            Assert.True((bool)JObject.Parse(File.ReadAllText(Path.Combine(GameFixture.Folder, "BepInEx", "config", "RobloxMode", "save.json")))["RobloxUnlocked"]);
            Assert.Equal(flashes + 1, GameHost.ParryFlashes);
            Assert.Contains(GameHost.Spawned, g => g.name == "BonusBreakEffect(Clone)");
            Assert.Null(Item());
            // Both lines are drawn at full alpha right after the pickup.
            Assert.Equal("ROBLOX SAVE UNLOCKED @1 | You found your Roblox self.\nA new ROBLOX slot is now in the Save Slots menu. @1", Drawn());
            Game.Do("wait 5.6");
            // By 5.6 s the text is fading, and by 6 s it is gone.
            Assert.Contains("ROBLOX SAVE UNLOCKED @0.", Drawn());
            Game.Do("wait 0.4");
            Assert.Equal("", Drawn());
            Game.Start(0, "Main Menu");
        }

        [Fact]
        public void NotPlacedInSlot98_OnOtherLevels_OnceUnlocked_PlacedAgainAfterReload()
        {
            // The item is not placed in slot 98, nor on Level 8-3, nor once the unlock is set.
            Game.Start(98, "Level 8-4", seconds: 2f);
            Assert.Null(Item());
            Game.Start(0, "Level 8-3", seconds: 2f);
            Assert.Null(Item());
            Game.Start(0, "Level 8-4", unlocked: true, seconds: 2f);
            Assert.Null(Item());

            Game.Start(0, "Level 8-4", seconds: 2f);
            UnlockItem first = Item();
            Assert.NotNull(first);
            // Reloading the scene destroys the first item. Unity's overloaded == reports a
            // destroyed object as null, but Assert.Null checks the reference itself, so == is used
            // here.
            Game.Do("scene Level 8-4", "wait 0.6");
            Assert.True(first == null);
            Assert.Null(Item());
            // The item is placed again one second after the reload, and nothing was unlocked in
            // the meantime.
            Game.Do("wait 1");
            Assert.NotNull(Item());
            Assert.False(RobloxUnlock.IsUnlocked);
            Game.Start(0, "Main Menu");
        }
    }
}
