// Stand-in for the Unity engine (UnityEngine): what GameObject.CreatePrimitive gives a new object (mesh, renderer, collider), for running the mod outside the game.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Builds Unity's primitives: a shared mesh of the same size as Unity's (cube 1 m, sphere 1 m
    /// across, capsule and cylinder 2 m tall and 1 m across, plane 10 m, quad 1 m facing -z), a
    /// MeshFilter, a MeshRenderer and the matching collider.
    /// </summary>
    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static void Build(GameObject go, PrimitiveType type)
        {
            Mesh mesh = SharedMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
        }

        static Mesh SharedMesh(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh m) && m != null) return m;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube: b.Cube(); break;
                case PrimitiveType.Sphere: b.Sphere(); break;
                case PrimitiveType.Capsule: b.Capsule(); break;
                case PrimitiveType.Cylinder: b.Cylinder(); break;
                case PrimitiveType.Plane: b.Plane(); break;
                default: b.Quad(); break;
            }
            m = b.ToMesh(type == PrimitiveType.Cube ? "Cube" : type == PrimitiveType.Sphere ? "Sphere" : type == PrimitiveType.Capsule ? "Capsule"
                : type == PrimitiveType.Cylinder ? "Cylinder" : type == PrimitiveType.Plane ? "Plane" : "Quad");
            meshes[type] = m;
            return m;
        }

        sealed class Builder
        {
            readonly List<Vector3> v = new List<Vector3>();
            readonly List<Vector3> n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> tri = new List<int>();

            int Vert(Vector3 p, Vector3 normal, Vector2 t)
            {
                v.Add(p); n.Add(normal); uv.Add(t);
                return v.Count - 1;
            }

            /// <summary>A four-corner face (its winding is set right in ToMesh).</summary>
            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
            {
                int i0 = Vert(a, normal, new Vector2(0f, 0f)), i1 = Vert(b, normal, new Vector2(0f, 1f));
                int i2 = Vert(c, normal, new Vector2(1f, 1f)), i3 = Vert(d, normal, new Vector2(1f, 0f));
                tri.AddRange(new[] { i0, i1, i2, i0, i2, i3 });
            }

            public void Cube()
            {
                const float h = 0.5f;
                for (int axis = 0; axis < 3; axis++)
                    for (int s = -1; s <= 1; s += 2)
                    {
                        var normal = new Vector3(axis == 0 ? s : 0, axis == 1 ? s : 0, axis == 2 ? s : 0);
                        // Two directions across the face, so that u x w points along the normal.
                        Vector3 u = axis == 0 ? Vector3.up : axis == 1 ? Vector3.forward : Vector3.right;
                        Vector3 w = Vector3.Cross(normal, u);
                        Vector3 c = normal * h;
                        Face(c - u * h - w * h, c + u * h - w * h, c + u * h + w * h, c - u * h + w * h, normal);
                    }
            }

            public void Quad()
            {
                Vector3 back = Vector3.back;
                Face(new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), back);
            }

            public void Plane()
            {
                const int cells = 10;
                int start = v.Count;
                for (int z = 0; z <= cells; z++)
                    for (int x = 0; x <= cells; x++)
                        Vert(new Vector3(5f - x, 0f, 5f - z), Vector3.up, new Vector2((float)x / cells, (float)z / cells));
                for (int z = 0; z < cells; z++)
                    for (int x = 0; x < cells; x++)
                    {
                        int i = start + z * (cells + 1) + x;
                        tri.AddRange(new[] { i, i + 1, i + cells + 1, i + 1, i + cells + 2, i + cells + 1 });
                    }
            }

            /// <summary>A surface of revolution about y: rings of (radius, height) from bottom to top.</summary>
            void Lathe(IList<Vector2> profile, int segments, bool smoothByPoint)
            {
                int start = v.Count;
                for (int r = 0; r < profile.Count; r++)
                    for (int s = 0; s <= segments; s++)
                    {
                        float a = s * Mathf.PI * 2f / segments;
                        var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        Vector3 p = dir * profile[r].x + Vector3.up * profile[r].y;
                        Vector3 normal = smoothByPoint && p.sqrMagnitude > 0f ? (p - Vector3.up * Centre(profile[r].y)).normalized : dir;
                        Vert(p, normal, new Vector2((float)s / segments, (float)r / (profile.Count - 1)));
                    }
                for (int r = 0; r < profile.Count - 1; r++)
                    for (int s = 0; s < segments; s++)
                    {
                        int i = start + r * (segments + 1) + s, j = i + segments + 1;
                        tri.AddRange(new[] { i, j, i + 1, i + 1, j, j + 1 });
                    }
            }

            float centreLow, centreHigh;

            float Centre(float y) => Mathf.Clamp(y, centreLow, centreHigh);

            public void Sphere()
            {
                var profile = new List<Vector2>();
                const int rings = 16;
                for (int i = 0; i <= rings; i++)
                {
                    float a = -Mathf.PI / 2f + Mathf.PI * i / rings;
                    profile.Add(new Vector2(Mathf.Cos(a) * 0.5f, Mathf.Sin(a) * 0.5f));
                }
                centreLow = centreHigh = 0f;
                Lathe(profile, 24, true);
            }

            public void Capsule()
            {
                var profile = new List<Vector2>();
                const int cap = 8;
                for (int i = 0; i <= cap; i++)
                {
                    float a = -Mathf.PI / 2f + Mathf.PI / 2f * i / cap;
                    profile.Add(new Vector2(Mathf.Cos(a) * 0.5f, -0.5f + Mathf.Sin(a) * 0.5f));
                }
                for (int i = 0; i <= cap; i++)
                {
                    float a = Mathf.PI / 2f * i / cap;
                    profile.Add(new Vector2(Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
                }
                centreLow = -0.5f;
                centreHigh = 0.5f;
                Lathe(profile, 24, true);
            }

            public void Cylinder()
            {
                const int segments = 20;
                Lathe(new[] { new Vector2(0.5f, -1f), new Vector2(0.5f, 1f) }, segments, false);
                for (int end = -1; end <= 1; end += 2)
                {
                    var normal = new Vector3(0f, end, 0f);
                    int centre = Vert(new Vector3(0f, end, 0f), normal, new Vector2(0.5f, 0.5f));
                    for (int s = 0; s <= segments; s++)
                    {
                        float a = s * Mathf.PI * 2f / segments;
                        Vert(new Vector3(Mathf.Cos(a) * 0.5f, end, Mathf.Sin(a) * 0.5f), normal, new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
                    }
                    for (int s = 0; s < segments; s++) tri.AddRange(new[] { centre, centre + 1 + s, centre + 2 + s });
                }
            }

            /// <summary>Turns every triangle to wind clockwise seen from its normals' side (Unity's front face).</summary>
            void FixWinding()
            {
                for (int t = 0; t < tri.Count; t += 3)
                {
                    int a = tri[t], b = tri[t + 1], c = tri[t + 2];
                    // In Unity's left-handed space a front face has Cross(b - a, c - a) along its normal.
                    Vector3 face = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                    if (Vector3.Dot(face, n[a] + n[b] + n[c]) < 0f)
                    {
                        tri[t + 1] = c;
                        tri[t + 2] = b;
                    }
                }
            }

            public Mesh ToMesh(string name)
            {
                FixWinding();
                var m = new Mesh { name = name };
                m.vertices = v.ToArray();
                m.normals = n.ToArray();
                m.uv = uv.ToArray();
                m.triangles = tri.ToArray();
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
