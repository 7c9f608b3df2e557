/*
 * Colours a tile marker by the role of the character on it and hides the marker when there is
 * none. The material is fetched once from the Renderer and cached.
 */
using UnityEngine;

public class CharacterTileMarker : MonoBehaviour
{
    [SerializeField]
    private Color citizenTileColor;
    [SerializeField]
    private Color assassinTileColor;
    [SerializeField]
    private Color knigtTileColor;
    [SerializeField]
    private Color kingTileColor;

    /// <summary>
    /// Roles are checked in the order assassin, citizen, king; anything else gets the knight
    /// colour. An assassin that also reports IsCitizen therefore gets the assassin colour.
    /// </summary>
    public void UpdateTileMarker(BaseCharacterScript character)
    {
        // The marker is hidden first, so the null case returns with it hidden.
        gameObject.SetActive(false);
        if (character == null)
        {
            return;
        }
        Color color = Color.white;
        if (character.IsAssassin)
        {
            color = assassinTileColor;
        }
        else if (character.IsCitizen)
        {
            color = citizenTileColor;
        }
        else if (character.IsKing)
        {
            color = kingTileColor;
        }
        else
        {
            color = knigtTileColor;
        }
        gameObject.SetActive(true);
        material.SetColor("_Color", color);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    private Material _material;
    private Material material {
        get
        {
            if (_material == null)
            {
                // Renderer.material gives this renderer its own material instance, so the colour
                // change affects only this marker. Caching it skips the GetComponent lookup on
                // later calls.
                _material = GetComponent<Renderer>().material;
            }
            return _material;
        }
    }
}
