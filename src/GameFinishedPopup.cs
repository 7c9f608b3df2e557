/*
 * Fills in and opens the end-of-game result screen. Show is the entry point: it records the
 * analytics screen, makes the canvas transparent and activates it, stops in-game music and fires
 * the Start trigger. It then has ShowProperGameFinishedText choose the result strings, banner
 * colour and fanfare from the finish reason and the player's role, and SetupResult switches every
 * paired king and assassin widget from one flag. The fanfare field is the only state kept between
 * calls: Show writes it and PlayFanfare reads it later. The proceed button is rewired on every
 * Show, either back to the main menu or on to the second tutorial.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using GameDataManager;
using AsmodeeNet.Foundation;

public class GameFinishedPopup : MonoBehaviour {

	[SerializeField]
	private HUD hud;

	[SerializeField]
	private ScreensManager screensManager;

	[SerializeField]
	private Button proceedButton;
	[SerializeField]
	private Text proceedText;
	/// <summary>
	/// Localization keys for the proceed button caption: CONTINUE_KEY is used after a normal game
	/// and SECOND_TUTORIAL_KEY after the first tutorial.
	/// </summary>
	private const string CONTINUE_KEY = "GAME_FINISHED_MAIN_MENU";
	private const string SECOND_TUTORIAL_KEY = "GAME_FINISHED_SECOND_TUTORIAL";

	[SerializeField]
	private GameObject kingBanner;
	[SerializeField]
	private GameObject assassinsBanner;

	[SerializeField]
	private Text gameResultText;
	[SerializeField]
	private Image gameResultBanner;
	[SerializeField]
	private Color victoryBannerColor;
	[SerializeField]
	private Color defeatBannerColor;

	[SerializeField]
	private Text kingResultText;
	[SerializeField]
	private Text kingResultDetailText;
	[SerializeField]
	private GameObject kingWinsRibbon;
	[SerializeField]
	private GameObject kingLoseRibbon;

	[SerializeField]
	private Text assassinResultText;
	[SerializeField]
	private Text assassinResultDetailText;
	[SerializeField]
	private GameObject assassinWinsRibbon;
	[SerializeField]
	private GameObject assassinLoseRibbon;

	[SerializeField]
	private GameObject kingNormalIcon;
	[SerializeField]
	private GameObject kingWoundedIcon;

	[SerializeField]
	private GameObject assassinNormalIcon;
	[SerializeField]
	private GameObject assassinWoundedIcon;

	[SerializeField]
	private OnlineUIElement playerKingElement;
	[SerializeField]
	private OnlineUIElement playerAssassinElement;

	[SerializeField]
	private OpponentsDataPanel opponentPanel;

	[Header("Game Stats")]
	[SerializeField]
	private Text kingCondition;
	[SerializeField]
	private Text knightsLost;
	[SerializeField]
	private Text assassinsLost;
	[SerializeField]
	private Text assassinsArrested;
	[SerializeField]
	private Text citizensArrested;

	[SerializeField]
	private AudioClip kingWinFanfare;
	[SerializeField]
	private AudioClip assassinFanfare;
	[SerializeField]
	private AudioClip looseFanfare;
	/// <summary>
	/// Clip chosen by ShowProperGameFinishedText for the current result. It stays null until the
	/// first Show, and a reason that matches no case keeps the clip from the previous game.
	/// </summary>
	private AudioClip fanfare;

	/// <summary>
	/// Sets up the whole popup from the finish reason and the stats, then wires the proceed button.
	/// It needs CanvasGroup and Animator components on the same object.
	/// </summary>
	public void Show(GameManager.EGameFinishedReason reason, GameStats gameStats)
	{
		
		CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("score", "game_finished", (RentaBex.CrossPromo.Plugin.Domain.Product)null);

		// Alpha is zeroed before activation so the canvas starts fully transparent when the object
		// turns on.
		GetComponent<CanvasGroup>().alpha = 0;
		gameObject.SetActive(true);
		
		AudioManager.instance.StopIngameMusic();

		Animator animator = GetComponent<Animator>();
		// The trigger is set after SetActive so the Animator is active when it receives it.
		animator.SetTrigger ("Start");

		Debug.Log(reason);
		Debug.Log(gameStats.PlayerRole);

		ShowProperGameFinishedText(reason, gameStats);

		bool isKing = gameStats.PlayerRole == GameManager.EPlayerRole.King;

		// Offline games show neither player element. Online games give the local player's side the
		// logged-in name and avatar, and give the other side the opponent's name, friend flag and
		// avatar.
		if (gameStats.IsOnline == false)
		{
			playerKingElement.Hide();
			playerAssassinElement.Hide();
		}
		else
		{
			// Each element gets a flag that is true only for the side the local player is playing.
			playerKingElement.Show(isKing);
			playerAssassinElement.Show(isKing == false);

			// Example: if the local player is King, the king element shows the logged player and
			// the assassin element shows the opponent, marked with whether they are a friend.
			if (isKing)
			{
				playerKingElement.Setup(screensManager.GetLoggedPlayerName());
				screensManager.LoadPlayerAvatar(playerKingElement.Avatar);

				playerAssassinElement.Setup(screensManager.GetOpponentsName(), screensManager.GetOpponent().IsFriend);
				screensManager.LoadOpponentAvatar(playerAssassinElement.Avatar);
			}
			else
			{
				playerKingElement.Setup(screensManager.GetOpponentsName(), screensManager.GetOpponent().IsFriend);
				screensManager.LoadOpponentAvatar(playerKingElement.Avatar);

				playerAssassinElement.Setup(screensManager.GetLoggedPlayerName());
				screensManager.LoadPlayerAvatar(playerAssassinElement.Avatar);
			}


		}

		if (gameStats.IsFirstTutorial == false)
		{
			// Only runtime listeners are cleared, so calling Show again does not stack a second
			// handler that would close the popup and navigate twice.
			proceedButton.onClick.RemoveAllListeners();
			proceedButton.onClick.AddListener(() =>
			{
				OnClose();
				// The flag passed to OnMainMenu is true only when the game mode is Single. The
				// lambda captures gameStats from this call.
				hud.OnMainMenu(gameStats.GameMode == GameManager.EGameMode.Single);
			});

			proceedText.GetComponent<Localize>().UpdateWithNewKey(CONTINUE_KEY);
		}
		else
		{
			proceedButton.onClick.RemoveAllListeners();
			proceedButton.onClick.AddListener(() =>
			{
				OnClose();
				// After the first tutorial, the button leads to the second tutorial instead of the
				// main menu.
				hud.OnSecondTutorial();
			});

			proceedText.GetComponent<Localize>().UpdateWithNewKey(SECOND_TUTORIAL_KEY);
		}
	}

	/// <summary>
	/// Only fires the End trigger; nothing here deactivates the object.
	/// </summary>
	public void OnClose()
	{
		Animator animator = GetComponent<Animator>();
		animator.SetTrigger ("End");
	}
	
	/// <summary>
	/// Maps the finish reason to a winning side, the result text key, the banner colour and the
	/// fanfare, then fills the stat lines. AssassinsDead and KingEscape are king wins. DeckEnds and
	/// KingDead are assassin wins. The forfeit, timeout and player-timeout reasons depend only on
	/// the local role.
	/// </summary>
	void ShowProperGameFinishedText(GameManager.EGameFinishedReason reason, GameStats gameStats)
	{
		bool isLocalPlayerWinner = false;
		string resultText = string.Empty;
		// White is kept in pass-and-play, where the text names a side rather than "you".
		Color bannerColor = Color.white;
		switch (reason)
		{
			case GameManager.EGameFinishedReason.AssassinsDead:
					// The king side wins here.
					isLocalPlayerWinner = gameStats.PlayerRole == GameManager.EPlayerRole.King;

					// In pass-and-play, the side-named text and the winner's fanfare are used
					// whatever the role. Otherwise the local player gets either the win text,
					// victory colour and side fanfare, or the lose text, defeat colour and loss
					// fanfare.
					if (gameStats.IsPassNPlay) 
					{
						resultText = "RESULT_KING_WINS";
						fanfare = kingWinFanfare;
					}
					else
					{
						if (isLocalPlayerWinner) 
						{
							resultText = "RESULT_YOU_WIN";
							bannerColor = victoryBannerColor;
							fanfare = kingWinFanfare;
						}
						else 
						{
							resultText = "RESULT_YOU_LOSE";
							bannerColor = defeatBannerColor;
							fanfare = looseFanfare;
						}
					}

					// True means the king wins, so the king's detail shows the reason and the
					// assassins' detail shows defeat.
					SetupResult (true, resultText, "RESULT_ASSASSINS_DEAD", "RESULT_DEFEAT", bannerColor);

					kingCondition.text = LocalizationManager.Localize ("GAME_STATS_KING_STATUS") + '\n' + (gameStats.KingWounded ? LocalizationManager.Localize ("GAME_STATS_KING_WOUNDED") : LocalizationManager.Localize ("GAME_STATS_KING_FINE"));
					// The kill count is passed together with a fixed second value to the localized
					// format string.
					assassinsLost.text = LocalizationManager.Localize ("GAME_STATS_ASSASSINS_LOST") + '\n' + string.Format (LocalizationManager.Localize ("GAME_STATS_LOST_VALUE"), gameStats.AssassinsKilled, 3);
				
				break;
			case GameManager.EGameFinishedReason.DeckEnds:
					// The assassins side wins for this reason.
					isLocalPlayerWinner = gameStats.PlayerRole == GameManager.EPlayerRole.Assassins;

					if (gameStats.IsPassNPlay) 
					{
						resultText = "RESULT_ASSASSINS_WINS";
						fanfare = assassinFanfare;
					}
					else
					{
						if (isLocalPlayerWinner) 
						{
							resultText = "RESULT_YOU_WIN";
							bannerColor = victoryBannerColor;
							fanfare = assassinFanfare;
						}
						else 
						{
							resultText = "RESULT_YOU_LOSE";
							bannerColor = defeatBannerColor;
							fanfare = looseFanfare;
						}
					}

					SetupResult (false, resultText, "RESULT_DEFEAT", "RESULT_DECK_ENDS", bannerColor);

					kingCondition.text = LocalizationManager.Localize ("GAME_STATS_KING_STATUS") + '\n' + (gameStats.KingWounded ? LocalizationManager.Localize ("GAME_STATS_KING_WOUNDED") : LocalizationManager.Localize ("GAME_STATS_KING_FINE"));
					assassinsLost.text = LocalizationManager.Localize ("GAME_STATS_ASSASSINS_LOST") + '\n' + string.Format (LocalizationManager.Localize ("GAME_STATS_LOST_VALUE"), gameStats.AssassinsKilled, 3);
				
				break;
			// Assassins win. The king status line always reads dead here, instead of wounded or
			// fine.
			case GameManager.EGameFinishedReason.KingDead:
					isLocalPlayerWinner = gameStats.PlayerRole == GameManager.EPlayerRole.Assassins;

					if (gameStats.IsPassNPlay) 
					{
						resultText = "RESULT_ASSASSINS_WINS";
						fanfare = assassinFanfare;
					}
					else
					{
						if (isLocalPlayerWinner) 
						{
							resultText = "RESULT_YOU_WIN";
							bannerColor = victoryBannerColor;
							fanfare = assassinFanfare;
						}
						else 
						{
							resultText = "RESULT_YOU_LOSE";
							bannerColor = defeatBannerColor;
							fanfare = looseFanfare;
						}
					}

					SetupResult (false, resultText, "RESULT_DEFEAT", "RESULT_KING_DEAD", bannerColor);

					kingCondition.text = LocalizationManager.Localize ("GAME_STATS_KING_STATUS") + '\n' + LocalizationManager.Localize ("GAME_STATS_KING_DEAD");
					assassinsLost.text = LocalizationManager.Localize ("GAME_STATS_ASSASSINS_LOST") + '\n' + string.Format (LocalizationManager.Localize ("GAME_STATS_LOST_VALUE"), gameStats.AssassinsKilled, 3);
				
				break;
			case GameManager.EGameFinishedReason.KingEscape:
					isLocalPlayerWinner = gameStats.PlayerRole == GameManager.EPlayerRole.King;

					if (gameStats.IsPassNPlay) 
					{
						resultText = "RESULT_KING_WINS";
						fanfare = kingWinFanfare;
					}
					else
					{
						if (isLocalPlayerWinner) 
						{
							resultText = "RESULT_YOU_WIN";
							bannerColor = victoryBannerColor;
							fanfare = kingWinFanfare;
						}
						else 
						{
							resultText = "RESULT_YOU_LOSE";
							bannerColor = defeatBannerColor;
							fanfare = looseFanfare;
						}
					}

					SetupResult (true, resultText, "RESULT_KING_ESCAPE", "RESULT_DEFEAT", bannerColor);

					kingCondition.text = LocalizationManager.Localize ("GAME_STATS_KING_STATUS") + '\n' + (gameStats.KingWounded ? LocalizationManager.Localize ("GAME_STATS_KING_WOUNDED") : LocalizationManager.Localize ("GAME_STATS_KING_FINE"));
					assassinsLost.text = LocalizationManager.Localize ("GAME_STATS_ASSASSINS_LOST") + '\n' + string.Format (LocalizationManager.Localize ("GAME_STATS_LOST_VALUE"), gameStats.AssassinsKilled, 3);
				
				break;
			// These reasons are always a local win, and the winning side follows the local role.
			// kingCondition and assassinsLost are not written in this case, so they keep their
			// earlier text.
			case GameManager.EGameFinishedReason.OpponentForfit:
			case GameManager.EGameFinishedReason.OpponentTimeout:
					resultText = "RESULT_YOU_WIN";
					bannerColor = victoryBannerColor;
					if (gameStats.PlayerRole == GameManager.EPlayerRole.King) {
						SetupResult (true, resultText, "RESULT_OPPONENT_LEFT_ASSASSINS_WON", "RESULT_DEFEAT", bannerColor);
						fanfare = kingWinFanfare;
					}
					else {
						SetupResult (false, resultText, "RESULT_DEFEAT", "RESULT_OPPONENT_LEFT_ASSASSINS_WON", bannerColor);
						fanfare = assassinFanfare;
					}
				break;
			// This reason is always a local loss, so the winning side is the opposite of the local
			// role. Example: a local King gives SetupResult(false, ...), which shows the
			// assassins' banner with the defeat colour. kingCondition and assassinsLost are not
			// updated here either.
			case GameManager.EGameFinishedReason.PlayerTimeout:
					resultText = "RESULT_YOU_LOSE";
					bannerColor = defeatBannerColor;
					fanfare = looseFanfare;
					if (gameStats.PlayerRole == GameManager.EPlayerRole.King)
					{
						SetupResult (false, resultText, "RESULT_DEFEAT", "RESULT_PLAYER_TIMEOUT", bannerColor);
					}
					else
					{
						SetupResult (true, resultText, "RESULT_PLAYER_TIMEOUT", "RESULT_DEFEAT", bannerColor);
					}
				break;
		}

		// These three lines run after the switch for every reason. Each combines a localized
		// label, a newline and the formatted count against a fixed second value.
		knightsLost.text = LocalizationManager.Localize ("GAME_STATS_KNIGHTS_LOST") + '\n' + string.Format (LocalizationManager.Localize ("GAME_STATS_LOST_VALUE"), gameStats.KnightsKilled, 7);
		assassinsArrested.text = LocalizationManager.Localize ("GAME_STATS_ASSASSINS_ARRESTED") + '\n' + string.Format (LocalizationManager.Localize ("GAME_STATS_LOST_VALUE"), gameStats.AssassinsArrested, 3);
		citizensArrested.text = LocalizationManager.Localize ("GAME_STATS_CITIZENS_ARRESTED") + '\n' + string.Format (LocalizationManager.Localize ("GAME_STATS_LOST_VALUE"), gameStats.CitizensArrested, 9);
	}

	private string MakeTextBold(string text)
	{
		return string.Format ("<b>{0}</b>", text);
	}

	/// <summary>
	/// Uses the one kingWins flag to switch paired widgets in opposite directions: banner, normal
	/// or wounded icon, ribbon and result text. Example: KingDead passes false, which shows the
	/// assassins' banner, the wounded king icon, the assassins' win ribbon, "RESULT_DEFEAT" for the
	/// king and "RESULT_KING_DEAD" as the assassins' detail.
	/// </summary>
	void SetupResult(bool kingWins, string resultText, string kingResult, string assassinsResult, Color bannerColor)
	{
		kingBanner.SetActive(kingWins);
		// One shared banner colour is used whichever side's banner is active.
		gameResultBanner.color = bannerColor;

		assassinsBanner.SetActive(!kingWins);

		gameResultText.text = LocalizationManager.Localize (resultText);
		kingNormalIcon.SetActive (kingWins);
		kingWoundedIcon.SetActive (!kingWins);

		kingResultText.text = LocalizationManager.Localize (kingWins ? "RESULT_VICTORY" : "RESULT_DEFEAT");
		kingResultDetailText.text = LocalizationManager.Localize (kingResult);

		kingWinsRibbon.SetActive(kingWins);
		kingLoseRibbon.SetActive(kingWins == false);

		assassinNormalIcon.SetActive (!kingWins);
		assassinWoundedIcon.SetActive (kingWins);

		assassinWinsRibbon.SetActive(kingWins == false);
		assassinLoseRibbon.SetActive(kingWins);

		assassinResultText.text = LocalizationManager.Localize (kingWins ? "RESULT_DEFEAT" : "RESULT_VICTORY");
		assassinResultDetailText.text = LocalizationManager.Localize (assassinsResult);
	}

	/// <summary>
	/// Logs the profile screen for analytics and opens the opponent panel filled with
	/// screensManager's current opponent.
	/// </summary>
	public void OnProfileClick()
	{
		CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("player_profile", "click_opponent_info_game_finished", (RentaBex.CrossPromo.Plugin.Domain.Product)null);

		opponentPanel.Show();
		opponentPanel.SetupFromPlayerData(screensManager.GetOpponent());
	}

	/// <summary>
	/// Plays whatever clip the most recent Show stored in fanfare, so it only gives the right sound
	/// after Show has run.
	/// </summary>
	public void PlayFanfare()
	{
		AudioManager.instance.PlaySingle(fanfare, 1f, 1f);
	}
}
