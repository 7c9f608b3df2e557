using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's texts: one key→text table per language, read from Resources/Localization_[language]
/// ("KEY=text" lines, \n for a line break). A key the current language lacks falls back to English,
/// and a key no table holds is shown as it is, since player names are passed as keys too.
/// The chosen language is saved and applies at once: localized labels poll CurrentLanguage.
/// </summary>
public class LocalizationManager
{
    private const string DEFAULT_LANGUAGE = "English";
    private const string LANGUAGE_PREFS_KEY = "language";
    private const string RESOURCE_PREFIX = "Localization_";

    private static LocalizationManager instance;
    public static LocalizationManager Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new LocalizationManager();
            }
            return instance;
        }
    }

    private readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
    private string currentLanguage;

    private LocalizationManager()
    {
        currentLanguage = PlayerPrefs.GetString(LANGUAGE_PREFS_KEY, DEFAULT_LANGUAGE);
    }

    public string CurrentLanguage
    {
        get
        {
            return currentLanguage;
        }
        set
        {
            currentLanguage = value;
            PlayerPrefs.SetString(LANGUAGE_PREFS_KEY, value);
        }
    }

    public static string Localize(string key)
    {
        string text;
        if (key == null)
        {
            return string.Empty;
        }
        if (Instance.GetTable(Instance.currentLanguage).TryGetValue(key, out text) ||
            Instance.GetTable(DEFAULT_LANGUAGE).TryGetValue(key, out text))
        {
            return text;
        }
        return key;
    }

    private Dictionary<string, string> GetTable(string language)
    {
        Dictionary<string, string> table;
        if (!tables.TryGetValue(language, out table))
        {
            table = new Dictionary<string, string>();
            TextAsset asset = Resources.Load<TextAsset>(RESOURCE_PREFIX + language);
            if (asset != null)
            {
                foreach (string line in asset.text.Split('\n'))
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        table[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).TrimEnd('\r').Replace("\\n", "\n");
                    }
                }
            }
            tables[language] = table;
        }
        return table;
    }
}
