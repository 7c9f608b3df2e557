/*
 * Drives an account popup whose buttons follow the screens manager's login state. Show subscribes
 * to the manager's reset-password event and sets the login label and reset-password button for the
 * current state; Hide removes the subscription and hides the popup and its blocking layer. While
 * logged in, the login button logs out without leaving the popup; otherwise it closes the popup
 * and opens the connection screen. When the reset email is reported sent, the popup closes and
 * asks the manager for a confirmation popup. Show and Hide must be paired so the handler is added
 * and removed once each.
 */
using UnityEngine;
using UnityEngine.UI;

public class AccountPopupScript : MonoBehaviour {

    [SerializeField] private ScreensManager screensManager;
    [SerializeField] private Button loginButton, steamButton, resetPasswordButton;
    [SerializeField] private Text playerName, steamID;
    [SerializeField] private GameObject blockingLayer;

    public void Show() {
        gameObject.SetActive(true);
        // Removed again in Hide; each Show without a matching Hide adds one more subscription, and
        // ResetPasswdCompleted then runs once per subscription.
        screensManager.onResetPasswordEmailSent += ResetPasswdCompleted;
        if (screensManager.IsLogged) {
            loginButton.GetComponentInChildren<Text>().text = "Logout";
            resetPasswordButton.gameObject.SetActive(true);
            playerName.text = screensManager.GetLoggedPlayerName();
        } else {
            loginButton.GetComponentInChildren<Text>().text = "Login";
            resetPasswordButton.gameObject.SetActive(false);
        }
        steamButton.gameObject.SetActive(false);
    }

    public void Hide() {
        gameObject.SetActive(false);
        screensManager.onResetPasswordEmailSent -= ResetPasswdCompleted;
        blockingLayer.SetActive(false);
    }

    public void OnLoginClick() {
        if (screensManager.IsLogged) {
            // Logs out and relabels the controls in place, so the popup stays open in its
            // logged-out look.
            screensManager.ConnectionLogout();
            playerName.text = "Not logged in";
            resetPasswordButton.gameObject.SetActive(false);
            loginButton.GetComponentInChildren<Text>().text = "Login";
        } else {
            Hide();
            screensManager.ShowConnectionScreen();
        }
    }

    public void OnResetPassword() {
        screensManager.ResetPassword();
    }

    public void OnSteamUnlink() {
        screensManager.UnlinkAccount(SteamManager.Instance.GetUserID());
    }

    public void OnClearData() {
        // Deletes every PlayerPrefs key for the application, not only account data.
        PlayerPrefs.DeleteAll();
    }

    public void OnOK() {
        Hide();
    }

    private void ResetPasswdCompleted() {
        Hide();
        screensManager.ShowPopup("SETTINGS_RESET_PASSWORD", "CONNECTION_RESET_PASSWORD_EMAIL", true, null, null);
    }

    private void OnLoggedIn() {
        loginButton.GetComponentInChildren<Text>().text = "Logout";
        playerName.text = screensManager.GetLoggedPlayerName();
        resetPasswordButton.gameObject.SetActive(true);
        steamButton.gameObject.SetActive(false);
    }
}
