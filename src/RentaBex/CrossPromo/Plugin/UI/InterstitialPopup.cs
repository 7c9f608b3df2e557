using AsmodeeNet.Foundation;
using RentaBex.CrossPromo.Plugin.Domain;
using UnityEngine;
using UnityEngine.UI;

namespace RentaBex.CrossPromo.Plugin.UI
{
    /// <summary>
    /// A full-screen advert for one product; only its own close button closes it (the back key does not).
    /// </summary>
    public class InterstitialPopup : MonoBehaviour
    {
        [SerializeField] private Text productName;

        public void Show(Product product)
        {
            gameObject.SetActive(true);
            productName.text = product.name;
            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("interstitial", "auto_display", product);
        }

        public void OnCloseButtonClicked()
        {
            gameObject.SetActive(false);
            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("main_menu", "click_close", (Product)null);
        }
    }
}
