using UnityEngine;

/// <summary>
/// The mark an action leaves on a tile: blood where a piece was killed or struck, a broken shackle
/// where one was arrested. It stays until the match is quit.
/// </summary>
public class ActionTileMark : MonoBehaviour
{
    [SerializeField]
    private GameObject bloodMark;
    [SerializeField]
    private GameObject arrestMark;

    private GameManager gameManager;

    public bool IsKill { get; private set; }

    public void Setup(GameManager gm, Transform tile, bool kill)
    {
        gameManager = gm;
        IsKill = kill;
        transform.SetParent(tile, false);
        bloodMark.SetActive(kill);
        arrestMark.SetActive(!kill);
        gameManager.OnGameQuit += Remove;
    }

    private void Remove()
    {
        gameManager.OnGameQuit -= Remove;
        Destroy(gameObject);
    }
}
