/*
 * Converts save data to and from compact text and JSON tokens, and bridges to the optional
 * CUCoreLib plugin through reflection. Grids are flattened row by row into runs, written as bytes,
 * and then stored as Base64; decoding rebuilds the grid and rejects any stream that does not fill
 * it exactly. ToToken and TryFromToken mirror each other and share one depth limit.
 * InDepthSaveCompat looks up CUCoreLib members once, on first use, and caches them in static
 * fields; every wrapper treats a missing member or a thrown exception as "not available".
 * InDepthSaveTag holds a key on a GameObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

#pragma warning disable CS8632

namespace QoL_Unknown;

// Grid and value serialization helpers, plus the JToken <-> .NET value converters.
internal static class InDepthSaveCodec
{
    /// <summary>
    /// Shared by ToToken and TryFromToken; containers are expanded only at depths 0 to 3, so a
    /// value nested four containers deep is dropped on save and rejected on load, while plain
    /// values at depth 4 still round-trip.
    /// </summary>
    private const int MaxFieldDepth = 4;

    // Encoding/decoding is RLE over the grid. Wide (u16) and narrow (u8) layers share one format:
    // 1-2 byte value, then a 7-bit varint run length; a zero run length is invalid.
    public static string Encode(ushort[,] grid)
    {
        var w = grid.GetLength(0);
        var h = grid.GetLength(1);
        using var ms = new MemoryStream();
        ushort current = 0;
        var run = 0;
        // y is the outer loop, so cells are visited row-major with flat index y*width+x; the
        // decoders depend on this order when they map pos back with pos % width and pos / width.
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var v = grid[x, y];
                // The run > 0 guard keeps the first cell from joining a phantom run of the initial
                // value 0.
                if (run > 0 && v == current)
                    run++;
                else
                {
                    if (run > 0) WriteRun(ms, current, run, true);
                    current = v;
                    run = 1;
                }
            }
        // Flushes the last open run; an empty grid writes nothing and encodes to an empty string.
        if (run > 0) WriteRun(ms, current, run, true);
        return Convert.ToBase64String(ms.ToArray());
    }

    public static string Encode(byte[,] grid)
    {
        var w = grid.GetLength(0);
        var h = grid.GetLength(1);
        using var ms = new MemoryStream();
        byte current = 0;
        var run = 0;
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // Example: a 3x1 grid [5,5,7] produces the bytes 05 02 07 01, one value byte
                // followed by a run length for each run.
                var v = grid[x, y];
                if (run > 0 && v == current)
                    run++;
                else
                {
                    if (run > 0) WriteRun(ms, current, run, false);
                    current = v;
                    run = 1;
                }
            }
        if (run > 0) WriteRun(ms, current, run, false);
        return Convert.ToBase64String(ms.ToArray());
    }

    public static ushort[,]? DecodeUShort(string encoded, int width, int height)
    {
        // Invalid Base64 makes Convert.FromBase64String throw rather than return null, so callers
        // see an exception for that case.
        var data = Convert.FromBase64String(encoded);
        var grid = new ushort[width, height];
        var total = width * height;
        var pos = 0;
        var i = 0;
        while (i < data.Length)
        {
            // A value cut off after its first byte is treated as corrupt data, not padded.
            if (i + 2 > data.Length) return null;
            // Little-endian, which matches WriteRun writing the low byte first.
            ushort value = (ushort)(data[i] | (data[i + 1] << 8));
            i += 2;
            // Rejects a truncated or zero run length and any run that would write past the grid.
            if (!ReadRun(data, ref i, out var run) || pos + run > total) return null;
            for (var k = 0; k < run; k++)
            {
                grid[pos % width, pos / width] = value;
                pos++;
            }
        }
        // Data that ends before every cell is filled also fails, so a returned grid is always
        // fully written; with width*height of zero, only an empty string decodes.
        return pos == total ? grid : null;
    }

    public static byte[,]? DecodeByte(string encoded, int width, int height)
    {
        var data = Convert.FromBase64String(encoded);
        var grid = new byte[width, height];
        var total = width * height;
        var pos = 0;
        var i = 0;
        while (i < data.Length)
        {
            // Narrow layers use a single value byte and no length check is needed before it,
            // because the loop condition already guarantees one byte.
            var value = data[i++];
            if (!ReadRun(data, ref i, out var run) || pos + run > total) return null;
            for (var k = 0; k < run; k++)
            {
                grid[pos % width, pos / width] = value;
                pos++;
            }
        }
        return pos == total ? grid : null;
    }

    /// <summary>
    /// Writes the value and then the run as a little-endian 7-bit varint. Example: run 300 (0x12C)
    /// gives 0xAC, then 0x02.
    /// </summary>
    private static void WriteRun(Stream stream, ushort value, int run, bool wide)
    {
        stream.WriteByte((byte)value);
        if (wide)
            stream.WriteByte((byte)(value >> 8));

        var remaining = (uint)run;
        while (remaining >= 0x80)
        {
            // Casting to byte keeps the low 7 bits plus the continuation flag 0x80.
            stream.WriteByte((byte)(remaining | 0x80));
            remaining >>= 7;
        }
        stream.WriteByte((byte)remaining);
    }

    /// <summary>
    /// Reads at most five varint bytes, with shifts 0 to 28, and advances pos past them. It returns
    /// false on truncation, on a sixth byte, or on a zero run. Example: 0xAC 0x02 gives 44 | (2
    /// &lt;&lt; 7) = 300.
    /// </summary>
    private static bool ReadRun(byte[] data, ref int pos, out int run)
    {
        run = 0;
        for (var shift = 0; shift < 35; shift += 7)
        {
            if (pos >= data.Length) return false;
            var b = data[pos++];
            run |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) return run > 0;
        }
        return false;
    }

    // FNV-1a over a grid — cheap content hash.
    public static int Hash(ushort[,] grid)
    {
        // 2166136261 and 16777619 are the standard 32-bit FNV offset basis and prime. Each cell is
        // XORed in as a whole ushort, and the cells are visited row-major like Encode.
        var hash = 2166136261u;
        var w = grid.GetLength(0);
        var h = grid.GetLength(1);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                hash = (hash ^ grid[x, y]) * 16777619u;
        // The unchecked cast reinterprets the uint bits as an int, so the hash can be negative.
        return unchecked((int)hash);
    }

    public static double Round(float value)
    {
        // Float is widened to double and rounded to 3 decimals, so 1.23456f is stored as about
        // 1.235; this keeps saved positions short.
        return Math.Round(value, 3);
    }

    public static JArray Vec(Vector2 v)
    {
        // Rounds each axis; the Vector2 path in ToToken does not round.
        return new JArray(Round(v.x), Round(v.y));
    }

    public static Vector2 ToVec(JToken? token, Vector2 fallback = default)
    {
        // Any token that is not an array of at least two elements yields the fallback; extra
        // elements are ignored.
        return token is JArray { Count: >= 2 } a ? new Vector2(a[0].Value<float>(), a[1].Value<float>()) : fallback;
    }

    // URI-escape text so delimiter characters can never appear in encoded text.
    public static string EscapeText(string? text)
    {
        // Null and empty strings pass through unchanged. Everything else is percent-encoded, so
        // UnescapeText restores the exact original.
        return string.IsNullOrEmpty(text) ? text : Uri.EscapeDataString(text);
    }

    public static string? UnescapeText(string? text)
    {
        return string.IsNullOrEmpty(text) ? text : Uri.UnescapeDataString(text);
    }

    // Serialize arbitrary data to a JToken so it can be rebuilt on load. Returns null for anything that
    // isn't a plain value or a data struct made of plain values (e.g. Unity objects), so those values are simply skipped.
    public static JToken? ToToken(object? value, int depth = 0)
    {
        if (value == null) return null;
        var type = value.GetType();
        // Enums are stored as their underlying number widened to long, and TryFromToken turns that
        // number back into the enum.
        if (type.IsEnum) return new JValue(Convert.ToInt64(value));
        if (value is string or bool) return new JValue(value);
        // NaN and infinities are dropped because JSON has no literal for them; in a list, this
        // drops the whole list.
        if (value is float f) return float.IsNaN(f) || float.IsInfinity(f) ? null : new JValue(f);
        if (value is double d) return double.IsNaN(d) || double.IsInfinity(d) ? null : new JValue(d);
        if (type.IsPrimitive) return new JValue(value);
        if (value is Vector2 v2) return new JArray(v2.x, v2.y);
        if (value is Vector3 v3) return new JArray(v3.x, v3.y, v3.z);
        if (value is Vector2Int vi2) return new JArray(vi2.x, vi2.y);
        if (value is Color c) return new JArray(c.r, c.g, c.b, c.a);
        // Checked before the depth limit, so Unity object references are skipped at any depth.
        if (value is UnityEngine.Object) return null;   // Unity objects can't be safely serialized
        if (depth >= MaxFieldDepth) return null;

        if (value is IList list)
        {
            var arr = new JArray();
            foreach (var item in list)
            {
                var jt = ToToken(item, depth + 1);
                // One element that cannot be converted fails the whole list, so the saved list is
                // never shorter or shifted against the original. Arrays take this path too, since
                // they implement IList.
                if (jt == null) return null;
                arr.Add(jt);
            }
            return arr;
        }
        // Strings were handled above, so this skips dictionaries, sets, other sequences and
        // delegates, none of which the field walk could rebuild.
        if (value is IEnumerable || typeof(Delegate).IsAssignableFrom(type)) return null;

        var obj = new JObject();
        // Only public instance fields are captured; properties and private fields are not saved.
        // Null or unconvertible fields are left out of the object, not written as null.
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            var jt = ToToken(field.GetValue(value), depth + 1);
            if (jt != null) obj[field.Name] = jt;
        }
        return obj;
    }

    // Rebuild a value of the original type from a token; returns false when it doesn't match (for example, the type changed).
    public static bool TryFromToken(JToken? token, Type type, out object? value, int depth = 0)
    {
        value = null;
        // A missing key or an explicit JSON null both report no value, which lets the caller keep
        // its default.
        if (token == null || token.Type == JTokenType.Null) return false;
        // Every conversion error, such as a token of the wrong type or a failed cast, is caught
        // below and becomes a false result.
        try
        {
            if (type.IsEnum)
            {
                value = Enum.ToObject(type, token.Value<long>());
                return true;
            }
            if (type == typeof(string) || type.IsPrimitive)
            {
                value = token.ToObject(type);
                return true;
            }
            if (token is JArray arr)
            {
                // The vector and color shapes are checked before the depth limit, matching
                // ToToken, so they load at any depth.
                if (type == typeof(Vector2) && arr.Count >= 2) { value = new Vector2(arr[0].Value<float>(), arr[1].Value<float>()); return true; }
                if (type == typeof(Vector3) && arr.Count >= 3) { value = new Vector3(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>()); return true; }
                if (type == typeof(Vector2Int) && arr.Count >= 2) { value = new Vector2Int(arr[0].Value<int>(), arr[1].Value<int>()); return true; }
                if (type == typeof(Color) && arr.Count >= 4) { value = new Color(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>(), arr[3].Value<float>()); return true; }
                if (depth >= MaxFieldDepth) return false;
                if (type.IsArray)
                {
                    var elemType = type.GetElementType();
                    var array = Array.CreateInstance(elemType!, arr.Count);
                    for (var i = 0; i < arr.Count; i++)
                    {
                        // A single bad element fails the whole array, as on the save side.
                        if (!TryFromToken(arr[i], elemType!, out var e, depth + 1)) return false;
                        array.SetValue(e, i);
                    }
                    value = array;
                    return true;
                }
                // Only List<T> is rebuilt; other IList types fall through to false.
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var elemType = type.GetGenericArguments()[0];
                    var list = (IList)Activator.CreateInstance(type)!;
                    foreach (var jv in arr)
                    {
                        if (!TryFromToken(jv, elemType, out var e, depth + 1)) return false;
                        list.Add(e);
                    }
                    value = list;
                    return true;
                }
                return false;
            }
            if (token is JObject jo && depth < MaxFieldDepth && !typeof(UnityEngine.Object).IsAssignableFrom(type))
            {
                // Types without a parameterless constructor are created uninitialized, so no
                // constructor or field initializer runs and any field absent from the token stays
                // zero or null.
                var inst = type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null
                    ? Activator.CreateInstance(type)
                    : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
                foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    // A field that is missing or no longer matches is skipped while the object as
                    // a whole still succeeds. For structs, SetValue changes the boxed copy that is
                    // returned.
                    if (TryFromToken(jo[f.Name], f.FieldType, out var fv, depth + 1)) f.SetValue(inst, fv);
                }
                value = inst;
                return true;
            }
        }
        catch (Exception) { value = null; }
        return false;
    }
}

// Optional CUCoreLib awareness: modded tiles and liquids map to content ids and back,
// and without CUCoreLib everything falls back to vanilla lookups.
internal static class InDepthSaveCompat
{
    /// <summary>
    /// The BepInEx plugin GUID that Present looks up in the chainloader's loaded plugins.
    /// </summary>
    private const string PluginGuid = "net.cucorelib";
    private static bool resolved;
    private static MethodInfo? resolvePrefab, tileTryGetDefinition, tileTryGetIndex, liquidTryGetTileId, liquidTryGetWorldByte;
    private static MethodInfo? itemGetAllCustomData, itemSetCustomData;
    private static Type? customBuildingRuntime;

    public static bool Present => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PluginGuid);

    /// <summary>
    /// resolved is set before anything else, so the lookup runs once. If CUCoreLib was absent on
    /// the first call, every method stays null for the rest of the session.
    /// </summary>
    private static void EnsureResolved()
    {
        if (resolved) return;
        resolved = true;
        if (!Present) return;
        resolvePrefab = AccessTools.Method(AccessTools.TypeByName("CUCoreLib.Helpers.CustomInstantiate"), "ResolvePrefab", new[] { typeof(string) });
        customBuildingRuntime = AccessTools.TypeByName("CUCoreLib.Helpers.CustomBuildingRuntime");
        var tileRegistry = AccessTools.TypeByName("CUCoreLib.Registries.TileRegistry");
        // Any registry type or method that cannot be found leaves its field null, and each wrapper
        // below then returns false or null.
        tileTryGetDefinition = FindOutMethod(tileRegistry, "TryGetDefinition", typeof(ushort));
        tileTryGetIndex = FindOutMethod(tileRegistry, "TryGetIndex", typeof(string));
        var liquidRegistry = AccessTools.TypeByName("CUCoreLib.Registries.LiquidTileRegistry");
        liquidTryGetTileId = FindOutMethod(liquidRegistry, "TryGetTileId", typeof(byte));
        liquidTryGetWorldByte = FindOutMethod(liquidRegistry, "TryGetWorldByte", typeof(string));
        var itemRegistry = AccessTools.TypeByName("CUCoreLib.Registries.ItemRegistry");
        itemGetAllCustomData = AccessTools.Method(itemRegistry, "GetAllCustomData", new[] { typeof(Item) });
        itemSetCustomData = AccessTools.Method(itemRegistry, "SetCustomData", new[] { typeof(Item), typeof(string), typeof(object) });
    }

    /// <summary>
    /// Selects the public static overload with exactly two parameters, where the first has the
    /// given type and the second is an out parameter, which tells TryX(key, out value) apart from
    /// other overloads of the same name.
    /// </summary>
    private static MethodInfo? FindOutMethod(Type? type, string name, Type firstParameter)
    {
        return type?.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m =>
        {
            if (m.Name != name) return false;
            var p = m.GetParameters();
            return p.Length == 2 && p[0].ParameterType == firstParameter && p[1].IsOut;
        });
    }

    private static bool TryInvokeOut(MethodInfo? method, object key, out object? result)
    {
        result = null;
        if (method == null) return false;
        try
        {
            // Reflection writes the out argument back into args[1]. A true result that comes with
            // a null out value still counts as failure.
            var args = new[] { key, null };
            if ((bool)method.Invoke(null, args)) { result = args[1]; return result != null; }
        }
        catch (Exception) { }
        return false;
    }

    // Prefabs resolve from vanilla Resources (then the Special/ folder) first, then via CUCoreLib.
    public static GameObject? LoadPrefab(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // Looks at the plain path first, then the Special/ folder, and only then asks CUCoreLib,
        // so vanilla ids never reach the plugin.
        var vanilla = Resources.Load<GameObject>(id) ?? Resources.Load<GameObject>("Special/" + id);
        if (vanilla != null) return vanilla;
        EnsureResolved();
        if (resolvePrefab == null) return null;
        try { return resolvePrefab.Invoke(null, new object[] { id }) as GameObject; }
        catch (Exception) { return null; }
    }

    // True for CUCoreLib-instantiated (modded) buildings.
    public static bool IsCustomBuilding(GameObject gameObject)
    {
        EnsureResolved();
        // Finds the component by the runtime type resolved through reflection; without CUCoreLib,
        // every object reports false.
        return customBuildingRuntime != null && gameObject.GetComponent(customBuildingRuntime) != null;
    }

    public static bool TryGetTileId(ushort index, out string? id)
    {
        id = null;
        EnsureResolved();
        if (!TryInvokeOut(tileTryGetDefinition, index, out var def)) return false;
        // The definition object is read through Traverse, and a missing or empty ID field counts
        // as not found.
        id = Traverse.Create(def).Field("ID").GetValue<string>();
        return !string.IsNullOrEmpty(id);
    }

    public static bool TryGetTileIndex(string? id, out ushort index)
    {
        index = 0;
        EnsureResolved();
        if (!TryInvokeOut(tileTryGetIndex, id!, out var result)) return false;
        // Unboxing to ushort requires the out value to be exactly a ushort; anything else throws
        // an InvalidCastException here.
        index = (ushort)result!;
        return true;
    }

    public static bool TryGetLiquidId(byte worldByte, out string? id)
    {
        id = null;
        EnsureResolved();
        if (!TryInvokeOut(liquidTryGetTileId, worldByte, out var result)) return false;
        id = result as string;
        return !string.IsNullOrEmpty(id);
    }

    public static bool TryGetLiquidByte(string? id, out byte worldByte)
    {
        worldByte = 0;
        EnsureResolved();
        if (!TryInvokeOut(liquidTryGetWorldByte, id!, out var result)) return false;
        // The out value must likewise be a boxed byte.
        worldByte = (byte)result!;
        return true;
    }

    // CUCoreLib items keep their data in a side table; round-trip its plain values.
    public static JObject? CaptureCustomData(Item item)
    {
        EnsureResolved();
        if (itemGetAllCustomData == null) return null;
        try
        {
            // A result that cannot be enumerated is treated as having no custom data.
            if (itemGetAllCustomData.Invoke(null, new object[] { item }) is not IEnumerable entries) return null;
            var data = new JObject();
            foreach (var entry in entries)
            {
                // Each entry's Key and Value properties are read by name, so any pair-like entry
                // type works.
                var trav = Traverse.Create(entry);
                var key = trav.Property("Key").GetValue<string>();
                var value = trav.Property("Value").GetValue();
                // Only strings, bools and primitives are kept; other values are left out without
                // any error.
                if (!string.IsNullOrEmpty(key) && value != null && (value is string or bool || value.GetType().IsPrimitive))
                    data[key] = new JValue(value);
            }
            // Returns null rather than an empty object, so callers can leave the field out of the
            // save.
            return data.Count > 0 ? data : null;
        }
        catch (Exception) { return null; }
    }

    public static void ApplyCustomData(Item item, JObject? data)
    {
        EnsureResolved();
        if (itemSetCustomData == null || data == null) return;
        foreach (var prop in data.Properties())
        {
            // Each key is applied on its own, so one failure does not stop the rest. A value that
            // is not a plain JValue is passed as null.
            try { itemSetCustomData.Invoke(null, new object[] { item, prop.Name, (prop.Value as JValue)?.Value }); }
            catch (Exception) { }
        }
    }
}

// Marks an object that carries InDepth save state under a key.
internal class InDepthSaveTag : MonoBehaviour
{
    /// <summary>
    /// The key under which this object's saved state is stored.
    /// </summary>
    public string key;
}
