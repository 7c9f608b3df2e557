using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Puts the text of its key on the Text beside it: on start, on UpdateWithNewKey and whenever the
/// language changes. Not on enable, as panels write player names straight into the Text.
/// </summary>
[RequireComponent(typeof(Text))]
public class Localize : UIBehaviour
{
    public string key;
    private string currentLanguage;

    void Start()
    {
        currentLanguage = LocalizationManager.Instance.CurrentLanguage;
        if (!string.IsNullOrEmpty(key))
        {
            LocalizeText();
        }
    }

    void Update()
    {
        if (currentLanguage != LocalizationManager.Instance.CurrentLanguage)
        {
            currentLanguage = LocalizationManager.Instance.CurrentLanguage;
            if (!string.IsNullOrEmpty(key))
            {
                LocalizeText();
            }
        }
    }

    public void UpdateWithNewKey(string newKey)
    {
        key = newKey;
        LocalizeText();
    }

    private void LocalizeText()
    {
        GetComponent<Text>().text = LocalizationManager.Localize(key);
    }
}
