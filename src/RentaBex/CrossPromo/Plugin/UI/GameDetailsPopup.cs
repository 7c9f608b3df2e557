using AsmodeeNet.Foundation;
using RentaBex.CrossPromo.Plugin.Domain;
using UnityEngine;

namespace RentaBex.CrossPromo.Plugin.UI
{
    /// <summary>
    /// A product's page over the more-games screen (with no products shown, nothing opens it); the back key
    /// closes it first.
    /// </summary>
    public class GameDetailsPopup : MonoBehaviour
    {
        public void OnHide()
        {
            gameObject.SetActive(false);
            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("more_games", "click_close", (Product)null);
        }
    }
}
