// Stand-in for the host game's grid vector and its vector helpers.
using System;
using UnityEngine;

public struct IntVector2 : IEquatable<IntVector2>
{
    public int x;
    public int y;

    public IntVector2(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static IntVector2 Zero { get { return new IntVector2(0, 0); } }

    public int sqrMagnitude { get { return x * x + y * y; } }

    public Vector2 ToVector2() { return new Vector2(x, y); }
    public Vector2 ToCenterVector2() { return new Vector2(x + 0.5f, y + 0.5f); }
    /// <summary>
    /// Only subtraction is defined here, while the game's IntVector2 also has addition and other
    /// operators.
    /// </summary>
    public static IntVector2 operator -(IntVector2 a, IntVector2 b) { return new IntVector2(a.x - b.x, a.y - b.y); }

    public bool Equals(IntVector2 other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is IntVector2 && Equals((IntVector2)obj); }
    public override int GetHashCode() { return x * 100267 + y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public enum VectorConversions { Round, Floor, Ceil }

public static class Vector2Extensions
{
    public static IntVector2 ToIntVector2(this Vector2 v, VectorConversions mode = VectorConversions.Floor)
    {
        switch (mode)
        {
            case VectorConversions.Round: return new IntVector2(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y));
            case VectorConversions.Ceil: return new IntVector2(Mathf.CeilToInt(v.x), Mathf.CeilToInt(v.y));
            default: return new IntVector2(Mathf.FloorToInt(v.x), Mathf.FloorToInt(v.y));
        }
    }

    /// <summary>Degrees, counter-clockwise from +x.</summary>
    public static float ToAngle(this Vector2 v)
    {
        return Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
    }

    public static Vector3 ToVector3ZUp(this Vector2 v, float z = 0f)
    {
        return new Vector3(v.x, v.y, z);
    }
}

public static class Vector3Extensions
{
    public static Vector3 WithZ(this Vector3 v, float z)
    {
        return new Vector3(v.x, v.y, z);
    }
}

public static class ColorExtensions
{
    public static Color WithAlpha(this Color c, float a)
    {
        return new Color(c.r, c.g, c.b, a);
    }
}
