/*
 * Defines the data that Discord presence templates are rendered from and rendered into.
 * DiscordPresenceContext is a snapshot of game state plus the fallback text for each field.
 * DiscordPresenceRuleValue is a value that is a number, a boolean or a string, and each factory
 * also fills in the other views. DiscordPresencePreview holds the four rendered strings, one per
 * DiscordPresenceField.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    internal enum DiscordPresenceField
    {
        Details,
        State,
        LargeImageText,
        SmallImageText
    }

    internal sealed class DiscordPresenceContext
    {
        public bool InWorld;
        public bool IsTutorial;
        public bool Alive;
        public int Depth;
        public int BiomeDepth;
        public string LayerName;
        public string Status;
        public string LastSpeech;
        public string Mode;
        public string Death;
        public string TutorialCourse;
        public float Health;
        public float Hunger;
        public float Thirst;
        public float Happiness;
        public string DefaultDetails;
        public string DefaultState;
        public string DefaultLargeImageText;
        public string DefaultSmallImageText;
        public Dictionary<string, DiscordPresenceRuleValue> RuleValues;
    }

    /// <summary>
    /// The kind is read from the flags: a number has both IsBoolean and IsString false.
    /// </summary>
    internal struct DiscordPresenceRuleValue
    {
        public bool IsBoolean;
        public bool IsString;
        public double Number;
        public bool Boolean;
        public string String;

        public static DiscordPresenceRuleValue FromNumber(double value)
        {
            // Any magnitude above double.Epsilon counts as true: 0.5 gives true, while 0 and -0
            // give false.
            return new DiscordPresenceRuleValue { IsBoolean = false, IsString = false, Number = value, Boolean = Math.Abs(value) > double.Epsilon, String = null };
        }

        public static DiscordPresenceRuleValue FromBoolean(bool value)
        {
            return new DiscordPresenceRuleValue { IsBoolean = true, IsString = false, Number = value ? 1d : 0d, Boolean = value, String = null };
        }

        public static DiscordPresenceRuleValue FromString(string value)
        {
            // A null input is stored as an empty string, and both null and empty give Boolean
            // false.
            return new DiscordPresenceRuleValue { IsBoolean = false, IsString = true, Number = 0d, Boolean = !string.IsNullOrEmpty(value), String = value ?? string.Empty };
        }
    }

    internal sealed class DiscordPresencePreview
    {
        public string Details;
        public string State;
        public string LargeImageText;
        public string SmallImageText;
    }
}
