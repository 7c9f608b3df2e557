using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The tutorial's floating message. It may block the board, and a "tap to continue" message closes
/// on a tap. The objects highlighted with it go back in place when it hides.
/// </summary>
public class HUDTutorial : MonoBehaviour
{
    [SerializeField] private GameObject messagePanel;
    [SerializeField] private Localize messageText;
    [SerializeField] private GameObject tapToContinue;
    [SerializeField] private GameObject blocker;
    [SerializeField] private GameObject cameraMessagePosition;

    private List<TutorialHighlight> highlights;

    public void ShowTutorialMessage(string message, bool isTapToContinue, bool isCameraTutorial, bool withBlocker, List<TutorialHighlight> objectsToHighlight)
    {
        HideTutorialMessage();
        gameObject.SetActive(true);
        messagePanel.SetActive(true);
        messageText.UpdateWithNewKey(message);
        tapToContinue.SetActive(isTapToContinue);
        blocker.SetActive(withBlocker || isTapToContinue);
        cameraMessagePosition.SetActive(isCameraTutorial);
        highlights = objectsToHighlight;
    }

    /// <summary>
    /// A tap on the message or its blocker; only a "tap to continue" message closes.
    /// </summary>
    public void OnTap()
    {
        if (tapToContinue.activeSelf)
        {
            HideTutorialMessage();
        }
    }

    public void HideTutorialMessage()
    {
        messagePanel.SetActive(false);
        blocker.SetActive(false);
        if (highlights != null)
        {
            for (int i = highlights.Count - 1; i >= 0; i--)
            {
                highlights[i].Unhighlight();
            }
            highlights = null;
        }
    }

    public void Hide()
    {
        HideTutorialMessage();
        gameObject.SetActive(false);
    }
}
