using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's entry point to Amplitude analytics: initialises the SDK once, then logs events with their
/// properties and keeps the user id and the number of online games as user properties.
/// </summary>
public static partial class AmplitudeManager
{
    const string API_KEY = "game-analytics";

    public static void Initialize()
    {
        Amplitude.Instance.init(API_KEY);
        Amplitude.Instance.setUserProperties(new Dictionary<string, object> { { "device_id", GetDeviceID() } });
    }

    public static void LogEvent(string eventName, Dictionary<string, object> properties)
    {
        LogEvent(eventName, properties, false);
    }

    public static void LogEvent(string eventName, Dictionary<string, object> properties, bool outOfSession)
    {
        Amplitude.Instance.logEvent(eventName, properties, outOfSession);
    }

    public static void SetUserID(string userId)
    {
        Amplitude.Instance.setUserId(userId);
    }

    public static void UpdateOnlineGamesCount(int gamesCount)
    {
        Amplitude.Instance.setUserProperties(new Dictionary<string, object> { { "online_games_count", gamesCount } });
    }

    public static string GetDeviceID()
    {
        return SystemInfo.deviceUniqueIdentifier;
    }
}

public class AmplitudeAppBootEvent
{
    public void LogEvent()
    {
        AmplitudeManager.LogEvent("APP_BOOT", new Dictionary<string, object>
        {
            { "platform", Application.platform.ToString() },
            { "app_version", Application.version }
        });
    }
}
