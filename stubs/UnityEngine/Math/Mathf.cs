// Stand-in for the Unity engine (see README.md): Mathf, single-precision maths helpers.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Infinity = float.PositiveInfinity;
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        // The smallest positive float, as in Unity (not the machine epsilon).
        public static readonly float Epsilon = float.Epsilon;

        public static float Sin(float f)
        {
            return (float)Math.Sin(f);
        }

        public static float Cos(float f)
        {
            return (float)Math.Cos(f);
        }

        public static float Tan(float f)
        {
            return (float)Math.Tan(f);
        }

        public static float Atan2(float y, float x)
        {
            return (float)Math.Atan2(y, x);
        }

        public static float Sqrt(float f)
        {
            return (float)Math.Sqrt(f);
        }

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }

        public static int Abs(int value)
        {
            return Math.Abs(value);
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Max(params float[] values)
        {
            // A null array gives 0 here. Unity reads the array's length first, so it throws on
            // null.
            if (values == null || values.Length == 0)
            {
                return 0f;
            }
            float result = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] > result)
                {
                    result = values[i];
                }
            }
            return result;
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        public static float Exp(float power)
        {
            return (float)Math.Exp(power);
        }

        public static float Log10(float f)
        {
            return (float)Math.Log10(f);
        }

        public static float Floor(float f)
        {
            return (float)Math.Floor(f);
        }

        // Halves round to the even neighbour, as Unity documents.
        public static float Round(float f)
        {
            return (float)Math.Round(f, MidpointRounding.ToEven);
        }

        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }

        public static int FloorToInt(float f)
        {
            return (int)Math.Floor(f);
        }

        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f, MidpointRounding.ToEven);
        }

        // 1 for zero and positive values, -1 for negative ones.
        public static float Sign(float f)
        {
            return f >= 0f ? 1f : -1f;
        }

        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                value = min;
            }
            else if (value > max)
            {
                value = max;
            }
            return value;
        }

        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                value = min;
            }
            else if (value > max)
            {
                value = max;
            }
            return value;
        }

        public static float Clamp01(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }
            if (value > 1f)
            {
                return 1f;
            }
            return value;
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta)
            {
                return target;
            }
            return current + Sign(target - current) * maxDelta;
        }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(0.000001f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
        }

        // A critically damped spring, approximated with a rational expression for exp(-x).
        private static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime,
            float maxSpeed, float deltaTime)
        {
            // Unity makes SmoothDamp public, with overloads where maxSpeed defaults to infinity
            // and deltaTime to Time.deltaTime. Here it is private and can only be reached through
            // SmoothDampAngle.
            smoothTime = Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float x = omega * deltaTime;
            float decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);

            float originalTarget = target;
            float change = current - target;
            float maxChange = maxSpeed * smoothTime;
            change = Clamp(change, -maxChange, maxChange);
            target = current - change;

            float temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * decay;
            float output = target + (change + temp) * decay;

            // Never passes the original target.
            if (originalTarget - current > 0f == output > originalTarget)
            {
                output = originalTarget;
                currentVelocity = deltaTime > 0f ? (output - originalTarget) / deltaTime : 0f;
            }
            return output;
        }

        // Damps toward target along the shorter way round; the result is not wrapped into 0..360.
        public static float SmoothDampAngle(float current, float target, ref float currentVelocity, float smoothTime)
        {
            // Unity also offers overloads of SmoothDampAngle that take maxSpeed and deltaTime.
            // This stub always uses an infinite maxSpeed and Time.deltaTime.
            target = current + DeltaAngle(current, target);
            return SmoothDamp(current, target, ref currentVelocity, smoothTime, Infinity, Time.deltaTime);
        }

        public static float Repeat(float t, float length)
        {
            return Clamp(t - Floor(t / length) * length, 0f, length);
        }

        public static float InverseLerp(float a, float b, float value)
        {
            if (a != b)
            {
                return Clamp01((value - a) / (b - a));
            }
            return 0f;
        }

        // Shortest signed difference from current to target, in -180..180 degrees.
        public static float DeltaAngle(float current, float target)
        {
            float delta = Repeat(target - current, 360f);
            if (delta > 180f)
            {
                delta -= 360f;
            }
            return delta;
        }

        public static float PerlinNoise(float x, float y)
        {
            // The values come from this stub's own lattice and permutation, so they differ from
            // Unity's noise at the same point. They are also clamped to 0..1, whereas Unity's
            // result can fall slightly below 0 or above 1.
            return PerlinNoise2D.Sample(x, y);
        }

        // Two-dimensional gradient noise on a unit lattice, mapped to 0..1. Its own permutation table
        // is shuffled once with a fixed seed, so the same inputs always give the same value.
        private static class PerlinNoise2D
        {
            private static readonly int[] Permutation = BuildPermutation();

            private static int[] BuildPermutation()
            {
                int[] p = new int[512];
                for (int i = 0; i < 256; i++)
                {
                    p[i] = i;
                }
                uint state = 0x9E3779B9u;
                for (int i = 255; i > 0; i--)
                {
                    state ^= state << 13;
                    state ^= state >> 17;
                    state ^= state << 5;
                    int j = (int)(state % (uint)(i + 1));
                    int swap = p[i];
                    p[i] = p[j];
                    p[j] = swap;
                }
                for (int i = 0; i < 256; i++)
                {
                    p[256 + i] = p[i];
                }
                return p;
            }

            private static double Fade(double t)
            {
                return t * t * t * (t * (t * 6.0 - 15.0) + 10.0);
            }

            // Eight gradient directions: the axes and the diagonals, scaled so each has length 1.
            private static double Gradient(int hash, double dx, double dy)
            {
                const double d = 0.70710678118654752;
                switch (hash & 7)
                {
                    case 0: return dx;
                    case 1: return -dx;
                    case 2: return dy;
                    case 3: return -dy;
                    case 4: return (dx + dy) * d;
                    case 5: return (dx - dy) * d;
                    case 6: return (-dx + dy) * d;
                    default: return (-dx - dy) * d;
                }
            }

            public static float Sample(float x, float y)
            {
                double fx = Math.Floor(x);
                double fy = Math.Floor(y);
                int xi = (int)((long)fx & 255);
                int yi = (int)((long)fy & 255);
                double dx = x - fx;
                double dy = y - fy;
                double u = Fade(dx);
                double v = Fade(dy);

                int[] p = Permutation;
                int aa = p[p[xi] + yi];
                int ab = p[p[xi] + yi + 1];
                int ba = p[p[xi + 1] + yi];
                int bb = p[p[xi + 1] + yi + 1];

                double x1 = Lerp(Gradient(aa, dx, dy), Gradient(ba, dx - 1.0, dy), u);
                double x2 = Lerp(Gradient(ab, dx, dy - 1.0), Gradient(bb, dx - 1.0, dy - 1.0), u);
                double n = Lerp(x1, x2, v);

                // Unit gradients keep n within about +-0.71; this spreads it over 0..1.
                double result = 0.5 + n * 0.70710678118654752;
                return (float)Math.Clamp(result, 0.0, 1.0);
            }

            private static double Lerp(double a, double b, double t)
            {
                return a + (b - a) * t;
            }
        }
    }
}
