/*
 * Builds an immutable settings record from a JSON object of UI values. Percent-style numbers are
 * turned into clamped linear factors, and the effect name becomes the integer id that Chain
 * switches on. NeedsRestart compares two records and reports whether the input key, output key or
 * delay mode differ, or, for phone input, the phone address.
 */
namespace MicFlow;

using System.Text.Json.Nodes;

/// <summary>Settings mirrored from the UI.</summary>
sealed record Cfg
{
    public string InKey { get; init; } = "";
    public string OutKey { get; init; } = "";
    public string PhoneAddr { get; init; } = "";
    public float Gain { get; init; } = 1f;
    public bool Clean { get; init; }
    public bool GuardOn { get; init; } = true;
    public bool EchoCut { get; init; } = true;
    public bool Hearing { get; init; }
    public double Bass { get; init; }
    public double Mid { get; init; }
    public double Treble { get; init; }
    public int Fx { get; init; }
    public float FxAmount { get; init; } = 0.8f;
    public float MusicVol { get; init; } = 0.7f;
    public bool Duck { get; init; } = true;
    public bool Steady { get; init; }

    /// <summary>
    /// Effect names and the ids Chain.Process switches on. Any other name, including an empty or
    /// missing one, falls back to 0, which means no effect.
    /// </summary>
    static readonly Dictionary<string, int> FxIds = new() { ["deep"] = 1, ["high"] = 2, ["robot"] = 3, ["echo"] = 4, ["hall"] = 5 };

    public static Cfg From(JsonObject s)
    {
        // Each reader returns its default when the key is missing or null, and also when GetValue
        // throws, such as when a string is stored where a number is expected.
        double Dbl(string k, double def) { try { return s[k]?.GetValue<double>() ?? def; } catch { return def; } }
        bool B(string k, bool def) { try { return s[k]?.GetValue<bool>() ?? def; } catch { return def; } }
        string S(string k) { try { return s[k]?.GetValue<string>() ?? ""; } catch { return ""; } }
        // Percent inputs are divided by 100 and then clamped. For example, vol 150 gives Gain 1.5,
        // vol 400 clamps to 3, and a missing vol gives 1. musicVol caps at 1.5. Steady is true
        // only when delay is exactly "steady".
        return new Cfg
        {
            InKey = S("inKey"), OutKey = S("outKey"), PhoneAddr = S("phoneAddr"),
            Gain = (float)Math.Clamp(Dbl("vol", 100) / 100, 0, 3),
            Clean = B("clean", false), GuardOn = B("guard", true), EchoCut = B("echoCut", true), Hearing = B("hearing", false),
            Bass = Dbl("bass", 0), Mid = Dbl("mid", 0), Treble = Dbl("treble", 0),
            Fx = FxIds.TryGetValue(S("fx"), out var fx) ? fx : 0,
            FxAmount = (float)Math.Clamp(Dbl("fxAmount", 80) / 100, 0, 1),
            MusicVol = (float)Math.Clamp(Dbl("musicVol", 70) / 100, 0, 1.5),
            Duck = B("duck", true), Steady = S("delay") == "steady",
        };
    }

    /// <summary>
    /// The phone address counts only when the input is "phone". Gain, EQ and effect changes all
    /// return false here.
    /// </summary>
    public bool NeedsRestart(Cfg o) => InKey != o.InKey || OutKey != o.OutKey || Steady != o.Steady
                                       || (InKey == "phone" && PhoneAddr != o.PhoneAddr);
}
