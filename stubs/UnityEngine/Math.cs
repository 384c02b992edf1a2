// Stand-in for the Unity engine's math types (vectors, quaternions, Mathf, Color, Matrix4x4, AnimationCurve, Random).
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Has no fields or members here, unlike Unity's two-component vector.
/// </summary>
public struct Vector2
{
}

public struct Vector3 : IEquatable<Vector3>
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public float this[int i]
    {
        // Any index other than 0 or 1 reads or writes z, unlike Unity, which throws for an index
        // outside 0 to 2.
        get => i == 0 ? x : i == 1 ? y : z;
        set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
    }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);
    public static Vector3 right => new(1f, 0f, 0f);

    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? new Vector3(x / m, y / m, z / m) : zero; } }

    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static bool operator ==(Vector3 a, Vector3 b) { Vector3 d = a - b; return d.x * d.x + d.y * d.y + d.z * d.z < 9.99999944E-11f; }
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

    public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
    public override bool Equals(object? o) => o is Vector3 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
}

public struct Vector4
{
    public float x, y, z, w;

    public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
    public static implicit operator Vector4(Vector3 v) => new() { x = v.x, y = v.y, z = v.z, w = 0f };
}

public struct Quaternion : IEquatable<Quaternion>
{
    const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    // Unity order: Z first, then X, then Y (q = y * x * z), in degrees.
    public static Quaternion Euler(float x, float y, float z)
    {
        float hx = x * Deg2Rad * 0.5f, hy = y * Deg2Rad * 0.5f, hz = z * Deg2Rad * 0.5f;
        return new Quaternion(0f, MathF.Sin(hy), 0f, MathF.Cos(hy))
             * new Quaternion(MathF.Sin(hx), 0f, 0f, MathF.Cos(hx))
             * new Quaternion(0f, 0f, MathF.Sin(hz), MathF.Cos(hz));
    }

    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

    public Vector3 eulerAngles
    {
        get
        {
            Quaternion q = Normalize(this);
            float r12 = 2f * (q.y * q.z - q.w * q.x);
            float ex, ey, ez;
            if (MathF.Abs(r12) < 0.999999f)
            {
                ex = MathF.Asin(-r12);
                ey = MathF.Atan2(2f * (q.x * q.z + q.w * q.y), 1f - 2f * (q.x * q.x + q.y * q.y));
                ez = MathF.Atan2(2f * (q.x * q.y + q.w * q.z), 1f - 2f * (q.x * q.x + q.z * q.z));
            }
            else
            {
                ex = r12 < 0f ? MathF.PI / 2f : -MathF.PI / 2f;
                ey = MathF.Atan2(-2f * (q.x * q.z - q.w * q.y), 1f - 2f * (q.y * q.y + q.z * q.z));
                ez = 0f;
            }
            return new Vector3(Wrap(ex * Rad2Deg), Wrap(ey * Rad2Deg), Wrap(ez * Rad2Deg));
        }
    }

    public static Quaternion Inverse(Quaternion q)
    {
        float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return n > 0f ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        t = Mathf.Clamp01(t);
        float dot = Dot(a, b);
        if (dot < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
        float wa = 1f - t, wb = t;
        if (dot < 0.9995f)
        {
            float theta = MathF.Acos(dot), s = MathF.Sin(theta);
            wa = MathF.Sin(wa * theta) / s;
            wb = MathF.Sin(wb * theta) / s;
        }
        return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
    }

    public static float Angle(Quaternion a, Quaternion b)
    {
        float dot = MathF.Min(MathF.Abs(Dot(a, b)), 1f);
        return dot > 0.999999f ? 0f : MathF.Acos(dot) * 2f * Rad2Deg;
    }

    public static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
        Vector3 f = from.normalized, t = to.normalized;
        if (f == Vector3.zero || t == Vector3.zero) return identity;
        float d = f.x * t.x + f.y * t.y + f.z * t.z;
        if (d > 0.999999f) return identity;
        if (d < -0.999999f)
        {
            Vector3 axis = Cross(Vector3.right, f);
            if (axis.magnitude < 1e-6f) axis = Cross(Vector3.up, f);
            axis = axis.normalized;
            return new Quaternion(axis.x, axis.y, axis.z, 0f);
        }
        Vector3 c = Cross(f, t);
        return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        Vector3 u = new(q.x, q.y, q.z);
        Vector3 t = Cross(u, v) * 2f;
        return v + t * q.w + Cross(u, t);
    }

    public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

    public bool Equals(Quaternion o) => x == o.x && y == o.y && z == o.z && w == o.w;
    public override bool Equals(object? o) => o is Quaternion q && Equals(q);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);

    static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    static float Wrap(float deg) { deg %= 360f; if (deg < 0f) deg += 360f; return deg >= 360f ? 0f : deg; }
    static Quaternion Normalize(Quaternion q)
    {
        float n = MathF.Sqrt(Dot(q, q));
        return n < 1e-6f ? identity : new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
    }
}

public struct Matrix4x4
{
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

    public static Matrix4x4 identity => new() { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

    public Vector4 GetColumn(int i) => i switch
    {
        0 => new Vector4 { x = m00, y = m10, z = m20, w = m30 },
        1 => new Vector4 { x = m01, y = m11, z = m21, w = m31 },
        2 => new Vector4 { x = m02, y = m12, z = m22, w = m32 },
        3 => new Vector4 { x = m03, y = m13, z = m23, w = m33 },
        _ => throw new IndexOutOfRangeException("Invalid column index!"),
    };

    public void SetColumn(int i, Vector4 c)
    {
        switch (i)
        {
            case 0: m00 = c.x; m10 = c.y; m20 = c.z; m30 = c.w; break;
            case 1: m01 = c.x; m11 = c.y; m21 = c.z; m31 = c.w; break;
            case 2: m02 = c.x; m12 = c.y; m22 = c.z; m32 = c.w; break;
            case 3: m03 = c.x; m13 = c.y; m23 = c.z; m33 = c.w; break;
            default: throw new IndexOutOfRangeException("Invalid column index!");
        }
    }

    public Vector3 GetPosition() => new(m03, m13, m23);
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public static Color white => new(1f, 1f, 1f);
    public static Color green => new(0f, 1f, 0f);

    public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
}

public static class Mathf
{
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

    public static float LerpAngle(float a, float b, float t)
    {
        float delta = Repeat(b - a, 360f);
        if (delta > 180f) delta -= 360f;
        return a + delta * Clamp01(t);
    }

    public static float PingPong(float t, float length)
    {
        t = Repeat(t, length * 2f);
        return length - MathF.Abs(t - length);
    }

    public static int RoundToInt(float f) => (int)MathF.Round(f);

    static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
}

public struct Keyframe
{
    public float time, value, inTangent, outTangent;

    public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
    public Keyframe(float time, float value, float inTangent, float outTangent)
    {
        this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
    }
}

public class AnimationCurve
{
    readonly Keyframe[] keys;

    public AnimationCurve(params Keyframe[] keys)
    {
        this.keys = (Keyframe[])keys.Clone();
        Array.Sort(this.keys, (p, q) => p.time.CompareTo(q.time));
    }

    // Cubic Hermite between neighbouring keys; clamped to the first and last key outside them.
    public float Evaluate(float time)
    {
        if (keys.Length == 0) return 0f;
        if (time <= keys[0].time) return keys[0].value;
        if (time >= keys[^1].time) return keys[^1].value;
        int i = 1;
        while (keys[i].time < time) i++;
        Keyframe k0 = keys[i - 1], k1 = keys[i];
        if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
        float dt = k1.time - k0.time, s = (time - k0.time) / dt, s2 = s * s, s3 = s2 * s;
        return (2f * s3 - 3f * s2 + 1f) * k0.value + (s3 - 2f * s2 + s) * k0.outTangent * dt
             + (-2f * s3 + 3f * s2) * k1.value + (s3 - s2) * k1.inTangent * dt;
    }
}

public struct LayerMask
{
    /// <summary>
    /// Only "Room" is known here; every other name, including built-in layers such as Default,
    /// which Unity maps to 0, gives -1 and adds nothing to a mask.
    /// </summary>
    static readonly Dictionary<string, int> layers = new() { ["Room"] = 8 };

    public static int NameToLayer(string layerName) => layers.TryGetValue(layerName, out int l) ? l : -1;

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
        return mask;
    }
}

public static class Random
{
    static System.Random rng = new();

    /// <summary>
    /// Seeding gives a repeatable sequence, but it is the .NET generator's sequence and not the
    /// numbers Unity produces for the same seed.
    /// </summary>
    public static void InitState(int seed) => rng = new System.Random(seed);

    public static float value => rng.Next(0, 16777217) / 16777216f;

    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

    public static int Range(int minInclusive, int maxExclusive)
    {
        if (minInclusive == maxExclusive) return minInclusive;
        return minInclusive < maxExclusive ? rng.Next(minInclusive, maxExclusive) : maxExclusive + 1 + rng.Next(minInclusive - maxExclusive);
    }

    public static Vector3 onUnitSphere
    {
        get
        {
            float z = 2f * value - 1f, phi = 2f * MathF.PI * value, r = MathF.Sqrt(MathF.Max(0f, 1f - z * z));
            return new Vector3(r * MathF.Cos(phi), r * MathF.Sin(phi), z);
        }
    }
}
