// Stand-in for the game's Climbable, a rope or ladder (Assembly-CSharp): only the members the saving code uses.
using System.Collections.Generic;
using UnityEngine;

public partial class Climbable : MonoBehaviour
{
    public static List<Climbable> allClimbables = new List<Climbable>();

    public float downwardsVelocity;
    public List<Vector2> points = new List<Vector2>();
    private float totalLength;

    void Awake()
    {
        allClimbables.Add(this);
    }

    void OnDestroy()
    {
        allClimbables.Remove(this);
    }

    public void CalculateTotalLength()
    {
        totalLength = 0f;
        for (int i = 1; i < points.Count; i++)
            totalLength += Vector2.Distance(points[i - 1], points[i]);
    }
}
