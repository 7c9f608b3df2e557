using UnityEngine;

/// <summary>
/// Lifts its object above the tutorial overlay by moving it under the overlay's transform, and puts
/// it back where it was.
/// </summary>
public class TutorialHighlight : MonoBehaviour
{
    private Transform originalParent;
    private int originalSiblingIndex;

    public void Highlight(Transform parent)
    {
        if (originalParent == null)
        {
            originalParent = transform.parent;
            originalSiblingIndex = transform.GetSiblingIndex();
        }
        transform.SetParent(parent, true);
    }

    public void Unhighlight()
    {
        if (originalParent != null)
        {
            transform.SetParent(originalParent, true);
            transform.SetSiblingIndex(originalSiblingIndex);
            originalParent = null;
        }
    }
}
