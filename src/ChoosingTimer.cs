using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Seconds left to choose the assassins or the king's start in an online match.
/// </summary>
public class ChoosingTimer : MonoBehaviour
{
    [SerializeField] private Text timeText;

    public void UpdateTimer(int seconds)
    {
        timeText.text = seconds.ToString();
    }
}
