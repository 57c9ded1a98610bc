/*
 * Runs one sample at a time through a fixed chain of voice stages. Configure turns a Cfg into
 * filter coefficients, flags and a target gain. Process reads those fields on every sample to
 * decide which stages run. A new gain is not applied at once: Process moves the live gain toward
 * the target a little on each sample.
 */
namespace MicFlow;

using System.Runtime.CompilerServices;

/// <summary>The voice path: low cut + gate, three-band EQ, hearing boost + compressor, fx preset,
/// smoothed output gain and, last, the feedback guard.</summary>
sealed class Chain
{
    readonly double _fs;
    readonly Biquad _hp = new(), _bass = new(), _mid = new(), _treble = new(), _presence = new();
    readonly Gate _gate;
    readonly Compressor _comp;
    readonly PitchShift _pitch;
    readonly EchoFx _echo;
    readonly Reverb _hall;
    readonly Robot _robot;
    public readonly FeedbackGuard GuardFx;

    bool _clean, _hearing, _guardOn = true;
    int _fx;
    float _amt = 0.8f;
    float _gainT = 1f, _gain = 1f;

    public Chain(double fs)
    {
        _fs = fs;
        _gate = new(fs); _comp = new(fs); _pitch = new(fs); _echo = new(fs); _hall = new(fs); _robot = new(fs);
        GuardFx = new(fs);
    }

    public void Configure(Cfg c)
    {
        // Hearing mode turns on the low-cut and gate path even when Clean is off.
        _clean = c.Clean || c.Hearing;
        _hearing = c.Hearing;
        // The guard is reset only when it goes from on to off. Turning it back on therefore starts
        // with no leftover notches or ducking.
        if (_guardOn && !c.GuardOn) GuardFx.Reset();
        _guardOn = c.GuardOn;
        if (_clean) _hp.HighPass(_fs, 90.0, 0.707);
        else _hp.Off();
        _bass.LowShelf(_fs, 150.0, c.Bass);
        _mid.Peak(_fs, 1200.0, 0.8, c.Mid);
        _treble.HighShelf(_fs, 5000.0, c.Treble);
        if (_hearing) _presence.Peak(_fs, 2800.0, 1.0, 7.0);
        else _presence.Off();
        _fx = c.Fx; _amt = c.FxAmount;
        _gainT = c.Gain;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Process(float x)
    {
        if (_clean) x = _gate.Process(_hp.Process(x));
        x = _treble.Process(_mid.Process(_bass.Process(x)));
        if (_hearing) x = _comp.Process(_presence.Process(x));
        switch (_fx)
        {
            // Cases 1 to 3 crossfade dry and wet signal by _amt. Echo adds the wet signal on top
            // of the full dry signal. Hall keeps 1 - 0.3·amt of the dry signal, so amt 0.8 keeps
            // 0.76 dry plus 0.8 reverb. An fx of 0 passes the sample through unchanged.
            case 1: x = x * (1 - _amt) + _pitch.Process(x, 0.74f) * _amt; break;   // deep
            case 2: x = x * (1 - _amt) + _pitch.Process(x, 1.42f) * _amt; break;   // high
            case 3: x = x * (1 - _amt) + _robot.Process(x) * _amt; break;          // robot
            case 4: x += _echo.Process(x) * _amt; break;                           // echo
            case 5: x = x * (1 - _amt * 0.3f) + _hall.Process(x) * _amt; break;    // hall
        }
        // One-pole smoothing closes 0.1% of the gap on each sample. A step from 1 to 2 is
        // therefore about 63% done after 1000 samples.
        _gain += (_gainT - _gain) * 0.001f;
        x *= _gain;
        // The guard comes last so it sees the final signal, after gain and effects.
        if (_guardOn) x = GuardFx.Process(x);
        return x;
    }
}
