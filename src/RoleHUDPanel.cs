/*
 * Switches a role's HUD panel between highlighted and dimmed: Activate tints every icon background
 * with the active colour and shows every outline, Deactivate applies the inactive colour and hides
 * them.
 */
using UnityEngine;
using UnityEngine.UI;

public class RoleHUDPanel : MonoBehaviour {
    [SerializeField]
    private Color activeIconBg;
    [SerializeField]
    private Color inactiveIconBg;
    [SerializeField]
    private Image[] iconBgs;
    [SerializeField]
    private GameObject[] outlines;

    public void Activate() {
        foreach (Image icon in iconBgs) {
            icon.color = activeIconBg;
        }
        foreach (GameObject item in outlines) {
            item.SetActive(true);
        }
    }

    public void Deactivate() {
        foreach (Image icon in iconBgs) {
            icon.color = inactiveIconBg;
        }
        foreach (GameObject item in outlines) {
            item.SetActive(false);
        }
    }
}
