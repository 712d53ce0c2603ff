// Stand-in for the game's shared pieces: MonoSingleton, the enums src/ names (FistType, LMD), LayerMaskDefaults,
// the layer numbers, and small helpers (ground check, timed removal, cube meshes) the other game files use.
using System.Collections.Generic;
using UnityEngine;

// A behaviour with one live instance: set in Awake, cleared when destroyed.
public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance { get; set; }

    protected virtual void Awake() { Instance = (T)this; }

    protected virtual void OnDestroy() { if ((object)Instance == this) Instance = null; }
}

public enum FistType { Standard, VF1 }

public enum LMD { Environment, EnemiesAndEnvironment, EnvironmentAndBigEnemies }

public enum EnemyType { Filth, Stray, Schism, V2, Guttertank }

public enum ItemType { Skull, Soap, Torch }

// Fixed layer numbers of the stand-in scenes.
public static class Layers
{
    public const int Default = 0;
    public const int Environment = 8;
    public const int Player = 9;
    public const int Enemies = 10;
    public const int BigEnemies = 11;
    public const int EnemyLimbs = 12;
    public const int Weapons = 13;
    public const int Projectiles = 14;
    public const int Items = 22;
}

public static class LayerMaskDefaults
{
    public static LayerMask Get(LMD lmd)
    {
        int env = 1 << Layers.Environment;
        switch (lmd)
        {
            case LMD.EnemiesAndEnvironment:
                return env | (1 << Layers.Enemies) | (1 << Layers.BigEnemies) | (1 << Layers.EnemyLimbs);
            case LMD.EnvironmentAndBigEnemies:
                return env | (1 << Layers.BigEnemies);
            default:
                return env;
        }
    }
}

// Ground check under the player's or an enemy's feet: onGround while environment lies just below.
public class GroundCheck : MonoBehaviour
{
    public bool onGround;

    private void FixedUpdate() { Check(); }

    private void Update() { Check(); }

    private void Check()
    {
        onGround = Physics.Raycast(transform.position + Vector3.up * 0.2f, Vector3.down, 0.45f,
            LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore);
    }
}

// Removes its object a while after it was spawned (flashes, sound prefabs, effects); spawned ones are listed for the host.
public class RemoveOnTime : MonoBehaviour
{
    public float time = 1f;
    private float _start;

    private void Awake() { _start = Time.time; GameHost.Spawned.Add(gameObject); }

    private void Update() { if (Time.time - _start >= time) Destroy(gameObject); }
}

// Small building helpers for the scenes and prefabs.
public static class Shapes
{
    private static Mesh _cube;
    private static Material _master;

    // A unit cube mesh (8 corners, 12 triangles).
    public static Mesh Cube
    {
        get
        {
            if (_cube != null) return _cube;
            _cube = new Mesh { name = "Cube" };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            _cube.vertices = v.ToArray();
            _cube.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            _cube.RecalculateBounds();
            return _cube;
        }
    }

    // The game's usual material: shader "ULTRAKILL/Master".
    public static Material Master
    {
        get
        {
            if (_master == null) _master = new Material(Shader.Find("ULTRAKILL/Master")) { name = "Master" };
            return _master;
        }
    }

    public static GameObject Make(string name, Transform parent, Vector3 localPos, int layer)
    {
        var go = new GameObject(name);
        go.layer = layer;
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        return go;
    }

    // A cube mesh object (MeshFilter + MeshRenderer) of the given size.
    public static GameObject Block(string name, Transform parent, Vector3 localPos, Vector3 size, int layer)
    {
        GameObject go = Make(name, parent, localPos, layer);
        go.transform.localScale = size;
        go.AddComponent<MeshFilter>().sharedMesh = Cube;
        go.AddComponent<MeshRenderer>().sharedMaterial = Master;
        return go;
    }

    // A view-model part: a skinned renderer with a Master material of its own.
    public static SkinnedMeshRenderer Skinned(string name, Transform parent, Vector3 localPos, Vector3 size, int layer)
    {
        GameObject go = Make(name, parent, localPos, layer);
        go.transform.localScale = size;
        var smr = go.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = Cube;
        smr.sharedMaterial = new Material(Shader.Find("ULTRAKILL/Master")) { name = name + " Material" };
        return smr;
    }

    public static AudioClip Clip(string name, float seconds = 0.2f)
    {
        return AudioClip.Create(name, Mathf.Max(1, (int)(44100 * seconds)), 1, 44100, false);
    }

    // A GameObject with an AudioSource holding a clip (the game's sound prefabs).
    public static GameObject SoundObject(string name, float life = 1f)
    {
        var go = new GameObject(name);
        var src = go.AddComponent<AudioSource>();
        src.clip = Clip(name);
        go.AddComponent<RemoveOnTime>().time = life;
        return go;
    }
}
