// Stand-in for the game's TraderScript (Assembly-CSharp): the trader stock the trader tooltips read.
using System.Collections.Generic;
using UnityEngine;

public partial class TraderScript : MonoBehaviour
{
    public class TradeItem
    {
        public ItemInfo info;
    }

    public List<TradeItem> items = new List<TradeItem>();
}
