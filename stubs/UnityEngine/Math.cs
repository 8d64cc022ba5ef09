/*
 * Stand-in for Unity's math value types (UnityEngine.Vector2/3/4, Quaternion, Matrix4x4, Color,
 * Bounds, BoneWeight). Unity's conventions: left-handed space, column vectors (a point p maps to
 * M·p), Matrix4x4 indexed [row, column], TRS = T·R·S, Euler angles in degrees applied Z, then X,
 * then Y (q = qY·qX·qZ), vector equality within 1e-5. System.Numerics does the 4x4 arithmetic.
 */
using System.Globalization;
using N = System.Numerics;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }
}

public struct Vector3 : IEquatable<Vector3>
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => default;
    public static Vector3 one => new(1f, 1f, 1f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);

    /// <summary>This vector scaled to length 1, or zero when it is (nearly) zero.</summary>
    public Vector3 normalized => magnitude is var m && m > 1e-5f ? this / m : zero;

    public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

    public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
    public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x + 0f, y + 0f, z + 0f);
}

public struct Vector4 : IEquatable<Vector4>
{
    public float x, y, z, w;

    public Vector4(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Vector4 zero => default;

    public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);

    public static bool operator ==(Vector4 a, Vector4 b)
    {
        float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z, dw = a.w - b.w;
        return dx * dx + dy * dy + dz * dz + dw * dw < 1e-10f;
    }

    public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);

    public bool Equals(Vector4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
    public override bool Equals(object obj) => obj is Vector4 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2}, {3:F2})", x + 0f, y + 0f, z + 0f, w + 0f);
}

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    /// <summary>Rotation by z degrees about Z, then x about X, then y about Y.</summary>
    public static Quaternion Euler(Vector3 euler) => Axis(0f, 1f, 0f, euler.y) * Axis(1f, 0f, 0f, euler.x) * Axis(0f, 0f, 1f, euler.z);

    private static Quaternion Axis(float ax, float ay, float az, float degrees)
    {
        float half = degrees * MathF.PI / 360f, s = MathF.Sin(half);
        return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(half));
    }

    /// <summary>The Euler angles (degrees, each in [0, 360)) that Euler turns back into this rotation.</summary>
    public Vector3 eulerAngles
    {
        get
        {
            // With R = Ry·Rx·Rz: R[1,2] = -sin x, R[0,2] = sin y cos x, R[2,2] = cos y cos x,
            // R[1,0] = cos x sin z, R[1,1] = cos x cos z.
            var m = Matrix4x4.Rotate(this);
            float sx = Math.Clamp(-m[1, 2], -1f, 1f), ax = MathF.Asin(sx), ay, az;
            if (MathF.Abs(sx) < 0.99999f)
            {
                ay = MathF.Atan2(m[0, 2], m[2, 2]);
                az = MathF.Atan2(m[1, 0], m[1, 1]);
            }
            else
            {
                ay = MathF.Atan2(-m[2, 0], m[0, 0]);
                az = 0f;
            }
            static float Degrees(float radians)
            {
                float d = radians * 180f / MathF.PI % 360f;
                return d < 0f ? d + 360f : d;
            }
            return new Vector3(Degrees(ax), Degrees(ay), Degrees(az));
        }
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v) => Matrix4x4.Rotate(q).MultiplyVector(v);
}

/// <summary>A 4x4 matrix for column vectors; this[row, column].</summary>
public struct Matrix4x4
{
    // Element (r, c) is stored at M(r+1)(c+1): plain matrix products, inverse, transpose and
    // determinant of System.Numerics then match Unity's.
    private N.Matrix4x4 _m;

    private Matrix4x4(N.Matrix4x4 m) => _m = m;

    public float this[int row, int column]
    {
        readonly get => _m[row, column];
        set => _m[row, column] = value;
    }

    public static Matrix4x4 identity => new(N.Matrix4x4.Identity);

    /// <summary>Translation · rotation · scale.</summary>
    public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
    {
        var m = Rotate(rotation);
        for (int r = 0; r < 3; r++)
        {
            m[r, 0] *= scale.x;
            m[r, 1] *= scale.y;
            m[r, 2] *= scale.z;
        }
        m[0, 3] = position.x;
        m[1, 3] = position.y;
        m[2, 3] = position.z;
        return m;
    }

    public static Matrix4x4 Scale(Vector3 scale) => new(N.Matrix4x4.CreateScale(scale.x, scale.y, scale.z));

    /// <summary>The rotation matrix of a (unit) quaternion.</summary>
    public static Matrix4x4 Rotate(Quaternion q)
    {
        float x = q.x, y = q.y, z = q.z, w = q.w;
        return new(new N.Matrix4x4(
            1f - 2f * (y * y + z * z), 2f * (x * y - z * w), 2f * (x * z + y * w), 0f,
            2f * (x * y + z * w), 1f - 2f * (x * x + z * z), 2f * (y * z - x * w), 0f,
            2f * (x * z - y * w), 2f * (y * z + x * w), 1f - 2f * (x * x + y * y), 0f,
            0f, 0f, 0f, 1f));
    }

    /// <summary>The inverse, or the zero matrix when there is none.</summary>
    public readonly Matrix4x4 inverse => N.Matrix4x4.Invert(_m, out var result) ? new(result) : default;

    public readonly Matrix4x4 transpose => new(N.Matrix4x4.Transpose(_m));
    public readonly float determinant => _m.GetDeterminant();

    public readonly Vector4 GetColumn(int index) => new(_m[0, index], _m[1, index], _m[2, index], _m[3, index]);

    /// <summary>The point transformed by the upper 3x4 part (no projection).</summary>
    public readonly Vector3 MultiplyPoint3x4(Vector3 p) => MultiplyVector(p) + new Vector3(_m.M14, _m.M24, _m.M34);

    /// <summary>The direction transformed by the upper 3x3 part.</summary>
    public readonly Vector3 MultiplyVector(Vector3 v) => new(
        _m.M11 * v.x + _m.M12 * v.y + _m.M13 * v.z,
        _m.M21 * v.x + _m.M22 * v.y + _m.M23 * v.z,
        _m.M31 * v.x + _m.M32 * v.y + _m.M33 * v.z);

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new(a._m * b._m);
}

public struct Color : IEquatable<Color>
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color white => new(1f, 1f, 1f, 1f);
    public static Color black => new(0f, 0f, 0f, 1f);

    public static implicit operator Vector4(Color c) => new(c.r, c.g, c.b, c.a);
    public static implicit operator Color(Vector4 v) => new(v.x, v.y, v.z, v.w);

    public static bool operator ==(Color a, Color b) => (Vector4)a == (Vector4)b;
    public static bool operator !=(Color a, Color b) => !(a == b);

    public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
    public override bool Equals(object obj) => obj is Color c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
}

/// <summary>An axis-aligned box.</summary>
public struct Bounds
{
    public Vector3 center;
    public Vector3 extents;

    public Bounds(Vector3 center, Vector3 size)
    {
        this.center = center;
        extents = size * 0.5f;
    }
}

/// <summary>Up to four bone influences of one vertex.</summary>
public struct BoneWeight
{
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    public float weight0, weight1, weight2, weight3;
}
