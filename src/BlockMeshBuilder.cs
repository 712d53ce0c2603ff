using System.Collections.Generic;
using UnityEngine;

namespace GalvaDex
{
    /// <summary>
    /// Builds a mesh from axis-aligned boxes and Y-axis cylinders, one submesh per material slot.
    /// Faces wind clockwise seen from outside (Unity's front side).
    /// </summary>
    internal class BlockMeshBuilder
    {
        // Box faces as (normal, u, v) with cross(u, v) = normal.
        private static readonly Vector3[] Faces =
        {
            Vector3.right, Vector3.up, Vector3.forward,
            Vector3.left, Vector3.forward, Vector3.up,
            Vector3.up, Vector3.forward, Vector3.right,
            Vector3.down, Vector3.right, Vector3.forward,
            Vector3.forward, Vector3.right, Vector3.up,
            Vector3.back, Vector3.up, Vector3.right,
        };

        private readonly List<Vector3> _verts = new List<Vector3>();
        private readonly List<int>[] _tris;

        public BlockMeshBuilder(int submeshCount)
        {
            _tris = new List<int>[Mathf.Max(1, submeshCount)];
            for (int i = 0; i < _tris.Length; i++) _tris[i] = new List<int>();
        }

        /// <summary>A box centred on center; size is the full size.</summary>
        public void AddBox(Vector3 center, Vector3 size, int submesh = 0)
        {
            var h = size * 0.5f;
            for (int f = 0; f < Faces.Length; f += 3)
            {
                Vector3 n = Faces[f], u = Faces[f + 1], v = Faces[f + 2];
                Quad(center + Vector3.Scale(n - u - v, h), center + Vector3.Scale(n + u - v, h),
                     center + Vector3.Scale(n + u + v, h), center + Vector3.Scale(n - u + v, h), submesh);
            }
        }

        /// <summary>A capped cylinder along local Y, centred on center, spanning ±height/2.</summary>
        public void AddCylinder(Vector3 center, float radius, float height, int segments, int submesh)
        {
            segments = Mathf.Max(3, segments);
            float hy = height * 0.5f;
            var ring = new Vector3[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                ring[i] = new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
            }
            Vector3 up = new Vector3(0f, hy, 0f), top = center + up, bottom = center - up;
            var tris = _tris[submesh];
            // Side: each ring point shared by its two quads, so normals come out smooth.
            int side = _verts.Count;
            for (int i = 0; i <= segments; i++)
            {
                _verts.Add(bottom + ring[i]);
                _verts.Add(top + ring[i]);
            }
            for (int i = 0; i < segments; i++)
            {
                int b0 = side + i * 2, b1 = b0 + 2;
                tris.Add(b1); tris.Add(b0); tris.Add(b0 + 1);
                tris.Add(b1); tris.Add(b0 + 1); tris.Add(b1 + 1);
            }
            // Caps: a fan around each end's centre.
            int tc = _verts.Count;
            _verts.Add(top);
            for (int i = 0; i <= segments; i++) _verts.Add(top + ring[i]);
            int bc = _verts.Count;
            _verts.Add(bottom);
            for (int i = 0; i <= segments; i++) _verts.Add(bottom + ring[i]);
            for (int i = 1; i <= segments; i++)
            {
                tris.Add(tc); tris.Add(tc + i + 1); tris.Add(tc + i);
                tris.Add(bc); tris.Add(bc + i); tris.Add(bc + i + 1);
            }
        }

        public Mesh Build(string name)
        {
            var mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = _verts.ToArray();
            mesh.subMeshCount = _tris.Length;
            for (int i = 0; i < _tris.Length; i++) mesh.SetTriangles(_tris[i], i);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int submesh)
        {
            int i = _verts.Count;
            _verts.Add(a); _verts.Add(b); _verts.Add(c); _verts.Add(d);
            var tris = _tris[submesh];
            tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
        }
    }
}
