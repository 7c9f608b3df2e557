using AsmodeeNet.Foundation;
using RentaBex.CrossPromo.Plugin.Manager;
using RentaBex.CrossPromo.Plugin.UI;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The main menu's screens in the "Gameplay" scene, on top of what <see cref="UiScene"/> made: the labels, panels,
/// fields and values of the map select, quick play, lobby, profile, credits, rankings and connection screens, the
/// cross-promo popups, the SDK's core object and the network client, with their controls wired to their handlers.
/// Popups the scene keeps hidden start inactive.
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
        // The practice setup also offers the tutorial.
        UiScene.MenuButton(b, UiScene.Part(b, mapSelect, "soloButtons"), "PlayTutorialButton", "MAP_SCREEN_PLAY_TUTORIAL", mapSelect.OnSelectTutorial);
        // Friendly setup: the friends list among the online controls. A tap on a row picks the friend or accepts the
        // invitation, which also has its decline button; the list's close button closes the setup for the main menu.
        var friends = UiScene.Part(b, UiScene.Part(b, mapSelect, "onlineButtons").transform, mapSelect, "friendsList", false).GetComponent<FriendsListPanel>();
        SceneBuilder.Set(friends, "rowTemplate", b.Prefab("FriendsRow", typeof(Text), typeof(Button)).GetComponent<Text>());
        GameObject decline = b.Prefab("DeclineButton", typeof(Button));
        UiScene.Caption(b, decline, "Label", "INVITATION_DECLINE");
        SceneBuilder.Set(friends, "declineButtonTemplate", decline.GetComponent<Button>());
        Button friendsClose = b.Widget(friends.gameObject, "FriendsCloseButton", typeof(Button)).GetComponent<Button>();
        friendsClose.onClick.AddListener(menu.OnCloseMapPopup);
        friendsClose.onClick.AddListener(menu.OnBackToMainMenu);

        var quickPlay = SceneBuilder.Get<QuickPlayPopup>(menu, "quickPlayPopup");
        UiScene.Label(b, quickPlay, "selectedMapNr");
        UiScene.Part(b, quickPlay, "didntFindGamePopup", false);
        UiScene.Part(b, quickPlay, "cancelButton").GetComponent<Button>().onClick.AddListener(quickPlay.Cancel);
        var lobby = SceneBuilder.Get<LobbyScreen>(menu, "lobbyScreen");
        GameObject resume = UiScene.Part(b, lobby, "ResumeGamePopup", false);
        b.Widget(resume, "ResumeCloseButton", typeof(Button)).GetComponent<Button>().onClick.AddListener(lobby.HideResumePopup);
        // The lobby's close button, which the lobby also presses itself when the connection is lost; closing while
        // hosting asks first. When the lobby has closed and the menu stays, the menu comes back as its own close
        // brings it back; the lobby drops the menu's blocking layer as it hides.
        UiScene.Part(b, lobby, "closeButton").GetComponent<Button>().onClick.AddListener(lobby.OnClose);
        var lobbyClosed = menu.gameObject.AddComponent<HiddenEvent>();
        lobbyClosed.screen = lobby.gameObject;
        lobbyClosed.onHidden.AddListener(menu.OnCloseMapPopup);
        lobbyClosed.onHidden.AddListener(menu.OnBackToMainMenu);
        SceneBuilder.Set(lobby, "blockingLayer", SceneBuilder.Get<GameObject>(menu, "blockingLayer"));
        GameObject createGame = UiScene.Part(b, lobby, "createGameButton");
        createGame.GetComponent<Button>().onClick.AddListener(lobby.OnCreateGameClick);
        UiScene.Caption(b, createGame, "Label", "LOBBY_CREATE_GAME");
        // A game's row shows its map and whether it is ranked; a player's row opens the player's profile.
        var gameRow = b.Prefab("gameDetailsTemplate", typeof(LobbyGameDetails)).GetComponent<LobbyGameDetails>();
        SceneBuilder.Set(lobby, "gameDetailsTemplate", gameRow);
        foreach (var (field, image) in new[] { ("map1", "map 1"), ("map2", "map 2"), ("rankedGameMarker", "ranked") })
            UiScene.Part(b, gameRow, field).AddComponent<Image>().sprite = new Sprite { name = image };
        // The sides' checkmarks only show which side is taken.
        foreach (string checkmark in new[] { "kingCheckmark", "assassinsCheckmark" })
            UiScene.Part(b, gameRow, checkmark).GetComponent<Toggle>().interactable = false;
        var playerRow = b.Prefab("lobbyPlayerTemplate", typeof(LobbyPlayerView), typeof(Button)).GetComponent<LobbyPlayerView>();
        playerRow.GetComponent<Button>().onClick.AddPersistentListener(playerRow.OnInfoClick);
        SceneBuilder.Set(lobby, "lobbyPlayerTemplate", playerRow);
        var profile = canvas.transform.Find("OpponentsDataPanel").GetComponent<OpponentsDataPanel>();
        var karmaDots = new GameObject[5];
        for (int i = 0; i < karmaDots.Length; i++)
        {
            karmaDots[i] = b.Widget(profile.gameObject, "KarmaDot" + (i + 1), typeof(Image));
        }
        SceneBuilder.Set(profile, "karmaDots", karmaDots);
        // One panel serves the match and the menu: in a match the HUD closes its popup (the end of a match opens the
        // panel as the menu does); elsewhere the panel closes itself, and the menu comes back unless the lobby is under it.
        var hud = Object.FindObjectOfType<HUD>();
        Button closeProfile = b.Widget(profile.gameObject, "ProfileCloseButton", typeof(Button)).GetComponent<Button>();
        closeProfile.onClick.AddListener(() => profile.OnCloseButtonClick(hud.isActiveAndEnabled && hud.State != HUD.EHudState.GameFinished));
        closeProfile.onClick.AddListener(() => { if (menu.isActiveAndEnabled && !lobby.isActiveAndEnabled) menu.OnBackToMainMenu(); });
        // The user's own controls, and the friend buttons for another player; logging out goes back to the menu.
        GameObject own = UiScene.Part(b, profile, "playerElement");
        Button logout = b.Widget(own, "LogoutButton", typeof(Button)).GetComponent<Button>();
        logout.onClick.AddListener(profile.OnDisconnect);
        logout.onClick.AddListener(menu.OnBackToMainMenu);
        UiScene.Caption(b, logout.gameObject, "Label", "PROFILE_LOGOUT");
        GameObject resetPassword = b.Widget(own, "ResetPasswordButton", typeof(Button));
        resetPassword.GetComponent<Button>().onClick.AddListener(profile.ResetPassword);
        UiScene.Caption(b, resetPassword, "Label", "SETTINGS_RESET_PASSWORD");
        b.Widget(own, "EditProfileButton", typeof(Button)).GetComponent<Button>().onClick.AddListener(profile.OnEditProfile);
        Transform friend = UiScene.Part(b, profile, "friendElement").transform;
        UiScene.Part(b, friend, profile, "addFriendBtn").GetComponent<Button>().onClick.AddListener(profile.AddFriend);
        UiScene.Part(b, friend, profile, "removeFriendBtn").GetComponent<Button>().onClick.AddListener(profile.RemoveFriend);

        // Credits open from the settings, which hide themselves, so they sit beside them.
        GameObject credits = b.Widget(menu.gameObject, "CreditsPopup", typeof(CreditsPopup));
        credits.SetActive(false);
        SceneBuilder.Set(SceneBuilder.Get<SettingsMainMenuPopup>(menu, "settingsPopup"), "creditsPopup", credits.GetComponent<CreditsPopup>());
        UiScene.Caption(b, credits, "CreditsHeader", "CREDITS_HEADER");
        b.Widget(credits, "CreditsCloseButton", typeof(Button)).GetComponent<Button>().onClick.AddListener(credits.GetComponent<CreditsPopup>().OnClose);

        var rankings = SceneBuilder.Get<LbScrollerController>(menu, "leaderboardController");
        UiScene.Part(b, rankings, "header");
        SceneBuilder.Set(rankings, "leaderboardName", PlayRealNetworkHandler.WINS_LEADERBOARD);
        SceneBuilder.Set(rankings, "leaderboardPeriod", "ever");
        UiScene.MenuButton(b, rankings.gameObject, "RankingButton", "LEADERBOARD_RANKING", rankings.ShowRanking);
        UiScene.MenuButton(b, rankings.gameObject, "LeaderboardButton", "LEADERBOARD_SCORES", rankings.ShowLeaderboard);
        b.Widget(rankings.gameObject, "RankingsCloseButton", typeof(Button)).GetComponent<Button>().onClick.AddListener(rankings.OnCloseButtonClick);

        // Connection screen: a panel a step, each with its fields.
        var connection = SceneBuilder.Get<ConnectionScreen>(Object.FindObjectOfType<ScreensManager>(), "connectionScreen");
        UiScene.Part(b, connection, "message");
        Transform login = UiScene.Part(b, connection, "loginPanel").transform;
        Transform password = UiScene.Part(b, connection, "passwordPanel", false).transform;
        Transform create = UiScene.Part(b, connection, "createAccountPanel", false).transform;
        UiScene.Caption(b, login.gameObject, "LoginOrEmailLabel", "CONNECTION_LOGIN_OR_EMAIL");
        UiScene.Part(b, login, connection, "loginOrEmailInput");
        UiScene.Caption(b, password.gameObject, "PasswordLabel", "CONNECTION_PASSWORD");
        UiScene.Part(b, password, connection, "passwordInput").GetComponent<InputField>().contentType = InputField.ContentType.Password;
        UiScene.Part(b, create, connection, "newEmailInput").GetComponent<InputField>().contentType = InputField.ContentType.EmailAddress;
        UiScene.Part(b, create, connection, "newLoginInput");
        UiScene.Part(b, create, connection, "newPasswordInput").GetComponent<InputField>().contentType = InputField.ContentType.Password;
        UiScene.Caption(b, UiScene.Part(b, create, connection, "newsletterToggle"), "Label", "CONNECTION_NEWSLETTER");
        UiScene.MenuButton(b, login.gameObject, "NextButton", "CONNECTION_NEXT", connection.OnNextClick);
        UiScene.MenuButton(b, password.gameObject, "LoginButton", "CONNECTION_LOG_IN", connection.OnLoginClick);
        UiScene.MenuButton(b, password.gameObject, "ResetPasswordButton", "SETTINGS_RESET_PASSWORD", connection.OnResetPasswordClick);
        UiScene.MenuButton(b, create.gameObject, "CreateAccountButton", "CONNECTION_CREATE_ACCOUNT", connection.OnCreateAccountClick);
        b.Widget(connection.gameObject, "ConnectionBackButton", typeof(Button)).GetComponent<Button>().onClick.AddListener(connection.OnBack);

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
        UiScene.Caption(b, moreGamesButton, "Label", "MAIN_MENU_MORE_GAMES");
        UiScene.Caption(b, moreGames.gameObject, "MoreGamesHeader", "MAIN_MENU_MORE_GAMES");
        b.Widget(moreGames.gameObject, "MoreGamesCloseButton", typeof(Button)).GetComponent<Button>().onClick.AddListener(moreGames.OnCloseButtonClicked);
    }
}
