// Stand-in for the game's Openable and BuildingEntity (Assembly-CSharp): a locked building opened through a lockpick or keypad minigame.
using UnityEngine;

public partial class Openable : MonoBehaviour
{
    public bool instantOpen;
    public bool isKeypad;
    public float lockpickAnglePrecision = 10f;
    private string code;

    public void OnUse()
    {
        BuildingEntity building = GetComponent<BuildingEntity>();
        if (instantOpen)
        {
            building.health = 0f;
            return;
        }
        if (isKeypad)
        {
            if (string.IsNullOrEmpty(code)) code = KeypadMinigame.GenerateCode();
            MinigameBase.main.StartMinigame(new KeypadMinigame(building, code), null);
            return;
        }
        MinigameBase.main.StartMinigame(new LockpingMinigame(building, lockpickAnglePrecision * WorldGeneration.GetRunSettingFloat("lockpickprecision")), null);
    }
}

public partial class BuildingEntity : MonoBehaviour
{
    public float health = 100f;
    public bool animal;
}
