// Stand-in for the Unity engine's math types (UnityEngine.CoreModule): left-handed, y up, z forward, angles
// in degrees, as in the engine. Only what OdinHorse and the host side call.
using System;

namespace UnityEngine;

public struct Vector2
{
	public float x;
	public float y;

	public Vector2(float x, float y)
	{
		this.x = x;
		this.y = y;
	}

	public float magnitude => (float)Math.Sqrt(x * x + y * y);
}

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
	public static Vector3 one => new(1f, 1f, 1f);
	public static Vector3 up => new(0f, 1f, 0f);
	public static Vector3 right => new(1f, 0f, 0f);
	public static Vector3 forward => new(0f, 0f, 1f);

	public float sqrMagnitude => x * x + y * y + z * z;

	public float magnitude => (float)Math.Sqrt(sqrMagnitude);

	public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
	public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
	public static Vector3 operator *(float d, Vector3 a) => a * d;
	public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
	public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
	public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

	public override bool Equals(object? other) => other is Vector3 v && v.x == x && v.y == y && v.z == z;

	public override int GetHashCode() => (x, y, z).GetHashCode();

	public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";

	public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

	public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

	public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

	public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

	/// <summary>
	/// For a zero vector, normalized gives zero here, so the angle comes out as 90 degrees; Unity
	/// returns 0 when either vector is near zero.
	/// </summary>
	public static float Angle(Vector3 from, Vector3 to) =>
		Mathf.Acos(Mathf.Clamp(Dot(from.normalized, to.normalized), -1f, 1f)) * Mathf.Rad2Deg;
}

public struct Quaternion
{
	public float x;
	public float y;
	public float z;
	public float w;

	public Quaternion(float x, float y, float z, float w)
	{
		this.x = x;
		this.y = y;
		this.z = z;
		this.w = w;
	}

	public static Quaternion identity => new(0f, 0f, 0f, 1f);

	public static Quaternion operator *(Quaternion a, Quaternion b) => new(
		a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
		a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
		a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
		a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

	public static Vector3 operator *(Quaternion q, Vector3 v)
	{
		Vector3 axis = new(q.x, q.y, q.z);
		Vector3 t = 2f * Vector3.Cross(axis, v);
		return v + q.w * t + Vector3.Cross(axis, t);
	}

	public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
	public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

	public override bool Equals(object? other) => other is Quaternion q && q.x == x && q.y == y && q.z == z && q.w == w;

	public override int GetHashCode() => (x, y, z, w).GetHashCode();

	public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

	public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

	public static Quaternion AngleAxis(float angle, Vector3 axis)
	{
		Vector3 n = axis.normalized;
		float half = angle * Mathf.Deg2Rad * 0.5f;
		float s = (float)Math.Sin(half);
		return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
	}

	/// Rotates about z, then x, then y, as the engine does.
	public static Quaternion Euler(float x, float y, float z) =>
		AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

	/// The rotation that faces forward with y up.
	public static Quaternion LookRotation(Vector3 forward)
	{
		// A zero forward falls through every branch to the last one and gives (0, 0, 0.5, 0),
		// which is not a unit rotation; Unity returns the identity for a zero viewing vector.
		Vector3 f = forward.normalized;
		Vector3 r = Vector3.Cross(Vector3.up, f).normalized;
		if (r.sqrMagnitude < 1e-6f)
		{
			r = Vector3.Cross(Vector3.forward, f).normalized;
		}

		Vector3 u = Vector3.Cross(f, r);
		float trace = r.x + u.y + f.z;
		if (trace > 0f)
		{
			float s = (float)Math.Sqrt(trace + 1f) * 2f;
			return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
		}

		if (r.x > u.y && r.x > f.z)
		{
			float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
			return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
		}

		if (u.y > f.z)
		{
			float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
			return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
		}

		float t = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
		return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
	}
}

public static class Mathf
{
	public const float Rad2Deg = 57.29578f;
	public const float Deg2Rad = 0.017453292f;
	public const float Epsilon = 1.401298E-45f;

	public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

	public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

	public static float Clamp01(float value) => Clamp(value, 0f, 1f);

	public static float Min(float a, float b) => a < b ? a : b;

	public static int Min(int a, int b) => a < b ? a : b;

	public static float Max(float a, float b) => a > b ? a : b;

	public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);

	public static float Acos(float value) => (float)Math.Acos(value);

	public static float Exp(float power) => (float)Math.Exp(power);

	public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

	public static float MoveTowards(float current, float target, float maxDelta) =>
		Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

	public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);

	/// The shortest signed difference between two angles, in -180..180.
	public static float DeltaAngle(float current, float target)
	{
		float delta = Repeat(target - current, 360f);
		return delta > 180f ? delta - 360f : delta;
	}

	public static float LerpAngle(float a, float b, float t) => a + DeltaAngle(a, b) * Clamp01(t);

	public static bool Approximately(float a, float b) =>
		Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
}

public struct Bounds
{
	public Vector3 center;
	public Vector3 size;

	public Bounds(Vector3 center, Vector3 size)
	{
		this.center = center;
		this.size = size;
	}

	public Vector3 min => center - size * 0.5f;

	public Vector3 max => center + size * 0.5f;

	public Vector3 ClosestPoint(Vector3 point) => new(
		Mathf.Clamp(point.x, min.x, max.x), Mathf.Clamp(point.y, min.y, max.y), Mathf.Clamp(point.z, min.z, max.z));

	public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;
}

public static class Random
{
	private static readonly System.Random s_random = new();

	/// <summary>
	/// NextDouble stays below 1, so the result never reaches max; Unity's float Range can return
	/// max as well.
	/// </summary>
	public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);
}

/// The frame's clock; the host side sets it each frame.
public static class Time
{
	/// <summary>
	/// Settable here, and 0.02 until the host first sets it; in Unity deltaTime is read-only and
	/// written by the engine each frame.
	/// </summary>
	public static float deltaTime { get; set; } = 0.02f;

	public static float time { get; set; }
}
