/*
 * Lists the active capture and render endpoints as JSON for the page and resolves a stored device
 * key to an endpoint for the engine. It also forwards every endpoint notification to one callback,
 * and checks once whether Media Foundation can encode AAC. All listing and picking share one
 * lazily made enumerator. Listing never throws: a failure gives empty arrays, or the kind
 * "unknown" for one device. Picking lets its failures reach the caller.
 */
namespace MicFlow;

using System.Text.Json.Nodes;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.MediaFoundation;
using NAudio.Wave;

/// <summary>The sound endpoints: listed for the page, picked for the engine.</summary>
static class Devices
{
    static MMDeviceEnumerator _en;
    /// <summary>
    /// Made on first use and then reused for every list and pick.
    /// </summary>
    public static MMDeviceEnumerator En => _en ??= new MMDeviceEnumerator();

    // EndpointFormFactor, in its order.
    static readonly string[] Kinds = ["network", "speakers", "line", "headphones", "microphone", "headset",
        "handset", "digital", "spdif", "display", "unknown"];

    public static JsonObject Json() => new() { ["inputs"] = List(DataFlow.Capture), ["outputs"] = List(DataFlow.Render) };

    static JsonArray List(DataFlow flow)
    {
        try
        {
            var a = new JsonArray();
            foreach (var d in En.EnumerateAudioEndPoints(flow, DeviceState.Active))
                a.Add(new JsonObject { ["key"] = d.ID, ["name"] = d.FriendlyName, ["kind"] = Kind(d) });
            return a;
        }
        catch { return new JsonArray(); }
    }

    static string Kind(MMDevice d)
    {
        try
        {
            var k = PropertyKeys.PKEY_AudioEndpoint_FormFactor;
            // Without a form-factor property the value 10 is used, which indexes "unknown"; a
            // device reporting 5 gives Kinds[5], "headset".
            uint f = d.Properties.Contains(k) ? Convert.ToUInt32(d.Properties[k].Value) : 10;
            return f < Kinds.Length ? Kinds[f] : "unknown";
        }
        catch { return "unknown"; }
    }

    /// <summary>The active device with this key, else the default one; throws when there is none.</summary>
    internal static MMDevice Pick(DataFlow flow, string key)
    {
        // An empty key skips the search, and a key that matches no active device also falls
        // through to the default multimedia endpoint.
        if (key.Length > 0)
            foreach (var d in En.EnumerateAudioEndPoints(flow, DeviceState.Active))
                if (d.ID == key) return d;
        return En.GetDefaultAudioEndpoint(flow, Role.Multimedia);
    }
}

/// <summary>Tells of every device change; the caller collapses bursts.</summary>
sealed class DeviceWatch(Action changed) : IMMNotificationClient
{
    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => changed();
    public void OnDeviceAdded(string pwstrDeviceId) => changed();
    public void OnDeviceRemoved(string deviceId) => changed();
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) => changed();
    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) => changed();
}

static class MediaFoundationReady
{
    // Asked once: Media Foundation starts and has an AAC encoder.
    static readonly Lazy<bool> Check = new(() =>
    {
        try
        {
            MediaFoundationApi.Startup();
            // Media Foundation is started here, inside the lazy check, so it runs once. The result
            // is true only if the AAC encoder offers at least one bitrate for 44.1 kHz stereo.
            return MediaFoundationEncoder.GetEncodeBitrates(AudioSubtypes.MFAudioFormat_AAC, 44100, 2).Length > 0;
        }
        catch { return false; }
    });

    public static bool Ok => Check.Value;
}
