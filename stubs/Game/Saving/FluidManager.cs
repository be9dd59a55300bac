// Stand-in for the game's FluidManager (Assembly-CSharp): the fluid grid the saving code reads and writes.
using UnityEngine;

public partial class FluidManager : MonoBehaviour
{
    // One liquid byte per block, the same size as the world's block grid.
    public byte[,] fluid;
}
