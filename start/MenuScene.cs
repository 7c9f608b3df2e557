using AsmodeeNet.Foundation;
using RentaBex.CrossPromo.Plugin.Manager;
using RentaBex.CrossPromo.Plugin.UI;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The main menu's screens in the "Gameplay" scene, on top of what <see cref="UiScene"/> made: the labels, panels,
/// fields and values of the map select, quick play, lobby, profile, credits, rankings and connection screens, the
/// cross-promo popups, the SDK's core object and the network client. Popups the scene keeps hidden start inactive.
/// </summary>
public static class MenuScene
{
    public static void Build(SceneBuilder b)
    {
        b.Root("CoreApplication", typeof(AnalyticsManager), typeof(EventManager), typeof(CoreApplication));
        // The online platform's client, which CoreScript finds by this name; offline it keeps retrying.
        b.Root("NetworkManager", typeof(NetworkManager), typeof(PlayRealNetworkHandler));
        GameObject canvas = GameObject.Find("Canvas");
        MainMenu menu = Object.FindObjectOfType<MainMenu>();
        GameObject content = UiScene.Part(b, menu, "mainMenuContent");
        UiScene.Part(b, content.transform, menu, "playerName");

        // Map select: one map at a time, the first one chosen.
        var mapSelect = SceneBuilder.Get<MapSelectPopup>(menu, "mapSelectPopup");
        UiScene.Part(b, mapSelect, "header");
        UiScene.Part(b, mapSelect, "mapLabel");
        ToggleGroup maps = b.Widget(mapSelect.gameObject, "MapsGroup", typeof(ToggleGroup)).GetComponent<ToggleGroup>();
        UiScene.Part(b, mapSelect, "map2Toggle").GetComponent<Toggle>().group = maps;
        Toggle map1 = UiScene.Part(b, mapSelect, "map1Toggle").GetComponent<Toggle>();
        map1.group = maps;
        map1.isOn = true;
        // Friendly setup: the friends list among the online controls.
        UiScene.Part(b, UiScene.Part(b, mapSelect, "onlineButtons").transform, mapSelect, "friendsList", false);

        var quickPlay = SceneBuilder.Get<QuickPlayPopup>(menu, "quickPlayPopup");
        UiScene.Label(b, quickPlay, "selectedMapNr");
        UiScene.Part(b, quickPlay, "didntFindGamePopup", false);
        UiScene.Part(b, quickPlay, "cancelButton").GetComponent<Button>().onClick.AddListener(quickPlay.Cancel);
        var lobby = SceneBuilder.Get<LobbyScreen>(menu, "lobbyScreen");
        UiScene.Part(b, lobby, "ResumeGamePopup", false);
        // The lobby's close button, which the lobby also presses itself when the connection is lost.
        Button lobbyClose = UiScene.Part(b, lobby, "closeButton").GetComponent<Button>();
        lobbyClose.onClick.AddListener(lobby.OnClose);
        lobbyClose.onClick.AddListener(menu.OnBackToMainMenu);
        var profile = canvas.transform.Find("OpponentsDataPanel").GetComponent<OpponentsDataPanel>();
        var karmaDots = new GameObject[5];
        for (int i = 0; i < karmaDots.Length; i++)
        {
            karmaDots[i] = b.Widget(profile.gameObject, "KarmaDot" + (i + 1), typeof(Image));
        }
        SceneBuilder.Set(profile, "karmaDots", karmaDots);
        // The user's own controls, and the friend buttons for another player; logging out goes back to the menu.
        GameObject own = UiScene.Part(b, profile, "playerElement");
        Button logout = b.Widget(own, "LogoutButton", typeof(Button)).GetComponent<Button>();
        logout.onClick.AddListener(profile.OnDisconnect);
        logout.onClick.AddListener(menu.OnBackToMainMenu);
        Text(b, logout.gameObject, "Label", "PROFILE_LOGOUT");
        GameObject resetPassword = b.Widget(own, "ResetPasswordButton", typeof(Button));
        resetPassword.GetComponent<Button>().onClick.AddListener(profile.ResetPassword);
        Text(b, resetPassword, "Label", "SETTINGS_RESET_PASSWORD");
        Transform friend = UiScene.Part(b, profile, "friendElement").transform;
        UiScene.Part(b, friend, profile, "addFriendBtn").GetComponent<Button>().onClick.AddListener(profile.AddFriend);
        UiScene.Part(b, friend, profile, "removeFriendBtn").GetComponent<Button>().onClick.AddListener(profile.RemoveFriend);

        // Credits open from the settings, which hide themselves, so they sit beside them.
        GameObject credits = b.Widget(menu.gameObject, "CreditsPopup", typeof(CreditsPopup));
        credits.SetActive(false);
        SceneBuilder.Set(SceneBuilder.Get<SettingsMainMenuPopup>(menu, "settingsPopup"), "creditsPopup", credits.GetComponent<CreditsPopup>());
        Text(b, credits, "CreditsHeader", "CREDITS_HEADER");

        var rankings = SceneBuilder.Get<LbScrollerController>(menu, "leaderboardController");
        UiScene.Part(b, rankings, "header");
        SceneBuilder.Set(rankings, "leaderboardName", PlayRealNetworkHandler.WINS_LEADERBOARD);
        SceneBuilder.Set(rankings, "leaderboardPeriod", "ever");

        // Connection screen: a panel a step, each with its fields.
        var connection = SceneBuilder.Get<ConnectionScreen>(Object.FindObjectOfType<ScreensManager>(), "connectionScreen");
        UiScene.Part(b, connection, "message");
        Transform login = UiScene.Part(b, connection, "loginPanel").transform;
        Transform password = UiScene.Part(b, connection, "passwordPanel", false).transform;
        Transform create = UiScene.Part(b, connection, "createAccountPanel", false).transform;
        Text(b, login.gameObject, "LoginOrEmailLabel", "CONNECTION_LOGIN_OR_EMAIL");
        UiScene.Part(b, login, connection, "loginOrEmailInput");
        Text(b, password.gameObject, "PasswordLabel", "CONNECTION_PASSWORD");
        UiScene.Part(b, password, connection, "passwordInput").GetComponent<InputField>().contentType = InputField.ContentType.Password;
        UiScene.Part(b, create, connection, "newEmailInput").GetComponent<InputField>().contentType = InputField.ContentType.EmailAddress;
        UiScene.Part(b, create, connection, "newLoginInput");
        UiScene.Part(b, create, connection, "newPasswordInput").GetComponent<InputField>().contentType = InputField.ContentType.Password;
        UiScene.Part(b, create, connection, "newsletterToggle");

        // Cross-promo: the menu's more-games button opens its popup; the menu is told when it opens and closes.
        GameObject crossPromo = b.Widget(canvas, "CrossPromo", typeof(CrossPromoController));
        var moreGames = b.Widget(crossPromo, "MoreGamesPopup", typeof(MoreGamesPopup)).GetComponent<MoreGamesPopup>();
        moreGames.gameObject.SetActive(false);
        b.Widget(crossPromo, "GameDetailsPopup", typeof(GameDetailsPopup)).SetActive(false);
        b.Widget(crossPromo, "InterstitialPopup", typeof(InterstitialPopup)).SetActive(false);
        moreGames.onOpened.AddListener(crossPromo.GetComponent<CrossPromoController>().OnCrossPromoOpened);
        moreGames.onClosed.AddListener(menu.OnCrossPromoClose);
        GameObject moreGamesButton = b.Widget(content, "MoreGamesButton", typeof(Button));
        moreGamesButton.GetComponent<Button>().onClick.AddListener(moreGames.Show);
        Text(b, moreGamesButton, "Label", "MAIN_MENU_MORE_GAMES");
    }

    /// A label showing a localisation key.
    static void Text(SceneBuilder b, GameObject parent, string name, string key)
    {
        b.Widget(parent, name, typeof(Localize)).GetComponent<Localize>().key = key;
    }
}
