// Stand-in for the game's minigames (Assembly-CSharp): MinigameBase and the lockpick, keypad, shrapnel and dislocation minigames the plug-in starts and patches.
using UnityEngine;

public partial class Minigame
{
    public Item item;

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
    }
}

public partial class MinigameBase : MonoBehaviour
{
    public static MinigameBase main;
    public RectTransform minigameScreen;
    public Body body;
    public Minigame current;

    private void Awake()
    {
        main = this;
    }

    public void StartMinigame(Minigame minigame, Item item)
    {
        current = minigame;
        if (minigame == null) return;
        minigame.item = item;
        if (minigameScreen != null) minigameScreen.gameObject.SetActive(true);
        minigame.Start();
    }

    public void EndMinigame()
    {
        current = null;
        if (minigameScreen != null) minigameScreen.gameObject.SetActive(false);
    }

    private void Update()
    {
        current?.Update();
    }
}

public partial class LockpingMinigame : Minigame
{
    public BuildingEntity toDestroy;
    public float anglePrecision;
    public bool clickingInside;
    public float lockProgress;
    public int pickLevel;

    public LockpingMinigame(BuildingEntity toDestroy, float anglePrecision)
    {
        this.toDestroy = toDestroy;
        this.anglePrecision = anglePrecision;
    }

    /// <summary>How far the lock turns before it opens; a wider angle allows a full turn.</summary>
    public float MaxTurnProgress()
    {
        return Mathf.Clamp01(anglePrecision / 90f);
    }

    /// <summary>While the pick is held inside, the lock turns; a full turn opens it.</summary>
    public override void Update()
    {
        if (!clickingInside || toDestroy == null) return;
        lockProgress = Mathf.Min(lockProgress + Time.deltaTime * (0.66f + (pickLevel + 1) * 0.065f), MaxTurnProgress());
        if (lockProgress >= 1f)
        {
            toDestroy.health = 0f;
            MinigameBase.main?.EndMinigame();
        }
    }
}

public partial class KeypadMinigame : Minigame
{
    public BuildingEntity toDestroy;
    public string code;

    public KeypadMinigame(BuildingEntity toDestroy, string code)
    {
        this.toDestroy = toDestroy;
        this.code = code;
    }

    /// <summary>A ten-digit code.</summary>
    public static string GenerateCode()
    {
        string code = string.Empty;
        for (int i = 0; i < 10; i++) code += Random.Range(0, 10).ToString();
        return code;
    }

    public override void Start()
    {
        current = string.Empty;
    }
}

public partial class ShrapnelMinigame : Minigame
{
    public Limb limb;
    public bool hasTweezers;

    public ShrapnelMinigame(Limb limb, bool hasTweezers)
    {
        this.limb = limb;
        this.hasTweezers = hasTweezers;
    }
}

public partial class DislocationMinigame : Minigame
{
    public Limb limb;
    public bool hasWrench;

    public DislocationMinigame(Limb limb, bool hasWrench)
    {
        this.limb = limb;
        this.hasWrench = hasWrench;
    }
}
