// Stand-in for the game's Skills (Assembly-CSharp): only the members the quickstart and character-swap code use.
using UnityEngine;

public partial class Skills
{
    public int STR = 1;
    public int RES = 1;
    public int INT = 1;
    public int maxSTR = 1;
    public int maxRES = 1;
    public int maxINT = 1;
    public float expSTR;
    public float expRES;
    public float expINT;
    public float STRGainMult = 1f;
    public float RESGainMult = 1f;
    public float INTGainMult = 1f;
    public float nextExpSTR;
    public float nextExpRES;
    public float nextExpINT;

    public static float GetExperienceForLevel(int level)
    {
        return level <= 0 ? 0f : 50f * level * level;
    }

    // Per charType (experiment, milky, dune).
    public static int[] BaseSkills(int charType)
    {
        return charType == 1 ? new[] { 1, 2, 3 } : charType == 2 ? new[] { 3, 2, 1 } : new[] { 2, 2, 2 };
    }

    public static float[] BaseMultipliers(int charType)
    {
        return charType == 1 ? new[] { 0.8f, 1f, 1.2f } : charType == 2 ? new[] { 1.2f, 1f, 0.8f } : new[] { 1f, 1f, 1f };
    }

    public void CheckForLevelUp(ref int level, float exp, ref int max)
    {
        while (level < 100 && GetExperienceForLevel(level + 1) <= exp)
            level++;
        max = Mathf.Max(max, level);
    }

    public void UpdateExpBoundaries()
    {
        nextExpSTR = GetExperienceForLevel(STR + 1);
        nextExpRES = GetExperienceForLevel(RES + 1);
        nextExpINT = GetExperienceForLevel(INT + 1);
    }
}
