// Stand-in for the game's Limb (Assembly-CSharp): only the injury values the presence and hover code read.
using UnityEngine;

public partial class Limb : MonoBehaviour
{
    public Body body;
    public bool broken;
    public float infectionAmount;
    public float muscleHealth = 100f;
}
