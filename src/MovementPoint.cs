/*
 * Shows one movement point as an animated pip and tracks whether it is full. Filling fires Restore
 * and clears the two emptying triggers, and emptying fires Blink or UseInstant and clears Restore,
 * so a stale trigger cannot replay afterwards. The coroutine versions also wait one frame.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class MovementPoint : MonoBehaviour
{
    private Image myImage;

    public bool isFull = false;

    private Animator animator;

    public bool IsFull
    {
        get { return isFull; }
    }

    private Animator Animator
    {
        // The Animator is looked up on first use and cached, so the trigger methods work even when
        // called before Awake.
        get { return animator ?? (animator = GetComponent<Animator>()); }
    }

    void Awake()
    {
        myImage = this.GetComponent<Image>();
    }

    public IEnumerator SetFull()
    {
        isFull = true;
        Animator.SetTrigger("Restore");
        Animator.ResetTrigger("Blink");
        Animator.ResetTrigger("UseInstant");

        yield return null;
    }

    public void SetFullInstantly()
    {
        Animator.SetTrigger("Restore");
        Animator.ResetTrigger("Blink");
        Animator.ResetTrigger("UseInstant");

        isFull = true;
    }

    public IEnumerator SetEmpty(bool animate)
    {
        isFull = false;

        if (animate)
            Animator.SetTrigger("Blink");
        else
            Animator.SetTrigger("UseInstant");

        Animator.ResetTrigger("Restore");

        yield return null;
    }

    public void SetEmptyInstantly()
    {
        Animator.SetTrigger("UseInstant");
        Animator.ResetTrigger("Restore");
        isFull = false;
    }

    public void OnConsumeAnimationFinish()
    {
    }  
}
