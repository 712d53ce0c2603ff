using UnityEngine;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// The Marksman's Bloxy Cola: a block can with a label band, worn by the thrown coin and held
    /// in the Roblox left hand.
    /// </summary>
    internal static class BloxyCola
    {
        // Shared can mesh, 1 unit tall along Y: 0 = body, 1 = label band.
        private static Mesh _mesh;
        // Materials made from the last source, reused by every thrown can.
        private static Material _source, _body, _label;

        /// <summary>Builds the can and its materials for the pistol's material ahead of the first throw.</summary>
        public static void Prepare(GameObject coinPrefab, Material gunMat)
        {
            if (coinPrefab == null) return;
            Materials(gunMat);
        }

        /// <summary>Dresses a thrown coin as a can MColaHeight tall that spins until it lands.</summary>
        public static void Attach(GameObject thrownCoin, Material gunMat)
        {
            var p = Plugin.Instance;
            // The coin's own look is hidden; its trail and other effects stay.
            foreach (var r in thrownCoin.GetComponentsInChildren<Renderer>(true))
                if (r is MeshRenderer || r is SkinnedMeshRenderer || r is SpriteRenderer) r.enabled = false;
            Materials(gunMat);
            var can = Build(thrownCoin.transform, thrownCoin.layer, _body, _label);
            ViewAnim.SetWorldScale(can.transform, p.MColaHeight.Value);
            can.AddComponent<ColaSpin>().Init(thrownCoin.GetComponent<Rigidbody>());
        }

        /// <summary>A can 1 unit tall for the left hand; the caller scales and places it.</summary>
        public static GameObject CreateHeld(Transform parent, int layer, Material source)
        {
            var p = Plugin.Instance;
            return Build(parent, layer,
                ViewAnim.MakeMaterial(source, Texture2D.whiteTexture, p.MColaColor.Value, "RobloxColaBody"),
                ViewAnim.MakeMaterial(source, Texture2D.whiteTexture, p.MColaLabelColor.Value, "RobloxColaLabel"));
        }

        private static void Materials(Material source)
        {
            if (_body != null && _source == source) return;
            var p = Plugin.Instance;
            _source = source;
            _body = ViewAnim.MakeMaterial(source, Texture2D.whiteTexture, p.MColaColor.Value, "RobloxColaBody");
            _label = ViewAnim.MakeMaterial(source, Texture2D.whiteTexture, p.MColaLabelColor.Value, "RobloxColaLabel");
        }

        private static GameObject Build(Transform parent, int layer, Material body, Material label)
        {
            if (_mesh == null)
            {
                var b = new BlockMeshBuilder(2);
                b.AddCylinder(Vector3.zero, 0.28f, 1f, 16, 0);
                b.AddCylinder(Vector3.zero, 0.29f, 0.4f, 16, 1); // label band, a little proud of the body
                _mesh = b.Build("RobloxColaCan");
            }
            var go = ViewAnim.MakeMeshObject("BloxyCola", parent, layer, _mesh, body);
            go.GetComponent<MeshRenderer>().sharedMaterials = new[] { body, label };
            return go;
        }
    }
}
