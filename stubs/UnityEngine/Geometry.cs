// Stand-in for the Unity engine (UnityEngine): Rect, Bounds, Ray, Plane (real math), for running the mod outside the game.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        public float xMax => x + width;

        public bool Equals(Rect o) => x.Equals(o.x) && y.Equals(o.y) && width.Equals(o.width) && height.Equals(o.height);
        public override bool Equals(object other) => other is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    /// <summary>Axis-aligned box given by its centre and half size.</summary>
    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 c;
        Vector3 ext;

        public Bounds(Vector3 center, Vector3 size)
        {
            c = center;
            ext = size * 0.5f;
        }

        public Vector3 center { get => c; set => c = value; }
        public Vector3 size { get => ext * 2f; set => ext = value * 0.5f; }
        public Vector3 extents { get => ext; set => ext = value; }
        public Vector3 min => c - ext;
        public Vector3 max => c + ext;

        void SetMinMax(Vector3 min, Vector3 max)
        {
            ext = (max - min) * 0.5f;
            c = min + ext;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds.extents);
            Encapsulate(bounds.center + bounds.extents);
        }

        public bool Equals(Bounds o) => c.Equals(o.c) && ext.Equals(o.ext);
        public override bool Equals(object other) => other is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(c, ext);
        public override string ToString() => "Center: " + c + ", Extents: " + ext;
    }

    public struct Ray
    {
        Vector3 o;
        Vector3 d;

        public Ray(Vector3 origin, Vector3 direction)
        {
            o = origin;
            d = direction.normalized;
        }

        public Vector3 origin => o;
        public Vector3 direction => d;

        public Vector3 GetPoint(float distance) => o + d * distance;

        public override string ToString() => "Origin: " + o + ", Dir: " + d;
    }

    public struct Plane
    {
        Vector3 n;
        float dist;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            n = inNormal.normalized;
            dist = -Vector3.Dot(n, inPoint);
        }

        /// <summary>Distance along the ray to the plane; false when parallel or behind (enter then negative or 0).</summary>
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, n);
            float ndot = -Vector3.Dot(ray.origin, n) - dist;
            // The ray counts as parallel when |vdot| is under 1E-6, a wider band than Unity's
            // Mathf.Approximately against zero. A nearly parallel ray that hits in Unity therefore
            // returns false with enter 0 in this stub.
            if (Math.Abs(vdot) < 1E-6f)
            {
                enter = 0f;
                return false;
            }
            enter = ndot / vdot;
            return enter > 0f;
        }
    }
}
