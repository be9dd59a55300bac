/*
 * Prints one field or property of a live Body, or of one of its Limbs, for the local player or a
 * named connected player, through two console commands. Each command resolves the body first, then
 * the limb for the limb command. It then looks the member up in a per-type table that is built
 * once by reflection and cached, reads the value and logs one colour-tagged line. Failures log a
 * message and return instead of throwing. The autofill methods give the console its argument
 * suggestion lists, and RefreshAutofill replaces the player and limb slots with current data.
 */
using BepInEx;
using BepInEx.Logging;
using System.Collections.Generic;
using System.Globalization;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// Console-driven inspector for live Body and Limb objects.
    /// Reads public and non-public instance fields/properties, so signals that have no public surface are still visible
    /// Read-only: nothing is written back to the game
    /// </summary>
    internal static class BodyFieldReader
    {
        /// <summary>
        /// Lookup index for one type's readable members. When two members share a name, the first
        /// one added keeps it, so the add order in BuildTable decides which member wins.
        /// </summary>
        private class MemberTable
        {
            public readonly Dictionary<string, MemberInfo> Exact = new Dictionary<string, MemberInfo>(StringComparer.Ordinal);
            /// <summary>
            /// Case-insensitive fallback. If two names differ only by case, only the first one
            /// added is reachable through this map.
            /// </summary>
            public readonly Dictionary<string, MemberInfo> Loose = new Dictionary<string, MemberInfo>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Names offered to console autofill and to the "Try:" hint, kept in add order without
            /// duplicates.
            /// </summary>
            public readonly List<string> SuggestedNames = new List<string>();

            public void Add(MemberInfo member, bool suggest)
            {
                // A repeated name is ignored rather than overwritten, since Dictionary.Add would
                // throw on it.
                if (!Exact.ContainsKey(member.Name))
                    Exact.Add(member.Name, member);
                if (!Loose.ContainsKey(member.Name))
                    Loose.Add(member.Name, member);
                if (suggest && !SuggestedNames.Contains(member.Name))
                    SuggestedNames.Add(member.Name);
            }

            public MemberInfo Find(string name)
            {
                // Null or empty input returns null, which callers treat as not found.
                if (string.IsNullOrEmpty(name))
                    return null;
                if (Exact.TryGetValue(name, out MemberInfo member))
                    return member;
                // Example: if the only field is "Health", the input "health" misses Exact and hits
                // Loose.
                if (Loose.TryGetValue(name, out member))
                    return member;
                return null;
            }
        }

        private const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Caps how many array elements or struct fields are printed, so one value stays on one
        /// bounded line.
        /// </summary>
        private const int MaxPreviewItems = 16;

        /// <summary>
        /// Per-type cache that Table fills lazily and never clears; this class only ever creates
        /// keys for Body and Limb.
        /// </summary>
        private static readonly Dictionary<Type, MemberTable> tables = new Dictionary<Type, MemberTable>();

        /// <summary>
        /// args[0] is the command name and args[1] the member name; any later words form the
        /// optional player name.
        /// </summary>
        internal static void GetBodyField(string[] args)
        {
            if (args == null || args.Length <= 1)
            {
                Log("<color=orange>Usage: getbodyfield &lt;field&gt; [player]</color>");
                return;
            }

            // An empty tail selects the local player. For a named player the label ends in "/", so
            // output reads like "Name/body.x".
            if (!TryResolveTargetBody(JoinTail(args, 2), out Body body, out string targetLabel, out string error))
            {
                Log(error);
                return;
            }

            PrintMember(body, typeof(Body), args[1], targetLabel + "body");
        }

        /// <summary>
        /// Arguments are the limb, then the member, then an optional multi-word player name
        /// starting at args[3].
        /// </summary>
        internal static void GetLimbField(string[] args)
        {
            if (args == null || args.Length <= 2)
            {
                Log("<color=orange>Usage: getlimbfield &lt;limb&gt; &lt;field&gt; [player]</color>");
                return;
            }

            if (!TryResolveTargetBody(JoinTail(args, 3), out Body body, out string targetLabel, out string error))
            {
                Log(error);
                return;
            }

            if (!TryResolveLimb(body, args[1], out Limb limb, out error))
            {
                Log(error);
                return;
            }

            // The label uses the limb's own name rather than the typed text, so an index like "2"
            // still prints the real limb name.
            PrintMember(limb, typeof(Limb), args[2], targetLabel + limb.name);
        }

        /// <summary>
        /// Keys are zero-based argument positions after the command name. The player slot starts
        /// empty and is filled by RefreshAutofill.
        /// </summary>
        internal static Dictionary<int, List<string>> BodyAutofill()
        {
            return new Dictionary<int, List<string>>
            {
                { 0, SuggestedNames(typeof(Body)) },
                { 1, new List<string>() }
            };
        }

        /// <summary>
        /// The limb slot (0) and player slot (2) start empty and are filled by RefreshAutofill;
        /// slot 1 lists public Limb members.
        /// </summary>
        internal static Dictionary<int, List<string>> LimbAutofill()
        {
            return new Dictionary<int, List<string>>
            {
                { 0, new List<string>() },
                { 1, SuggestedNames(typeof(Limb)) },
                { 2, new List<string>() }
            };
        }

        internal static void RefreshAutofill(string[] args)
        {
            if (args == null || args.Length == 0)
                return;

            bool limbCommand = args[0].Equals("getlimbfield", StringComparison.OrdinalIgnoreCase);
            if (!limbCommand && !args[0].Equals("getbodyfield", StringComparison.OrdinalIgnoreCase))
                return;

            Command command = ConsoleScript.SearchExact(args[0]);
            if (command == null || command.argAutofill == null)
                return;

            // The player slot index matches the BodyAutofill and LimbAutofill layouts. Outside
            // multiplayer it is reset to an empty list so that stale names don't linger.
            command.argAutofill[limbCommand ? 2 : 1] = MultiplayerCompat.IsNetworkRunning
                ? MultiplayerCompat.GetConnectedPlayerNames()
                : new List<string>();

            if (!limbCommand)
                return;

            // Limb names always come from the local body, even when a player argument will select
            // someone else. Without a local body, the previous limb list stays.
            Body localBody = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (localBody != null && localBody.limbs != null)
                command.argAutofill[0] = LimbNames(localBody);
        }

        private static void PrintMember(object target, Type owner, string name, string label)
        {
            MemberInfo member = Table(owner).Find(name);
            if (member == null)
            {
                Log($"<color=orange>Nothing on {owner.Name} named \"{Safe(name)}\".</color>" + SuggestHint(owner, name));
                return;
            }

            string formatted;
            Type memberType;
            try
            {
                // Reading and formatting both sit inside the try, so a throwing getter or
                // formatter becomes one console message.
                object value = member is FieldInfo field ? field.GetValue(target) : ((PropertyInfo)member).GetValue(target, null);
                formatted = Format(value);
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions thrown by getters, so the inner exception's message
                // is shown when there is one.
                Log($"<color=orange>Could not read {Safe(label)}.{Safe(name)}: {Safe(e.InnerException != null ? e.InnerException.Message : e.Message)}</color>");
                return;
            }
            // The reported type is the declared member type, not the runtime type of the value.
            memberType = member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;

            // Example: a float field x holding 3.14159 on the local body prints "body.x = 3.1416
            // (Single)".
            Log($"<color=green>{Safe(label)}.{Safe(member.Name)}</color> = <color=yellow>{formatted}</color> <color=grey>({memberType.Name})</color>");
        }

        private static string SuggestHint(Type owner, string name)
        {
            // Plain substring match against suggested names, case-insensitive.
            List<string> hits = SuggestedNames(owner).Where(candidate => candidate.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).Take(6).ToList();
            // Only public names are searched, so a non-public member never appears as a hint even
            // though it can be read.
            return hits.Count == 0 ? string.Empty : $" <color=grey>Try: {string.Join(", ", hits)}</color>";
        }

        /// <summary>
        /// Empty => the local player. A name selects the exact match first, then falls back to a substring match.
        /// </summary>
        private static bool TryResolveTargetBody(string playerArg, out Body body, out string targetLabel, out string error)
        {
            body = null;
            targetLabel = string.Empty;
            error = null;

            if (string.IsNullOrEmpty(playerArg))
            {
                body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                if (body == null)
                {
                    error = "<color=orange>No player in the world right now.</color>";
                    return false;
                }
                return true;
            }

            // Naming any player needs a running network session, even when the name would match
            // the local player.
            if (!MultiplayerCompat.IsNetworkRunning)
            {
                error = "<color=orange>Only the local player can be read outside multiplayer. Drop the last argument.</color>";
                return false;
            }

            List<KeyValuePair<string, Body>> players = MultiplayerCompat.GetConnectedPlayerBodies();
            if (players.Count == 0)
            {
                error = "<color=orange>No players registered yet.</color>";
                return false;
            }

            // The exact match is tried before the substring match. Example: with "Sam" and
            // "Samuel" connected, "sam" picks Sam, "amu" picks Samuel by substring, and "a"
            // matches both and fails.
            List<KeyValuePair<string, Body>> matches = players.FindAll(player => player.Key.Equals(playerArg, StringComparison.OrdinalIgnoreCase));
            if (matches.Count == 0)
                matches = players.FindAll(player => player.Key.IndexOf(playerArg, StringComparison.OrdinalIgnoreCase) >= 0);
            if (matches.Count == 0)
            {
                error = $"<color=orange>No player matches \"{Safe(playerArg)}\".</color> <color=grey>Players: {string.Join(", ", players.Select(player => Safe(player.Key)))}</color>";
                return false;
            }
            // Two players sharing the same exact name also end up here.
            if (matches.Count > 1)
            {
                error = $"<color=orange>\"{Safe(playerArg)}\" matches {matches.Count} players: {string.Join(", ", matches.Select(player => Safe(player.Key)))}.</color> <color=grey>Be more specific.</color>";
                return false;
            }

            body = matches[0].Value;
            targetLabel = Safe(matches[0].Key) + "/";
            return true;
        }

        private static bool TryResolveLimb(Body body, string limbArg, out Limb limb, out string error)
        {
            error = null;
            // The body's own lookup runs first; the case-insensitive and index searches below run
            // only when it returns null.
            limb = body.LimbByName(limbArg);
            if (limb != null)
                return true;

            Limb[] limbs = body.limbs;
            if (limbs == null)
            {
                error = "<color=orange>This body has no limbs.</color>";
                return false;
            }

            // The first limb in array order whose name, shortName or fullName matches
            // case-insensitively wins; null slots are skipped.
            for (int i = 0; i < limbs.Length; i++)
            {
                Limb candidate = limbs[i];
                if (candidate == null)
                    continue;
                if (string.Equals(candidate.name, limbArg, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate.shortName, limbArg, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate.fullName, limbArg, StringComparison.OrdinalIgnoreCase))
                {
                    limb = candidate;
                    return true;
                }
            }

            // A number is treated as an array index only after every name match fails, so "2"
            // selects limbs[2] unless some limb is named "2". An out-of-range index or null slot
            // falls through to the error.
            if (int.TryParse(limbArg, out int index) && index >= 0 && index < limbs.Length && limbs[index] != null)
            {
                limb = limbs[index];
                return true;
            }

            error = $"<color=orange>\"{Safe(limbArg)}\" is not a valid limb!</color> <color=grey>Limbs: {string.Join(", ", LimbNames(body))}</color>";
            return false;
        }

        private static List<string> LimbNames(Body body)
        {
            List<string> names = new List<string>();
            Limb[] limbs = body.limbs;
            if (limbs == null)
                return names;
            for (int i = 0; i < limbs.Length; i++)
            {
                // Null limbs and empty names are left out, so positions in this list need not
                // match array indices.
                if (limbs[i] != null && !string.IsNullOrEmpty(limbs[i].name))
                    names.Add(limbs[i].name);
            }
            return names;
        }

        private static MemberTable Table(Type owner)
        {
            if (!tables.TryGetValue(owner, out MemberTable table))
            {
                table = BuildTable(owner);
                tables[owner] = table;
            }
            return table;
        }

        /// <summary>
        /// Public fields, then public properties, then non-public fields, each group ordered by name,
        /// so a name always resolves to a public member first.
        /// </summary>
        private static MemberTable BuildTable(Type owner)
        {
            MemberTable table = new MemberTable();

            foreach (FieldInfo field in owner.GetFields(PublicInstance).OrderBy(f => f.Name, StringComparer.Ordinal))
            {
                // Constants are skipped because they have no per-instance value to read.
                if (field.IsLiteral)
                    continue;
                table.Add(field, true);
            }

            foreach (PropertyInfo property in owner.GetProperties(PublicInstance).OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                // Only readable, non-indexed properties with a public getter are kept, since
                // PrintMember calls GetValue(target, null) with no index arguments.
                if (!property.CanRead || property.GetGetMethod(false) == null || property.GetIndexParameters().Length > 0)
                    continue;
                table.Add(property, true);
            }

            // Non-public fields come last and are not suggested, so a public member with the same
            // name hides them. Private fields declared on base classes are not returned by
            // GetFields.
            foreach (FieldInfo field in owner.GetFields(AllInstance).OrderBy(f => f.Name, StringComparer.Ordinal))
            {
                if (field.IsLiteral || field.IsPublic)
                    continue;
                table.Add(field, false);
            }

            return table;
        }

        /// <summary>
        /// Public field names and public property names.
        /// </summary>
        private static List<string> SuggestedNames(Type owner)
        {
            // Returns a copy, so callers such as the autofill dictionaries cannot change the
            // cached list.
            return new List<string>(Table(owner).SuggestedNames);
        }

        private static string Format(object value)
        {
            if (value == null)
                return "<color=grey>null</color>";

            if (value is float)
                return ((float)value).ToString("0.####", CultureInfo.InvariantCulture);
            if (value is double)
                return ((double)value).ToString("0.####", CultureInfo.InvariantCulture);
            if (value is bool)
                return (bool)value ? "true" : "false";
            if (value is string)
                return "\"" + Safe((string)value) + "\"";
            if (value is Vector2 vector2)
                return $"({vector2.x:0.###}, {vector2.y:0.###})";
            if (value is Vector3 vector3)
                return $"({vector3.x:0.###}, {vector3.y:0.###}, {vector3.z:0.###})";

            if (value is UnityEngine.Object unityObject)
            {
                // Unity's overloaded == makes a destroyed object equal null even though the
                // reference is still set, so this second check catches it.
                if (unityObject == null)
                    return "<color=grey>null</color>";
                // Limbs print by name, matching the labels used elsewhere in this class.
                if (unityObject is Limb namedLimb)
                    return namedLimb.name;
                return Safe(unityObject.ToString());
            }

            Type type = value.GetType();
            if (type.IsEnum)
                return $"{Safe(value.ToString())} ({Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture)})";

            // Arrays get a bounded preview instead of the bare type name that ToString would give.
            if (value is Array array)
                return FormatArray(array);

            // An int, long or char holds itself as its one field, so expanding it as a struct never ends.
            if (type.IsPrimitive)
                return Convert.ToString(value, CultureInfo.InvariantCulture);

            // Other structs are expanded field by field; Vector2 and Vector3 were already handled
            // above.
            if (type.IsValueType)
                return FormatStruct(value, type);

            // All remaining reference types, collections included, fall back to ToString.
            return Safe(value.ToString());
        }

        private static string FormatArray(Array array)
        {
            Type elementType = array.GetType().GetElementType();
            string elementName = elementType != null ? elementType.Name : "Object";
            if (array.Length == 0)
                return elementName + "[] { }";

            // Example: 20 floats print "Single[20] { ... }" with the first 16 values, then "... (4
            // more)".
            int shown = Mathf.Min(array.Length, MaxPreviewItems);
            List<string> items = new List<string>(shown + 1);
            for (int i = 0; i < shown; i++)
            {
                object element = array.GetValue(i);
                // Elements are not formatted recursively: Unity objects show their name, limbs
                // their limb name, and everything else ToString.
                if (element is UnityEngine.Object unityObject)
                    items.Add(unityObject == null ? "null" : (unityObject is Limb limb ? limb.name : Safe(unityObject.name)));
                else
                    items.Add(element == null ? "null" : Safe(element.ToString()));
            }
            if (array.Length > shown)
                items.Add($"... ({array.Length - shown} more)");

            return $"{elementName}[{array.Length}] {{ {string.Join(", ", items)} }}";
        }

        private static string FormatStruct(object value, Type type)
        {
            // Includes non-public fields, in reflection's order, which is not guaranteed to be
            // declaration order.
            FieldInfo[] fields = type.GetFields(AllInstance);
            if (fields.Length == 0)
                return Safe(value.ToString());

            int shown = Mathf.Min(fields.Length, MaxPreviewItems);
            List<string> items = new List<string>(shown + 1);
            for (int i = 0; i < shown; i++)
            {
                string rendered;
                // Each field goes back through Format, so nested structs expand recursively. A
                // field that throws shows "?" without losing the rest of the line.
                try { rendered = Format(fields[i].GetValue(value)); }
                catch { rendered = "?"; }
                items.Add(fields[i].Name + "=" + rendered);
            }
            if (fields.Length > shown)
                items.Add($"... ({fields.Length - shown} more)");

            return type.Name + " { " + string.Join(", ", items) + " }";
        }

        /// <summary>
        /// Everything after the first <paramref name="startIndex"/> arguments, joined back into one string
        /// (player names may contain spaces).
        /// </summary>
        private static string JoinTail(string[] args, int startIndex)
        {
            // Example: ["getbodyfield", "x", "Big", "Sam"] with startIndex 2 gives "Big Sam";
            // spaces at the ends are trimmed.
            return args.Length <= startIndex ? string.Empty : string.Join(" ", args.Skip(startIndex)).Trim();
        }

        private static string Safe(string text)
        {
            // Removes '<' and '>' so text taken from game objects cannot open or close console
            // rich-text tags: "a<b>c" becomes "abc", and null becomes empty.
            return string.IsNullOrEmpty(text) ? string.Empty : text.Replace("<", string.Empty).Replace(">", string.Empty);
        }

        private static void Log(string message)
        {
            // ConsoleHelper returns without output when ConsoleScript.instance is null.
            ConsoleHelper.LogToConsole(ConsoleScript.instance, message);
        }
    }
}
