/*
 * In-game settings panel. The audio toggles write to the audio manager at once. The capitulation
 * flow shows a confirmation popup and hides the header. Confirming deactivates the controller's
 * blocker, closes both panels, quits through the HUD and restores the header. Cancelling and
 * closing both hide the confirmation and restore the header.
 */
using UnityEngine;
using UnityEngine.UI;

public class SettingsPanel : MonoBehaviour
{
    [SerializeField] private GameObject confirmationPopup;
    [SerializeField] private Button capitulateButton;
    [SerializeField] private Toggle sfxToggle;
    [SerializeField] private Toggle musicToggle;
    [SerializeField] private HUD hud;
    [SerializeField] private GameObject header;
    [SerializeField] private IngamePopupsController popupController;

    public void Show()
    {
        gameObject.SetActive(true);

        sfxToggle.isOn = AudioManager.instance.SfxEnable;
        musicToggle.isOn = AudioManager.instance.MusicEnable;
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void OnBackButtonClick()
    {
        popupController.CloseSettingsPopup();
    }

    public void OnCapitulationButtonClick()
    {
        popupController.OnCapitulationPopupOpened();
        confirmationPopup.SetActive(true);
        header.SetActive(false);
    }

    public void ConfirmCapitulation()
    {
        popupController.DeactivateBlocker();
        confirmationPopup.SetActive(false);
        gameObject.SetActive(false);
        hud.QuitGame(false);
        header.SetActive(true);
    }

    public void CancelCapitulation()
    {
        popupController.CancelCapitulation();
        confirmationPopup.SetActive(false);
        header.SetActive(true);
    }

    /// <summary>
    /// Differs from CancelCapitulation only in not notifying the popup controller.
    /// </summary>
    public void CloseCapitulation()
    {
        confirmationPopup.SetActive(false);
        header.SetActive(true);
    }

    public void OnSoundToggle(bool isOn)
    {
        AudioManager.instance.SfxEnable = isOn;
    }

    public void OnMusicToggle(bool isOn)
    {
        AudioManager.instance.MusicEnable = isOn;
    }
}
