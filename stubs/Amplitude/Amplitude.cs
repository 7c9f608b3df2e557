// Stand-in for the Amplitude analytics SDK: instead of sending events to the analytics service, it records each
// event with its properties, the user id and the session in analytics.log in the profile folder (one JSON a line).
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine.Host;

public class Amplitude
{
    private static Amplitude instance;
    private string userId;
    private readonly Dictionary<string, object> userProperties = new Dictionary<string, object>();
    private bool initialized;

    public static Amplitude Instance => instance ??= new Amplitude();

    public static string LogPath => Path.Combine(EngineLoop.ProfileFolder, "analytics.log");

    public void init(string apiKey) => initialized = true;

    public void setUserId(string id) => userId = id;

    public void setUserProperties(IDictionary<string, object> properties)
    {
        foreach (var p in properties) userProperties[p.Key] = p.Value;
    }

    public void logEvent(string eventName, IDictionary<string, object> properties, bool outOfSession = false)
    {
        if (!initialized) return;
        var line = new Dictionary<string, object>
        {
            { "event", eventName }, { "user_id", userId }, { "out_of_session", outOfSession },
            { "properties", properties }, { "user_properties", userProperties },
        };
        File.AppendAllText(LogPath, JsonSerializer.Serialize(line) + "\n");
    }

    /// Forgets the instance, as a new process would (the host's reset between runs).
    public static void Reset() => instance = null;
}
