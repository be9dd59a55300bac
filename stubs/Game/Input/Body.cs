// Stand-in for the game's Body (Assembly-CSharp): the vital values the presence code reads, skills, and the patched Start.
using UnityEngine;

public partial class Body : MonoBehaviour
{
    public bool alive = true;
    public bool conscious = true;
    public float brainHealth = 100f;
    public float hunger = 100f;
    public float thirst = 100f;
    public float happiness = 50f;
    public float consciousness = 100f;
    public float energy = 100f;
    public float stamina = 100f;
    public float totalHappiness;
    public float averagePain;
    public float septicShock;
    public float radiationSickness;
    public float temperature = 37f;
    public float sicknessAmount;
    public bool inWater;
    public float horrifiedLevel;
    /// <summary>Blood lost per second, in the body's blood units.</summary>
    public float totalBleedSpeed;
    public Limb[] limbs = new Limb[0];
    public MindwipeScript mindWipe;
    public Skills skills = new Skills();

    // Read by name through reflection.
    public float oxygenAmount = 100f;
    public float bloodAmount = 100f;
    public float bloodPressure = 120f;
    public float heartRate = 70f;
    public float fibrillationProgress;
    public bool fibrillationRising;
    public float strokeAmount;
    public bool inCardiacArrest;

    private void Start()
    {
        limbs = GetComponentsInChildren<Limb>();
        foreach (Limb limb in limbs)
            limb.body = this;
    }

    /// <summary>Holds the item in the given hand slot.</summary>
    public void PickUpItem(Item item, int slot, bool force = false)
    {
        if (item == null) return;
        item.transform.SetParent(transform);
        item.transform.localPosition = Vector3.zero;
    }

    /// <summary>Blood units to litres (100 units are 5 litres).</summary>
    public float bloodToLiters(float amount) => amount * 0.05f;
}

/// <summary>Stand-in for the game's mind-wipe effect on a body.</summary>
public partial class MindwipeScript : MonoBehaviour
{
    public bool active;
}

/// <summary>Stand-in for the game's skill levels and their experience boundaries.</summary>
public partial class Skills
{
    public int STR = 1;
    public int RES = 1;
    public int INT = 1;
    public float expSTR;
    public float expRES;
    public float expINT;
    public float minSTR;
    public float minRES;
    public float minINT;

    /// <summary>The experience each current level starts at (50 x level squared).</summary>
    public void UpdateExpBoundaries()
    {
        minSTR = 50f * STR * STR;
        minRES = 50f * RES * RES;
        minINT = 50f * INT * INT;
    }
}
