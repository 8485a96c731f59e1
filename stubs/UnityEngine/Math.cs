// Stand-in for UnityEngine's math, time and random types. A Quaternion here keeps
// its rotation as Euler angles.
using System;

namespace UnityEngine;

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new(0f, 0f, 0f);

    public static Vector3 up => new(0f, 1f, 0f);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

    public static float SqrMagnitude(Vector3 v) => v.x * v.x + v.y * v.y + v.z * v.z;

    public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt(SqrMagnitude(a - b));

    // A critically damped spring towards target, solved exactly over Time.deltaTime.
    public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime)
    {
        float omega = 2f / smoothTime;
        float decay = (float)Math.Exp(-omega * Time.deltaTime);
        Vector3 offset = current - target;
        Vector3 change = (currentVelocity + offset * omega) * Time.deltaTime;
        currentVelocity = (currentVelocity - change * omega) * decay;
        return target + (offset + change) * decay;
    }
}

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public static Vector2 right => new(1f, 0f);

    public float sqrMagnitude => x * x + y * y;

    /// <summary>
    /// A zero vector becomes NaN here, while Unity's Normalize sets a vector too short to normalize
    /// to zero.
    /// </summary>
    public void Normalize()
    {
        float length = (float)Math.Sqrt(sqrMagnitude);
        x /= length;
        y /= length;
    }
}

public struct Quaternion
{
    public Vector3 eulerAngles;

    public static Quaternion Euler(float x, float y, float z) => new() { eulerAngles = new Vector3(x, y, z) };
}

public static class Mathf
{
    public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
}

public static class Time
{
    public static float time { get; internal set; }

    public static float deltaTime { get; internal set; }
}

public static class Random
{
    private static System.Random generator = new();

    public static void InitState(int seed) => generator = new System.Random(seed);

    public static float value => (float)generator.NextDouble();

    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

    public static int Range(int minInclusive, int maxExclusive) => generator.Next(minInclusive, maxExclusive);

    public static Vector2 insideUnitCircle
    {
        get
        {
            double angle = 2 * Math.PI * generator.NextDouble();
            double radius = Math.Sqrt(generator.NextDouble());
            return new Vector2((float)(radius * Math.Cos(angle)), (float)(radius * Math.Sin(angle)));
        }
    }
}
