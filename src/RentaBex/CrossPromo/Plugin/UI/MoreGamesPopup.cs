using AsmodeeNet.Foundation;
using RentaBex.CrossPromo.Plugin.Domain;
using UnityEngine;
using UnityEngine.Events;

namespace RentaBex.CrossPromo.Plugin.UI
{
    /// <summary>
    /// The more-games screen (no product catalogue is fetched here, so it shows no products). Its screens are
    /// reported to analytics under the "more_games" context.
    /// </summary>
    public class MoreGamesPopup : MonoBehaviour
    {
        private const string _context = "more_games";

        /// <summary>Raised when the popup opens and when it closes, for the game's menu.</summary>
        public UnityEvent onOpened = new UnityEvent();
        public UnityEvent onClosed = new UnityEvent();

        public void Show()
        {
            gameObject.SetActive(true);
            CoreApplication.Instance.AnalyticsManager.Context = _context;
            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("more_games", "click_more_games", (Product)null);
            onOpened.Invoke();
        }

        public void OnCloseButtonClicked()
        {
            gameObject.SetActive(false);
            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("main_menu", "click_close", (Product)null);
            CoreApplication.Instance.AnalyticsManager.Context = null;
            onClosed.Invoke();
        }
    }
}
