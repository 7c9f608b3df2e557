/// <summary>
/// Where the fog of a camera view starts and ends.
/// </summary>
[System.Serializable]
public class FogData
{
    public float fogStart;
    public float fogEnd;

    public FogData(float fogStart, float fogEnd)
    {
        this.fogStart = fogStart;
        this.fogEnd = fogEnd;
    }
}
