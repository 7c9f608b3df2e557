using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A side's chat bubble: shows a preset message (a localisation key) for a while, then hides; a new message
/// replaces the one showing and restarts the time.
/// </summary>
public class ChatMessageUI : MonoBehaviour
{
    [SerializeField] private Text messageText;
    [SerializeField] private float displayTime = 2f;

    public void Disable()
    {
        StopAllCoroutines();
        gameObject.SetActive(false);
    }

    public void ShowChatMessage(ChatMessageJSon message)
    {
        StopAllCoroutines();
        gameObject.SetActive(true);
        messageText.text = LocalizationManager.Localize(message.Message);
        StartCoroutine(HideAfterDisplayTime());
    }

    private IEnumerator HideAfterDisplayTime()
    {
        yield return new WaitForSeconds(displayTime);
        gameObject.SetActive(false);
    }
}
