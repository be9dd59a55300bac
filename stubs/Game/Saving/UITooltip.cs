// Stand-in for the game's UITooltip (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class UITooltip : MonoBehaviour
{
    public bool skipLocale;
    public string tipName;
    public string tipDesc;
}
