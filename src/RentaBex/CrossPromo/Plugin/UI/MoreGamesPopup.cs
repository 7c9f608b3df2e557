using System.Collections.Generic;
using AsmodeeNet.Foundation;
using RentaBex.CrossPromo.Plugin.Domain;
using RentaBex.CrossPromo.Plugin.Network;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RentaBex.CrossPromo.Plugin.UI
{
    /// <summary>
    /// The more-games screen: one tile per product of the catalogue, in its order; a tile opens the product's
    /// details. Its screens are reported to analytics under the "more_games" context.
    /// </summary>
    public class MoreGamesPopup : MonoBehaviour
    {
        private const string _context = "more_games";

        [SerializeField] private Button tileTemplate;
        [SerializeField] private Transform tilesParent;
        [SerializeField] private GameDetailsPopup gameDetailsPopup;

        /// <summary>Raised when the popup opens and when it closes, for the game's menu.</summary>
        public UnityEvent onOpened = new UnityEvent();
        public UnityEvent onClosed = new UnityEvent();

        private readonly List<Button> tiles = new List<Button>();

        public void Show()
        {
            gameObject.SetActive(true);
            CoreApplication.Instance.AnalyticsManager.Context = _context;
            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("more_games", "click_more_games", (Product)null);
            onOpened.Invoke();
            ProductFeed.GetProducts(OnProductsReceived);
        }

        private void OnProductsReceived(List<Product> products)
        {
            foreach (Button tile in tiles)
            {
                Destroy(tile.gameObject);
            }
            tiles.Clear();

            for (int i = 0; i < products.Count; i++)
            {
                Product product = products[i];
                Vector2 position = new Vector2(i % 2, i / 2);
                Button tile = Instantiate(tileTemplate, tilesParent);
                tile.gameObject.SetActive(true);
                tile.GetComponentInChildren<Text>().text = product.name;
                tile.onClick.AddListener(() => gameDetailsPopup.Show(product, position));
                tiles.Add(tile);
            }
        }

        public void OnCloseButtonClicked()
        {
            gameDetailsPopup.gameObject.SetActive(false);
            gameObject.SetActive(false);
            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("main_menu", "click_close", (Product)null);
            CoreApplication.Instance.AnalyticsManager.Context = null;
            onClosed.Invoke();
        }
    }
}
