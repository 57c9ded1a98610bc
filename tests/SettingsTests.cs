namespace MicFlow.Tests;

using System.Text.Json.Nodes;

public class SettingsTests
{
    [Fact]
    public void WhatThePageSetsIsKeptAndApplied()
    {
        // The page's "set": Prefs.Update, then the engine takes the whole result.
        var applied = Prefs.Update(new JsonObject { ["vol"] = 150, ["fx"] = "deep", ["delay"] = "steady", ["lang"] = "ar" });
        Engine.Shared.Settings(applied);

        var kept = JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.Data, "settings.json")));
        Assert.Equal(150, kept["vol"].GetValue<int>());
        Assert.Equal("deep", Prefs.Str("fx"));
        Assert.True(Prefs.Arabic);
        Assert.Equal(1.5f, Engine.Shared.Config.Gain);
        Assert.Equal(1, Engine.Shared.Config.Fx);
        Assert.True(Engine.Shared.Config.Steady);
        Prefs.Update(new JsonObject { ["lang"] = "en", ["delay"] = "", ["fx"] = "", ["vol"] = 100 });
    }
}
