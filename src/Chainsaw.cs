/*
 * Builds a chainsaw view model under a given parent and layer. It uses the "ShotGun/Sawed-On"
 * weapon assets when they have parts, and otherwise assembles a block chainsaw from a generated
 * mesh. The centered flag picks between a held pose, scaled and offset by the configured grip
 * point, and a thrown pose centred on the root. The block mesh is cached in static fields and
 * rebuilt only when the configured blade length changes, so block chainsaws with the same length
 * share one mesh.
 */
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// Sawed-On 전기톱. ShotGun/Sawed-On 무기 에셋의 모델을 지정된 층에서 조립.
    /// 없으면 블록 전기톱.
    /// </summary>
    internal static class Chainsaw
    {
        /// <summary>
        /// Shared block mesh, reused by every block chainsaw until the blade length changes.
        /// </summary>
        private static Mesh _mesh;
        /// <summary>
        /// Blade length that _mesh was built with; Create compares it with the current setting to
        /// decide whether to rebuild.
        /// </summary>
        private static float _meshBlade;

        public static GameObject Create(Transform parent, int layer, Material source, bool centered = false)
        {
            var plugin = Plugin.Instance;

            var root = new GameObject(centered ? "ThrownChainsawVisual" : "HeldChainsaw");
            root.layer = layer;
            if (parent != null) root.transform.SetParent(parent, false);

            var assets = plugin.GetWeaponAssets("ShotGun/Sawed-On");
            if (assets != null && assets.Parts.Count > 0)
            {
                var model = assets.BuildModel("ChainsawModel", root.transform, layer,
                    source, true);
                if (centered)
                {
                    // 던지기 비주얼: 원점 중심
                    model.transform.localPosition = Vector3.zero;
                }
                else
                {
                    float s = plugin.SOObjScale.Value;
                    var grip = new Vector3(plugin.SOObjGripX.Value, plugin.SOObjGripY.Value,
                        plugin.SOObjGripZ.Value);
                    model.transform.localScale = Vector3.one * s;
                    // The grip is given in model units, so it is scaled along with the model. For
                    // example, s = 0.5 and grip (0, 1, 2) place the model at (0, -0.5, -1), which
                    // puts the grip point on the root's origin.
                    model.transform.localPosition = -grip * s;
                    Plugin.Log.LogInfo($"전기톱 모델: Sawed-On.obj ({assets.Parts.Count} parts), "
                        + $"scale={s}, grip={grip}");
                }
                return root;
            }
            if (!centered)
                Plugin.Log.LogInfo("전기톱 모델: Sawed-On.obj 없음 → 블록 전기톱");

            // 핸들 약 0.95 + 톱날
            float blade = Mathf.Max(0.3f, plugin.SOSawBlade.Value);
            // The blade is clamped to at least 0.3 before this check, so a setting of 0.1 builds
            // and caches a 0.3 blade.
            if (_mesh == null || !Mathf.Approximately(_meshBlade, blade))
            {
                _mesh = BuildMesh(blade);
                _meshBlade = blade;
            }

            var tex = Texture2D.whiteTexture;
            var body = ViewAnim.MakeMaterial(source, tex, plugin.SOBodyColor.Value, "RobloxChainsawBody");
            var dark = ViewAnim.MakeMaterial(source, tex, new Color(0.12f, 0.12f, 0.13f, 1f), "RobloxChainsawDark");
            var bar = ViewAnim.MakeMaterial(source, tex, plugin.SOBarColor.Value, "RobloxChainsawBar");

            var block = new GameObject("ChainsawBlock");
            block.layer = layer;
            block.transform.SetParent(root.transform, false);
            if (centered)
                block.transform.localPosition = new Vector3(0f, 0f, -(0.95f + blade) * 0.5f);

            block.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var mr = block.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // The array order must match the submesh indices passed to AddBox in BuildMesh, or
            // each part gets another part's colour.
            mr.sharedMaterials = new[] { body, dark, bar };
            return root;
        }

        // 핸들 0.95 + 톱날 blade
        private static Mesh BuildMesh(float blade)
        {
            var bld = new BlockMeshBuilder(3);   // 0 = 몸통, 1 = 어두운 부품, 2 = 톱날
            bld.AddBox(new Vector3(0f, 0f, 0.0f), new Vector3(0.22f, 0.22f, 0.50f), 1); // 그립
            bld.AddBox(new Vector3(0f, 0.05f, 0.55f), new Vector3(0.6f, 0.65f, 0.75f), 0); // 몸통
            bld.AddBox(new Vector3(0f, 0.55f, 0.50f), new Vector3(0.14f, 0.12f, 0.6f), 1); // 핸들
            bld.AddBox(new Vector3(0f, 0.45f, 0.24f), new Vector3(0.14f, 0.22f, 0.1f), 1); // 받침
            bld.AddBox(new Vector3(0f, 0.45f, 0.76f), new Vector3(0.14f, 0.22f, 0.1f), 1);
            bld.AddBox(new Vector3(0f, 0.15f, 0.95f), new Vector3(0.5f, 0.45f, 0.06f), 1);
            float bar = 0.95f;
            // The bar is centred at 0.95 + blade/2, so it runs from z = 0.95 to 0.95 + blade; the
            // next box caps its tip.
            bld.AddBox(new Vector3(0f, -0.05f, bar + blade * 0.5f), new Vector3(0.08f, 0.34f, blade), 2);
            bld.AddBox(new Vector3(0f, -0.05f, bar + blade + 0.06f), new Vector3(0.08f, 0.24f, 0.12f), 2);
            // Teeth are spaced 0.16 apart, starting 0.08 past the bar start. With blade 0.5 they
            // sit at z = 1.03, 1.19 and 1.35; 1.51 is past 1.45, so three pairs are built.
            for (float z = bar + 0.08f; z < bar + blade; z += 0.16f)
            {
                bld.AddBox(new Vector3(0f, 0.14f, z), new Vector3(0.11f, 0.06f, 0.09f), 1); // 톱니(상)
                bld.AddBox(new Vector3(0f, -0.24f, z), new Vector3(0.11f, 0.06f, 0.09f), 1); // 톱니(하)
            }
            return bld.Build("RobloxChainsawMesh");
        }
    }
}
