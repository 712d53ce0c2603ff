using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// A model read from an OBJ file (and its MTL): one part per group or object name, in file
    /// order. Geometry stays in studs; Z is negated on import (the OBJ's right-handed axes become
    /// Unity's left-handed ones) and each face's index order is reversed with it, so faces keep
    /// their front side.
    /// </summary>
    internal class AvatarAssets
    {
        internal class Part
        {
            public string Name;
            public Mesh Mesh;                // centred on the part's bounds centre
            public Texture2D Texture = Texture2D.whiteTexture;
            public Color Tint = Color.white;
            public Vector3 Size;
            public Vector3 OriginalCenter;   // bounds centre in the model's space
            public Vector3 MaxXCapCenter;    // mean of the +X end's vertices, in mesh space
        }

        public readonly Dictionary<string, Part> Parts = new Dictionary<string, Part>();
        public readonly List<string> PartOrder = new List<string>();

        public Part First => PartOrder.Count > 0 ? Parts[PartOrder[0]] : null;

        /// <summary>The first .obj in the folder by name, or null without the folder or an .obj.</summary>
        public static AvatarAssets LoadFirstObjInFolder(string folder)
        {
            if (!Directory.Exists(folder)) return null;
            var files = Directory.GetFiles(folder, "*.obj");
            if (files.Length == 0) return null;
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            return Load(files[0]);
        }

        public static AvatarAssets Load(string objPath)
        {
            string dir = Path.GetDirectoryName(objPath);
            var pos = new List<Vector3>();
            var uvs = new List<Vector2>();
            var mats = new Dictionary<string, (Color kd, Texture2D tex)>();
            var builders = new Dictionary<string, PartBuilder>();
            var order = new List<string>();
            string current = Path.GetFileNameWithoutExtension(objPath), material = null;
            int faceNo = 0;

            foreach (var raw in File.ReadLines(objPath))
            {
                var t = Split(raw);
                if (t.Length == 0) continue;
                switch (t[0])
                {
                    case "v": pos.Add(new Vector3(F(t[1]), F(t[2]), -F(t[3]))); break;
                    case "vt": uvs.Add(new Vector2(F(t[1]), t.Length > 2 ? F(t[2]) : 0f)); break;
                    case "g":
                    case "o": if (t.Length > 1) current = Rest(raw); break;
                    case "usemtl": material = t.Length > 1 ? Rest(raw) : null; break;
                    case "mtllib": ReadMtl(Path.Combine(dir, Rest(raw)), dir, mats); break;
                    case "f":
                        if (!builders.TryGetValue(current, out var b))
                        {
                            builders[current] = b = new PartBuilder();
                            order.Add(current);
                        }
                        if (b.Material == null) b.Material = material;
                        b.AddFace(t, pos, uvs, faceNo++);
                        break;
                }
            }

            var assets = new AvatarAssets();
            foreach (var name in order)
            {
                var part = builders[name].Build(name);
                if (part == null) continue;
                if (builders[name].Material != null && mats.TryGetValue(builders[name].Material, out var m))
                {
                    part.Tint = m.kd;
                    if (m.tex != null) part.Texture = m.tex;
                }
                assets.Parts[name] = part;
                assets.PartOrder.Add(name);
            }
            return assets;
        }

        /// <summary>Centre and full size of the union of all parts, in the model's space.</summary>
        public void GetCombinedBounds(out Vector3 center, out Vector3 size)
        {
            if (PartOrder.Count == 0) { center = size = Vector3.zero; return; }
            Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
            foreach (var p in Parts.Values)
            {
                min = Vector3.Min(min, p.OriginalCenter - p.Size * 0.5f);
                max = Vector3.Max(max, p.OriginalCenter + p.Size * 0.5f);
            }
            center = (min + max) * 0.5f;
            size = max - min;
        }

        /// <summary>
        /// A root under parent with one child per part, named after it and placed at its centre
        /// relative to the combined centre. When collidable, each child gets a trigger box of the
        /// part's size, so queries find the model but it never holds up a body.
        /// </summary>
        public GameObject BuildModel(string name, Transform parent, int layer, Material source, bool collidable)
        {
            GetCombinedBounds(out var center, out _);
            var root = new GameObject(name);
            root.layer = layer;
            root.transform.SetParent(parent, false);
            foreach (var n in PartOrder)
            {
                var p = Parts[n];
                var mat = ViewAnim.MakeMaterial(source, p.Texture, p.Tint, name + "_" + n);
                var go = ViewAnim.MakeMeshObject(n, root.transform, layer, p.Mesh, mat);
                go.transform.localPosition = p.OriginalCenter - center;
                if (!collidable) continue;
                var box = go.AddComponent<BoxCollider>();
                box.size = p.Size;
                box.isTrigger = true;
            }
            return root;
        }

        // Gathers one part's triangles. Corners sharing a position, uv and normal index share a
        // vertex; corners without a normal stay per face, so recalculated normals come out flat.
        private class PartBuilder
        {
            public string Material;
            private readonly List<Vector3> _verts = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<int> _tris = new List<int>();
            private readonly Dictionary<(int, int, int, int), int> _index = new Dictionary<(int, int, int, int), int>();

            public void AddFace(string[] t, List<Vector3> pos, List<Vector2> uvs, int faceNo)
            {
                var corners = new List<int>();
                for (int i = 1; i < t.Length; i++)
                {
                    var ix = t[i].Split('/');
                    int v = Ref(ix[0], pos.Count);
                    int vt = ix.Length > 1 && ix[1].Length > 0 ? Ref(ix[1], uvs.Count) : -1;
                    int vn = ix.Length > 2 && ix[2].Length > 0 ? Ref(ix[2], int.MaxValue) : -1;
                    var key = (v, vt, vn, vn < 0 ? faceNo : -1);
                    if (!_index.TryGetValue(key, out int k))
                    {
                        _index[key] = k = _verts.Count;
                        _verts.Add(pos[v]);
                        _uvs.Add(vt >= 0 ? uvs[vt] : Vector2.zero);
                    }
                    corners.Add(k);
                }
                // A fan, each triangle reversed to match the negated Z.
                for (int i = 1; i + 1 < corners.Count; i++)
                {
                    _tris.Add(corners[0]); _tris.Add(corners[i + 1]); _tris.Add(corners[i]);
                }
            }

            public Part Build(string name)
            {
                if (_tris.Count == 0) return null;
                Vector3 min = _verts[0], max = _verts[0];
                foreach (var v in _verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
                var center = (min + max) * 0.5f;
                var size = max - min;
                var local = new Vector3[_verts.Count];
                for (int i = 0; i < local.Length; i++) local[i] = _verts[i] - center;

                var mesh = new Mesh();
                mesh.name = name;
                mesh.vertices = local;
                mesh.uv = _uvs.ToArray();
                mesh.SetTriangles(_tris, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return new Part
                {
                    Name = name, Mesh = mesh, Size = size, OriginalCenter = center,
                    MaxXCapCenter = MaxXCap(local, size)
                };
            }

            // As RobloxRevolver.EndCapCenter for the +X end: the mean of the vertices within 5% of
            // the width from it.
            private static Vector3 MaxXCap(Vector3[] verts, Vector3 size)
            {
                float extreme = float.MinValue;
                foreach (var v in verts) extreme = Mathf.Max(extreme, v.x);
                float tol = Mathf.Max(0.01f, size.x * 0.05f);
                Vector3 sum = Vector3.zero;
                int n = 0;
                foreach (var v in verts)
                    if (v.x >= extreme - tol) { sum += v; n++; }
                return n > 0 ? sum / n : new Vector3(extreme, 0f, 0f);
            }

            // OBJ indices are 1-based; negative ones count back from the end.
            private static int Ref(string s, int count)
            {
                int i = int.Parse(s, CultureInfo.InvariantCulture);
                return i < 0 ? count + i : i - 1;
            }
        }

        // Kd gives a material's colour and map_Kd its texture (a path relative to the OBJ).
        private static void ReadMtl(string path, string dir, Dictionary<string, (Color kd, Texture2D tex)> mats)
        {
            if (!File.Exists(path)) return;
            string name = null;
            foreach (var raw in File.ReadLines(path))
            {
                var t = Split(raw);
                if (t.Length < 2) continue;
                if (t[0] == "newmtl") { name = Rest(raw); mats[name] = (Color.white, null); }
                else if (name == null) continue;
                else if (t[0] == "Kd" && t.Length > 3)
                    mats[name] = (new Color(F(t[1]), F(t[2]), F(t[3]), 1f), mats[name].tex);
                else if (t[0] == "map_Kd")
                    mats[name] = (mats[name].kd, LoadTexture(Path.Combine(dir, t[t.Length - 1])));
            }
        }

        private static Texture2D LoadTexture(string path)
        {
            if (!File.Exists(path)) return null;
            var tex = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) return null;
            tex.name = Path.GetFileNameWithoutExtension(path);
            return tex;
        }

        private static string[] Split(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        // Everything after the keyword, so names may hold spaces.
        private static string Rest(string line)
        {
            line = line.Trim();
            int sp = line.IndexOfAny(new[] { ' ', '\t' });
            return sp < 0 ? "" : line.Substring(sp + 1).Trim();
        }

        private static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
