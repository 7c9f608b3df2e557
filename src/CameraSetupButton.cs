/*
 * Cycles a camera-view button through its icons. Each click hides the current icon, advances the
 * index modulo the icon count, shows the next icon and asks the HUD to move the camera, leaving
 * the button disabled until the HUD's callback re-enables it. In tutorial mode, the callback that
 * lands back on index 1 hides the arrow and raises onCheckAllViews once.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CameraSetupButton : MonoBehaviour {
    [SerializeField] private HUD hud;

    [SerializeField] private Image[] icons;

    [SerializeField] private GameObject tutorialArrow;

    private Button myButton;
    private int currentSetup=1;
    private bool isTutorial;

    public Button MyButton
    {
        get { return myButton; }
    }

    public UnityEvent onCheckAllViews;

    private void Awake() {
        myButton = GetComponent<Button>();
    }

    private void OnEnable() {
        // Index 1 is the starting view; ResetState returns to it as well.
        currentSetup = 1;
        myButton.interactable = true;
    }

    public void ResetState() {
        icons[currentSetup].gameObject.SetActive(false);
        currentSetup = 1;
        icons[0].gameObject.SetActive(false);
        icons[1].gameObject.SetActive(true);
    }

    public void ShowTutorialArrow() {
        tutorialArrow.SetActive(true);
        isTutorial = true;
    }

    public void HideTutorialArrow() {
        tutorialArrow.SetActive(false);
    }

    public void OnButtonClick() {
        icons[currentSetup].gameObject.SetActive(false);
        currentSetup++;
        // With three icons, clicks go 1, 2, 0, 1, so a tutorial loop completes after as many
        // clicks as there are icons.
        currentSetup %= icons.Length;
        icons[currentSetup].gameObject.SetActive(true);
        myButton.interactable = false;
        hud.SetCameraToPredefinedPosition(false, EnableInteractivenes, false);
    }

    private void EnableInteractivenes() {
        myButton.interactable = true;
        if (currentSetup != 1 || !isTutorial) return;
        HideTutorialArrow();
        isTutorial = false;
        onCheckAllViews.Invoke();
    }
}
