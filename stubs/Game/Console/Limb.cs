// Stand-in for the game's Limb (Assembly-CSharp): only the members the console, quickstart and heal patches use.
using UnityEngine;

public partial class Limb : MonoBehaviour
{
    [System.Serializable]
    public struct ProstheticInfo
    {
        public bool hasProsthetic;
        public string itemId;
        public float forceChange;
        public float armorChange;
        public string destroyItem;
        public string appearancePath;
        public int maxHoles;
        public float r;
        public float g;
        public float b;
    }

    public string shortName;
    public string fullName;
    public bool dismembered;
    public ProstheticInfo prostheticInfo;

    public void AttachProsthetic(ProstheticInfo info, bool silent)
    {
        dismembered = false;
        ApplyProstheticValues(info);
    }

    private void ApplyProstheticValues(ProstheticInfo info)
    {
        prostheticInfo = info;
    }
}
