/*
 * Replaces the UI tooltip text for items in a trader's stock while the trade menu is open. The
 * postfix takes the first raycast hit that carries a UITooltip and requires it to sit under the
 * trader inventory. It then matches the tooltip's tipName against the trader items' fullName and
 * rebuilds the body from that item's ItemInfo defaults. BuildTooltip assembles rich-text lines and
 * delegates liquid contents, quality lists, limb use and decay conditions to the helpers. The
 * detailed sections appear only when the tooltip is expanded.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QoL_Unknown;

internal class TraderItemTooltipPatcher
{
    public static void Initialize(BepInEx.Logging.ManualLogSource pluginLogger)
    {
        RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.tradertooltips", typeof(TraderItemTooltipPatcher), pluginLogger);
    }

    [HarmonyPatch(typeof(UIUtil), nameof(UIUtil.GetUITooltip))]
    [HarmonyPostfix]
    private static void GetUITooltip_Postfix(List<RaycastResult> UICasts, ref (string, string) __result)
    {
        PlayerCamera camera = PlayerCamera.main;
        if (camera == null || camera.currentTrader == null || camera.traderInventory == null)
        {
            return;
        }

        if (camera.tradeMenu == null || !camera.tradeMenu.activeSelf)
        {
            return;
        }

        UITooltip hovered = GetHoveredTooltip(UICasts);
        if (hovered == null || !hovered.transform.IsChildOf(camera.traderInventory))
        {
            return;
        }

        // Matching is by display name, so when two trader items share a fullName, the first one in
        // the list supplies the text.
        ItemInfo info = FindTraderItem(camera.currentTrader, hovered.tipName);
        if (info == null)
        {
            return;
        }

        // Expanded when the always-expand setting is on or the vanilla expand-description key is
        // held.
        bool expanded = PlayerCamera.alwaysExpandDescriptions || ModKeybinds.VanillaBindHeld("expanddesc");
        __result = (hovered.tipName, BuildTooltip(info, expanded));
    }

    private static UITooltip GetHoveredTooltip(List<RaycastResult> raycasts)
    {
        // Raycasts are checked in list order, and the first hit with a UITooltip is returned.
        for (int i = 0; i < raycasts.Count; i++)
        {
            if (raycasts[i].gameObject != null && raycasts[i].gameObject.TryGetComponent<UITooltip>(out UITooltip tooltip))
            {
                return tooltip;
            }
        }

        return null;
    }

    private static ItemInfo FindTraderItem(TraderScript trader, string displayName)
    {
        if (string.IsNullOrEmpty(displayName) || trader.items == null)
        {
            return null;
        }

        for (int i = 0; i < trader.items.Count; i++)
        {
            ItemInfo info = trader.items[i] != null ? trader.items[i].info : null;
            if (info != null && info.fullName == displayName)
            {
                return info;
            }
        }

        return null;
    }

    private static string BuildTooltip(ItemInfo info, bool expanded)
    {
        // Output starts with the description and a blank line, followed by contents and weight.
        // Weight uses "0.##", so 1.5 prints "1.5u" and 2 prints "2u".
        string tooltip = (info.description ?? string.Empty) + "\n\n";
        List<LiquidStack> contents = DefaultContents(info);
        tooltip += ContentsBlock(info, contents, expanded);
        tooltip += "<color=#ffffff><sprite index=0 tint=1>" + Locale.GetOther("weight") + ": " + info.weight.ToString("0.##") + "u\n";

        // A collapsed tooltip ends here with the expand hint.
        if (!expanded)
        {
            return tooltip + "<color=#a2e8af><sprite index=2 tint=1><i>" + Locale.GetOther("shifttoexpand") + "</i>";
        }

        // Decay is shown only when both the rot speed and the decay time are positive.
        if (info.rotSpeed > 0f && info.decayMinutes > 0f)
        {
            string time = PlayerCamera.TimeToString(TimeSpan.FromMinutes(info.decayMinutes));
            tooltip += "<color=#a2dec2><sprite index=5 tint=1>" + Locale.GetOther("decaysin").Replace("<>", time);
            tooltip += DecayConditions(info);
            tooltip += "\n";
        }

        if (info.onlyHoldInHands)
        {
            tooltip += "<color=#ff8787><sprite index=6 tint=1>" + Locale.GetOther("itemonlyinhands") + "\n";
        }

        if (info.wearable)
        {
            tooltip += "<color=#91d1ff><sprite index=7 tint=1>" + Locale.GetOther("itemwearable") + " \"" + info.wearSlotId + "\"\n";
            if (info.wearableArmor > 0f)
            {
                // Armor is stored as a fraction and rounded to a whole percent, so 0.25 prints
                // 25%.
                tooltip += "<color=#91d1ff><sprite index=13 tint=1>" + Locale.GetOther("itemwearableprotection") + Mathf.RoundToInt(info.wearableArmor * 100f) + "%\n";
            }

            if (info.wearableIsolation > 0f)
            {
                tooltip += "<color=#91d1ff><sprite index=14 tint=1>" + Locale.GetOther("itemwearableisolation") + (info.wearableIsolation * 100f) + "%\n";
            }
        }

        // The line holds a hand/inventory part, a wound part, or both separated by a slash.
        // IsUsableOnLimb also counts health-usable liquids among the default contents.
        if (info.usable || IsUsableOnLimb(info, contents))
        {
            tooltip += "<color=#a3a3a3><sprite index=11 tint=1>" + Locale.GetOther("itemusable");
            if (info.usable)
            {
                tooltip += "<color=#a6ffaa><sprite index=6 tint=1>" + Locale.GetOther(info.usableWithLMB ? "itemusablehand" : "itemusableinventory");
            }

            if (info.usable && IsUsableOnLimb(info, contents))
            {
                tooltip += "<color=#ffffff>/";
            }

            if (IsUsableOnLimb(info, contents))
            {
                tooltip += "<color=#fffb91><sprite index=12 tint=1>" + Locale.GetOther("itemusablewound");
            }

            tooltip += "\n";
        }

        if (info.qualities != null && info.qualities.Count > 0)
        {
            tooltip += "<color=#ffc814><sprite index=26 tint=1>" + Locale.GetOther("itemqualities") + QualityList(info.qualities) + "\n";
        }

        if (info.DefaultValue() > 0)
        {
            tooltip += "<color=#f6ff73><sprite index=9 tint=1>" + Locale.GetOther("itemvalue") + info.DefaultValue() + "\n";
        }

        // Trimming removes the newline left by the last section.
        return tooltip.TrimEnd('\n');
    }

    private static List<LiquidStack> DefaultContents(ItemInfo info)
    {
        // Returns null both for non-liquid items and for empty lists, which ContentsBlock relies
        // on before it reads contents[0].
        LiquidItemInfo liquid = info as LiquidItemInfo;
        return liquid != null && liquid.defaultContents != null && liquid.defaultContents.Count > 0 ? liquid.defaultContents : null;
    }

    private static string ContentsBlock(ItemInfo info, List<LiquidStack> contents, bool expanded)
    {
        if (contents == null)
        {
            return string.Empty;
        }

        // The heading sums every stack against capacity. Stacks of 120.4 and 79.8 mL in a 250 mL
        // container print "200/250mL", tinted with the first liquid's color when that liquid is
        // registered.
        float total = 0f;
        for (int i = 0; i < contents.Count; i++)
        {
            total += contents[i].amount;
        }

        string heading = string.Empty;
        if (Liquids.Registry.TryGetValue(contents[0].liquidId, out LiquidType first))
        {
            heading += "<color=#" + ColorUtility.ToHtmlStringRGB(first.color) + "><sprite index=21 tint=1>";
        }

        heading += Mathf.RoundToInt(total) + "/" + Mathf.RoundToInt(CapacityOf(info)) + "mL\n";
        List<string> compact = new List<string>();
        List<string> detailed = new List<string>();
        for (int i = 0; i < contents.Count; i++)
        {
            LiquidStack stack = contents[i];
            if (!Liquids.Registry.TryGetValue(stack.liquidId, out LiquidType liquid))
            {
                // Unregistered liquids fall back to their raw id and amount, with no color or
                // description.
                compact.Add(stack.liquidId + " " + Mathf.RoundToInt(stack.amount) + "mL");
                detailed.Add(stack.liquidId + " " + Mathf.RoundToInt(stack.amount) + "mL\n");
                continue;
            }

            string name = liquid.localeFromItem ? Locale.GetItem(stack.liquidId) : Locale.GetOther(liquid.localeName);
            string amount = Mathf.RoundToInt(stack.amount) + "mL";
            string line = "<color=#" + ColorUtility.ToHtmlStringRGB(liquid.color) + ">" + name + " (" + amount + ")<color=#" + ColorUtility.ToHtmlStringRGB(Color.Lerp(liquid.color, Color.white, 0.5f)) + ">";
            compact.Add(line);
            // The description key is the liquid id or its locale name plus "dsc", matching how the
            // name was looked up above.
            string key = (liquid.localeFromItem ? stack.liquidId : liquid.localeName) + "dsc";
            string detail = line + "\n<alpha=#88>" + Locale.GetOther(key) + "<alpha=#FF>\n";
            if (liquid.qualities != null && liquid.qualities.Count > 0)
            {
                // Qualities are scaled by the stack amount before they are listed.
                detail += "<sprite index=26 tint=1>" + Locale.GetOther("itemqualities") + QualityList(liquid.GetScaledQualities(stack.amount)) + "\n";
            }

            detailed.Add(detail);
        }

        // The collapsed view joins one-line entries with commas, while the expanded view stacks
        // each entry with its description.
        if (!expanded)
        {
            return heading + string.Join(", ", compact) + "\n";
        }

        return heading + string.Join(string.Empty, detailed);
    }

    private static float CapacityOf(ItemInfo info)
    {
        return info is LiquidItemInfo liquid ? liquid.capacity : 0f;
    }

    private static string QualityList(List<CraftingQuality> qualities)
    {
        List<string> parts = new List<string>();
        for (int i = 0; i < qualities.Count; i++)
        {
            // Each amount prints with at most one decimal, so 3 shows as "3" and 0.5 as "0.5".
            parts.Add(qualities[i].LocaleName + " (" + qualities[i].amount.ToString("0.#") + ")");
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// True when the item itself is limb-usable or any registered default liquid is health-usable.
    /// Unregistered liquids never count.
    /// </summary>
    private static bool IsUsableOnLimb(ItemInfo info, List<LiquidStack> contents)
    {
        if (info.usableOnLimb)
        {
            return true;
        }

        if (contents == null)
        {
            return false;
        }

        for (int i = 0; i < contents.Count; i++)
        {
            if (Liquids.Registry.TryGetValue(contents[i].liquidId, out LiquidType liquid) && liquid.healthUsable)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a parenthesised list of the required conditions in the order worn, moving, has items.
    /// With no flag set, it adds nothing.
    /// </summary>
    private static string DecayConditions(ItemInfo info)
    {
        ItemInfo.DecayType decayType = info.decayInfo;
        bool hasItems = decayType.HasFlag(ItemInfo.DecayType.HasItems);
        bool moves = decayType.HasFlag(ItemInfo.DecayType.Moves);
        bool wears = decayType.HasFlag(ItemInfo.DecayType.Wears);
        if (!hasItems && !moves && !wears)
        {
            return string.Empty;
        }

        List<string> parts = new List<string>();
        if (wears)
        {
            parts.Add(Locale.GetOther("decayonlyworn"));
        }

        if (moves)
        {
            parts.Add(Locale.GetOther("decayonlymoving"));
        }

        if (hasItems)
        {
            parts.Add(Locale.GetOther("decayonlyhasitems"));
        }

        return " (" + Locale.GetOther("decayonlyif") + string.Join(", ", parts) + ")";
    }
}
