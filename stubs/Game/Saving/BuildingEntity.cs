// Stand-in for the game's BuildingEntity, a placed building (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class BuildingEntity : MonoBehaviour
{
    public Vector2Int blockPlacedOn;
    public bool requireGround;
    public string description;
    private float _health = 100f;

    // The game checks the ground under the building when its chunk changes.
    public void CheckSeating()
    {
    }
}
