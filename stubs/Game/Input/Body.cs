// Stand-in for the game's Body (Assembly-CSharp): only the vital values the presence code reads that the other parts lack.
using UnityEngine;

public partial class Body : MonoBehaviour
{
    public float brainHealth = 100f;
    public float energy = 100f;
    public float stamina = 100f;
    public float totalHappiness;
    public float averagePain;
    public float septicShock;
    public float radiationSickness;
    public float temperature = 37f;
    public bool inWater;
    public float horrifiedLevel;
    /// <summary>Blood lost per second, in the body's blood units.</summary>
    public float totalBleedSpeed;

    // Read by name through reflection.
    public float oxygenAmount = 100f;
    public float bloodPressure = 120f;
    public float heartRate = 70f;
    public float fibrillationProgress;
    public bool fibrillationRising;
    public float strokeAmount;
    public bool inCardiacArrest;

    private void Start()
    {
    }

    /// <summary>Blood units to litres (100 units are 5 litres).</summary>
    public float bloodToLiters(float amount) => amount * 0.05f;
}

public partial class Skills
{
    // The experience each current level starts at, as UpdateExpBoundaries would set it.
    public float minSTR => GetExperienceForLevel(STR);
    public float minRES => GetExperienceForLevel(RES);
    public float minINT => GetExperienceForLevel(INT);
}
