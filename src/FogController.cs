using UnityEngine;

/// <summary>
/// The scene's fog; the camera keeps a reference to it next to the fog range of each view.
/// </summary>
public class FogController : MonoBehaviour
{
}
