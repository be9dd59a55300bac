// Stand-in for the game's FluidManager (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class FluidManager : MonoBehaviour
{
    public static FluidManager main;

    // One liquid byte per block, the same size as the world's block grid.
    public byte[,] fluid;

    void Awake()
    {
        main = this;
    }

    void OnDestroy()
    {
        if (main == this) main = null;
    }
}
