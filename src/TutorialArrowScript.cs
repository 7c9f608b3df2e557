using System;
using UnityEngine;

/// <summary>
/// A screen arrow pointing at a board tile (tutorial steps, king start positions); it follows the
/// tile on screen while the camera moves.
/// </summary>
public class TutorialArrowScript : MonoBehaviour
{
    public event Action<TutorialArrowScript> onDestroy;

    public BaseTileScript Tile { get; private set; }

    /// <summary>
    /// By default the arrow waits hidden until Show.
    /// </summary>
    public void Setup(BaseTileScript tile, bool hidden = true)
    {
        Tile = tile;
        gameObject.SetActive(!hidden);
        Update();
    }

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void RemoveArrow()
    {
        if (onDestroy != null)
        {
            onDestroy(this);
        }
        Destroy(gameObject);
    }

    private void Update()
    {
        if (Tile != null && Camera.main != null)
        {
            transform.position = Camera.main.WorldToScreenPoint(Tile.transform.position);
        }
    }
}
