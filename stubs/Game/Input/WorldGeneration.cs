// Stand-in for the game's WorldGeneration (Assembly-CSharp): the world state the presence and settings code read, and the patched steps.
using UnityEngine;

public partial class WorldGeneration : MonoBehaviour
{
    public enum OverrideSceneType
    {
        Off,
        Tutorial,
        TestLevel
    }

    public static WorldGeneration world;
    /// <summary>Whether the current run is chipless.</summary>
    public static bool unchipped;

    public bool worldExists;
    public int biomeDepth;
    public string[] biomeTitles = new string[0];
    public OverrideSceneType biomeOverride;
    public bool unchippedMode;
    /// <summary>Stand-in only: the depth PlayerTotalDepthMeters reports.</summary>
    public float playerDepthMeters;

    private void Start()
    {
        world = this;
    }

    public float PlayerTotalDepthMeters() => playerDepthMeters;

    /// <summary>Ends generation: the world exists and the player is placed.</summary>
    public void FinishWorldGeneration()
    {
        worldExists = true;
        WorldPlacePlayer();
    }

    /// <summary>Places the player's body and gives it its starting light (an emergency light in the first hand).</summary>
    private void WorldPlacePlayer()
    {
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body == null) return;
        GameObject light = Utils.Create("emergencylight", body.transform.position, 0f);
        Item item = light.GetComponent<Item>();
        body.PickUpItem(item, 0, true);
    }
}
