// Stand-in for smaller game classes (Assembly-CSharp) the run, quickstart and character-swap code reach: only the members used.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public partial class MindwipeScript : MonoBehaviour
{
    public bool active;
}

public partial class Painkillers : MonoBehaviour
{
    public bool permanent;
    public float opiateTolerance;
    public float opiateReception;
    public float actualOpiateReception;
    public float opiateAmount;
}

public partial class FacialExpression : MonoBehaviour
{
    public float eyeTimeHealed;
    public Sprite defaultHead;
    public Sprite defaultHeadMouth;
    public Sprite defaultHeadMouthHalf;
    public Sprite eyesGone;
    public Sprite eyesGoneHealed;
    public Sprite[] disfiguredHead;
    public Sprite[] disfiguredHeadHeal;
    public int disfiguredIndex;
    public Light2D eyeLight;
    public List<Sprite> eyeList = new List<Sprite>();
}

public partial class TourniquetScript : MonoBehaviour
{
    /// <summary>The limb and every limb below it in the body's hierarchy.</summary>
    public static List<Limb> GetLowerLimbs(Limb limb, List<Limb> list)
    {
        list = list ?? new List<Limb>();
        list.AddRange(limb.GetComponentsInChildren<Limb>(true));
        return list;
    }
}

public static partial class ItemLootPool
{
    // Item category -> item ids.
    public static Dictionary<string, List<string>> pool = new Dictionary<string, List<string>>();
}

public static partial class Utils
{
    /// <summary>Makes an item from the item database, or else an instance of the prefab at that resource path.</summary>
    public static GameObject Create(string id, Vector2 position, float rotation = 0f)
    {
        GameObject made;
        if (Item.GlobalItems.TryGetValue(id, out var info))
        {
            made = new GameObject(id);
            var item = made.AddComponent<Item>();
            item.id = id;
            item.Stats = info;
            if (info.category == "container")
                item.container = made.AddComponent<Container>();
            if (info.category == "water")
                made.AddComponent<WaterContainerItem>();
        }
        else
        {
            var prefab = Resources.Load<GameObject>(id);
            if (prefab == null)
                throw new System.Exception("Nothing to create named \"" + id + "\"");
            made = Object.Instantiate(prefab);
        }
        made.transform.position = position;
        made.transform.rotation = Quaternion.Euler(0f, 0f, rotation);
        return made;
    }

    public static T PickRandom<T>(T[] options)
    {
        return options[Random.Range(0, options.Length)];
    }
}

public partial class FluidManager : MonoBehaviour
{
    public static FluidManager main;
    // Block position -> amount.
    public Dictionary<Vector2Int, int> liquids = new Dictionary<Vector2Int, int>();

    private void Awake()
    {
        main = this;
    }

    public bool HasLiquid(Vector2Int pos)
    {
        return liquids.TryGetValue(pos, out var amount) && amount > 0;
    }

    public void SetLiquid(int x, int y, int amount)
    {
        liquids[new Vector2Int(x, y)] = amount;
    }
}

public partial class BuildingEntity : MonoBehaviour
{
    public string id;
}

public partial class TraderScript : MonoBehaviour
{
    public int character;
    public List<string> inventory = new List<string>();

    private void GenerateInventory()
    {
        inventory.Clear();
        var ids = Item.GlobalItems.Keys.ToList();
        for (int i = 0; i < 4 && ids.Count > 0; i++)
            inventory.Add(ids[Random.Range(0, ids.Count)]);
    }
}

public partial class Openable : MonoBehaviour
{
    public string lootCategory = "utility";
    public string opened;

    public void OnUse()
    {
        if (ItemLootPool.pool.TryGetValue(lootCategory, out var ids) && ids.Count > 0)
            opened = ids[Random.Range(0, ids.Count)];
    }
}

public partial class Wearable : MonoBehaviour
{
    public void CreateSprites(Body body, WearableSpriteSwap swap)
    {
    }
}

public partial class WearableSpriteSwap : MonoBehaviour
{
    // Per charType.
    public List<Sprite> sprites = new List<Sprite>();
    public List<float> customScale = new List<float>();
}
