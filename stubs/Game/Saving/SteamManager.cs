// Stand-in for the game's SteamManager (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class SteamManager : MonoBehaviour
{
    public static bool disableAchievements;
}
