using AsmodeeNet.Foundation;
using RentaBex.CrossPromo.Plugin.Domain;
using UnityEngine;

/// <summary>
/// The credits page, opened from the main-menu settings; closing it goes back to the main menu.
/// </summary>
public class CreditsPopup : MonoBehaviour
{
    [SerializeField] private MainMenu mainMenu;

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void OnClose()
    {
        CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("main_menu", "click_close", (Product)null);
        gameObject.SetActive(false);
        mainMenu.OnBackToMainMenu();
    }
}
