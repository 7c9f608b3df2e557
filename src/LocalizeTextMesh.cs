/*
 * Replaces the text of a TextMeshPro label with the localized string that LocalizationManager
 * returns for a key, optionally upper- or lower-cased. The text is refreshed on start, on enable,
 * when OnLanguageChanged or UpdateWithNewKey is called, and whenever Update sees that the
 * manager's CurrentLanguage differs from the cached value.
 */
using TMPro;
using UnityEngine;
[RequireComponent(typeof(TextMeshProUGUI))]
public class LocalizeTextMesh : MonoBehaviour {
    public string key;
    public bool ToUpperCase;
    public bool ToLowerCase;
    private string currentLanguage;
    void Start() {
        currentLanguage = LocalizationManager.Instance.CurrentLanguage;
        LocalizeText(true);
    }
    public void OnLanguageChanged() {
        LocalizeText(true);
    }
    private void OnEnable() {
        LocalizeText(true);
    }
    /// <summary>
    /// Polls once per frame, so a language switch shows up on the next frame even if
    /// OnLanguageChanged is never called.
    /// </summary>
    private void Update() {
        if (currentLanguage != LocalizationManager.Instance.CurrentLanguage) {
            currentLanguage = LocalizationManager.Instance.CurrentLanguage;
            LocalizeText(true);
        }
    }
    public void UpdateWithNewKey(string newKey) {
        key = newKey;
        LocalizeText(true);
    }
    public virtual string LocalizeText(bool update = true) {
        TextMeshProUGUI textMeshPro = gameObject.GetComponent<TextMeshProUGUI>();
        // With no key set, the label's current text becomes the key, so text typed in the editor
        // is looked up as written; later calls reuse that stored key.
        if (string.IsNullOrEmpty(key)) {
            key = textMeshPro.text;
        }
        string localizationText = LocalizationManager.Localize(key);
        // ToUpperCase wins when both flags are set.
        if (ToUpperCase) {
            localizationText = localizationText.ToUpper();
        } else if (ToLowerCase) {
            localizationText = localizationText.ToLower();
        }
        if (update) {
            if (textMeshPro != null) {
                textMeshPro.text = localizationText;
            } else {
                var text3DMesh = gameObject.GetComponent<TextMeshPro>();
                text3DMesh.text = localizationText;
            }
        }
        return localizationText;
    }
}
