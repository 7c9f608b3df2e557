/*
 * Exposes a camera position and three angle values for other code to read, and shows or hides the
 * map's game object.
 */
using UnityEngine;

public class MapScript : MonoBehaviour
{
    public Vector3 CameraPosition;
    public float MinCameraAngle;
    public float MaxCameraAngle;
    public float TacticalViewAngle;

    public void SetActive(bool val)
    {
        gameObject.SetActive(val);
    }
}
