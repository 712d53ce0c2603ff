// Stand-in for the game's host side (not part of the game): what the example and the tests use to install the
// scene builder, press buttons, drive the save-slot menu, switch weapons and arms, and see what happened.
using System.Collections.Generic;
using UnityEngine;

public static class GameHost
{
    // Spawned copies of prefabs (beams, pellets, nails, projectiles, rockets, coins, grenades, explosions, flashes,
    // sound objects), in spawn order; cleared when a scene is built. Destroyed ones stay listed (they compare == null).
    public static readonly List<GameObject> Spawned = new List<GameObject>();
    public static float LastCameraShake;
    public static int CameraShakes;
    public static int ParryFlashes;
    public static int Parries;

    // Sets Engine.SceneBuilder; the host sets Engine.GameFolder itself.
    public static void Install() { Engine.SceneBuilder = Scenes.Build; }

    // The buttons the host presses (Down/Up/Tap); they survive scene loads.
    public static InputButton Fire1 => GameInput.Shared.Fire1;
    public static InputButton Fire2 => GameInput.Shared.Fire2;
    public static InputButton PunchButton => GameInput.Shared.Punch;

    // ---- save-slot menu ("Main Menu") ----
    public static SaveSlotMenu SlotMenu => Scenes.Menu;

    public static SaveSlotMenu OpenSlotMenu()
    {
        if (Scenes.Menu != null) Scenes.Menu.gameObject.SetActive(true);
        return Scenes.Menu;
    }

    public static List<SlotRow> SlotRows() => Scenes.Menu != null ? Scenes.Menu.Rows : new List<SlotRow>();

    public static SlotRow FindRow(int slotIndex) => SlotRows().Find(r => r.SlotIndex == slotIndex);

    public static void ClickSelect(int slotIndex) { FindRow(slotIndex)?.ClickSelect(); }

    public static void ClickDelete(int slotIndex) { FindRow(slotIndex)?.ClickDelete(); }

    public static void ConfirmWipe() { Scenes.Menu?.PressConfirmWipe(); }

    public static int CurrentSlot => GameProgressSaver.currentSlot;

    public static void SetSlot(int slot) { GameProgressSaver.SetSlot(slot); }

    // ---- level ----
    public static NewMovement Player => NewMovement.Instance;
    public static GunControl Guns => GunControl.Instance;
    public static IReadOnlyList<EnemyIdentifier> Enemies => Scenes.Enemies;
    public static V2 V2 => Scenes.V2;
    public static Glass Glass => Scenes.Glass;
    public static Breakable Breakable => Scenes.Breakable;
    public static Bonus Bonus => Scenes.Bonus;
    public static ItemIdentifier Item => Scenes.Item;
    public static Punch Feedbacker => Scenes.Feedbacker;
    public static Punch Knuckleblaster => Scenes.Knuckleblaster;

    // kind: "revolver", "shotgun", "nailgun" or "railcannon". Returns the weapon object, or null if none matches.
    public static GameObject SwitchWeapon(string kind, int variation, bool alt = false)
    {
        return GunControl.Instance != null ? GunControl.Instance.SwitchWeapon(kind, variation, alt) : null;
    }

    // Shows the arm of that type and hides the other one.
    public static Punch SwitchArm(FistType type)
    {
        Punch on = type == FistType.VF1 ? Scenes.Knuckleblaster : Scenes.Feedbacker;
        Punch off = type == FistType.VF1 ? Scenes.Feedbacker : Scenes.Knuckleblaster;
        if (off != null) off.gameObject.SetActive(false);
        if (on != null) on.gameObject.SetActive(true);
        return on;
    }

    public static Punch CurrentArm => Scenes.Knuckleblaster != null && Scenes.Knuckleblaster.gameObject.activeSelf ? Scenes.Knuckleblaster : Scenes.Feedbacker;

    // Moves the player (its feet at position.y - 1) and stops it.
    public static void Teleport(Vector3 position)
    {
        NewMovement nm = NewMovement.Instance;
        if (nm == null) return;
        nm.transform.position = position;
        if (nm.rb != null) nm.rb.velocity = Vector3.zero;
    }

    // Turns the player to yaw and the camera to pitch (degrees; positive pitch looks down).
    public static void Look(float yaw, float pitch)
    {
        NewMovement nm = NewMovement.Instance;
        if (nm == null) return;
        nm.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        if (CameraController.Instance != null) CameraController.Instance.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }

    // Every component of type T in the spawned objects (destroyed ones included).
    public static List<T> SpawnedOf<T>() where T : Component
    {
        var list = new List<T>();
        foreach (GameObject go in Spawned) list.AddRange(go.GetComponentsInChildren<T>(true));
        return list;
    }
}
