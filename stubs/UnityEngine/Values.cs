// Stands in for Unity's value types and static helpers (Vector2/3, Quaternion, Color, Rect,
// Matrix4x4, Mathf, Random, Time, Screen).
using System;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 forward => new(0, 0, 1);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
}

/// <summary>Only the identity rotation is modelled: rotating a vector leaves it as it is.</summary>
public struct Quaternion
{
    public static Quaternion identity => default;
    public static Vector3 operator *(Quaternion q, Vector3 v) => v;
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public struct Matrix4x4
{
    public Vector3 scale;
    public static Matrix4x4 identity => new() { scale = Vector3.one };
}

public static class Mathf
{
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Exp(float f) => MathF.Exp(f);
    public static float Abs(float f) => MathF.Abs(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    /// <summary>
    /// An empty array throws here, while Unity's Mathf.Min returns 0 for no values.
    /// </summary>
    public static float Min(params float[] values) { float m = values[0]; foreach (float v in values) m = Math.Min(m, v); return m; }
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
}

public static class Random
{
    static readonly System.Random rng = new();
    public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
}

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float deltaTime { get; internal set; }
}

public static class Screen
{
    /// <summary>
    /// Width and height are plain settable values starting at 1920 by 1080, while in Unity they are
    /// read-only and report the real window.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}
