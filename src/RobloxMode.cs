/*
 * Spawns short-lived expanding ring effects, and keeps one hidden object alive across scene loads
 * whose Update and OnGUI forward each frame to the plugin's Tick and DrawGUI. All rings share one
 * cylinder mesh built on the first Spawn, but each ring gets its own material and destroys it
 * along with itself. When the runner is destroyed it clears its static reference, so a later
 * EnsureExists call can create a new one.
 */
using UnityEngine;
using UnityEngine.Rendering;
using GalvaDex;

namespace GalvaDex.RobloxMode
{
    internal class ShockwaveRing : MonoBehaviour
    {
        /// <summary>
        /// Built once and shared by every ring, so a ring never destroys it.
        /// </summary>
        static Mesh _mesh;
        float _start, _radius;

        public static void Spawn(Vector3 point, float radius, Material source, Color color)
        {
            if (_mesh == null)
            {
                BlockMeshBuilder builder = new BlockMeshBuilder(1);
                builder.AddCylinder(Vector3.zero, 1f, 1f, 32, 0);
                _mesh = builder.Build("RobloxShockwave");
            }
            GameObject go = new GameObject("RobloxShockwave");
            go.transform.position = point + Vector3.up * 0.05f;
            go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = ViewAnim.MakeMaterial(source, Texture2D.whiteTexture, color, "RobloxShockwaveMat");
            ShockwaveRing ring = go.AddComponent<ShockwaveRing>();
            ring._start = Time.time;
            ring._radius = radius;
            // Scaling at k=0 before the first Update gives the starting size: 0.5 wide and 0.6
            // tall.
            ring.Apply(0f);
        }

        void Apply(float k)
        {
            float r = Mathf.Lerp(0.5f, _radius, ViewAnim.EaseOutCubic(k));
            // Height flattens linearly as the ring grows; at k=0.5 it is 0.325.
            float h = Mathf.Lerp(0.6f, 0.05f, k);
            transform.localScale = new Vector3(r, h, r);
        }

        void Update()
        {
            float dur = 0.30f;
            float k = (Time.time - _start) / dur;
            // The ring lives 0.3 seconds and is removed once that time has passed.
            if (k >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            Apply(k);
        }

        // Each ring made its own material in Spawn; it goes with the ring.
        void OnDestroy()
        {
            Destroy(GetComponent<MeshRenderer>().sharedMaterial);
        }
    }

    internal class RobloxModeRunner : MonoBehaviour
    {
        static RobloxModeRunner _instance;

        public static void EnsureExists()
        {
            // Does nothing while a runner exists or while the plugin is not loaded.
            if (_instance != null) return;
            if (!Plugin.Loaded) return;
            GameObject go = new GameObject("RobloxModeRunner");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<RobloxModeRunner>();
            Plugin.Log.LogInfo("RobloxModeRunner 생성");
        }

        void Update()
        {
            Plugin.Instance.Tick();
        }

        void OnGUI()
        {
            Plugin.Instance.DrawGUI();
        }

        void OnDestroy()
        {
            // Only the registered runner clears the field, so destroying a stray duplicate leaves
            // the live runner registered.
            if (_instance == this)
            {
                _instance = null;
                if (Plugin.Loaded)
                    Plugin.Log.LogWarning("RobloxModeRunner 파괴됨 → 다음 프레임에 재생성 시도");
            }
        }
    }
}
