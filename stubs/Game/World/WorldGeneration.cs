// Stand-in for the game's WorldGeneration (Assembly-CSharp): the world size, blocks, run settings and generation passes the world patches use.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

public partial class WorldGeneration : MonoBehaviour
{
    public static bool unchipped;
    /// <summary>Run-setting values by key; a key not set reads 1.</summary>
    public static readonly Dictionary<string, float> runSettingFloats = new Dictionary<string, float>
    {
        { "timelimit", 30f }
    };

    public int width = 100;
    public int height = 100;
    public uint chunkWidth = 4;
    public uint chunkHeight = 4;
    public int biomeDepth;
    public float maxTimePerLayer = 1800f;
    public GameObject savePanel;
    public TileBase specialNullTile;
    public TileBase[] tiles = new TileBase[0];
    /// <summary>Entity templates placed by WorldPlaceEntities, each with its per-chunk range.</summary>
    public List<GameObject> entityTemplates = new List<GameObject>();
    public GameObject elderThornback;
    /// <summary>Structure tilemaps placed by the pod passes.</summary>
    public Tilemap lifePodTilemap;
    private ushort[,] worldBlocks;

    public static float GetRunSettingFloat(string key)
        => runSettingFloats.TryGetValue(key, out float value) ? value : 1f;

    private ushort[,] Blocks => worldBlocks ??= new ushort[width, height];

    public void SetBlock(Vector2Int pos, ushort block)
    {
        if (pos.x >= 0 && pos.y >= 0 && pos.x < width && pos.y < height) Blocks[pos.x, pos.y] = block;
    }

    /// <summary>Any positive damage breaks the block.</summary>
    public void DamageBlock(Vector2Int pos, float damage, bool playSound, bool dropItem, bool fromEntity)
    {
        if (damage > 0f) SetBlock(pos, 0);
    }

    public void FinishWorldGeneration()
    {
    }

    /// <summary>Places between minPerChunk and maxPerChunk copies of basObj in every chunk.</summary>
    public void DistributeEntities(GameObject basObj, float minPerChunk, float maxPerChunk)
    {
        for (int chunk = 0; chunk < chunkWidth * chunkHeight; chunk++)
        {
            int count = Mathf.RoundToInt(Random.Range(minPerChunk, maxPerChunk));
            for (int i = 0; i < count; i++)
                GenerateEntityAtPos(basObj, new Vector2(Random.Range(0f, width), Random.Range(0f, height)));
        }
    }

    public GameObject GenerateEntityAtPos(GameObject basObj, Vector2 pos)
    {
        GameObject spawned = Instantiate(basObj, pos, Quaternion.identity);
        spawned.name = basObj.name;
        spawned.SetActive(true);
        return spawned;
    }

    private IEnumerator WorldPlaceEntities()
    {
        foreach (GameObject template in entityTemplates)
        {
            DistributeEntities(template, 1f, 3f);
            yield return null;
        }
        string objectName = "thornbackelder";
        if (elderThornback != null)
            for (int i = 0; i < 3; i++)
                GenerateEntityAtPos(elderThornback, new Vector2(Random.Range(0f, width), Random.Range(0f, height))).name = objectName;
    }

    /// <summary>Copies the structure tilemap's tiles into the world at pos, each with blockChance.</summary>
    public void GenerateObjectAtPos(Vector2Int pos, Tilemap tilemap, float blockChance, bool genMode)
    {
        BoundsInt bounds = tilemap.cellBounds;
        for (int x = bounds.xMin; x < bounds.xMax; x++)
            for (int y = bounds.yMin; y < bounds.yMax; y++)
            {
                TileBase tile = tilemap.GetTile(new Vector3Int(x, y, 0));
                if (tile == null || Random.Range(0f, 1f) >= blockChance) continue;
                SetBlock(new Vector2Int(pos.x + x, pos.y + y), tile == specialNullTile ? (ushort)0 : (ushort)System.Array.IndexOf(tiles, tile));
            }
    }

    public void GenerateLifePods(float amt)
    {
        for (int i = 0; i < amt; i++) GeneratePod();
    }

    public void GenerateCollapsedPods(float amt)
    {
        for (int i = 0; i < amt; i++) GeneratePod();
    }

    public void GenerateDropCapsules(float amt)
    {
        for (int i = 0; i < amt; i++) GeneratePod();
    }

    private void GeneratePod()
    {
        if (lifePodTilemap != null)
            GenerateObjectAtPos(new Vector2Int(Random.Range(0, width), Random.Range(0, height)), lifePodTilemap, 1f, true);
    }

    /// <summary>Random walks of ore block 30 through existing blocks.</summary>
    public void GenerateOres()
    {
        for (int i = 0; i < 10; i++)
        {
            var pos = new Vector2Int(Random.Range(0, width), Random.Range(0, height));
            if (Blocks[pos.x, pos.y] > 0) SetBlock(pos, 30);
        }
    }
}

public partial class RadiationLine : MonoBehaviour
{
    public static RadiationLine line;
    public bool active;

    private void Awake()
    {
        line = this;
    }

    public void Activate()
    {
        active = true;
    }

    public void Deactivate()
    {
        active = false;
    }
}
