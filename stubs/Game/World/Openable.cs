// Stand-in for the game's Openable and BuildingEntity (Assembly-CSharp): the lock, keypad and health members the minigame patches use.
using UnityEngine;

public partial class Openable : MonoBehaviour
{
    public bool instantOpen;
    public bool isKeypad;
    public float lockpickAnglePrecision = 10f;
    private string code;
}

public partial class BuildingEntity : MonoBehaviour
{
    public float health = 100f;
    public bool animal;
}
