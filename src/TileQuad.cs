/*
 * Shows a character marker on a quad by rewriting its mesh UVs to one cell of a texture atlas.
 * UpdateTileMarker hides the object when the character is null and otherwise picks the cell from
 * the character's flags. A tile set to Shadow in the inspector shows the shadow cell from Start.
 */
using UnityEngine;
[RequireComponent(typeof(MeshFilter))]
public class TileQuad : MonoBehaviour {
    private Mesh _quad;  // The quad this script belongs to
    private enum ETileType {
        None,
        Shadow,
        Citizen,
        Knight,
        King,
        Assassin,
    }
    [SerializeField]
    private ETileType tileType;
    [SerializeField]
    private Vector2 textureSize;
    /// <summary>
    /// Reading MeshFilter.mesh gives this object its own mesh instance, so changing its UVs does
    /// not alter other tiles that share the mesh; the instance is cached after the first access.
    /// </summary>
    private Mesh quad {
        get {
            if (_quad == null) {
                _quad = GetComponent<MeshFilter>().mesh;
            }
            return _quad;
        }
    }
    private void Start () {
        if (tileType == ETileType.Shadow) {
            ShowShadow();
        }
    }
    /// <summary>
    /// Each array lists its corners in the order left-bottom, right-bottom, right-top, left-top,
    /// which must match the quad's vertex order; a cell is a quarter of the texture wide and half
    /// of it high.
    /// </summary>
    private Vector2[] assassnUVs = new Vector2[4] {
            //Left Bottom
            new Vector2(0.5f, 0.5f),
            //Right Bottom
            new Vector2(0.75f, 0.5f),
            //Right Top
            new Vector2(0.75f, 1),
            //Left Top
             new Vector2(0.5f, 1),
    };
    private Vector2[] citizenUVs = new Vector2[4] {
            //Left Bottom
            new Vector2(0.25f, 0.5f),
            //Right Bottom
            new Vector2(0.5f, 0.5f),
            //Right Top
            new Vector2(0.5f, 1),
            //Left Top
             new Vector2(0.25f, 1),
    };
    private Vector2[] kingUVs = new Vector2[4] {
            //Left Bottom
            new Vector2(0.25f, 0f),
            //Right Bottom
            new Vector2(0.5f, 0),
            //Right Top
            new Vector2(0.5f, 0.5f),
            //Left Top
            new Vector2(0.25f, 0.5f),
    };
    private Vector2[] knightUVs = new Vector2[4] {
            //Left Bottom
            new Vector2(0, 0f),
            //Right Bottom
            new Vector2(0.25f, 0),
            //Right Top
            new Vector2(0.25f, 0.5f),
            //Left Top
            new Vector2(0, 0.5f),
    };
    /// <summary>
    /// The shadow cell is slightly inset from the 0.25 and 0.5 cell edges.
    /// </summary>
    private Vector2[] shadowUVs = new Vector2[4] {
            //Left Bottom
            new Vector2(0, 0.51f),
            //Right Bottom
            new Vector2(0.24f, 0.51f),
            //Right Top
            new Vector2(0.24f,1),
            //Left Top
            new Vector2(0, 1),
    };
    private void ShowShadow() {
        SetUVs(shadowUVs);
    }
    public void UpdateTileMarker(BaseCharacterScript character) {
        if (character == null) {
            gameObject.SetActive(false);
            return;
        }
        gameObject.SetActive(true);
        // The flags are checked in order, so a character that reports more than one type gets the
        // first match; anything that is not an assassin, citizen or king gets the knight marker.
        if (character.IsAssassin) {
            ShowAssassinMarker();
        } else if (character.IsCitizen) {
            ShowCitizenMarker();
        } else if (character.IsKing) {
            ShowKingMarker();
        } else {
            ShowKnightMarker();
        }
    }
    private void ShowKnightMarker() {
        SetUVs(knightUVs);
    }
    private void ShowKingMarker() {
        SetUVs(kingUVs);
    }
    private void ShowCitizenMarker() {
        SetUVs(citizenUVs);
    }
    private void ShowAssassinMarker() {
        SetUVs(assassnUVs);
    }
    /// <summary>
    /// Copies the first four entries into a new array and assigns it to the mesh; Unity requires
    /// the UV array to be as long as the mesh's vertex count, so the quad must have exactly four
    /// vertices.
    /// </summary>
    private void SetUVs(Vector2[] uvs) {
        Vector2[] newUvs = new Vector2[4];
        newUvs[0] = uvs[0];
        newUvs[1] = uvs[1];
        newUvs[2] = uvs[2];
        newUvs[3] = uvs[3];
        quad.uv = newUvs;
    }
    public void Hide() {
        gameObject.SetActive(false);
    }
}
