// Stand-in for small game classes (Assembly-CSharp) that the inventory code reaches and other areas own too:
// only the members the inventory files use. Drop any part another area already defines.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

public partial class UITooltip : MonoBehaviour
{
    public string tipName;
    public string tipDesc;
    public bool skipLocale;
}

public partial class Locale
{
    public static string GetOther(string str) => str;
}

public partial class KeyBinds
{
    private static readonly Dictionary<string, KeyCode> binds = new Dictionary<string, KeyCode>
    {
        { "altview", KeyCode.LeftControl },
        { "expanddesc", KeyCode.LeftShift },
    };

    public static KeyCode GetBind(string action)
        => binds.TryGetValue(action, out KeyCode key) ? key : KeyCode.None;
}

public partial class PauseHandler : MonoBehaviour
{
    public static bool paused;
}

public partial class WorldGeneration : MonoBehaviour
{
    public static WorldGeneration world;

    public Vector2Int WorldToBlockPos(Vector2 pos)
        => new Vector2Int(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y));
}

public partial class FluidManager : MonoBehaviour
{
    public static FluidManager main;

    public bool HasLiquid(Vector2Int pos) => false;
}

public partial class Utils
{
    public static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }
}

public partial class SaveSystem
{
    public static bool loadedRun;

    public static void SaveGame()
    {
    }

    public static bool TryLoadGame() => false;

    public static byte[] Zip(string text)
    {
        using (var output = new MemoryStream())
        {
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }
    }

    public static string Unzip(byte[] data)
    {
        using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
        using (var reader = new StreamReader(input, Encoding.UTF8))
            return reader.ReadToEnd();
    }
}
