/*
 * Drives account creation, automatic login on a second boot, logout, a refused password, a
 * password reset and login by email through device commands on the booted game, with a GameServer
 * running in the same process. The server's address goes through the GAME_SERVER environment
 * variable. xUnit builds a new instance for each test, so each test gets its own profile folder.
 * Both Start calls within one test share that folder.
 */
using System;
using System.IO;
using PlatformServer;
using UnityEngine;
using UnityEngine.Host;
using Xunit;

/// The account flows through the connection screen and NetworkManager as the scene joins them, against the
/// server stand-in in this process.
public class AccountTests : IDisposable
{
    /// <summary>
    /// The port the server actually listens on is read back from server.Port once Start has run.
    /// </summary>
    readonly GameServer server = new GameServer(0);
    /// <summary>
    /// One folder per test instance: the second Start in a test boots with the same profile, which
    /// is how it can find the login the first boot stored.
    /// </summary>
    readonly string profile = Path.Combine(Path.GetTempPath(), "account-tests-" + Guid.NewGuid().ToString("N"));
    Device device;

    public AccountTests()
    {
        server.Start();
        // Set before any boot, so the game started by Start is pointed at this in-process server.
        Environment.SetEnvironmentVariable("GAME_SERVER", "127.0.0.1:" + server.Port);
    }

    public void Dispose()
    {
        // Cleared so the address does not outlive this test's server.
        Environment.SetEnvironmentVariable("GAME_SERVER", null);
        server.Stop();
    }

    static ScreensManager Screens => UnityEngine.Object.FindObjectOfType<ScreensManager>();

    static string Message => SceneBuilder.Get<Localize>(UnityEngine.Object.FindObjectOfType<ConnectionScreen>(), "message").key;

    void Start()
    {
        GameHost.Boot(profile);
        PlayerPrefs.SetInt("is_first_launch", 0);
        // Waits, with a limit of 10, for a ScreensManager to exist and for the connection state to
        // reach Connected or a later value. The >= comparison relies on the enum's order.
        Assert.True(GameHost.RunUntil(() => Screens != null && Screens.GetConnectionState() >= NetworkManager.ConnectionState.Connected, 10));
        device = new Device();
    }

    void Run(params string[] commands)
    {
        foreach (string command in commands)
            Assert.Equal("ok", device.Execute(command));
        // The condition is never true, so this simply runs the game for the full limit of 1 and
        // lets the commands take effect before the caller asserts.
        GameHost.RunUntil(() => false, 1);
    }

    [Fact]
    public void ANewAccountIsLoggedInAndLogsInByItselfAtTheNextStart()
    {
        Start();
        Run("press ProfileButton", "type LoginOrEmailInput carol", "press NextButton");
        Run("type NewEmailInput carol@example.org", "type NewPasswordInput secret123", "press CreateAccountButton");
        Assert.True(GameHost.RunUntil(() => Screens.IsLogged, 5));
        Assert.Null(GameObject.Find("ConnectionScreen"));

        // Boots again on the same profile and sends no commands, so the login must come from what
        // the first boot kept.
        Start();
        Assert.True(GameHost.RunUntil(() => Screens.IsLogged, 5));
        Assert.Equal("carol", Screens.GetLoggedPlayerName());
    }

    [Fact]
    public void AfterLogoutAWrongPasswordIsRefusedAResetIsSentAndTheRightOneLogsInByEmail()
    {
        Start();
        Run("press ProfileButton", "type LoginOrEmailInput dave", "press NextButton");
        Run("type NewEmailInput dave@example.org", "type NewPasswordInput secret123", "press CreateAccountButton");
        Assert.True(GameHost.RunUntil(() => Screens.IsLogged, 5));
        Screens.ConnectionLogout();
        // After logout the test waits for a connected but not logged-in state before using the
        // profile flow again.
        Assert.True(GameHost.RunUntil(() => !Screens.IsLogged && Screens.GetConnectionState() >= NetworkManager.ConnectionState.Connected, 10));

        Run("press ProfileButton", "type LoginOrEmailInput dave@example.org", "press NextButton");
        Run("type PasswordInput wrong", "press LoginButton");
        // The wrong password leaves the connection screen showing the login-failed message key.
        Assert.Equal("CONNECTION_LOGIN_FAILED", Message);
        Run("press ResetPasswordButton");
        Assert.Equal("CONNECTION_RESET_PASSWORD_EMAIL", Message);
        // The original password still works after a reset has been requested.
        Run("type PasswordInput secret123", "press LoginButton");
        Assert.True(GameHost.RunUntil(() => Screens.IsLogged, 5));
    }
}
