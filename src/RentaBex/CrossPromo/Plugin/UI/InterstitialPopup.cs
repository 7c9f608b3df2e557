using UnityEngine;

namespace RentaBex.CrossPromo.Plugin.UI
{
    /// <summary>
    /// A full-screen advert for one product (with no products, none is shown); while it is up the back key does
    /// nothing.
    /// </summary>
    public class InterstitialPopup : MonoBehaviour
    {
    }
}
