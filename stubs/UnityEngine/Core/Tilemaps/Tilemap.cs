// Stand-in for Unity's UnityEngine.Tilemaps (Tilemap, TileBase, Tile, TilemapRenderer): a Tilemap keeps its tiles
// in a dictionary by cell; cell/world conversion uses a 1x1 grid from the tilemap's position.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject { }

    public class Tile : TileBase
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public ColliderType colliderType { get; set; } = ColliderType.Sprite;
        public enum ColliderType { None, Sprite, Grid }
    }

    public class Grid : MonoBehaviour
    {
        public Vector3 cellSize { get; set; } = Vector3.one;
        public Vector3Int WorldToCell(Vector3 p) { var l = transform.InverseTransformPoint(p); return new Vector3Int(Mathf.FloorToInt(l.x / cellSize.x), Mathf.FloorToInt(l.y / cellSize.y), 0); }
        public Vector3 CellToWorld(Vector3Int c) => transform.TransformPoint(new Vector3(c.x * cellSize.x, c.y * cellSize.y, 0));
        public Vector3 GetCellCenterWorld(Vector3Int c) => CellToWorld(c) + Vector3.Scale(cellSize, new Vector3(0.5f, 0.5f, 0));
    }

    public class Tilemap : Behaviour
    {
        readonly Dictionary<Vector3Int, TileBase> m_Tiles = new Dictionary<Vector3Int, TileBase>();
        readonly Dictionary<Vector3Int, Color> m_Colors = new Dictionary<Vector3Int, Color>();
        public Color color { get; set; } = Color.white;
        public Vector3 tileAnchor { get; set; } = new Vector3(0.5f, 0.5f, 0);
        public Vector3 cellSize => Vector3.one;
        public Grid layoutGrid => GetComponentInParent<Grid>();
        public BoundsInt cellBounds
        {
            get
            {
                if (m_Tiles.Count == 0) return new BoundsInt(Vector3Int.zero, Vector3Int.zero);
                var min = new Vector3Int(m_Tiles.Keys.Min(k => k.x), m_Tiles.Keys.Min(k => k.y), 0);
                var max = new Vector3Int(m_Tiles.Keys.Max(k => k.x), m_Tiles.Keys.Max(k => k.y), 0);
                return new BoundsInt(min, max - min + Vector3Int.one);
            }
        }
        public Vector3Int origin => cellBounds.position;
        public Vector3Int size => cellBounds.size;
        public void CompressBounds() { }
        public TileBase GetTile(Vector3Int position) => m_Tiles.TryGetValue(position, out var t) ? t : null;
        public T GetTile<T>(Vector3Int position) where T : TileBase => GetTile(position) as T;
        public bool HasTile(Vector3Int position) => m_Tiles.ContainsKey(position);
        public void SetTile(Vector3Int position, TileBase tile) { if (tile == null) m_Tiles.Remove(position); else m_Tiles[position] = tile; }
        public void SetTiles(Vector3Int[] positions, TileBase[] tiles) { for (int i = 0; i < positions.Length; i++) SetTile(positions[i], tiles[i]); }
        public void ClearAllTiles() => m_Tiles.Clear();
        public void RefreshTile(Vector3Int position) { }
        public void RefreshAllTiles() { }
        public Color GetColor(Vector3Int position) => m_Colors.TryGetValue(position, out var c) ? c : Color.white;
        public void SetColor(Vector3Int position, Color color) => m_Colors[position] = color;
        public Sprite GetSprite(Vector3Int position) => (GetTile(position) as Tile)?.sprite;
        public int GetUsedTilesCount() => m_Tiles.Values.Distinct().Count();
        public IEnumerable<Vector3Int> TilePositions => m_Tiles.Keys;
        public Vector3Int WorldToCell(Vector3 p) { var l = transform.InverseTransformPoint(p); return new Vector3Int(Mathf.FloorToInt(l.x), Mathf.FloorToInt(l.y), 0); }
        public Vector3 CellToWorld(Vector3Int c) => transform.TransformPoint(new Vector3(c.x, c.y, 0));
        public Vector3 GetCellCenterWorld(Vector3Int c) => CellToWorld(c) + tileAnchor;
        public Vector3 GetCellCenterLocal(Vector3Int c) => new Vector3(c.x, c.y, 0) + tileAnchor;
        public Vector3Int LocalToCell(Vector3 l) => new Vector3Int(Mathf.FloorToInt(l.x), Mathf.FloorToInt(l.y), 0);
        public Vector3 CellToLocal(Vector3Int c) => new Vector3(c.x, c.y, 0);
    }

    public class TilemapRenderer : Renderer { }
    public class TilemapCollider2D : Collider2D { }
}

namespace UnityEngine
{
    public struct BoundsInt
    {
        public Vector3Int position { get; set; }
        public Vector3Int size { get; set; }
        public BoundsInt(Vector3Int position, Vector3Int size) { this.position = position; this.size = size; }
        public BoundsInt(int xMin, int yMin, int zMin, int sizeX, int sizeY, int sizeZ) : this(new Vector3Int(xMin, yMin, zMin), new Vector3Int(sizeX, sizeY, sizeZ)) { }
        public int x => position.x; public int y => position.y; public int z => position.z;
        public Vector3Int min => position;
        public Vector3Int max => position + size;
        public int xMin => position.x; public int yMin => position.y; public int xMax => position.x + size.x; public int yMax => position.y + size.y;
        public bool Contains(Vector3Int p) => p.x >= xMin && p.y >= yMin && p.z >= position.z && p.x < xMax && p.y < yMax && p.z < position.z + size.z;
        public IEnumerable<Vector3Int> allPositionsWithin
        {
            get { for (int z = position.z; z < position.z + size.z; z++) for (int y = yMin; y < yMax; y++) for (int x = xMin; x < xMax; x++) yield return new Vector3Int(x, y, z); }
        }
    }
}
