namespace MicFlow;

using System.Globalization;
using System.Text.Json.Nodes;
using Valnovik.Common;

static class Paths
{
    public static string Data => AppPaths.ForCurrentUser(Program.Product).LocalDataDir;

    /// <summary>Takes live here; the folder is made when first asked for.</summary>
    public static string Recordings => Directory.CreateDirectory(Path.Combine(Data, "Recordings")).FullName;
}

/// <summary>The settings the page and the engine share, kept as JSON in the data folder.</summary>
static class Prefs
{
    static readonly object Gate = new();
    static JsonObject _all;

    static string File => Path.Combine(Paths.Data, "settings.json");

    static JsonObject All()
    {
        if (_all != null) return _all;
        try { _all = JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonObject; } catch { }
        return _all ??= new JsonObject();
    }

    /// <summary>A fresh copy each call: a node has one parent, and every message takes one.</summary>
    public static JsonObject Get() { lock (Gate) return (JsonObject)All().DeepClone(); }

    public static JsonObject Update(JsonObject changes)
    {
        lock (Gate)
        {
            var all = All();
            foreach (var kv in changes) all[kv.Key] = kv.Value?.DeepClone();
            Directory.CreateDirectory(Paths.Data);
            System.IO.File.WriteAllText(File, all.ToJsonString());
            return (JsonObject)all.DeepClone();
        }
    }

    public static string Str(string key)
    {
        lock (Gate) { try { return All()[key]?.GetValue<string>() ?? ""; } catch { return ""; } }
    }

    public static bool Arabic => Str("lang") is var l && (l == "ar" || (l.Length == 0 && CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar"));

    public static string W(string en, string ar) => Arabic ? ar : en;
}
