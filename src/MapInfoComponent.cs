/*
 * Shows details for the map picked by one of two toggles: when a toggle turns on, that map's title
 * key, rounds count and gate element replace the other map's. Turn-off events are ignored, so only
 * the toggle being switched on updates the panel.
 */
using UnityEngine;
using UnityEngine.UI;
using AsmodeeNet.Foundation;

public class MapInfoComponent : MonoBehaviour
{
    [SerializeField]
    Toggle map1Toggle;

    [SerializeField]
    Toggle map2Toggle;

    [SerializeField]
    Localize mapTitle;

    [SerializeField]
    string map1Title;
    [SerializeField]
    string map2Title;

    [SerializeField]
    GameObject map1GateElement;

    [SerializeField]
    GameObject map2GateElement;

    [SerializeField]
    Text roundsLabel;
    [SerializeField]
    int map1RoundsNum;
    [SerializeField]
    int map2RoundsNum;

    // Use this for initialization
    void Start()
    {
        // Listeners are added in Start, so nothing updates until a toggle first changes; the
        // initial panel comes from the scene.
        map1Toggle.onValueChanged.AddListener(OnMap1ValueChanged);
        map2Toggle.onValueChanged.AddListener(OnMap2ValueChanged);
    }

    private void OnMap2ValueChanged(bool isOn)
    {
        if (isOn)
        {
            mapTitle.UpdateWithNewKey(map2Title);

            roundsLabel.text = map2RoundsNum.ToString();
            map1GateElement.SetActive(false);
            map2GateElement.SetActive(true);
        }
    }

    private void OnMap1ValueChanged(bool isOn)
    {
        if(isOn)
        {
            mapTitle.UpdateWithNewKey(map1Title);

            roundsLabel.text = map1RoundsNum.ToString();
            map1GateElement.SetActive(true);
            map2GateElement.SetActive(false);
        }
    }
}
