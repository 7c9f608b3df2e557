/*
 * The same tile-tracking button as its base, but each frame the projected position is also raised
 * by its own fixed offset, with the base's second-button offset added on top when the button is
 * the second one.
 */
using UnityEngine;

public class ActionButtonWithOffset : ActionButtonScript {
    float offset;

    protected override void Start() {
        base.Start();
        // This is half the base factor.
        offset = Camera.main.aspect * Screen.height / 800f * 25;
    }

    protected override void Update() {
        if (targetTile != null && isVisible && Camera.main != null) {
            var targetPos = Camera.main.WorldToScreenPoint(targetPosition3D);
            targetPos.y += offset;
            if (second)
                targetPos.y += secondButtonOffset;
            transform.position = targetPos;
        }
    }

}
