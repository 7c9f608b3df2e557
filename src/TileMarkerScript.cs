/*
 * A tile marker that enables its Animator whenever it becomes active and can be frozen with
 * StopAnimation. The animation-end hook forwards to subscribers of onAnimationEnd.
 */
using UnityEngine;

public class TileMarkerScript : MonoBehaviour {
    public delegate void AnimationEnd();
    public event AnimationEnd onAnimationEnd;

    void OnAnimationEnd() {
        onAnimationEnd();
    }

    public void SetActive(bool val)
    {
        // Only a real change of active state restarts the animation; passing the current state
        // does nothing.
        if (val != base.gameObject.activeSelf)
        {
            base.gameObject.SetActive(val);
            StartAnimation();
        }
    }

    public void StartAnimation()
    {
        Animator anim = GetComponent<Animator>();
        if (anim)
        {
            anim.speed = 1f;
            anim.enabled = true;
        }
    }

    public void SetScale(float scale)
    {
        transform.localScale = new Vector3(scale, scale, 1);
    }

    public void StopAnimation()
    {
        Animator anim = GetComponent<Animator>();
        if (anim)
        {
            // Speed 0 and a disabled Animator hold the current pose until StartAnimation turns it
            // back on.
            anim.speed = 0f;
            anim.enabled = false;
        }
    }
}
