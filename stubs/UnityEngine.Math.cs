// Stand-in for the engine's (UnityEngine) math types: real results, written from their documented
// meaning.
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

	public static Vector3 zero => new Vector3(0f, 0f, 0f);
	public static Vector3 up => new Vector3(0f, 1f, 0f);
	public static Vector3 forward => new Vector3(0f, 0f, 1f);

	public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

	public Vector3 normalized
	{
		get
		{
			float length = magnitude;
			return length > 1E-05f ? this / length : zero;
		}
	}

	public void Normalize() { this = normalized; }

	public static Vector3 Cross(Vector3 a, Vector3 b)
	{
		return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
	}

	public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

	public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
	public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
	public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
	public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
	public static Vector3 operator *(float d, Vector3 a) { return a * d; }
	public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
	// As in the engine, vectors closer than 1e-5 count as equal.
	public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).magnitude < 1E-05f; }
	public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
	public override bool Equals(object other) { return other is Vector3 v && this == v; }
	public override int GetHashCode() { return HashCode.Combine(x, y, z); }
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

	public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

	// Rotates z degrees around z, then x around x, then y around y.
	public static Quaternion Euler(float x, float y, float z)
	{
		return Axis(0, y) * Axis(1, x) * Axis(2, z);
	}

	private static Quaternion Axis(int axis, float degrees)
	{
		float half = degrees * Mathf.Deg2Rad * 0.5f;
		float s = MathF.Sin(half);
		return new Quaternion(axis == 1 ? s : 0f, axis == 0 ? s : 0f, axis == 2 ? s : 0f, MathF.Cos(half));
	}

	// The angles that Euler turns back into this rotation, each in [0, 360).
	public Vector3 eulerAngles
	{
		get
		{
			float sinX = Mathf.Clamp(2f * (w * x - y * z), -1f, 1f);
			float ax = MathF.Asin(sinX);
			float ay = MathF.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y));
			float az = MathF.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z));
			return new Vector3(Degrees(ax), Degrees(ay), Degrees(az));
		}
	}

	private static float Degrees(float radians)
	{
		float degrees = radians * Mathf.Rad2Deg % 360f;
		return degrees < 0f ? degrees + 360f : degrees;
	}

	// The rotation whose forward is along forward and whose up is as near to up as it can be.
	public static Quaternion LookRotation(Vector3 forward, Vector3 up)
	{
		// A zero forward falls through to the last branch and gives (0, 0, 0.5, 0); Unity instead
		// logs that the viewing vector is zero and returns identity.
		Vector3 f = forward.normalized;
		Vector3 r = Vector3.Cross(up, f).normalized;
		Vector3 u = Vector3.Cross(f, r);
		float trace = r.x + u.y + f.z;
		if (trace > 0f)
		{
			float s = MathF.Sqrt(trace + 1f) * 2f;
			return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
		}
		if (r.x > u.y && r.x > f.z)
		{
			float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
			return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
		}
		if (u.y > f.z)
		{
			float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
			return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
		}
		float t = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
		return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
	}

	public static Quaternion operator *(Quaternion a, Quaternion b)
	{
		return new Quaternion(
			a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
			a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
			a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
			a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
	}

	public static Vector3 operator *(Quaternion q, Vector3 v)
	{
		Vector3 axis = new Vector3(q.x, q.y, q.z);
		Vector3 t = 2f * Vector3.Cross(axis, v);
		return v + q.w * t + Vector3.Cross(axis, t);
	}
}

public struct Color
{
	public float r;
	public float g;
	public float b;
	public float a;

	public Color(float r, float g, float b, float a = 1f)
	{
		this.r = r;
		this.g = g;
		this.b = b;
		this.a = a;
	}

	public static Color Lerp(Color a, Color b, float t)
	{
		t = Mathf.Clamp01(t);
		return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
	}
}

public struct Rect
{
	public float x;
	public float y;
	public float width;
	public float height;

	public Rect(float x, float y, float width, float height)
	{
		this.x = x;
		this.y = y;
		this.width = width;
		this.height = height;
	}
}

public static class Mathf
{
	public const float Rad2Deg = 57.29578f;
	public const float Deg2Rad = 0.017453292f;

	public static float Abs(float f) { return MathF.Abs(f); }
	public static float Min(float a, float b) { return a < b ? a : b; }
	public static int Min(int a, int b) { return a < b ? a : b; }
	public static float Max(float a, float b) { return a > b ? a : b; }
	public static float Atan2(float y, float x) { return MathF.Atan2(y, x); }
	// Halves round to the even number.
	public static int RoundToInt(float f) { return (int)MathF.Round(f); }
	public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
	public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
	public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
	public static float InverseLerp(float a, float b, float value) { return a != b ? Clamp01((value - a) / (b - a)) : 0f; }

	public static float SmoothStep(float from, float to, float t)
	{
		t = Clamp01(t);
		t = -2f * t * t * t + 3f * t * t;
		return to * t + from * (1f - t);
	}

	// The shortest signed turn from current to target, in (-180, 180].
	public static float DeltaAngle(float current, float target)
	{
		float delta = (target - current) % 360f;
		if (delta < 0f) { delta += 360f; }
		return delta > 180f ? delta - 360f : delta;
	}

	public static float LerpAngle(float a, float b, float t) { return a + DeltaAngle(a, b) * Clamp01(t); }

	public static float MoveTowards(float current, float target, float maxDelta)
	{
		return Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
	}

	// A critically damped spring that reaches target in about smoothTime, moving no faster than
	// maxSpeed, and never overshoots.
	public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
	{
		smoothTime = Max(0.0001f, smoothTime);
		float omega = 2f / smoothTime;
		float x = omega * deltaTime;
		float decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
		float maxChange = maxSpeed * smoothTime;
		float change = Clamp(current - target, -maxChange, maxChange);
		float goal = target;
		target = current - change;
		float temp = (currentVelocity + omega * change) * deltaTime;
		currentVelocity = (currentVelocity - omega * temp) * decay;
		float result = target + (change + temp) * decay;
		if (goal - current > 0f == result > goal)
		{
			result = goal;
			currentVelocity = (result - goal) / deltaTime;
		}
		return result;
	}

	public static float SmoothDampAngle(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
	{
		return SmoothDamp(current, current + DeltaAngle(current, target), ref currentVelocity, smoothTime, maxSpeed, deltaTime);
	}
}
