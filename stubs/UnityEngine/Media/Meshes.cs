// Stand-in for the Unity engine (UnityEngine): meshes and mesh filters that keep their data, for running the mod outside the game.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }
}

namespace UnityEngine
{
    /// <summary>Up to four bones that move one vertex, with their weights.</summary>
    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    /// <summary>One mesh and where it goes, for Mesh.CombineMeshes.</summary>
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    /// <summary>
    /// Vertex data and index lists (one per submesh). Getters hand out copies, setters take copies,
    /// as Unity does. Nothing is uploaded or drawn.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Vector2[] uv0 = new Vector2[0];
        Vector2[] uv1 = new Vector2[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };
        List<string> blendShapeNames = new List<string>();
        Bounds box;

        public Mesh() { }

        /// <summary>
        /// The vertex count is never checked against this format here, while Unity, with its
        /// default UInt16 format, rejects meshes of more than 65535 vertices.
        /// </summary>
        public Rendering.IndexFormat indexFormat { get; set; }

        public Il2CppStructArray<Vector3> vertices
        {
            get => verts;
            set => verts = value != null ? (Vector3[])value : new Vector3[0];
        }

        public int vertexCount => verts.Length;

        public Il2CppStructArray<Vector3> normals
        {
            get => norms;
            set => norms = value != null ? (Vector3[])value : new Vector3[0];
        }

        public Il2CppStructArray<Vector2> uv
        {
            get => uv0;
            set => uv0 = value != null ? (Vector2[])value : new Vector2[0];
        }

        public Il2CppStructArray<Vector2> uv2
        {
            get => uv1;
            set => uv1 = value != null ? (Vector2[])value : new Vector2[0];
        }

        /// <summary>All submeshes' triangles together; setting replaces them with one submesh.</summary>
        public Il2CppStructArray<int> triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                int[] t = value != null ? (int[])value : new int[0];
                if (t.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                foreach (int i in t)
                    if (i < 0 || i >= verts.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                // Bounds are left as they were here, while Unity recalculates them whenever
                // triangles are assigned.
                subMeshes = new List<int[]> { t };
            }
        }

        public int subMeshCount => subMeshes.Count;

        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Length;

        public Il2CppStructArray<BoneWeight> boneWeights
        {
            get => weights;
            set => weights = value != null ? (BoneWeight[])value : new BoneWeight[0];
        }

        public Il2CppStructArray<Matrix4x4> bindposes
        {
            get => binds;
            set => binds = value != null ? (Matrix4x4[])value : new Matrix4x4[0];
        }

        public int blendShapeCount => blendShapeNames.Count;

        /// <summary>Adds a named blend shape (the offsets themselves are not kept: nothing is drawn).</summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // frameWeight and the delta arrays are ignored, and a name already present adds
            // nothing here, while Unity adds a further frame to that shape.
            if (!blendShapeNames.Contains(shapeName)) blendShapeNames.Add(shapeName);
        }

        public Bounds bounds
        {
            get => box;
            set => box = value;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { box = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            box = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] tris in subMeshes)
            {
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    Vector3 face = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        /// <summary>Tangents from the uv layout of each triangle, made orthogonal to the normal.</summary>
        public void RecalculateTangents()
        {
            var tan = new Vector3[verts.Length];
            var bit = new Vector3[verts.Length];
            if (uv0.Length == verts.Length)
            {
                foreach (int[] tris in subMeshes)
                {
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                        Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                        Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Mathf.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        Vector3 sdir = (e1 * d2.y - e2 * d1.y) * r;
                        Vector3 tdir = (e2 * d1.x - e1 * d2.x) * r;
                        tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                        bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                    }
                }
            }
            var result = new Vector4[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 n = i < norms.Length ? norms[i] : Vector3.zero;
                Vector3 t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            tans = result;
        }

        /// <summary>
        /// Puts the given meshes into this one, each moved by its matrix. With mergeSubMeshes all
        /// indices go into a single submesh; otherwise each instance becomes a submesh of its own.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var u2 = new List<Vector2>();
            var merged = new List<int>(); var separate = new List<int[]>();
            bool allNormals = true, allUv = true, allUv2 = true;
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int baseIndex = v.Count;
                Matrix4x4 mx = useMatrices ? ci.transform : Matrix4x4.identity;
                foreach (Vector3 p in m.verts) v.Add(mx.MultiplyPoint3x4(p));
                if (m.norms.Length == m.verts.Length) foreach (Vector3 d in m.norms) n.Add(mx.MultiplyVector(d).normalized);
                else allNormals = false;
                if (m.uv0.Length == m.verts.Length) u.AddRange(m.uv0); else allUv = false;
                if (m.uv1.Length == m.verts.Length) u2.AddRange(m.uv1); else allUv2 = false;
                int[] src = m.triangles;
                var dst = new int[src.Length];
                for (int i = 0; i < src.Length; i++) dst[i] = src[i] + baseIndex;
                if (mergeSubMeshes) merged.AddRange(dst); else separate.Add(dst);
            }
            verts = v.ToArray();
            norms = allNormals ? n.ToArray() : new Vector3[0];
            uv0 = allUv ? u.ToArray() : new Vector2[0];
            uv1 = allUv2 ? u2.ToArray() : new Vector2[0];
            // Tangents, bone weights and bind poses are dropped here, while Unity carries tangents
            // over from source meshes that all have them.
            tans = new Vector4[0];
            weights = new BoneWeight[0];
            binds = new Matrix4x4[0];
            subMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : separate.Count > 0 ? separate : new List<int[]> { new int[0] };
            RecalculateBounds();
        }

        /// <summary>Replaces this mesh's vertices and normals (skinning result), keeping the rest.</summary>
        internal void SetBaked(Mesh source, Vector3[] positions, Vector3[] normalsOut)
        {
            verts = positions;
            norms = normalsOut;
            uv0 = (Vector2[])source.uv0.Clone();
            uv1 = (Vector2[])source.uv1.Clone();
            tans = (Vector4[])source.tans.Clone();
            weights = new BoneWeight[0];
            binds = new Matrix4x4[0];
            subMeshes = new List<int[]>();
            foreach (int[] s in source.subMeshes) subMeshes.Add((int[])s.Clone());
            RecalculateBounds();
        }

        internal Vector3[] RawVertices => verts;
        internal Vector3[] RawNormals => norms;
        internal BoneWeight[] RawWeights => weights;
        internal Matrix4x4[] RawBindposes => binds;
        /// <summary>The index lists themselves (one per submesh); a new list whenever the triangles change.</summary>
        internal List<int[]> RawSubMeshes => subMeshes;

        protected override Object CloneObject()
        {
            var m = (Mesh)MemberwiseClone();
            m.verts = (Vector3[])verts.Clone();
            m.norms = (Vector3[])norms.Clone();
            m.tans = (Vector4[])tans.Clone();
            m.uv0 = (Vector2[])uv0.Clone();
            m.uv1 = (Vector2[])uv1.Clone();
            m.weights = (BoneWeight[])weights.Clone();
            m.binds = (Matrix4x4[])binds.Clone();
            m.subMeshes = new List<int[]>();
            foreach (int[] s in subMeshes) m.subMeshes.Add((int[])s.Clone());
            m.blendShapeNames = new List<string>(blendShapeNames);
            return m;
        }
    }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
