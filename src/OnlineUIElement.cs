using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A player's badge on the end-of-game screen: name (with ★ for a friend) and avatar.
/// </summary>
public class OnlineUIElement : MonoBehaviour
{
    [SerializeField] private Text playerName;
    [SerializeField] private Image avatar;

    public Image Avatar { get { return avatar; } }

    public void Show(bool visible)
    {
        gameObject.SetActive(visible);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void Setup(string name, bool isFriend = false)
    {
        playerName.text = isFriend ? "★" + name : name;
    }
}
