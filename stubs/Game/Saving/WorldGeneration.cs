// Stand-in for the game's WorldGeneration (Assembly-CSharp): the run state, grids and calls the saving code uses.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public partial class WorldGeneration : MonoBehaviour
{
    public bool canStartMercRun;
    public bool isMercRun;
    public bool doPod;
    public List<BlockDamage> blockDamages = new List<BlockDamage>();
    public float earthquakeDelay;
    public float earthquakeTime;
    public float earthquakeIntensity;
    public GameObject worldGrid;
    public UnityEvent[,] ChunkUpdated;
    public float layerTimeSpent;

    private bool spawnedMercBall;
    private bool doingRegen;
    private Transform chip;
    private Transform[,] chunks;

    // A resumed run reads save.sv before its layer generates, and goes on one layer below the saved depth.
    // The layer's chunk objects (children of worldGrid) and the fluid grid are laid out here too.
    private void OnEnable()
    {
        if (SaveSystem.loadedRun && SaveSystem.TryLoadGame())
            biomeDepth++;

        int cw = (int)chunkWidth, ch = (int)chunkHeight;
        if (FluidManager.main != null)
            FluidManager.main.fluid = new byte[cw * CHUNKSIZE, ch * CHUNKSIZE];
        worldGrid = new GameObject("WorldGrid");
        worldGrid.transform.SetParent(transform, false);
        ChunkUpdated = new UnityEvent[cw, ch];
        chunks = new Transform[cw, ch];
        for (int x = 0; x < cw; x++)
            for (int y = 0; y < ch; y++)
            {
                ChunkUpdated[x, y] = new UnityEvent();
                var chunk = new GameObject($"Chunk {x},{y}");
                chunk.transform.SetParent(worldGrid.transform, false);
                chunk.transform.position = new Vector3((x - cw / 2f) * CHUNKSIZE, (y - ch / 2f) * CHUNKSIZE, 0f);
                chunks[x, y] = chunk.transform;
            }
    }

    // The block and fluid arrays were changed directly: every chunk reports an update.
    public void UpdateWorld()
    {
        if (ChunkUpdated == null) return;
        foreach (UnityEvent chunkUpdated in ChunkUpdated)
            chunkUpdated?.Invoke();
    }

    private Component GetClosestChunk(Vector2Int blockPos)
    {
        if (chunks == null) return null;
        int x = Mathf.Clamp(blockPos.x / CHUNKSIZE, 0, chunks.GetLength(0) - 1);
        int y = Mathf.Clamp(blockPos.y / CHUNKSIZE, 0, chunks.GetLength(1) - 1);
        return chunks[x, y];
    }

    // Saves the run and leaves for the main menu; leaving by pod loads the body's cargo into the pod first.
    public void SaveAndExit()
    {
        if (doPod)
            CreatePod();
        SaveSystem.SaveGame();
        if (PlayerCamera.main != null)
            PlayerCamera.main.ToMainMenu();
    }

    private void CreatePod()
    {
        if (PlayerCamera.main != null && PlayerCamera.main.body != null)
            PlayerCamera.main.body.hasCargo = false;
    }
}
