using System.Timers;
using Timer = System.Timers.Timer;
using UnityEngine;

/// <summary>
/// Loading overlay for reconnection; while shown, a timer polls every CONNECTION_CHECK_INTERVAL_SEC
/// seconds and hides it once internet is reachable and the user is logged in.
/// </summary>
public class LoadingIndicator : MonoBehaviour
{
    private const int CONNECTION_CHECK_INTERVAL_SEC = 10;
    [SerializeField] private ScreensManager screensManager;

    private bool canDisplay;
    
    public bool IsIngame;
    private Timer connectionTimer;

    private EMode currentMode;

    public enum EMode
    {
        Ingame,
        Menus
    }

    public void Init()
    {
        screensManager.onConnected += OnConnected;
        screensManager.onDisconnectedFromServer += OnDisconnected;
        screensManager.onLoginSuccess += OnAuthenticated;
        screensManager.OnConnectionStatusChanged += OnConnectionStateChanged;
        screensManager.onOnlineResumeGameReady += OnResumeGameReady;

        canDisplay = true;
        // System.Timers.Timer takes milliseconds, so 10 seconds becomes 10000.
        connectionTimer = new Timer(CONNECTION_CHECK_INTERVAL_SEC * 1000);
        connectionTimer.Elapsed += CheckConnection;
        currentMode = EMode.Menus;
    }

    public void Enable()
    {
        canDisplay = true;
    }

    public void Disable()
    {
        canDisplay = false;
    }

    public void SetMode(EMode mode)
    {
    }

    public void Show(bool forceShow)
    {
        // Visible only when enabled and in game, unless forceShow overrides both conditions; the
        // timer starts under the same condition.
        gameObject.SetActive((canDisplay && IsIngame) || forceShow);

        if ((canDisplay && IsIngame) || forceShow)
        {
            connectionTimer.Start();
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);
        connectionTimer.Stop();
    }

    private void OnAuthenticated()
    {
    }

    private void OnConnectionStateChanged(NetworkManager.ConnectionState connectionState)
    {
        if (IsIngame == false)
        {
            return;
        }
    }

    private void OnDisconnected(bool isInternetConnected, bool isAuthenticated)
    {
        if (IsIngame)
        {
            Show(false);
        }
    }

    private void OnConnected()
    {
    }

    /// <summary>
    /// Runs on a thread-pool thread from System.Timers, not on the Unity main thread.
    /// </summary>
    private void CheckConnection(object sender, ElapsedEventArgs e)
    {
        var isConnected = Application.internetReachability != NetworkReachability.NotReachable;

        if (isConnected && screensManager.IsLogged)
        {
            Hide();
        }
    }

    private void OnResumeGameReady()
    {
        Hide();
    }
}
