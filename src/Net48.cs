/*
 * Adds static extension members, so that calls such as Array.Clear(a), Array.Fill, float.IsFinite
 * and BitOperations.TrailingZeroCount compile against net48.
 */
namespace MicFlow;

using System.Numerics;

/// <summary>The few newer framework calls the code uses that net48 lacks.</summary>
static class Net48
{
    extension(Array)
    {
        public static void Clear(Array a) => Array.Clear(a, 0, a.Length);
        public static void Fill<T>(T[] a, T v) { for (int i = 0; i < a.Length; i++) a[i] = v; }
    }

    extension(float)
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    extension(BitOperations)
    {
        public static int TrailingZeroCount(int v)
        {
            // Counts zero bits from the lowest up: 8 gives 3, and 0 gives 32.
            int n = 0;
            while (n < 32 && (v & (1 << n)) == 0) n++;
            return n;
        }
    }
}
