using System.Collections.Generic;
using AsmodeeNet.Foundation;
using RentaBex.CrossPromo.Plugin.Domain;
using UnityEngine;
using UnityEngine.UI;

namespace RentaBex.CrossPromo.Plugin.UI
{
    /// <summary>
    /// A product's page over the more-games grid: name, description, awards and the shop links of the
    /// editions it has.
    /// </summary>
    public class GameDetailsPopup : MonoBehaviour
    {
        [SerializeField] private Text productName;
        [SerializeField] private Text description;
        [SerializeField] private AwardContainer awardTemplate;
        [SerializeField] private Transform awardsParent;
        [SerializeField] private Button physicalShopButton;
        [SerializeField] private Button digitalShopButton;

        private Product product;
        private readonly List<AwardContainer> awards = new List<AwardContainer>();

        public void Show(Product product, Vector2 tilePosition)
        {
            this.product = product;
            gameObject.SetActive(true);
            productName.text = product.name;
            description.text = product.description;
            physicalShopButton.gameObject.SetActive(!string.IsNullOrEmpty(product.shop_physical_url));
            digitalShopButton.gameObject.SetActive(!string.IsNullOrEmpty(product.shop_digital_url));

            foreach (AwardContainer award in awards)
            {
                Destroy(award.gameObject);
            }
            awards.Clear();
            foreach (Award award in product.awards)
            {
                AwardContainer container = Instantiate(awardTemplate, awardsParent);
                container.Init(award);
                awards.Add(container);
            }

            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("game_details", "click_tile", product, tilePosition);
        }

        public void OnPhysicalShopClick()
        {
            CoreApplication.Instance.AnalyticsManager.NavigateOnScreen("click_shop_physical", product);
            Application.OpenURL(product.shop_physical_url);
        }

        public void OnDigitalShopClick()
        {
            CoreApplication.Instance.AnalyticsManager.NavigateOnScreen("click_shop_digital", product);
            Application.OpenURL(product.shop_digital_url);
        }

        public void OnHide()
        {
            gameObject.SetActive(false);
            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("more_games", "click_close", (Product)null);
        }
    }
}
