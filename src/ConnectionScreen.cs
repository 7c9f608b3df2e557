using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Log-in screen in steps: the player types a login or an e-mail; one the server knows leads to the
/// password (log in, or have a reset mail sent), an unknown one to account creation (e-mail, login,
/// password, newsletter), after which the new account is logged in with the password just chosen. Server
/// answers show in the message line. The screen closes on a successful login; Back steps back to the first
/// step, then closes it.
/// </summary>
public class ConnectionScreen : MonoBehaviour
{
    [SerializeField] private ScreensManager screensManager;
    [SerializeField] private MainMenu mainMenu;

    [SerializeField] private GameObject loginPanel;
    [SerializeField] private GameObject passwordPanel;
    [SerializeField] private GameObject createAccountPanel;

    [SerializeField] private InputField loginOrEmailInput;
    [SerializeField] private InputField passwordInput;
    [SerializeField] private InputField newEmailInput;
    [SerializeField] private InputField newLoginInput;
    [SerializeField] private InputField newPasswordInput;
    [SerializeField] private Toggle newsletterToggle;

    [SerializeField] private Localize message;

    /// <summary>
    /// Password of the account just created, kept until the server finds its login to log it in.
    /// </summary>
    private string newAccountPassword;

    public void Show()
    {
        Unsubscribe();
        gameObject.SetActive(true);
        screensManager.onEmailFound += OnEmailOrLoginFound;
        screensManager.onLoginFound += OnEmailOrLoginFound;
        screensManager.onEmailOrLoginNotFound += OnEmailOrLoginNotFound;
        screensManager.onLoginSuccess += OnLoginSuccess;
        screensManager.onLoginFailed += OnLoginFailed;
        screensManager.onAccountCreated += OnAccountCreated;
        screensManager.onAccountCreateError += OnAccountCreateError;
        screensManager.onResetPasswordEmailSent += OnResetPasswordEmailSent;
        screensManager.onServerError += ShowMessage;

        ShowPanel(loginPanel);
        ShowMessage(string.Empty);
        TryToConnect();
    }

    public void Hide()
    {
        Unsubscribe();
        newAccountPassword = null;
        gameObject.SetActive(false);
    }

    void Unsubscribe()
    {
        screensManager.onEmailFound -= OnEmailOrLoginFound;
        screensManager.onLoginFound -= OnEmailOrLoginFound;
        screensManager.onEmailOrLoginNotFound -= OnEmailOrLoginNotFound;
        screensManager.onLoginSuccess -= OnLoginSuccess;
        screensManager.onLoginFailed -= OnLoginFailed;
        screensManager.onAccountCreated -= OnAccountCreated;
        screensManager.onAccountCreateError -= OnAccountCreateError;
        screensManager.onResetPasswordEmailSent -= OnResetPasswordEmailSent;
        screensManager.onServerError -= ShowMessage;
    }

    /// <summary>
    /// Opens the screen if it is closed, and starts a connection to the server unless one is up or under way,
    /// as NetworkManager's own retry does.
    /// </summary>
    public void TryToConnect()
    {
        if (!gameObject.activeSelf)
        {
            Show();
            return;
        }
        if (screensManager.GetConnectionState() < NetworkManager.ConnectionState.WaitingConnection)
        {
            screensManager.TryToConnectToServer();
        }
    }

    public void OnNextClick()
    {
        if (screensManager.GetConnectionState() < NetworkManager.ConnectionState.Connected)
        {
            ShowMessage("CONNECTION_NOT_CONNECTED");
            TryToConnect();
            return;
        }
        ShowMessage(string.Empty);
        screensManager.ConnectionSearchForEmailOrLogin(loginOrEmailInput.text);
    }

    public void OnLoginClick()
    {
        ShowMessage(string.Empty);
        screensManager.ConnectionLogin(passwordInput.text);
    }

    public void OnResetPasswordClick()
    {
        screensManager.ResetPassword();
    }

    public void OnCreateAccountClick()
    {
        ShowMessage(string.Empty);
        newAccountPassword = newPasswordInput.text;
        screensManager.CreateAccount(newEmailInput.text, newPasswordInput.text, newsletterToggle.isOn, newLoginInput.text);
    }

    public void OnBack()
    {
        if (!loginPanel.activeSelf)
        {
            ShowPanel(loginPanel);
            ShowMessage(string.Empty);
            return;
        }
        screensManager.RemoveShowingMapSelectionFromLoginSuccessEvent();
        Hide();
        mainMenu.OnBackToMainMenu();
    }

    void OnEmailOrLoginFound()
    {
        if (newAccountPassword != null)
        {
            screensManager.ConnectionLogin(newAccountPassword);
            newAccountPassword = null;
            return;
        }
        passwordInput.text = string.Empty;
        ShowPanel(passwordPanel);
    }

    /// <summary>
    /// An unknown login or e-mail opens account creation with what was typed already in its field.
    /// </summary>
    void OnEmailOrLoginNotFound()
    {
        string typed = loginOrEmailInput.text;
        bool isEmail = typed.Contains("@");
        newEmailInput.text = isEmail ? typed : string.Empty;
        newLoginInput.text = isEmail ? string.Empty : typed;
        newPasswordInput.text = string.Empty;
        ShowPanel(createAccountPanel);
        ShowMessage("CONNECTION_ACCOUNT_NOT_FOUND");
    }

    void OnAccountCreated()
    {
        ShowMessage("CONNECTION_ACCOUNT_CREATED");
        screensManager.ConnectionSearchForEmailOrLogin(newLoginInput.text);
    }

    void OnAccountCreateError(string error)
    {
        newAccountPassword = null;
        ShowMessage(error);
    }

    void OnLoginSuccess()
    {
        Hide();
        mainMenu.OnBackToMainMenu();
    }

    void OnLoginFailed(string error)
    {
        newAccountPassword = null;
        ShowMessage("CONNECTION_LOGIN_FAILED");
    }

    void OnResetPasswordEmailSent()
    {
        ShowMessage("CONNECTION_RESET_PASSWORD_EMAIL");
    }

    void ShowPanel(GameObject panel)
    {
        loginPanel.SetActive(panel == loginPanel);
        passwordPanel.SetActive(panel == passwordPanel);
        createAccountPanel.SetActive(panel == createAccountPanel);
    }

    /// <summary>
    /// Shows a message key, or a server's message as it is (a text with no entry shows as itself).
    /// </summary>
    void ShowMessage(string key)
    {
        message.UpdateWithNewKey(key);
    }
}
