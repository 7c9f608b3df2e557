using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The banner that slides across at a turn start: whose turn it is and how many rounds are left.
/// When its slide ends it runs the callbacks in list order, which is how the turn goes on, then hides.
/// </summary>
public class InterstitialSlideMessage : MonoBehaviour
{
    private const string KING_TURN_KEY = "HUD_KING_TURN";
    private const string ASSASSINS_TURN_KEY = "HUD_ASSASSINS_TURN";
    private const string ROUNDS_LEFT_KEY = "HUD_ROUNDS_LEFT";

    [SerializeField] private Localize turnText;
    [SerializeField] private Text roundsLeftText;
    [SerializeField] private float slideDuration = 2f;

    private List<Action> callbacksOnAnimationEnd = new List<Action>();
    private int slideNum;

    public void SetTexts(bool assassinsTurn, int turnsLeft)
    {
        turnText.UpdateWithNewKey(assassinsTurn ? ASSASSINS_TURN_KEY : KING_TURN_KEY);
        roundsLeftText.text = string.Format(LocalizationManager.Localize(ROUNDS_LEFT_KEY), turnsLeft);
    }

    public void SetCallbackOnAnimationEnd(List<Action> callbacks)
    {
        callbacksOnAnimationEnd = callbacks;
    }

    public void Show()
    {
        gameObject.SetActive(true);
        StopAllCoroutines();
        StartCoroutine(Slide(++slideNum));
    }

    public void Hide()
    {
        StopAllCoroutines();
        gameObject.SetActive(false);
    }

    private IEnumerator Slide(int slide)
    {
        yield return new WaitForSeconds(slideDuration);
        List<Action> callbacks = callbacksOnAnimationEnd;
        callbacksOnAnimationEnd = new List<Action>();
        foreach (Action callback in callbacks)
        {
            callback();
        }
        // A callback may already have started the next banner; that one stays.
        if (slide == slideNum)
        {
            Hide();
        }
    }
}
