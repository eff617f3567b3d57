// Stand-in for Unity's math types (UnityEngine): vectors, quaternions, colours, rects, rays and Mathf, in Unity's
// conventions (left-handed, degrees, Euler order Z then X then Y). System.Numerics does the arithmetic.
using System;
using Num = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 back => new(0, 0, -1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        internal Num.Vector3 N => new(x, y, z);
        internal static Vector3 Of(Num.Vector3 v) => new(v.X, v.Y, v.Z);
        /// <summary>
        /// Any index other than 0 or 1 gives z in this stub, while Unity's Vector3 indexer throws
        /// IndexOutOfRangeException for an index outside 0 to 2.
        /// </summary>
        internal float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public static float Dot(Vector3 lhs, Vector3 rhs) => lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z;
        internal static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0, 1);
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float from = current.magnitude, to = target.magnitude;
            float length = from + Mathf.Clamp(to - from, -maxMagnitudeDelta, maxMagnitudeDelta);
            if (from < 1e-6f || to < 1e-6f) return target;
            var a = current / from; var b = target / to;
            var angle = (float)Math.Acos(Mathf.Clamp(Dot(a, b), -1, 1));
            if (angle <= maxRadiansDelta) return b * length;
            var axis = Num.Vector3.Cross(a.N, b.N);
            if (axis.LengthSquared() < 1e-12f) axis = Num.Vector3.Cross(a.N, Math.Abs(a.y) < .9f ? Num.Vector3.UnitY : Num.Vector3.UnitX);
            return Of(Num.Vector3.Transform(a.N, Num.Quaternion.CreateFromAxisAngle(Num.Vector3.Normalize(axis), maxRadiansDelta))) * length;
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        internal Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        internal Num.Quaternion N => new(x, y, z, w);
        static Quaternion Of(Num.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
        public static Quaternion identity => new(0, 0, 0, 1);
        /// <summary>
        /// A zero quaternion comes out as NaN components here, because System.Numerics divides by a
        /// zero length; Unity's normalization returns identity when the magnitude is below its
        /// epsilon.
        /// </summary>
        public Quaternion normalized => Of(Num.Quaternion.Normalize(N));
        public static Quaternion Euler(float x, float y, float z)
            => Of(Num.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
        public Vector3 eulerAngles
        {
            get
            {
                var f = this * new Vector3(0, 0, 1); var r = this * new Vector3(1, 0, 0); var u = this * Vector3.up;
                double ex = Math.Asin(Mathf.Clamp(-f.y, -1, 1)), ey, ez = 0;
                if (Math.Abs(f.y) < .9999f) { ey = Math.Atan2(f.x, f.z); ez = Math.Atan2(r.y, u.y); }
                else ey = Math.Atan2(-r.z, r.x);
                return new Vector3(Mathf.Repeat((float)ex / Mathf.Deg2Rad, 360), Mathf.Repeat((float)ey / Mathf.Deg2Rad, 360), Mathf.Repeat((float)ez / Mathf.Deg2Rad, 360));
            }
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => Of(Num.Quaternion.Slerp(a.N, b.N, Mathf.Clamp(t, 0, 1)));
        public static Quaternion Inverse(Quaternion rotation) => Of(Num.Quaternion.Inverse(rotation.N));
        internal static Quaternion Mul(Quaternion a, Quaternion b) => Of(a.N * b.N);
        public static Quaternion LookRotation(Vector3 forward)
        {
            // A zero forward normalizes to zero and so yields identity with no message, whereas
            // Unity logs that the look rotation viewing vector is zero.
            var f = forward.normalized;
            return Euler((float)Math.Asin(Mathf.Clamp(-f.y, -1, 1)) / Mathf.Deg2Rad, (float)Math.Atan2(f.x, f.z) / Mathf.Deg2Rad, 0);
        }
        public static Vector3 operator *(Quaternion rotation, Vector3 point) => Vector3.Of(Num.Vector3.Transform(point.N, rotation.N));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public float grayscale => .299f * r + .587f * g + .114f * b;
        public static Color white => new(1, 1, 1);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        /// <summary>
        /// The four rect properties are read-only in this stub, unlike Unity's Rect, whose x, y,
        /// width and height can each be set.
        /// </summary>
        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    /// <summary>GUI transform: the rotation about a pivot that GUIUtility.RotateAroundPivot applies.</summary>
    public struct Matrix4x4 { internal float angle; internal Vector2 pivot; }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0, length);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0, 1);
        public static float DeltaAngle(float current, float target) { var d = Repeat(target - current, 360); return d > 180 ? d - 360 : d; }
        public static float Sin(float f) => (float)Math.Sin(f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
    }
}
