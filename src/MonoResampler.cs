namespace MicFlow;

/// <summary>Mono linear-interpolating resampler. No allocation: the caller supplies the output
/// span. The ring buffer wrap is handled by start+stride indexing, and the fractional position
/// and last sample carry across calls.</summary>
sealed class MonoResampler
{
    double _pos;
    float _prev;

    public void Reset() { _pos = 0; _prev = 0; }

    /// <summary>Resample from src[start], start+stride, start+2*stride... into output.</summary>
    public int Run(ReadOnlySpan<float> src, int n, double step, Span<float> output, int start = 0, int stride = 1)
    {
        if (n <= 0) return 0;
        int o = 0, cap = output.Length;
        // A position between -1 and 0 interpolates from the previous block's last sample into this
        // block's first.
        while (_pos <= n - 1 && o < cap)
        {
            int i = (int)Math.Floor(_pos);
            float f = (float)(_pos - i);
            float a = i < 0 ? _prev : src[start + i * stride];
            float b = i + 1 < n ? src[start + (i + 1) * stride] : a;
            output[o++] = a + (b - a) * f;
            _pos += step;
        }
        // A full output drops the rest of the block, but the position still steps past it.
        if (_pos <= n - 1) _pos += Math.Floor((n - 1 - _pos) / step + 1) * step;
        // Rebase the position onto the next block. With step 0.5 and n=4 it stops at 3.5 and
        // carries -0.5.
        _pos -= n;
        _prev = src[start + (n - 1) * stride];
        return o;
    }
}
