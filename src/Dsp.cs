namespace MicFlow;

using System.Runtime.CompilerServices;

static class D
{
    /// <summary>Decaying feedback state sinks into denormals, which are very slow on x86.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Dn(float x) => MathF.Abs(x) < 1e-15f ? 0 : x;

    /// <summary>One-pole smoothing step for a time constant of sec seconds.</summary>
    public static float K(double fs, double sec) => (float)(1 - Math.Exp(-1 / (sec * fs)));
}

/// <summary>Audio-cookbook biquad (transposed direct form II). Settings change it while the audio
/// thread runs: each coefficient is one write, so at worst one sample mixes old and new.</summary>
sealed class Biquad
{
    float _b0 = 1, _b1, _b2, _a1, _a2, _z1, _z2;

    public void Off() => Set(1, 0, 0, 1, 0, 0);

    public void HighPass(double fs, double f, double q)
    { var (c, al) = W(fs, f, q); Set((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + al, -2 * c, 1 - al); }

    public void Notch(double fs, double f, double q)
    { var (c, al) = W(fs, f, q); Set(1, -2 * c, 1, 1 + al, -2 * c, 1 - al); }

    public void Peak(double fs, double f, double q, double db)
    {
        var (c, al) = W(fs, f, q);
        double a = Math.Pow(10, db / 40);
        Set(1 + al * a, -2 * c, 1 - al * a, 1 + al / a, -2 * c, 1 - al / a);
    }

    public void LowShelf(double fs, double f, double db) => Shelf(fs, f, db, 1);
    public void HighShelf(double fs, double f, double db) => Shelf(fs, f, db, -1);

    // Slope 1 (Q = 1/sqrt 2). The high shelf is the low shelf with cos w0, b1 and a1 negated.
    void Shelf(double fs, double f, double db, int s)
    {
        var (c, al) = W(fs, f, Math.Sqrt(0.5));
        c *= s;
        double a = Math.Pow(10, db / 40), r = 2 * Math.Sqrt(a) * al;
        Set(a * (a + 1 - (a - 1) * c + r), s * 2 * a * (a - 1 - (a + 1) * c), a * (a + 1 - (a - 1) * c - r),
            a + 1 + (a - 1) * c + r, -s * 2 * (a - 1 + (a + 1) * c), a + 1 + (a - 1) * c - r);
    }

    static (double, double) W(double fs, double f, double q)
    { double w = 2 * Math.PI * f / fs; return (Math.Cos(w), Math.Sin(w) / (2 * q)); }

    void Set(double b0, double b1, double b2, double a0, double a1, double a2)
    { _b0 = (float)(b0 / a0); _b1 = (float)(b1 / a0); _b2 = (float)(b2 / a0); _a1 = (float)(a1 / a0); _a2 = (float)(a2 / a0); }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Process(float x)
    {
        float y = _b0 * x + _z1;
        _z1 = D.Dn(_b1 * x - _a1 * y + _z2);
        _z2 = D.Dn(_b2 * x - _a2 * y);
        return y;
    }
}

/// <summary>Noise gate: below a mean level of 0.01 (about -40 dBFS) the voice drops 20 dB. It opens
/// in about 2ms and closes over about 150ms, so pauses are not chopped and the gain never steps.</summary>
sealed class Gate
{
    readonly float _env, _open, _close;
    float _e, _g = 1;
    public Gate(double fs) { _env = D.K(fs, 0.010); _open = D.K(fs, 0.002); _close = D.K(fs, 0.150); }

    public float Process(float x)
    {
        // A 10ms mean, so single hiss peaks do not open it.
        _e = D.Dn(_e + (MathF.Abs(x) - _e) * _env);
        float t = _e > 0.01f ? 1f : 0.1f;
        _g += (t - _g) * (t > _g ? _open : _close);
        return x * _g;
    }
}

/// <summary>Hearing mode: above -24 dBFS the level rises at a third of the rate (3:1), then +6 dB
/// makeup, so soft speech comes up towards the loud.</summary>
sealed class Compressor
{
    readonly float _att, _rel;
    float _e;
    public Compressor(double fs) { _att = D.K(fs, 0.005); _rel = D.K(fs, 0.150); }

    public float Process(float x)
    {
        float a = MathF.Abs(x);
        _e = D.Dn(_e + (a - _e) * (a > _e ? _att : _rel));
        // (threshold / level)^(1 - 1/ratio) leaves a third of the excess.
        float g = _e > 0.063f ? MathF.Pow(0.063f / _e, 2f / 3) : 1f;
        return x * g * 2f;
    }
}

/// <summary>Pitch shift: two taps half a window apart slide through a 40ms delay line by
/// (1 - ratio) samples per sample. Each tap fades out (Hann) where it wraps and the two weights
/// sum to one, so the jumps make no clicks.</summary>
sealed class PitchShift
{
    readonly float[] _buf;
    readonly int _w;
    int _i;
    float _d;
    public PitchShift(double fs) { _w = (int)(0.040 * fs); _buf = new float[_w + 1]; }

    public float Process(float x, float ratio)
    {
        _buf[_i] = x;
        _d += 1 - ratio;
        if (_d >= _w) _d -= _w; else if (_d < 0) _d += _w;
        float d2 = _d + _w / 2f;
        if (d2 >= _w) d2 -= _w;
        float s = MathF.Sin(MathF.PI * _d / _w);
        float y = Tap(_d) * s * s + Tap(d2) * (1 - s * s);
        if (++_i >= _buf.Length) _i = 0;
        return y;
    }

    // The sample d back from the newest, linearly interpolated.
    float Tap(float d)
    {
        int k = (int)d, n = _buf.Length, a = _i - k, b = a - 1;
        if (a < 0) a += n;
        if (b < 0) b += n;
        return _buf[a] + (_buf[b] - _buf[a]) * (d - k);
    }
}
