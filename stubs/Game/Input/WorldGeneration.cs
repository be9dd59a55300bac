// Stand-in for the game's WorldGeneration (Assembly-CSharp): only the members the presence code reads that the other parts lack.
using UnityEngine;

public partial class WorldGeneration : MonoBehaviour
{
    public bool unchippedMode;

    /// <summary>Metres travelled through earlier layers plus the player's depth below the top of this one.</summary>
    public float PlayerTotalDepthMeters()
    {
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        float depthInLayer = body != null ? Mathf.Max(0f, halfHeight - body.transform.position.y) : 0f;
        return totalTraveled + depthInLayer;
    }
}
