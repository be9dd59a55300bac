// Stand-in for the game's Talker (Assembly-CSharp): the speech line and the mouth vomit effects.
using UnityEngine;

public partial class Talker : MonoBehaviour
{
    /// <summary>The last line spoken, shown above the body.</summary>
    public string lastLine;
    public int vomitEffects;

    public void Talk(string text)
    {
        lastLine = text;
    }

    public void Vomit()
    {
        vomitEffects++;
    }

    public void VomitBlood()
    {
        vomitEffects++;
    }
}
