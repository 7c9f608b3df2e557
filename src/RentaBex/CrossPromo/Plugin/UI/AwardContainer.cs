/*
 * Holds an award entry's icon reference and, on Init, activates its GameObject so the entry
 * becomes visible.
 */
using RentaBex.CrossPromo.Plugin.Domain;
using UnityEngine;
using UnityEngine.UI;

namespace RentaBex.CrossPromo.Plugin.UI
{
    public class AwardContainer : MonoBehaviour
    {
        [System.Serializable]
        public class UI
        {
            public Image Icon;
        }

        public UI ui;

        public void Init(Award award)
        {
            gameObject.SetActive(true);
        }
    }
}
