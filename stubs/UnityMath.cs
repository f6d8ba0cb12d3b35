// Stands in for Unity's maths value types (left-handed, y up, z forward; column-vector matrices), leaning on System.Numerics.
using System;
using static UnityEngine.Mathf;
using SN = System.Numerics;
#pragma warning disable CS0660, CS0661

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default; public static Vector2 one => new Vector2(1, 1);
        public float sqrMagnitude => x * x + y * y; public float magnitude => Sqrt(sqrMagnitude);
        public Vector2 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Clamp01(t);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f; public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0); public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
        public static Vector3 zero => default; public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1); public static Vector3 down => -up;
        public static Vector3 forward => new Vector3(0, 0, 1); public static Vector3 back => -forward;
        public static Vector3 right => new Vector3(1, 0); public static Vector3 left => -right;
        public float sqrMagnitude => x * x + y * y + z * z; public float magnitude => Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Angle(Vector3 a, Vector3 b) { var d = Sqrt(a.sqrMagnitude * b.sqrMagnitude); return d < 1e-15f ? 0 : Acos(Clamp(Dot(a, b) / d, -1, 1)) * Rad2Deg; }
        public static float SignedAngle(Vector3 a, Vector3 b, Vector3 axis) => Angle(a, b) * Sign(Dot(axis, Cross(a, b)));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Clamp01(t);
        public static Vector3 MoveTowards(Vector3 a, Vector3 b, float max) { var d = b - a; var m = d.magnitude; return m <= max || m == 0 ? b : a + d * (max / m); }
        public static Vector3 Project(Vector3 v, Vector3 n) { var s = n.sqrMagnitude; return s < 1e-15f ? zero : n * (Dot(v, n) / s); }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) => v - Project(v, n);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f; public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => default;
        public static Vector4 operator +(Vector4 a, Vector4 b) => new Vector4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static Vector4 operator -(Vector4 a, Vector4 b) => new Vector4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static Vector4 operator *(Vector4 a, float d) => new Vector4(a.x * d, a.y * d, a.z * d, a.w * d);
        public static bool operator ==(Vector4 a, Vector4 b) { var d = a - b; return d.x * d.x + d.y * d.y + d.z * d.z + d.w * d.w < 1e-10f; }
        public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0); public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        static SN.Quaternion N(Quaternion q) => new SN.Quaternion(q.x, q.y, q.z, q.w);
        static Quaternion Q(SN.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public Quaternion normalized => Q(SN.Quaternion.Normalize(N(this)));
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q) => Q(SN.Quaternion.Inverse(N(q)));
        public static Quaternion AngleAxis(float angle, Vector3 axis) { var n = axis.normalized; return Q(SN.Quaternion.CreateFromAxisAngle(new SN.Vector3(n.x, n.y, n.z), angle * Deg2Rad)); }
        // Unity order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public Vector3 eulerAngles
        {
            get
            {   // R = Ry * Rx * Rz: m12 = -sin x, (m02, m22) = cos x (sin y, cos y), (m10, m11) = cos x (sin z, cos z)
                float m02 = 2 * (x * z + w * y), m22 = 1 - 2 * (x * x + y * y), cx = Sqrt(m02 * m02 + m22 * m22), ex = Atan2(2 * (w * x - y * z), cx), ey = Atan2(m02, m22), ez = Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z));
                if (cx < 1e-4f) { ey = Atan2(2 * (w * y - x * z), 1 - 2 * (y * y + z * z)); ez = 0; }
                static float D(float r) { var d = Repeat(r * Rad2Deg, 360); return d < 360 ? d : 0; }
                return new Vector3(D(ex), D(ey), D(ez));
            }
            set => this = Euler(value);
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = forward.normalized; if (f == Vector3.zero) return identity;
            var r = Vector3.Cross(up, f).normalized; if (r == Vector3.zero) return FromToRotation(Vector3.forward, f);
            var u = Vector3.Cross(f, r); // the rows of this row-vector matrix are the images of right, up, forward
            return Q(SN.Quaternion.CreateFromRotationMatrix(new SN.Matrix4x4(r.x, r.y, r.z, 0, u.x, u.y, u.z, 0, f.x, f.y, f.z, 0, 0, 0, 0, 1)));
        }
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized, c = Vector3.Cross(a, b); var d = Vector3.Dot(a, b);
            if (d < -0.999999f) { c = Vector3.Cross(Vector3.right, a); return AngleAxis(180, c.sqrMagnitude < 1e-6f ? Vector3.Cross(Vector3.up, a) : c); }
            return new Quaternion(c.x, c.y, c.z, 1 + d).normalized;
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => Q(SN.Quaternion.Slerp(N(a), N(b), Clamp01(t)));
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t) => Q(SN.Quaternion.Lerp(N(a), N(b), Clamp01(t)));
        public static float Angle(Quaternion a, Quaternion b) { var d = Mathf.Min(Abs(Dot(a, b)), 1); return d > 0.999999f ? 0 : Acos(d) * 2 * Rad2Deg; }
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegrees) { var a = Angle(from, to); return a == 0 ? to : Slerp(from, to, maxDegrees / a); }
        public static Quaternion operator *(Quaternion a, Quaternion b) => Q(N(a) * N(b));
        public static Vector3 operator *(Quaternion q, Vector3 v) { var u = new Vector3(q.x, q.y, q.z); var t = 2 * Vector3.Cross(u, v); return v + q.w * t + Vector3.Cross(u, t); }
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f; public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    }

    // Fields mRC = row R, column C; column vectors (M * v), translation in column 3.
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        // Same element layout as System.Numerics (M[R+1][C+1] = mRC): products and inverses don't depend on the vector convention.
        SN.Matrix4x4 N => new SN.Matrix4x4(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
        static Matrix4x4 M(SN.Matrix4x4 n) => new Matrix4x4 { m00 = n.M11, m01 = n.M12, m02 = n.M13, m03 = n.M14, m10 = n.M21, m11 = n.M22, m12 = n.M23, m13 = n.M24, m20 = n.M31, m21 = n.M32, m22 = n.M33, m23 = n.M34, m30 = n.M41, m31 = n.M42, m32 = n.M43, m33 = n.M44 };
        public static Matrix4x4 identity => M(SN.Matrix4x4.Identity);
        public Matrix4x4 inverse => SN.Matrix4x4.Invert(N, out var r) ? M(r) : default;
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => M(a.N * b.N);
        public Vector3 MultiplyPoint3x4(Vector3 p) => MultiplyVector(p) + new Vector3(m03, m13, m23);
        public Vector3 MultiplyPoint(Vector3 p) => MultiplyPoint3x4(p) / (m30 * p.x + m31 * p.y + m32 * p.z + m33);
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        public Vector4 GetColumn(int i) => i == 0 ? new Vector4(m00, m10, m20, m30) : i == 1 ? new Vector4(m01, m11, m21, m31) : i == 2 ? new Vector4(m02, m12, m22, m32) : new Vector4(m03, m13, m23, m33);
        public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
        {
            Vector3 a = q * Vector3.right * s.x, b = q * Vector3.up * s.y, c = q * Vector3.forward * s.z;
            return new Matrix4x4 { m00 = a.x, m10 = a.y, m20 = a.z, m01 = b.x, m11 = b.y, m21 = b.z, m02 = c.x, m12 = c.y, m22 = c.z, m03 = t.x, m13 = t.y, m23 = t.z, m33 = 1 };
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI, Epsilon = float.Epsilon, Infinity = float.PositiveInfinity;
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b; public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b; public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(params float[] v) { var r = Infinity; foreach (var f in v) r = Min(r, f); return v.Length > 0 ? r : 0; }
        public static float Max(params float[] v) { var r = -Infinity; foreach (var f in v) r = Max(r, f); return v.Length > 0 ? r : 0; }
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t); public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); return from + (to - from) * t * t * (3 - 2 * t); }
        public static float MoveTowards(float a, float b, float max) => Abs(b - a) <= max ? b : a + Sign(b - a) * max;
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0, length);
        public static float DeltaAngle(float a, float b) { var d = Repeat(b - a, 360); return d > 180 ? d - 360 : d; }
        public static bool Approximately(float a, float b) => Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), Epsilon * 8);
        public static float Sign(float f) => f >= 0 ? 1 : -1;
        public static float Exp(float p) => MathF.Exp(p); public static float Pow(float f, float p) => MathF.Pow(f, p); public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Sin(float f) => MathF.Sin(f); public static float Cos(float f) => MathF.Cos(f); public static float Tan(float f) => MathF.Tan(f);
        public static float Asin(float f) => MathF.Asin(f); public static float Acos(float f) => MathF.Acos(f); public static float Atan(float f) => MathF.Atan(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Round(float f) => MathF.Round(f); public static float Floor(float f) => MathF.Floor(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f); public static int FloorToInt(float f) => (int)MathF.Floor(f); public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1); public static Color black => new Color(0, 0, 0);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b; public float maxColorComponent => Max(r, Max(g, b));
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static bool operator ==(Color x, Color y) => (Vector4)x == (Vector4)y; public static bool operator !=(Color x, Color y) => !(x == y);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a); public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) => (byte)RoundToInt(Clamp01(f) * 255);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2; public Vector3 min => center - extents; public Vector3 max => center + extents;
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    }

    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static float Range(float min, float max) => min + (max - min) * (float)rng.NextDouble();
        public static int Range(int min, int max) => min < max ? rng.Next(min, max) : min;
    }
}
