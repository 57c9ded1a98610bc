/*
 * Checks that a settings update is saved to settings.json, read back through Prefs and applied to
 * the engine config, then restores defaults.
 */
namespace MicFlow.Tests;

using System.Text.Json.Nodes;

/// <summary>
/// The shared "Engine" collection keeps this test from running in parallel with others that use
/// Engine.Shared.
/// </summary>
[Collection("Engine")]
public class SettingsTests
{
    [Fact]
    public void WhatThePageSetsIsKeptAndApplied()
    {
        // The page's "set": its JSON text parsed, Prefs.Update, then the engine takes the whole result.
        var applied = Prefs.Update((JsonObject)JsonNode.Parse("""{"vol":150,"fx":"deep","delay":"steady","lang":"ar"}"""));
        Engine.Shared.Settings(applied);

        var kept = JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.Data, "settings.json")));
        // vol is saved as given (150), while the engine receives it as a 1.5 gain.
        Assert.Equal(150, kept["vol"].GetValue<int>());
        Assert.Equal("deep", Prefs.Str("fx"));
        Assert.True(Prefs.Arabic);
        Assert.Equal(1.5f, Engine.Shared.Config.Gain);
        Assert.Equal(1, Engine.Shared.Config.Fx);
        Assert.True(Engine.Shared.Config.Steady);
        // Engine.Shared and settings.json outlive this test, so defaults are reset for later
        // tests.
        Engine.Shared.Settings(Prefs.Update((JsonObject)JsonNode.Parse("""{"vol":100,"fx":"","delay":"","lang":"en"}""")));
    }
}
