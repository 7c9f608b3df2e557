/*
 * Runs the HUD panel for the assassins' side: active and idle icons, role panel, player name, chat
 * and profile buttons, player clock, an action-point number and a row of movement-point icons.
 * Show and Disable switch the panel between its active and idle looks, and both decide whether the
 * assassin-markers toggle is visible. Action points appear as a number and as movement points
 * filled from the first index, either at once or one after another through chained coroutines;
 * removal empties full points starting from the last index. Marker visibility is routed through
 * the HUD, and the markers confirmation popup registers with the HUD while open.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class AssassinsPanel : MonoBehaviour
{

    [SerializeField] private HUD Hud;
	[SerializeField] private RoleHUDPanel rolePanel;


    [SerializeField] private GameObject activeIcon;
    [SerializeField] private GameObject inactiveIcon;

    [SerializeField] private Text actionPointsText;

    [SerializeField] private Toggle showAssassinMarkersToggle;
    public GameObject ShowAssassinsMarkersToggle {
        get {
            return this.showAssassinMarkersToggle.gameObject;
        }
    }
    public bool AreAssassinsMarkersShown {
        get {
            return assassinsMarkersAreShown;
        }
    }
    [SerializeField] private Color revealOffColor;
    [SerializeField] private Color revealOnColor; 
    [SerializeField] private Image showAssassinsButtonBg;

    /// <summary>
    /// Holds the last value passed to RefreshAssassinsTokens.
    /// </summary>
    bool assassinsMarkersAreShown;

    [SerializeField] private GameObject markersConfirmationPopup;

    /// <summary>
    /// Set once every assassin is revealed and cleared only by SetupForNewGame; while it is set,
    /// Show keeps the markers toggle hidden.
    /// </summary>
    bool allAssassinsRevealed;

    public bool IsActive {
        get {
			// The active icon's own flag, which Show turns on and Disable turns off.
			return activeIcon.gameObject.activeSelf;
        }
    }

	[SerializeField] private List<MovementPoint> movementPoints;

    [SerializeField] private Text playersName;
    [SerializeField] private Button showOpponentsDataButton;
	[SerializeField] private Button chatButton;
	[SerializeField] private GameObject profileIcon;
	[SerializeField] private GameObject chatIcon;

	[SerializeField] private PlayerClockUI playerClock;
    [SerializeField] private int maxPlayersNameLength = 20;

	public void Init() {
        gameObject.SetActive(true);
        showAssassinMarkersToggle.gameObject.SetActive(false);
	}

	public void SetupForNewGame() {
        allAssassinsRevealed = false;
        gameObject.SetActive(false);
    }

	public void SetName(string name, bool isFriend) {
        // Long names are cut and given an ellipsis: with the default limit of 20, a 25-character
        // name becomes its first 20 characters plus "...", 23 in all. A null name throws here.
        if (name.Length > maxPlayersNameLength) {
            name = name.Remove(maxPlayersNameLength) + "...";
        }
		playersName.text = isFriend ? "★"+name : name;
	}

	public void SetNameAsAssassin() {
		playersName.GetComponent<Localize>().UpdateWithNewKey("HUD_ASSASSINS");
	}

    public void ShowMarkersButton(bool flag) {
        showAssassinMarkersToggle.gameObject.SetActive(flag);
    }

    public void OnAllAssassinsRevealed() {
        allAssassinsRevealed = true;
        ShowMarkersButton(false);
    }

	public void Show(GameManager.EGameMode mode, bool userTurn) {
        gameObject.SetActive(true);
        activeIcon.SetActive(true);
        inactiveIcon.SetActive(false);
		rolePanel.Activate();
        showAssassinMarkersToggle.gameObject.SetActive(false);
        // The markers toggle appears only in pass-and-play, on the user's turn, while some assassin is
        // still unrevealed.
        if (userTurn && mode == GameManager.EGameMode.PassPlay && !allAssassinsRevealed)
            ShowMarkersButton(true);
        else ShowMarkersButton(false);
		// The player clock is shown only in multiplayer.
		if(mode == GameManager.EGameMode.Multiplayer) {
			SetupForPVPMode();
		}
		else {
			SetupForSoloMode();
		}
	}

	public void Hide() {
        gameObject.SetActive(false);
	}

	public void SetupForSoloMode() {
      playerClock.Hide();
    }

	public void SetupForPVPMode() {
        playerClock.Show();
    }

    public void Disable() {
        activeIcon.SetActive(false);
        inactiveIcon.SetActive(true);
		rolePanel.Deactivate();
        ShowMarkersButton(false);
        // Unticking the toggle and refreshing with false hides any markers the user turned on
        // before the panel goes idle.
        showAssassinMarkersToggle.isOn = false;
        RefreshAssassinsTokens(false);
        playerClock.Pause();
        
    }

	public void OnGameStart(bool multi, bool playerIsAssassin) {
		if (multi && !playerIsAssassin) {
			showOpponentsDataButton.gameObject.SetActive(true);
			profileIcon.SetActive(true);
			chatButton.gameObject.SetActive(false);
			chatIcon.SetActive(false);
		}else if (multi && playerIsAssassin) {
			showOpponentsDataButton.gameObject.SetActive(false);
			profileIcon.SetActive(false);
			chatButton.gameObject.SetActive(true);
			chatIcon.SetActive(true);
		} else {
			showOpponentsDataButton.gameObject.SetActive(false);
			profileIcon.SetActive(false);
			chatButton.gameObject.SetActive(false);
			chatIcon.SetActive(false);
		}
        // The clock stays hidden until Show runs in multiplayer mode.
        playerClock.Hide();
    }

    public void UpdateActionPoints(int points)
    {
        actionPointsText.text = points.ToString();
    }

    public void UseKillAction() 
    {
        
    }

	public void ClearActionPoints() {
		for(int i = 0; i < movementPoints.Count; ++i) {
			StartCoroutine(movementPoints[i].SetEmpty(false));
		}
	}

    public void RestoreActionPoints(int usedAP, bool instantly = false) {
        // Coroutines cannot start on an inactive object, so an inactive panel falls back to the
        // instant path.
        if (instantly || !isActiveAndEnabled) {
            SetActionPointsInstantly(usedAP);
        } else {
            StartCoroutine(SetActionPointsCoroutine(usedAP));
        }
		// The number updates at once in both paths, even while the icons are still animating.
		UpdateActionPoints(usedAP);
	}

	public void RemoveActionPoints(int ammount) {
		StartCoroutine(RemoveActionPointsCoroutine(ammount));
	}

	void SetActionPointsInstantly(int usedAP) {
		for (int i = 0; i < movementPoints.Count; ++i) {
			// Points fill from index 0: with usedAP 2 and five points, indices 0 and 1 are full
			// and 2 to 4 are empty.
			if (usedAP > i)
				movementPoints[i].SetFullInstantly();
			else
				movementPoints[i].SetEmptyInstantly();
		}
	}

    IEnumerator SetActionPointsCoroutine(int usedAP) {
		UpdateActionPoints(usedAP);
		for (int i = 0; i < movementPoints.Count; ++i) {
			// Each yield waits for that point's animation, so the points change one after another.
			if (usedAP > i)
				yield return StartCoroutine(movementPoints[i].SetFull());
			else
				yield return StartCoroutine(movementPoints[i].SetEmpty(false));
		}
	}

	IEnumerator RemoveActionPointsCoroutine(int ammount) {
		// Walks back from the last point and skips empty ones: with five points where 0 to 2 are
		// full and ammount 2, points 2 and 1 are emptied, then the loop stops. Because the count
		// is checked after a removal, an ammount of 0 still empties one full point.
		for (int i = movementPoints.Count-1; i >= 0; --i) {
			if (movementPoints[i].IsFull) {
				ammount--;
				yield return StartCoroutine(movementPoints[i].SetEmpty(true));
			}
			if (ammount <= 0)
				break;
		}
	}

	public void ShowAssassinsMarkersPopup(bool show) {
        if (show) {
            markersConfirmationPopup.SetActive(true);
            // Registers this method with the HUD as the handler for the open popup.
            Hud.OnIngamePopupOpen(ShowAssassinsMarkersPopup);
        } else {
            // Closing also hides the markers, unticks the toggle and sets the button colour for
            // the unrevealed state.
            HideAssassinsMarkerPopup();
            RefreshAssassinsTokens(false);
            showAssassinMarkersToggle.isOn = false;
            SwapRevealSprite(false);
        }
    }

    public void SwapRevealSprite(bool revealed) {
        // false selects revealOnColor and true selects revealOffColor.
        if (!revealed) {
            showAssassinsButtonBg.color = revealOnColor;
        }
        else {
            showAssassinsButtonBg.color = revealOffColor;
        }
    }

    public void HideAssassinsMarkerPopup() {
        Hud.OnIngamePopupClosed();
        markersConfirmationPopup.SetActive(false);
    }

	public void RefreshAssassinsTokens(bool show) {
        // Also reports a closed popup to the HUD, so the confirmation flow ends its popup state
        // here too.
        Hud.OnIngamePopupClosed();
        Hud.RefreshAssassinsTokens(show);
        assassinsMarkersAreShown = show;
    }

	public void CharacterSelected(bool canBeRevealed) {
	}

	public void UpdatePlayerClock(long playerClockSec) {
        playerClock.UpdateClockAndStart(playerClockSec);
    }

}
