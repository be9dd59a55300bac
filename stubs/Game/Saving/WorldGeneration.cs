// Stand-in for the game's WorldGeneration (Assembly-CSharp): only the members the saving code uses.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public partial class WorldGeneration : MonoBehaviour
{
    public enum OverrideSceneType { None, Off = None, Town, Void, Tutorial, TestLevel }

    public const int CHUNKSIZE = 32;
    // Size of a generated layer in blocks; the game's layers are larger.
    const int LayerWidth = 64, LayerHeight = 64;

    public static WorldGeneration world;
    public static Dictionary<string, object> runSettings = new Dictionary<string, object>();

    public int biomeDepth;
    public int totalTraveled;
    public OverrideSceneType biomeOverride;
    public bool worldExists;
    public bool generatingWorld;
    public bool canStartMercRun;
    public bool isMercRun;
    public bool doPod;
    public List<BlockDamage> blockDamages = new List<BlockDamage>();
    public float earthquakeDelay;
    public float earthquakeTime;
    public float earthquakeIntensity;
    public GameObject worldGrid;
    public UnityEvent[,] ChunkUpdated;
    public float maxTimePerLayer = 600f;
    public float layerTimeSpent;
    // The intro panel shown when a layer starts.
    public GameObject savePanel;

    private ushort[,] worldBlocks;
    private bool spawnedMercBall;
    private bool doingRegen;
    private Transform chip;
    private Transform[,] chunks;

    // A resumed run reads save.sv first; the layer is then generated one below the saved depth.
    public void Start()
    {
        world = this;
        if (SaveSystem.loadedRun)
            SaveSystem.TryLoadGame();
        LoadWorld();
    }

    void OnDestroy()
    {
        if (world == this) world = null;
    }

    void LoadWorld()
    {
        biomeDepth++;
        worldExists = false;
        generatingWorld = true;
        layerTimeSpent = 0f;
        StartCoroutine(GenerateWorld());
    }

    IEnumerator GenerateWorld()
    {
        BuildLayer();
        yield return null;
        yield return FinishWorldGeneration();
    }

    // Solid ground in the lower half of the layer, one chunk object per CHUNKSIZE square.
    void BuildLayer()
    {
        worldBlocks = new ushort[LayerWidth, LayerHeight];
        for (int x = 0; x < LayerWidth; x++)
            for (int y = 0; y < LayerHeight / 2; y++)
                worldBlocks[x, y] = 1;
        if (FluidManager.main != null)
            FluidManager.main.fluid = new byte[LayerWidth, LayerHeight];
        blockDamages.Clear();

        if (worldGrid != null) Destroy(worldGrid);
        worldGrid = new GameObject("WorldGrid");
        int cw = LayerWidth / CHUNKSIZE, ch = LayerHeight / CHUNKSIZE;
        ChunkUpdated = new UnityEvent[cw, ch];
        chunks = new Transform[cw, ch];
        for (int x = 0; x < cw; x++)
            for (int y = 0; y < ch; y++)
            {
                ChunkUpdated[x, y] = new UnityEvent();
                var chunk = new GameObject($"Chunk {x},{y}");
                chunk.transform.SetParent(worldGrid.transform, false);
                chunk.transform.position = new Vector3(x * CHUNKSIZE, y * CHUNKSIZE, 0f);
                chunks[x, y] = chunk.transform;
            }
    }

    public IEnumerator FinishWorldGeneration()
    {
        yield return null;
        generatingWorld = false;
        worldExists = true;
        if (savePanel != null)
            savePanel.SetActive(true);
    }

    // The block and fluid arrays were changed directly: every chunk reports an update.
    public void UpdateWorld()
    {
        if (ChunkUpdated == null) return;
        foreach (UnityEvent chunkUpdated in ChunkUpdated)
            chunkUpdated?.Invoke();
    }

    public Vector2Int WorldToBlockPos(Vector2 position)
    {
        return new Vector2Int(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y));
    }

    private Component GetClosestChunk(Vector2Int blockPos)
    {
        if (chunks == null) return null;
        int x = Mathf.Clamp(blockPos.x / CHUNKSIZE, 0, chunks.GetLength(0) - 1);
        int y = Mathf.Clamp(blockPos.y / CHUNKSIZE, 0, chunks.GetLength(1) - 1);
        return chunks[x, y];
    }

    // Saves the run and leaves for the main menu.
    public void SaveAndExit()
    {
        SaveSystem.SaveGame();
        if (PlayerCamera.main != null)
            PlayerCamera.main.ToMainMenu();
    }
}
