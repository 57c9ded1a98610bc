/*
 * Holds the effect stages Chain mixes in (an echo, a small hall reverb and a ring modulator) plus
 * a radix-2 FFT. Each effect keeps its delay lines or phase as state between Process calls, so an
 * instance should serve a single sample stream. Fft fills its twiddle and bit-reversal tables in
 * the constructor, and Transform then works in place on caller-owned arrays.
 */
namespace MicFlow;

using System.Numerics;
using System.Runtime.CompilerServices;

/// <summary>Single-tap feedback echo, 320ms.</summary>
sealed class EchoFx
{
    readonly float[] _buf;
    int _i;
    /// <summary>
    /// The delay equals the buffer length in samples, for example 15360 at 48000 Hz.
    /// </summary>
    public EchoFx(double fs) => _buf = new float[(int)(0.32 * fs)];

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Process(float x)
    {
        // The oldest sample is read before its slot is overwritten with the input plus 0.38 of
        // that echo. Each repeat is therefore 0.38 times the one before.
        float y = _buf[_i];
        _buf[_i] = D.Dn(x + y * 0.38f);
        if (++_i >= _buf.Length) _i = 0;
        return y;
    }
}

/// <summary>Small hall: six damped combs in parallel, then two allpasses in series.</summary>
sealed class Reverb
{
    readonly float[][] _combs, _aps;
    readonly int[] _ci = new int[6], _ai = new int[2];
    readonly float[] _store = new float[6];

    public Reverb(double fs)
    {
        int rate = (int)fs;
        int[] combLens = [1116, 1188, 1277, 1356, 1422, 1491];
        int[] apLens = [556, 441];
        // Delay lengths are given for 44100 Hz and scaled with integer division. At 48000 Hz, 1116
        // becomes 1214. Math.Max keeps every line at least one sample long at very low rates.
        _combs = Array.ConvertAll(combLens, v => new float[Math.Max(1, v * rate / 44100)]);
        _aps = Array.ConvertAll(apLens, v => new float[Math.Max(1, v * rate / 44100)]);
    }

    public float Process(float x)
    {
        float input = x * 0.12f, sum = 0;
        for (int c = 0; c < 6; c++)
        {
            float[] line = _combs[c];
            float y = line[_ci[c]];
            // A one-pole lowpass (0.75 new, 0.25 old) damps what each comb feeds back at 0.84.
            // This makes high frequencies die out faster than low ones.
            _store[c] = D.Dn(y * 0.75f + _store[c] * 0.25f);
            line[_ci[c]] = D.Dn(input + _store[c] * 0.84f);
            if (++_ci[c] >= line.Length) _ci[c] = 0;
            sum += y;
        }
        for (int a = 0; a < 2; a++)
        {
            float[] line = _aps[a];
            float y = line[_ai[a]];
            // The two allpass stages use a gain of 0.5 in series and smear the summed comb output
            // without adding a further feedback path.
            float o = -sum + y;
            line[_ai[a]] = D.Dn(sum + y * 0.5f);
            if (++_ai[a] >= line.Length) _ai[a] = 0;
            sum = o;
        }
        return sum;
    }
}

/// <summary>Ring modulator at 75 Hz.</summary>
sealed class Robot
{
    double _ph;
    readonly double _step;
    public Robot(double fs) { _step = 2 * Math.PI * 75 / fs; }

    public float Process(float x)
    {
        // The phase wraps at 2π so it stays small. The output is the input times a 75 Hz sine,
        // scaled by 1.6.
        _ph += _step;
        if (_ph > 2 * Math.PI) _ph -= 2 * Math.PI;
        return x * (float)Math.Sin(_ph) * 1.6f;
    }
}

/// <summary>In-place power-of-two FFT with precomputed twiddles and bit reversal.</summary>
sealed class Fft
{
    public readonly int N;
    readonly float[] _cs, _sn;
    readonly int[] _rev;
    public Fft(int n)
    {
        N = n;
        // The trailing zero count equals log2(n) only when n is a power of two. The tables hold
        // n/2 cosine and sine values of 2πi/n.
        int bits = BitOperations.TrailingZeroCount(n);
        _cs = new float[n / 2]; _sn = new float[n / 2];
        for (int i = 0; i < n / 2; i++)
        {
            _cs[i] = (float)Math.Cos(2 * Math.PI * i / n);
            _sn[i] = (float)Math.Sin(2 * Math.PI * i / n);
        }
        _rev = new int[n];
        for (int i = 0; i < n; i++)
        {
            int r = 0, v = i;
            // Reverses the low `bits` bits of i. For n = 8, i = 1 (001) maps to 4 (100).
            for (int b = 0; b < bits; b++) { r = (r << 1) | (v & 1); v >>= 1; }
            _rev[i] = r;
        }
    }

    public void Transform(float[] re, float[] im, bool inverse)
    {
        int n = N;
        // Swapping only when j > i makes each pair trade places once instead of twice.
        for (int i = 0; i < n; i++) { int j = _rev[i]; if (j > i) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); } }
        for (int len = 2; len <= n; len <<= 1)
        {
            int half = len >> 1, step = n / len;
            for (int i = 0; i < n; i += len)
                for (int k = 0; k < half; k++)
                {
                    // The forward transform uses the negative sine, and the inverse uses the
                    // positive sine. k·step picks the twiddle for the current butterfly length
                    // from the n/2-entry table.
                    float wc = _cs[k * step], ws = inverse ? _sn[k * step] : -_sn[k * step];
                    int a = i + k, b = a + half;
                    float tr = re[b] * wc - im[b] * ws, ti = re[b] * ws + im[b] * wc;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                }
        }
        // Scaling by 1/n on the inverse makes a forward transform followed by an inverse return
        // the original data.
        if (inverse) { float s = 1f / n; for (int i = 0; i < n; i++) { re[i] *= s; im[i] *= s; } }
    }
}
