using System.Collections;
using UnityEngine;

/// <summary>
/// Loading overlay for reconnection; while shown, a coroutine polls every CONNECTION_CHECK_INTERVAL_SEC
/// seconds and hides it once internet is reachable and the user is logged in.
/// </summary>
public class LoadingIndicator : MonoBehaviour
{
    private const int CONNECTION_CHECK_INTERVAL_SEC = 10;
    [SerializeField] private ScreensManager screensManager;

    private bool canDisplay;
    
    public bool IsIngame;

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
        // check starts under the same condition.
        gameObject.SetActive((canDisplay && IsIngame) || forceShow);

        if ((canDisplay && IsIngame) || forceShow)
        {
            StopCoroutine("CheckConnection");
            StartCoroutine("CheckConnection");
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);
        StopCoroutine("CheckConnection");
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
    /// Runs on the main thread, as SetActive and internetReachability must; realtime keeps it
    /// running while timeScale is zero.
    /// </summary>
    private IEnumerator CheckConnection()
    {
        while (true)
        {
            yield return new WaitForSecondsRealtime(CONNECTION_CHECK_INTERVAL_SEC);
            var isConnected = Application.internetReachability != NetworkReachability.NotReachable;

            if (isConnected && screensManager.IsLogged)
            {
                Hide();
            }
        }
    }

    private void OnResumeGameReady()
    {
        Hide();
    }
}
