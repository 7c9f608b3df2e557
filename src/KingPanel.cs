/*
 * Point counts live in two places: the number texts and the lists of MovementPoint pips, which are
 * filled or emptied either at once or one pip after another by coroutines. RemoveActionPoints
 * reads the current count back by parsing the number text, so the texts must only ever hold
 * integers, which every setter here writes. Coroutines can only start while the panel is active,
 * so each animated path falls back to instant changes, or skips the pips, when it is not.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The king side's HUD panel, the counterpart of AssassinsPanel: the king's and the knights' points
/// as separate pips, the shackles of the card, the wounded king, the player's name and clock.
/// </summary>
public class KingPanel : MonoBehaviour
{
    [SerializeField] private RoleHUDPanel rolePanel;

    [SerializeField] private GameObject activeIcon;
    [SerializeField] private GameObject inactiveIcon;
    [SerializeField] private GameObject woundedIcon;

    [SerializeField] private Text kingPointsText;
    [SerializeField] private Text knightsPointsText;
    [SerializeField] private List<MovementPoint> kingMovementPoints;
    [SerializeField] private List<MovementPoint> knightsMovementPoints;
    [SerializeField] private MovementPoint shackles;

    [SerializeField] private Text playersName;
    [SerializeField] private Button showOpponentsDataButton;
    [SerializeField] private Button chatButton;
    [SerializeField] private GameObject profileIcon;
    [SerializeField] private GameObject chatIcon;

    [SerializeField] private PlayerClockUI playerClock;
    /// <summary>
    /// A longer name is cut to this many characters plus "...": with 20, a 25-character name keeps
    /// its first 20 and becomes 23 characters long.
    /// </summary>
    [SerializeField] private int maxPlayersNameLength = 20;

    public void Init()
    {
        gameObject.SetActive(true);
        woundedIcon.SetActive(false);
    }

    /// <summary>
    /// Only multiplayer shows the clock; any other mode hides it through SetupForSoloMode.
    /// </summary>
    public void Show(GameManager.EGameMode mode, bool userTurn, bool kingWounded)
    {
        gameObject.SetActive(true);
        activeIcon.SetActive(true);
        inactiveIcon.SetActive(false);
        woundedIcon.SetActive(kingWounded);
        rolePanel.Activate();
        if (mode == GameManager.EGameMode.Multiplayer)
        {
            playerClock.Show();
        }
        else
        {
            SetupForSoloMode();
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// The clock is paused, not hidden, so it keeps its time for the next Show.
    /// </summary>
    public void Disable()
    {
        activeIcon.SetActive(false);
        inactiveIcon.SetActive(true);
        rolePanel.Deactivate();
        playerClock.Pause();
    }

    public void SetupForSoloMode()
    {
        playerClock.Hide();
    }

    /// <summary>
    /// Online, the king's player chats and the assassins' player opens the king's profile.
    /// </summary>
    public void OnGameStart(bool multi, bool playerIsAssassin)
    {
        showOpponentsDataButton.gameObject.SetActive(multi && playerIsAssassin);
        profileIcon.SetActive(multi && playerIsAssassin);
        chatButton.gameObject.SetActive(multi && !playerIsAssassin);
        chatIcon.SetActive(multi && !playerIsAssassin);
        // The clock is hidden in every mode here; Show brings it back in multiplayer.
        playerClock.Hide();
    }

    public void SetName(string name, bool isFriend)
    {
        if (name.Length > maxPlayersNameLength)
        {
            name = name.Remove(maxPlayersNameLength) + "...";
        }
        playersName.text = isFriend ? "★" + name : name;
    }

    public void SetNameAsKing()
    {
        // Replaces the player's name with the localized "king" text; the name Text must carry a
        // Localize component.
        playersName.GetComponent<Localize>().UpdateWithNewKey("HUD_KING");
    }

    public void SetKingWounded()
    {
        woundedIcon.SetActive(true);
    }

    /// <summary>
    /// Changes only the number texts and the shackles pip; the point pips are left as they are.
    /// </summary>
    public void UpdateActionPoints(int kingAP, int knightsAP, bool hasShackles)
    {
        kingPointsText.text = kingAP.ToString();
        knightsPointsText.text = knightsAP.ToString();
        if (hasShackles)
        {
            shackles.SetFullInstantly();
        }
        else
        {
            shackles.SetEmptyInstantly();
        }
    }

    /// <summary>
    /// Without animation when asked or when the panel is inactive, where coroutines cannot start.
    /// </summary>
    public void RestoreActionPoints(int kingAP, int knightsAP, bool hasShackles, bool instantly = false)
    {
        if (instantly || !isActiveAndEnabled)
        {
            SetPointsInstantly(kingMovementPoints, kingAP);
            SetPointsInstantly(knightsMovementPoints, knightsAP);
        }
        else
        {
            // The two coroutines run side by side, and each walks its own pips in order: with
            // kingAP 2 and four pips, pips 0 and 1 fill, then 2 and 3 empty.
            StartCoroutine(SetPointsCoroutine(kingMovementPoints, kingAP));
            StartCoroutine(SetPointsCoroutine(knightsMovementPoints, knightsAP));
        }
        // The texts change at once, while the pips may still be animating.
        UpdateActionPoints(kingAP, knightsAP, hasShackles);
    }

    public void ClearActionPoints()
    {
        foreach (MovementPoint point in kingMovementPoints)
        {
            point.SetEmptyInstantly();
        }
        foreach (MovementPoint point in knightsMovementPoints)
        {
            point.SetEmptyInstantly();
        }
        // Written as "0" so a later int.Parse in RemoveActionPoints still succeeds.
        kingPointsText.text = knightsPointsText.text = "0";
    }

    public void RemoveActionPoints(bool kingMovement, int cost)
    {
        List<MovementPoint> points = kingMovement ? kingMovementPoints : knightsMovementPoints;
        Text pointsText = kingMovement ? kingPointsText : knightsPointsText;
        // Clamped at zero: text "1" with cost 3 becomes "0". While the panel is inactive only the
        // text changes and the pips keep their state.
        pointsText.text = Mathf.Max(0, int.Parse(pointsText.text) - cost).ToString();
        if (isActiveAndEnabled)
        {
            StartCoroutine(RemovePointsCoroutine(points, cost));
        }
    }

    public void RemoveShackles(bool animate)
    {
        if (isActiveAndEnabled)
        {
            StartCoroutine(shackles.SetEmpty(animate));
        }
        else
        {
            shackles.SetEmptyInstantly();
        }
    }

    public void UpdatePlayerClock(long playerClockSec)
    {
        playerClock.UpdateClockAndStart(playerClockSec);
    }

    private void SetPointsInstantly(List<MovementPoint> points, int count)
    {
        // The first count pips are full and the rest empty; a count of zero or below empties all,
        // one above the pip count fills all.
        for (int i = 0; i < points.Count; ++i)
        {
            if (count > i)
                points[i].SetFullInstantly();
            else
                points[i].SetEmptyInstantly();
        }
    }

    private IEnumerator SetPointsCoroutine(List<MovementPoint> points, int count)
    {
        for (int i = 0; i < points.Count; ++i)
        {
            if (count > i)
                yield return StartCoroutine(points[i].SetFull());
            else
                yield return StartCoroutine(points[i].SetEmpty(false));
        }
    }

    /// <summary>
    /// Empties the last full pips, one per point spent.
    /// </summary>
    private IEnumerator RemovePointsCoroutine(List<MovementPoint> points, int cost)
    {
        // Walks from the last pip back, skipping empty ones: with five pips, the first three full
        // and cost 2, pips 2 and 1 empty and pip 0 stays full. A cost above the number of full
        // pips ends at the first pip.
        for (int i = points.Count - 1; i >= 0 && cost > 0; --i)
        {
            if (points[i].IsFull)
            {
                cost--;
                yield return StartCoroutine(points[i].SetEmpty(true));
            }
        }
    }
}
