// Stand-in for Unity's UnityEngine.Tilemaps (Tilemap, TileBase, Tile) and BoundsInt: a Tilemap keeps its tiles
// in a dictionary by cell; cellBounds spans the cells that hold a tile.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject { }

    public class Tile : TileBase
    {
        public Sprite sprite { get; set; }
    }

    public class Tilemap : Behaviour
    {
        readonly Dictionary<Vector3Int, TileBase> m_Tiles = new Dictionary<Vector3Int, TileBase>();
        /// <summary>
        /// Recomputed from the current tiles on every read, so it shrinks when tiles are removed;
        /// Unity keeps the old bounds until CompressBounds is called.
        /// </summary>
        public BoundsInt cellBounds
        {
            get
            {
                if (m_Tiles.Count == 0) return new BoundsInt(Vector3Int.zero, Vector3Int.zero);
                var min = new Vector3Int(m_Tiles.Keys.Min(k => k.x), m_Tiles.Keys.Min(k => k.y), m_Tiles.Keys.Min(k => k.z));
                var max = new Vector3Int(m_Tiles.Keys.Max(k => k.x), m_Tiles.Keys.Max(k => k.y), m_Tiles.Keys.Max(k => k.z));
                return new BoundsInt(min, max - min + Vector3Int.one);
            }
        }
        public TileBase GetTile(Vector3Int position) => m_Tiles.TryGetValue(position, out var t) ? t : null;
        public T GetTile<T>(Vector3Int position) where T : TileBase => GetTile(position) as T;
        public bool HasTile(Vector3Int position) => m_Tiles.ContainsKey(position);
        public void SetTile(Vector3Int position, TileBase tile) { if (tile == null) m_Tiles.Remove(position); else m_Tiles[position] = tile; }
        public void ClearAllTiles() => m_Tiles.Clear();
    }
}

namespace UnityEngine
{
    public struct BoundsInt
    {
        public Vector3Int position { get; set; }
        public Vector3Int size { get; set; }
        public BoundsInt(Vector3Int position, Vector3Int size) { this.position = position; this.size = size; }
        public Vector3Int min => position;
        public Vector3Int max => position + size;
        public int xMin => position.x; public int yMin => position.y; public int xMax => position.x + size.x; public int yMax => position.y + size.y;
        public bool Contains(Vector3Int p) => p.x >= xMin && p.y >= yMin && p.z >= position.z && p.x < xMax && p.y < yMax && p.z < position.z + size.z;
    }
}
