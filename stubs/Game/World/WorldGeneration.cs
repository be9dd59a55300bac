// Stand-in for the game's WorldGeneration (Assembly-CSharp): the block edits, structure placement and layer timer the world patches use.
using UnityEngine;
using UnityEngine.Tilemaps;

public partial class WorldGeneration : MonoBehaviour
{
    public float maxTimePerLayer = 1800f;
    public TileBase specialNullTile;
    public TileBase[] tiles = new TileBase[0];

    public void SetBlock(Vector2Int pos, ushort block)
    {
        if (worldBlocks != null && pos.x >= 0 && pos.y >= 0 && pos.x < width && pos.y < height) worldBlocks[pos.x, pos.y] = block;
    }

    /// <summary>Any positive damage breaks the block.</summary>
    public void DamageBlock(Vector2Int pos, float damage, bool playSound, bool dropItem, bool fromEntity)
    {
        if (damage > 0f) SetBlock(pos, 0);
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

    /// <summary>Places one copy of the entity at a block position and records it.</summary>
    public GameObject GenerateEntityAtPos(GameObject basObj, Vector2Int pos)
    {
        GameObject entity = Instantiate(basObj, BlockToWorldPos(pos), Quaternion.identity);
        entity.name = basObj.name;
        entity.SetActive(true);
        placedEntities.Add(basObj.name + " " + pos);
        return entity;
    }
}
