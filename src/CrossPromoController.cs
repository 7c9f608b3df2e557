/*
 * Maps the Escape key onto the cross-promotion popups and tells the main menu when the list opens
 * or closes.
 */
using RentaBex.CrossPromo.Plugin.UI;
using UnityEngine;

public class CrossPromoController : MonoBehaviour {

    [SerializeField] private MainMenu mainMenu;
    [SerializeField] private MoreGamesPopup moreGamesPopup;
	[SerializeField] private InterstitialPopup interstitialPopup;
	[SerializeField] private GameDetailsPopup gameDetailsPopup;

	void Update () {
		// Escape does nothing while the interstitial is open. Otherwise it closes the game-details
		// popup first, and closes the more-games list only when no details popup is open.
		if (Input.GetKeyDown(KeyCode.Escape)) {
			if (interstitialPopup.gameObject.activeSelf) 
				return;
			if (gameDetailsPopup.gameObject.activeSelf)
				gameDetailsPopup.OnHide();
			else if (moreGamesPopup.gameObject.activeSelf) {
				mainMenu.OnCrossPromoClose();
				moreGamesPopup.OnCloseButtonClicked();
            }        
		}
	}

    public void OnCrossPromoOpened() {
        mainMenu.OnCrossPromoOpen();
    }
}
