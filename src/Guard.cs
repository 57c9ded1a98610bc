/*
 * Detects a steady tone in 40 ms analysis windows and places one of four notch filters on it,
 * briefly ducking the output. Process runs the notches first and then analyses the notched signal,
 * so a caught tone stops counting in later windows. Notches expire after 90 seconds. Limiter is a
 * separate peak-to-gain follower.
 */
namespace MicFlow;

using System.Runtime.CompilerServices;

/// <summary>Real-time tonal howl detector + notch bank.</summary>
sealed class FeedbackGuard
{
    const int N = 4;
    readonly double _fs;
    readonly Biquad[] _notches = [new(), new(), new(), new()];
    readonly float[] _notchHz = new float[N];
    readonly long[] _notchAt = new long[N];

    float _duck = 1, _duckTarget = 1;
    long _duckUntil;
    public float Caught;

    /// <summary>
    /// _win is the number of samples per analysis window, for example 1920 at 48 kHz.
    /// </summary>
    readonly int _win;
    int _n, _crossings;
    int _stable;
    double _sumSq;
    float _peak, _prev;
    long _t;
    float _firstT = -1, _lastT = -1, _lastHz;

    public FeedbackGuard(double fs) { _fs = fs; _win = (int)(fs * 0.040); }

    public void Reset()
    { foreach (var n in _notches) n.Off(); Array.Clear(_notchHz); _duck = 1; _duckTarget = 1; _stable = 0; }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Process(float x)
    {
        for (int i = 0; i < N; i++) x = _notches[i].Process(x);
        Analyse(x);
        if (_t > _duckUntil) _duckTarget = 1f;
        // Ducking falls fast (2% of the gap per sample) and recovers slowly (0.003% per sample).
        _duck += (_duckTarget - _duck) * (_duckTarget < _duck ? 0.02f : 0.00003f);
        _t++;
        return x * _duck;
    }

    void Analyse(float x)
    {
        _sumSq += x * x;
        float a = MathF.Abs(x);
        if (a > _peak) _peak = a;
        if (_prev < 0 && x >= 0)
        {
            // Linear interpolation between _prev and x gives the fractional time of the upward
            // zero crossing. _n - 1 is the index of _prev, and the small constant prevents a
            // division by zero.
            float t = (_n - 1) + (-_prev) / (x - _prev + 1e-12f);
            if (_crossings == 0) _firstT = t;
            _lastT = t; _crossings++;
        }
        _prev = x; _n++;
        if (_n >= _win) { Evaluate(); _n = 0; _sumSq = 0; _peak = 0; _crossings = 0; _firstT = -1; _lastT = -1; }
    }

    void Evaluate()
    {
        float rms = (float)Math.Sqrt(_sumSq / _win);
        float crest = _peak / (rms + 1e-9f);
        // Counts full cycles between the first and last crossings. For example, 11 crossings
        // spanning 960 samples at 48 kHz gives 10 / 960 · 48000 = 500 Hz.
        float hz = _crossings >= 3 && _lastT > _firstT
            ? (_crossings - 1) / (_lastT - _firstT) * (float)_fs
            : 0;
        // A pure sine has a crest factor near 1.41, so a crest below 1.8 with enough level
        // suggests a single tone rather than speech.
        bool tonal = rms > 0.05f && crest < 1.8f && hz is >= 120 and <= 9000;

        // _stable counts consecutive tonal windows whose frequency stays within 2% of the previous
        // one. Five in a row, about 200 ms, triggers a catch.
        _stable = tonal && _lastHz > 0 && MathF.Abs(hz - _lastHz) < _lastHz * 0.02f ? _stable + 1 : tonal ? 1 : 0;
        _lastHz = tonal ? hz : 0;
        if (_stable >= 5) { CatchHowl(hz); _stable = 0; }
        for (int i = 0; i < N; i++)
            if (_notchHz[i] > 0 && _t - _notchAt[i] > (long)(_fs * 90))
            { _notches[i].Off(); _notchHz[i] = 0; }
    }

    void CatchHowl(float hz)
    {
        // Reuses a notch within 4% of the new frequency, otherwise takes a free slot, and
        // otherwise takes the slot set longest ago.
        int slot = -1;
        for (int i = 0; i < N; i++)
            if (_notchHz[i] > 0 && MathF.Abs(_notchHz[i] - hz) < _notchHz[i] * 0.04f) { slot = i; break; }
        if (slot < 0) for (int i = 0; i < N; i++) if (_notchHz[i] == 0) { slot = i; break; }
        if (slot < 0)
        {
            slot = 0;
            for (int i = 1; i < N; i++) if (_notchAt[i] < _notchAt[slot]) slot = i;
        }

        _notches[slot].Notch(_fs, hz, 10);
        _notchHz[slot] = hz; _notchAt[slot] = _t;
        // Drops the output to 0.4 for 1.5 seconds of samples and stores the caught frequency in
        // Caught for outside readers.
        _duckTarget = 0.4f; _duckUntil = _t + (long)(_fs * 1.5);
        Caught = hz;
    }
}

/// <summary>Peak limiter: gain drops at once, recovers over about 80ms.</summary>
sealed class Limiter
{
    readonly float _rel;
    float _g = 1f;
    public Limiter(double fs) { _rel = (float)(1 - Math.Exp(-1.0 / (0.080 * fs))); }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Gain(float peak)
    {
        // Above a peak of 0.9, the target gain is 0.9/peak, so a peak of 1.8 gives 0.5. That
        // target is applied at once. A higher target is approached by a fraction _rel of the gap
        // per sample.
        float w = peak > 0.9f ? 0.9f / peak : 1f;
        _g = w < _g ? w : _g + (w - _g) * _rel;
        return _g;
    }
}
