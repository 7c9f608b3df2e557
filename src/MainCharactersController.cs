/*
 * Drives two toggles that light the king and assassin figures: both, neither, or one side alone.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class MainCharactersController : MonoBehaviour
{
    [SerializeField] private Toggle kingLight;
    [SerializeField] private Toggle assassinLight;

    public void ShowBothLight()
    {
        kingLight.isOn = true;
        assassinLight.isOn = true;
    }

    public void ShowBothDark()
    {
        kingLight.isOn = false;
        assassinLight.isOn = false;
    }

    public void ShowAssassinLight(bool isOn)
    {
        // A false argument returns at once and leaves both lights as they were; only true selects
        // the assassin and darkens the king.
        if(isOn == false)
        {
            return;
        }

        assassinLight.isOn = true;
        kingLight.isOn = false;
    }

    public void ShowKingLight(bool isOn)
    {
        if (isOn == false)
        {
            return;
        }

        assassinLight.isOn = false;
        kingLight.isOn = true;
    }

    public void HideAll()
    {
        assassinLight.isOn = false;
        kingLight.isOn = false;
    }
}
