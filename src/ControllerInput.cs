/*
 * Declares the shared vocabulary for controller handling: logical button and layout-profile names,
 * a per-read snapshot of sticks and buttons, and an interface for sources that produce that
 * snapshot. It also holds enums for option kinds and crafting ingredient states.
 */
using UnityEngine;

namespace QoL_Unknown
{
    internal enum ControllerButton
    {
        A,
        B,
        X,
        Y,
        DpadUp,
        DpadDown,
        DpadLeft,
        DpadRight,
        Start,
        Back,
        RT,
        LT,
        RB,
        LB,
        L3
    }

    internal enum ControllerProfile
    {
        Xbox,
        PS5,
        Nintendo,
        Generic
    }

    /// <summary>
    /// Face buttons are stored by position (South, East, West, North) rather than by the A/B/X/Y
    /// labels that ControllerButton uses.
    /// </summary>
    internal struct RawControllerState
    {
        public Vector2 LeftStick;
        public Vector2 RightStick;
        public bool South;
        public bool East;
        public bool West;
        public bool North;
        public bool Start;
        public bool Back;
        public bool RT;
        public bool LT;
        public bool RB;
        public bool LB;
        public bool L3;
        public bool DpadUp;
        public bool DpadDown;
        public bool DpadLeft;
        public bool DpadRight;
    }

    internal interface IControllerInputSource
    {
        string SourceName { get; }
        bool TryRead(out RawControllerState rawState, out string deviceName);
    }

    internal enum ModOptionKind
    {
        Float,
        Int,
        Bool,
        Dropdown,
        Keybind
    }

    internal enum CraftIngredientStatus
    {
        Available,
        AutoCraftable,
        AutoCraftableButBlocked,
        Missing
    }
}
