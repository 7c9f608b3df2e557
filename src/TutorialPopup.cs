/*
 * Tutorial popup. SetContent swaps the two localized texts and shows or hides the
 * do-not-show-again toggle, then waits a frame so the layout can be rebuilt. The confirm button
 * closes the popup through the controller, and the toggle stores the player's choice in
 * PlayerPrefs.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class TutorialPopup : MonoBehaviour
{
    [SerializeField] private IngamePopupsController controller;
    [SerializeField] private Localize topTextLocalization;
    [SerializeField] private LocalizeTextMesh middleTextLocalization;
    [SerializeField] private RectTransform layout;
    [SerializeField] private GameObject doNotShowAgainToggle;

    /// <summary>
    /// Being an iterator, nothing in the body runs unless it is started with StartCoroutine or
    /// otherwise enumerated.
    /// </summary>
    public IEnumerator SetContent(string _topTextKey, string _middleTextKey, bool doNotShowAgain)
    {
        topTextLocalization.UpdateWithNewKey(_topTextKey);
        middleTextLocalization.UpdateWithNewKey(_middleTextKey);

        doNotShowAgainToggle.SetActive(doNotShowAgain);

        //necessary waiting until layout is rebuild after populate texts
        yield return new WaitForEndOfFrame();
        LayoutRebuilder.MarkLayoutForRebuild(layout);
    }

    public void OnConfirmButtonClick()
    {
        controller.CloseTutorialPopup(false);
    }

    public void OnDoNotShowAgain(bool isOn)
    {
        // A checked toggle stores 0 and an unchecked one stores 1.
        PlayerPrefs.SetInt("ShowPassPlayTutorial", isOn ? 0 : 1);
    }
}
