/*
 * Drives a Discord Rich Presence display from the player's in-game condition. A MonoBehaviour
 * singleton creates a DiscordRpcClient on Start, pumps its callbacks four times a second from
 * Update, and rebuilds the presence every five seconds. Each rebuild gathers world and body data
 * into a DiscordPresenceContext and fills a case-insensitive table of named rule values. It also
 * picks a priority-ordered status line through LargestDanger. DiscordPresenceSettings.Render turns
 * the context into text, while this class chooses image keys and sends the result. A failed client
 * start stops all later presence sends.
 */
using BepInEx;
using BepInEx.Configuration;
using DiscordRPC;
using DiscordRPC.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QoL_Unknown;
/// <summary>
/// Meant to run as a single component: Awake and Initialize both publish it through Instance, and
/// OnDestroy releases the client.
/// </summary>
public class DiscordManager : MonoBehaviour
{
    /// <summary>
    /// Static handle to the live component. Awake sets it, or Initialize does if it is still null,
    /// and nothing in this class clears it.
    /// </summary>
    public static DiscordManager Instance { get; private set; }

    /// <summary>
    /// Created in Initialize. Update, UpdatePresence and OnDestroy each check it for null and
    /// IsInitialized before use.
    /// </summary>
    private DiscordRpcClient client;
    /// <summary>
    /// Seconds since the last presence rebuild. Update resets it to zero rather than subtracting
    /// the interval, so leftover time past 5 s is dropped.
    /// </summary>
    private float updateTimer = 0f;
    /// <summary>
    /// Seconds since the last client.Invoke, reset to zero the same way. The real period is
    /// therefore at least 0.25 s, and a little longer at low frame rates.
    /// </summary>
    private float invokeTimer = 0f;
    private const float UpdateInterval = 5f;
    private const float InvokeInterval = 0.25f; // 4 times a second to call client.Invoke()

    /// <summary>
    /// Nothing in this class clears it, so after a failed start every UpdatePresence call returns
    /// at once, even if Initialize is called again.
    /// </summary>
    private bool suppressPresenceUpdates = false; // set once initialization has failed

    /// <summary>
    /// Recorded in Initialize and sent as Timestamps.Start on every update, so the elapsed timer
    /// counts from client start, not from entering a world.
    /// </summary>
    private DateTime sessionStartTime;

    private void Awake()
    {
        // Only keep one instance
        if (Instance != null && Instance != this)
        {
            // Destroy(this) removes only this component and leaves its GameObject alive; the
            // earlier instance stays the one reachable through Instance.
            Destroy(this);
            return;
        }
        Instance = this;
    }
    private void OnEnable()
    {
    }

    private void OnDisable()
    {
    }

    private void Start()
    {
        Initialize();
    }

    /// <summary>
    /// Public so it can be called directly; each call re-records the session time and builds a
    /// fresh client.
    /// </summary>
    public void Initialize()
    {
        try
        {
            // Covers a call made before Awake assigned the singleton.
            if (Instance == null)
            {
                Instance = this;
            }

            sessionStartTime = DateTime.UtcNow;

            client = new DiscordRpcClient("YOUR_DISCORD_APPLICATION_ID");
            // Library logging is silenced, so client errors reach the Unity log only through the
            // OnError handler below.
            client.Logger = new NullLogger();

            // Errors raised here are logged but do not set suppressPresenceUpdates, so later
            // updates are still attempted.
            client.OnError += (sender, e) =>
            {
                Debug.LogError("Discord RPC Error: " + e.Message);
            };

            // With MaxAttempts at 1, the loop calls client.Initialize exactly once. Raising the
            // constant retries immediately, with no delay between attempts.
            const int MaxAttempts = 1;
            bool isInitialized = false;
            int attempt = 0;
            while (!isInitialized && attempt < MaxAttempts)
            {
                isInitialized = client.Initialize();
                attempt++;
            }
            if (!isInitialized)
            {
                // A client that did not start disables presence for the rest of this component's
                // life. UpdatePresence tests this flag before anything else.
                suppressPresenceUpdates = true;
                return;
            }

            // Small safety: process a few times at start
            for (int i = 0; i < 10; i++)
                client.Invoke();

            // Sends the first presence right away instead of waiting out the five-second timer in
            // Update.
            UpdatePresence();
        }
        catch (Exception ex)
        {
            // Any exception during setup, including one from the client constructor, is logged
            // with its stack trace and then disables later presence sends.
            Debug.LogError("Exception during dsc initialization: " + ex.Message + "\n" + ex.StackTrace);
            suppressPresenceUpdates = true;
        }
    }

    /// <summary>
    /// Runs two independent timers each frame: a fast one that pumps the client, and a slow one
    /// that rebuilds and sends the presence.
    /// </summary>
    private void Update()
    {
        // Tick the RPC client frequently but not every frame
        if (client != null && client.IsInitialized)
        {
            // Unscaled time keeps both timers running even when Time.timeScale is 0.
            invokeTimer += Time.unscaledDeltaTime;
            if (invokeTimer >= InvokeInterval)
            {
                invokeTimer = 0f;
                // A throw from Invoke is logged and swallowed, so the presence timer below still
                // advances this frame.
                try
                {
                    client.Invoke(); // triggers callbacks, state updates, etc.
                }
                catch (Exception ex)
                {
                    Debug.LogError("Error invoking client: " + ex.Message);
                }
            }
        }

        // Advances even when the client is missing or failed. UpdatePresence then returns early,
        // so the cost is one flag check every five seconds.
        updateTimer += Time.unscaledDeltaTime;
        if (updateTimer >= UpdateInterval)
        {
            updateTimer = 0f;
            UpdatePresence();
        }
    }

    /// <summary>
    /// Maps limb GameObject names, as read from Limb.name, to the text used in fracture, shrapnel
    /// and dislocation messages. Lookup is exact and case-sensitive, and any unlisted name is shown
    /// unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> limbNameMap = new Dictionary<string, string>
    {
        { "Head",      "head" },           // head
        { "UpTorso",   "thorax" },         // chest
        { "DownTorso", "abdomen" },        // guts
        { "UpArmF",    "upper right arm" },// right upper arm
        { "DownArmF",  "right forearm" },  // right forearm
        { "HandF",     "right hand" },     // right hand
        { "UpArmB",    "upper left arm" }, // left upper arm
        { "DownArmB",  "left forearm" },   // left forearm
        { "HandB",     "left hand" },      // left hand
        { "ThighF",    "right thigh" },    // right thigh
        { "CrusF",     "right shins" },    // right shin
        { "FootF",     "right foot" },     // right foot
        { "ThighB",    "left thigh" },     // left thigh
        { "CrusB",     "left shins" },     // left shin
        { "FootB",     "left foot" }       // left foot
    };

    // Converts limb gameobject name to a more user-friendly form. Returns the given id if there was no match.
    public static string LimbToName(string id)
    {
        // For example, "UpArmF" gives "upper right arm", while "uparmF" or a name with a suffix
        // falls through to the return below.
        if (limbNameMap.TryGetValue(id, out string result))
        {
            return result;
        }

        return id;
    }

    /// <summary>
    /// Returns the value of the first listed field that exists on the body's runtime type and holds
    /// a float, double or int. Names are tried in order, so one call covers several possible field
    /// names. Only fields are searched, not properties, and a field of any other type is skipped. A
    /// null body, an empty name list or no usable match returns fallbackValue. For example, (body,
    /// 100f, "oxygenAmount", "bloodOxygen") reads bloodOxygen only when oxygenAmount is absent or
    /// not numeric.
    /// </summary>
    internal static float GetBodyFloatCompat(Body body, float fallbackValue, params string[] fieldNames)
    {
        if (body == null || fieldNames == null || fieldNames.Length == 0)
        {
            return fallbackValue;
        }

        Type bodyType = body.GetType();
        for (int i = 0; i < fieldNames.Length; i++)
        {
            string fieldName = fieldNames[i];
            if (string.IsNullOrEmpty(fieldName))
            {
                continue;
            }

            FieldInfo field = GetCachedBodyField(bodyType, fieldName);
            if (field == null)
            {
                continue;
            }

            object value = field.GetValue(body);
            if (value is float)
            {
                return (float)value;
            }
            if (value is double)
            {
                return (float)(double)value;
            }
            if (value is int)
            {
                return (int)value;
            }
        }

        return fallbackValue;
    }

    /// <summary>
    /// Works like GetBodyFloatCompat but for flags. It also tries a readable property of the same
    /// name when the field is missing or holds neither bool nor int. An int counts as true when it
    /// is non-zero, so a field holding 2 yields true.
    /// </summary>
    internal static bool GetBodyBoolCompat(Body body, bool fallbackValue, params string[] fieldNames)
    {
        if (body == null || fieldNames == null || fieldNames.Length == 0)
        {
            return fallbackValue;
        }

        Type bodyType = body.GetType();
        for (int i = 0; i < fieldNames.Length; i++)
        {
            string fieldName = fieldNames[i];
            if (string.IsNullOrEmpty(fieldName))
            {
                continue;
            }

            FieldInfo field = GetCachedBodyField(bodyType, fieldName);
            if (field != null)
            {
                object value = field.GetValue(body);
                if (value is bool)
                {
                    return (bool)value;
                }
                if (value is int)
                {
                    return (int)value != 0;
                }
            }

            // Reached both when no field exists and when the field held some other type.
            PropertyInfo property = GetCachedBodyProperty(bodyType, fieldName);
            if (property == null || !property.CanRead)
            {
                continue;
            }

            object propertyValue = property.GetValue(body, null);
            if (propertyValue is bool)
            {
                return (bool)propertyValue;
            }
            if (propertyValue is int)
            {
                return (int)propertyValue != 0;
            }
        }

        return fallbackValue;
    }

    /// <summary>
    /// Per-type caches of reflection lookups, keyed by the body's runtime type and then by member
    /// name. Failed lookups are stored as null too, so an absent name is searched for only once per
    /// type.
    /// </summary>
    private static readonly Dictionary<Type, Dictionary<string, FieldInfo>> BodyFieldCache = new Dictionary<Type, Dictionary<string, FieldInfo>>();
    private static readonly Dictionary<Type, Dictionary<string, PropertyInfo>> BodyPropertyCache = new Dictionary<Type, Dictionary<string, PropertyInfo>>();

    /// <summary>
    /// Looks up an instance field of any visibility by exact, case-sensitive name, and caches the
    /// result whether or not a field was found.
    /// </summary>
    private static FieldInfo GetCachedBodyField(Type bodyType, string fieldName)
    {
        if (!BodyFieldCache.TryGetValue(bodyType, out Dictionary<string, FieldInfo> fields))
        {
            fields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
            BodyFieldCache[bodyType] = fields;
        }

        if (!fields.TryGetValue(fieldName, out FieldInfo field))
        {
            field = bodyType.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Storing a null result here is what stops repeated searches for names the type lacks.
            fields[fieldName] = field;
        }

        return field;
    }

    /// <summary>
    /// Uses the same caching scheme as GetCachedBodyField, applied to properties.
    /// </summary>
    private static PropertyInfo GetCachedBodyProperty(Type bodyType, string propertyName)
    {
        if (!BodyPropertyCache.TryGetValue(bodyType, out Dictionary<string, PropertyInfo> properties))
        {
            properties = new Dictionary<string, PropertyInfo>(StringComparer.Ordinal);
            BodyPropertyCache[bodyType] = properties;
        }

        if (!properties.TryGetValue(propertyName, out PropertyInfo property))
        {
            property = bodyType.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            properties[propertyName] = property;
        }

        return property;
    }

    /// <summary>
    /// Picks one status line by testing conditions in a fixed priority order and returning the
    /// first that matches, so life-threatening states hide milder ones. The order of the if blocks
    /// is the priority, and moving one changes which message wins when several apply. Vital signs
    /// come through the reflection helpers, with defaults of 100 oxygen, 120 pressure and 70 heart
    /// rate when the fields are absent. Everything else is read straight from Body, so body must be
    /// non-null.
    /// </summary>
    public static string LargestDanger(Body body)
    {
        float oxygen = GetBodyFloatCompat(body, 100f, "oxygenAmount", "bloodOxygen");
        float blood = GetBodyFloatCompat(body, 100f, "bloodAmount", "bloodVolume");
        float bloodPressure = GetBodyFloatCompat(body, 120f, "bloodPressure");
        float fibrillationProgress = GetBodyFloatCompat(body, 0f, "fibrillationProgress");
        bool fibrillationRising = GetBodyBoolCompat(body, false, "fibrillationRising");
        float strokeAmount = GetBodyFloatCompat(body, 0f, "strokeAmount");
        float heartRate = GetBodyFloatCompat(body, 70f, "heartRate");
        // A heart rate under 20 counts as arrest even without an inCardiacArrest member. With the
        // 70 default, a body lacking heartRate never triggers arrest this way.
        bool inCardiacArrest = GetBodyBoolCompat(body, false, "inCardiacArrest") || heartRate < 20f;

        // Brain health below 20 outranks everything, arrest included. For example, 12.4 renders as
        // "Comatose! 12% brain health.".
        if (body.brainHealth < 20f)
        {
            return $"Comatose! {body.brainHealth:0}% brain health.";
        }
        if (inCardiacArrest)
        {
            return "Cardiac arrest. No pulse detected.";
        }
        if (fibrillationProgress > 80f)
        {
            return $"Fibrillation crisis! {fibrillationProgress:0}% severity.";
        }
        // Reached only when progress is 80 or less, so this covers a rising value above 45 and up
        // to 80.
        if (fibrillationRising && fibrillationProgress > 45f)
        {
            return $"Fibrillation worsening... ({fibrillationProgress:0}% severity).";
        }
        // Skipped entirely when the static WorldGeneration.unchipped is set.
        if (!WorldGeneration.unchipped && strokeAmount > 35f)
        {
            return $"Experiencing a stroke. ({strokeAmount:0}% severity).";
        }
        if (oxygen <= 5f)
        {
            return $"Cardiac Arrest!! {body.brainHealth:0}% brain health.";
        }
        // The pressure checks run from most to least severe, so each reading gets one message. For
        // example, 55 gives profound hypotension, 70 hypotension, 170 severe hypertension and 190
        // a crisis; readings from 75 to 160 fall through.
        if (bloodPressure < 60f)
        {
            return $"Profound hypotension! {bloodPressure:0} mmHg.";
        }
        if (bloodPressure < 75f)
        {
            return $"Hypotensive! {bloodPressure:0} mmHg.";
        }
        if (bloodPressure > 180f)
        {
            return $"Hypertensive crisis! {bloodPressure:0} mmHg.";
        }
        if (bloodPressure > 160f)
        {
            return $"Severe hypertension! {bloodPressure:0} mmHg.";
        }

        // The bleed speed is converted by bloodToLiters and multiplied by 60, which is the figure
        // shown as L/m. A converted 0.006 gives 0.36, which passes the 0.3 bleeding-out test. The
        // milder bleeding message further down reuses this value.
        float bleedingLPM = body.bloodToLiters(body.totalBleedSpeed) * 60f;

        if (bleedingLPM > 0.3f)
        {
            return $"Bleeding Out!! {bleedingLPM:0.00}L/m bleed rate.";
        }
        if (body.inWater && oxygen < 30f)
        {
            return $"Drowning!! {oxygen:0}% oxygen remaining.";
        }
        // limbs[0] is treated as the thorax here and in PopulateBodyRuleValues. An empty limb
        // array skips this check.
        if (body.limbs.Length != 0 && body.limbs[0].muscleHealth < 4f)
        {
            return $"Lung failure! {body.limbs[0].muscleHealth:0} thorax health.";
        }
        // Any horrified level above zero wins over all remaining conditions.
        if (body.horrifiedLevel > 0f)
        {
            return $"RUNNING FROM AN ELDER THORNBACK!!";
        }
        // Returns before every check below when unchipped, so blood, sepsis, temperature, hunger,
        // pain and limb messages never appear in that mode.
        if (WorldGeneration.unchipped)
        {
            return "Chipless. Status unknown.";
        }
        // blood falls back to 100 when neither member exists. It is formatted with two decimals
        // and labelled in litres.
        if (blood < 30f)
        {
            return $"Hypovolemic! {blood:F2}L blood amount.";
        }
        if (body.septicShock > 52.5f)
        {
            return $"In septic shock! {body.septicShock:0}% severity.";
        }
        if (body.radiationSickness > 70f)
        {
            return $"Irradiated! {body.radiationSickness:0}% severity.";
        }
        if (body.temperature < 28f && body.consciousness < 30f)
        {
            return $"Hypothermic! {body.temperature:F1}C body temp.";
        }
        if (body.temperature > 41.5f)
        {
            return $"Heatstroke! {body.temperature:F1}C body temp.";
        }
        // Starvation is reported only while the thorax is also weak. Negative hunger on its own
        // falls through to the "Near-starving" descriptor near the end.
        if (body.hunger < 0f && body.limbs.Length != 0 && body.limbs[0].muscleHealth < 25f)
        {
            return $"Starving! {body.hunger:0}% fullness.";
        }
        if (body.thirst < 0f && oxygen < 60f)
        {
            return $"Dessicated! {body.thirst:0}% thirst.";
        }

        // Rounded once so the shock and pain thresholds compare whole numbers. 96.6 rounds to 97
        // and counts as shock; 96.4 rounds to 96 and does not.
        int painInt = Mathf.RoundToInt(body.averagePain);

        if (painInt > 96)
        {
            return $"In shock from {painInt}% pain!";
        }
        // The first operand guards against a missing mindWipe before its active flag is read.
        if (body.mindWipe && body.mindWipe.active)
        {
            return " .. Hollow .. ";
        }

        // Check actual limb statuses for accuracy
        string brokenLimb = null;
        string fragmentedLimb = null;
        string dislocatedLimb = null;
        int infectedLimbCount = 0;
        int maxInfection = 0;
        
        // One pass records the first broken, fragmented and dislocated limb in array order. It
        // also counts limbs with infection above 10 and tracks the highest rounded value. Later
        // limbs with the same problem are not named.
        for (int i = 0; i < body.limbs.Length; i++)
        {
            Limb limb = body.limbs[i];
            
            if (brokenLimb == null && limb.broken)
            {
                brokenLimb = limb.name;
            }
            if (fragmentedLimb == null && limb.hasShrapnel)
            {
                fragmentedLimb = limb.name;
            }
            if (dislocatedLimb == null && limb.dislocated)
            {
                dislocatedLimb = limb.name;
            }
            if (limb.infectionAmount > 10f)
            {
                infectedLimbCount++;
                int limbInfection = Mathf.RoundToInt(limb.infectionAmount);
                if (limbInfection > maxInfection)
                {
                    maxInfection = limbInfection;
                }
            }
        }
        
        if (brokenLimb != null)
        {
            return "Healing a " + LimbToName(brokenLimb) + " fracture...";
        }
        // Bleeding above 0.3 L/m already returned earlier, so this covers any rate just above zero
        // up to 0.3. It ranks below a fracture.
        if (bleedingLPM > 0f)
        {
            return $"Treating {bleedingLPM:0.00}L/m of bleeding...";
        }
        if (fragmentedLimb != null)
        {
            return "Removing shrapnel from the " + LimbToName(fragmentedLimb) + "...";
        }
        if (dislocatedLimb != null)
        {
            return "Tending a " + LimbToName(dislocatedLimb) + " dislocation...";
        }
        // The tiers are under 60 Severe, 60 to under 90 Moderate, and 90 to under 95 Minor. Brain
        // health under 20 never reaches here.
        if (body.brainHealth < 95f)
        {
            string brainSeverity = body.brainHealth < 60f ? "Severe" : (body.brainHealth < 90f ? "Moderate" : "Minor");
            return $"{brainSeverity} brain damage! ({body.brainHealth:0}% brain health)";
        }
        if (body.energy < 10f)
        {
            return $"Taking a nap... {body.energy:0}% energy..";
        }
        if (painInt > 50)
        {
            return $"In {painInt}% pain. Ouch!";
        }
        if (body.sicknessAmount > 35f)
        {
            string sicknessSeverity = body.sicknessAmount > 70f ? "extremely" : (body.sicknessAmount > 50f ? "very" : "a bit");
            return $"Feeling {sicknessSeverity} sick. ({Mathf.RoundToInt(body.sicknessAmount)}% sickness)";
        }
        // Limbs at 10 or less are not counted, and the worst rounded value must exceed 30. With
        // two limbs at 35 and 72 the text reads "2 limbs are severely infected! (72% infection)".
        if (maxInfection > 30)
        {
            string subject = (infectedLimbCount > 1 ? $"{infectedLimbCount} limbs" : "A limb");
            string verb = infectedLimbCount > 1 ? "are" : "is";
            string infectionSeverity = maxInfection > 70 ? "severely" : (maxInfection > 40 ? "badly" : "mildly");
            return $"{subject} {verb} {infectionSeverity} infected! ({maxInfection}% infection)";
        }
        if (body.stamina < 40f)
        {
            return $"{body.stamina:0}% exhausted... phew..";
        }
        if (body.totalHappiness < -5f)
        {
            string descriptor = body.totalHappiness < -80f ? "suicidal" : (body.totalHappiness < -50f ? "depressed" : "down");
            return $"Feeling {descriptor}... ({body.totalHappiness:F1} happiness)";
        }
        // The hunger and thirst tiers match the descriptor rule values built in
        // PopulateBodyRuleValues. Changing one set without the other makes rule-built text
        // disagree with this text.
        if (body.hunger < 66f)
        {
            string hungerDescriptor = body.hunger < 20f ? "Near-starving" : (body.hunger < 50f ? "Feeling hungry" : "Feeling peckish");
            return $"{hungerDescriptor}.. ({body.hunger:0} hunger)";
        }
        if (body.thirst < 66f)
        {
            string thirstDescriptor = body.thirst < 15f ? "Parched of water!" : (body.thirst < 40f ? "Feeling very thirsty" : "Feeling a bit thirsty");
            return $"{thirstDescriptor}.. ({body.thirst:0} thirst)";
        }

        // Reached when nothing above applied. Happiness 85 with hunger 90 yields "Feeling ecstatic
        // and well-fed. (85.0 happiness)".
        string happinessDescriptor = body.happiness > 80f ? "ecstatic" : (body.happiness > 50f ? "happy" : "content");
        string fullnessDescriptor = body.hunger > 80f ? " and well-fed." : (body.hunger > 50f ? " and satisfied." : ".");
        return $"Feeling {happinessDescriptor}{fullnessDescriptor} ({body.happiness:F1} happiness)";
    }

    /// <summary>
    /// Builds the context, has DiscordPresenceSettings.Render turn it into text, then fills in the
    /// images and sends the result. Any exception is logged and swallowed, so that update is
    /// skipped and the timer in Update keeps running.
    /// </summary>
    public void UpdatePresence()
    {
        if (suppressPresenceUpdates)
        {
            return;
        }

        if (client == null || !client.IsInitialized)
        {
            return;
        }

        try
        {
            DiscordPresenceContext presenceContext = BuildPresenceContext();
            DiscordPresencePreview preview = DiscordPresenceSettings.Render(presenceContext);
            // Each update builds a fresh RichPresence. The large image key is fixed, and the small
            // key starts as "1", which the menu and tutorial keep.
            RichPresence rp = new RichPresence
            {
                Timestamps = new Timestamps
                {
                    Start = sessionStartTime
                },
                Assets = new Assets
                {
                    LargeImageKey = "cover",
                    SmallImageKey = "1"
                }
            };

            // Details and State are copied even when empty. The image texts below are assigned
            // only when Render produced non-blank text.
            rp.Details = preview.Details;
            rp.State = preview.State;

            if (!string.IsNullOrWhiteSpace(preview.LargeImageText))
            {
                rp.Assets.LargeImageText = preview.LargeImageText;
            }

            if (presenceContext.InWorld && !presenceContext.IsTutorial)
            {
                // The biome index picks the small image. A negative index is clamped to 0 and
                // shows "1", and indexes 0 to 4 map to "1" through "5". From 5 on, index % 5 + 2
                // cycles "2" to "6": 5 gives "2", 9 gives "6", and 10 gives "2" again.
                int clampedDepth = presenceContext.BiomeDepth < 0 ? 0 : presenceContext.BiomeDepth;
                rp.Assets.SmallImageKey = clampedDepth < 5
                    ? $"{clampedDepth + 1}"   // 1..5 for the first five biomes
                    : $"{(clampedDepth % 5) + 2}"; // 2..6 repeating
            }

            if (!string.IsNullOrWhiteSpace(preview.SmallImageText))
            {
                rp.Assets.SmallImageText = preview.SmallImageText;
            }

            client.SetPresence(rp);
        }
        catch (Exception exception)
        {
            Debug.LogError($"[DiscordManager] UpdatePresence failed: {exception}");
        }
    }

    /// <summary>
    /// Fills a context in stages: main-menu defaults first, then either a tutorial variant or a
    /// descent variant for a normal run. The Default fields hold built-in text for Render.
    /// PopulateBaseRuleValues runs again after the fields it copies change, and AddRuleValue
    /// overwrites by key, so the last call's values are the ones kept.
    /// </summary>
    internal static DiscordPresenceContext BuildPresenceContext()
    {
        WorldGeneration world = WorldGeneration.world;
        // The body is read through PlayerCamera.main, so with no main camera the context stays in
        // menu mode.
        Body body = PlayerCamera.main?.body;

        // InWorld needs a world object, a body and worldExists together; a blank last sentence
        // becomes "...".
        DiscordPresenceContext context = new DiscordPresenceContext
        {
            InWorld = world != null && body != null && world.worldExists,
            LayerName = "Depth: Unknown..",
            LastSpeech = string.IsNullOrWhiteSpace(DiscordRPCHelper.LastSpokenSentence) ? "..." : DiscordRPCHelper.LastSpokenSentence
        };
        context.Mode = "In the Main Menu";
        context.Status = "Preparing to descend...";
        context.DefaultDetails = context.Mode;
        context.DefaultState = context.Status;
        context.DefaultLargeImageText = string.Empty;
        context.DefaultSmallImageText = string.Empty;
        // Case-insensitive keys let a lookup for "depth" find "Depth".
        context.RuleValues = new Dictionary<string, DiscordPresenceRuleValue>(StringComparer.OrdinalIgnoreCase);

        PopulateBaseRuleValues(context);

        // Menu state returns here with only the base rule values; body values are never added.
        if (!context.InWorld)
        {
            return context;
        }

        context.IsTutorial = IsTutorialRun(world);
        context.Alive = body.alive;
        context.Health = body.brainHealth;
        context.Hunger = body.hunger;
        context.Thirst = body.thirst;
        context.Happiness = body.happiness;
        context.Death = string.Empty;

        // Refreshes InTutorial and Alive, which held their initial values when the first call
        // stored them.
        PopulateBaseRuleValues(context);
        PopulateBodyRuleValues(context, body);

        if (context.IsTutorial)
        {
            context.TutorialCourse = BuildTutorialState();
            context.Mode = body.alive ? context.TutorialCourse : "Deceased (Tutorial)";
            context.Status = body.alive ? LargestDanger(body) : "Died in tutorial";
            context.Death = body.alive ? string.Empty : "Died in tutorial";
            context.LayerName = "Tutorial";
            context.DefaultDetails = context.Mode;
            context.DefaultState = context.Status;
            context.DefaultSmallImageText = "Tutorial";
            return context;
        }

        // A null title array, an index outside it, or an empty title keeps the "Depth: Unknown.."
        // label.
        int biomeIndex = world.biomeDepth;
        string layerName = "Depth: Unknown..";
        if (world.biomeTitles != null && biomeIndex >= 0 && biomeIndex < world.biomeTitles.Length)
        {
            string resolvedBiomeName = world.biomeTitles[biomeIndex];
            if (!string.IsNullOrEmpty(resolvedBiomeName))
            {
                layerName = resolvedBiomeName;
            }
        }

        // Total depth in metres, rounded to an int (1234.6 becomes 1235), is used in both the
        // alive and dead texts.
        int depth = Mathf.RoundToInt(world.PlayerTotalDepthMeters());
        string deathDescription = $"Died at {depth}m";

        context.Depth = depth;
        context.BiomeDepth = biomeIndex;
        context.LayerName = layerName;
        context.Mode = body.alive ? $"Descending the {layerName} ({depth}m)" : $"Deceased ({layerName})";
        context.Status = body.alive ? LargestDanger(body) : deathDescription;
        context.Death = body.alive ? string.Empty : deathDescription;
        context.DefaultDetails = context.Mode;
        context.DefaultState = context.Status;
        // The large image tooltip quotes the player's last speech, and the small one names the
        // layer.
        context.DefaultLargeImageText = $"\"{context.LastSpeech}\"";
        context.DefaultSmallImageText = layerName;

        // This third call stores the Depth and BiomeDepth just assigned. Tutorial runs returned
        // earlier and keep the values from the second call.
        PopulateBaseRuleValues(context);

        return context;
    }

    private static bool IsTutorialRun(WorldGeneration world)
    {
        return world != null && world.worldExists && world.biomeOverride == WorldGeneration.OverrideSceneType.Tutorial;
    }

    /// <summary>
    /// Turns the active course's LocaleName into a phrase. The name is lower-cased first, so
    /// matching ignores case, and a missing handler, course or name yields "In the tutorial".
    /// </summary>
    private static string BuildTutorialState()
    {
        TutorialHandler handler = TutorialHandler.main;
        TutorialCourse course = handler != null ? handler.activeCourse : null;
        string moduleName = (course != null ? course.LocaleName() : null) ?? string.Empty;

        switch (moduleName.ToLowerInvariant())
        {
            case "sandbox":
                return "In the sandbox";
            case "craftingcourse":
                return "Currently attempting the crafting course";
            case "firstaidcourse":
                return "Currently attempting the first aid course";
            case "basicscourse":
                return "Currently attempting the basics course";
            case "escapecourse":
                return "Being tranquilized.!";
            default:
                return "In the tutorial";
        }
    }

    /// <summary>
    /// The three overloads wrap a number, flag or text in a DiscordPresenceRuleValue. The indexer
    /// replaces any earlier entry with the same name, which the repeated populate calls rely on.
    /// Int values such as Depth widen to this double overload. A missing table is created with the
    /// same case-insensitive comparer BuildPresenceContext uses.
    /// </summary>
    private static void AddRuleValue(DiscordPresenceContext context, string name, double value)
    {
        if (context.RuleValues == null)
        {
            context.RuleValues = new Dictionary<string, DiscordPresenceRuleValue>(StringComparer.OrdinalIgnoreCase);
        }

        context.RuleValues[name] = DiscordPresenceRuleValue.FromNumber(value);
    }

    private static void AddRuleValue(DiscordPresenceContext context, string name, bool value)
    {
        if (context.RuleValues == null)
        {
            context.RuleValues = new Dictionary<string, DiscordPresenceRuleValue>(StringComparer.OrdinalIgnoreCase);
        }

        context.RuleValues[name] = DiscordPresenceRuleValue.FromBoolean(value);
    }

    private static void AddRuleValue(DiscordPresenceContext context, string name, string value)
    {
        if (context.RuleValues == null)
        {
            context.RuleValues = new Dictionary<string, DiscordPresenceRuleValue>(StringComparer.OrdinalIgnoreCase);
        }

        context.RuleValues[name] = DiscordPresenceRuleValue.FromString(value);
    }

    /// <summary>
    /// Stores world-level flags and depths from the context's current fields, so callers re-run it
    /// after those fields change. Unchipped reads the world's unchippedMode, not the static
    /// WorldGeneration.unchipped that LargestDanger checks.
    /// </summary>
    private static void PopulateBaseRuleValues(DiscordPresenceContext context)
    {
        AddRuleValue(context, "InWorld", context.InWorld);
        AddRuleValue(context, "InTutorial", context.IsTutorial);
        AddRuleValue(context, "Alive", context.Alive);
        AddRuleValue(context, "Depth", context.Depth);
        AddRuleValue(context, "BiomeDepth", context.BiomeDepth);
        AddRuleValue(context, "Unchipped", WorldGeneration.world != null && WorldGeneration.world.unchippedMode);
    }

    /// <summary>
    /// Publishes body readings and derived flags as named rule values, using the same inputs and
    /// thresholds as LargestDanger so a rule can test any condition it checks. It tolerates a null
    /// limbs array and null limbs. thoraxMuscleHealth defaults to 100 when no first limb exists.
    /// </summary>
    private static void PopulateBodyRuleValues(DiscordPresenceContext context, Body body)
    {
        if (body == null)
        {
            return;
        }

        float oxygen = GetBodyFloatCompat(body, 100f, "oxygenAmount", "bloodOxygen");
        float blood = GetBodyFloatCompat(body, 100f, "bloodAmount", "bloodVolume");
        float bloodPressure = GetBodyFloatCompat(body, 120f, "bloodPressure");
        float fibrillationProgress = GetBodyFloatCompat(body, 0f, "fibrillationProgress");
        bool fibrillationRising = GetBodyBoolCompat(body, false, "fibrillationRising");
        float strokeAmount = GetBodyFloatCompat(body, 0f, "strokeAmount");
        float heartRate = GetBodyFloatCompat(body, 70f, "heartRate");
        bool inCardiacArrest = GetBodyBoolCompat(body, false, "inCardiacArrest") || heartRate < 20f;
        bool fibrillationWorsening = fibrillationRising && fibrillationProgress > 45f;
        float bleedingLPM = body.bloodToLiters(body.totalBleedSpeed) * 60f;
        float thoraxMuscleHealth = body.limbs != null && body.limbs.Length > 0 && body.limbs[0] != null ? body.limbs[0].muscleHealth : 100f;
        bool mindWipeActive = body.mindWipe && body.mindWipe.active;
        // Off in unchipped mode, like LargestDanger's stroke guard, but read from
        // world.unchippedMode.
        bool strokeRisk = !(WorldGeneration.world != null && WorldGeneration.world.unchippedMode) && strokeAmount > 35f;
        bool bleedingOut = bleedingLPM > 0.3f;
        bool drowning = body.inWater && oxygen < 30f;
        bool hypothermicUnconscious = body.temperature < 28f && body.consciousness < 30f;
        // Unlike LargestDanger's starvation test, this has no non-empty limb array check; the 100
        // default for thoraxMuscleHealth keeps it false when there is no first limb.
        bool starvingWithLungDamage = body.hunger < 0f && thoraxMuscleHealth < 25f;
        bool dessicated = body.thirst < 0f && oxygen < 60f;

        bool hasBrokenLimb = false;
        bool hasShrapnel = false;
        bool hasDislocation = false;
        // Names start empty rather than null, so the string rule values are empty text when no
        // limb matches.
        string brokenLimbName = string.Empty;
        string shrapnelLimbName = string.Empty;
        string dislocatedLimbName = string.Empty;
        int infectedLimbCount = 0;
        int maxLimbInfection = 0;

        if (body.limbs != null)
        {
            for (int index = 0; index < body.limbs.Length; index++)
            {
                Limb limb = body.limbs[index];
                if (limb == null)
                {
                    continue;
                }

                if (!hasBrokenLimb && limb.broken)
                {
                    hasBrokenLimb = true;
                    brokenLimbName = LimbToName(limb.name);
                }

                if (!hasShrapnel && limb.hasShrapnel)
                {
                    hasShrapnel = true;
                    shrapnelLimbName = LimbToName(limb.name);
                }

                if (!hasDislocation && limb.dislocated)
                {
                    hasDislocation = true;
                    dislocatedLimbName = LimbToName(limb.name);
                }

                if (limb.infectionAmount > 10f)
                {
                    infectedLimbCount++;
                    int limbInfection = Mathf.RoundToInt(limb.infectionAmount);
                    if (limbInfection > maxLimbInfection)
                    {
                        maxLimbInfection = limbInfection;
                    }
                }
            }
        }

        // Several readings are published under two names with identical values, such as Health and
        // BrainHealth, or Oxygen and BloodOxygen.
        AddRuleValue(context, "BrainHealth", body.brainHealth);
        AddRuleValue(context, "Health", body.brainHealth);
        AddRuleValue(context, "Consciousness", body.consciousness);
        AddRuleValue(context, "Oxygen", oxygen);
        AddRuleValue(context, "BloodOxygen", oxygen);
        AddRuleValue(context, "BloodAmount", blood);
        AddRuleValue(context, "BloodVolume", blood);
        AddRuleValue(context, "BloodPressure", bloodPressure);
        AddRuleValue(context, "HeartRate", heartRate);
        AddRuleValue(context, "InCardiacArrest", inCardiacArrest);
        AddRuleValue(context, "FibrillationProgress", fibrillationProgress);
        AddRuleValue(context, "FibrillationRising", fibrillationRising);
        AddRuleValue(context, "FibrillationWorsening", fibrillationWorsening);
        AddRuleValue(context, "StrokeAmount", strokeAmount);
        AddRuleValue(context, "StrokeRisk", strokeRisk);
        AddRuleValue(context, "BleedRatePerMinute", bleedingLPM);
        AddRuleValue(context, "TotalBleedSpeed", body.totalBleedSpeed);
        AddRuleValue(context, "BleedingOut", bleedingOut);
        AddRuleValue(context, "Hunger", body.hunger);
        AddRuleValue(context, "Thirst", body.thirst);
        AddRuleValue(context, "Energy", body.energy);
        AddRuleValue(context, "Stamina", body.stamina);
        AddRuleValue(context, "Happiness", body.happiness);
        AddRuleValue(context, "TotalHappiness", body.totalHappiness);
        AddRuleValue(context, "AveragePain", body.averagePain);
        AddRuleValue(context, "SepticShock", body.septicShock);
        AddRuleValue(context, "RadiationSickness", body.radiationSickness);
        AddRuleValue(context, "Temperature", body.temperature);
        AddRuleValue(context, "SicknessAmount", body.sicknessAmount);
        AddRuleValue(context, "InWater", body.inWater);
        AddRuleValue(context, "Drowning", drowning);
        AddRuleValue(context, "HypothermicUnconscious", hypothermicUnconscious);
        AddRuleValue(context, "StarvingWithLungDamage", starvingWithLungDamage);
        AddRuleValue(context, "Dessicated", dessicated);
        AddRuleValue(context, "HorrifiedLevel", body.horrifiedLevel);
        AddRuleValue(context, "MindWipeActive", mindWipeActive);
        AddRuleValue(context, "ThoraxMuscleHealth", thoraxMuscleHealth);
        AddRuleValue(context, "HasBrokenLimb", hasBrokenLimb);
        AddRuleValue(context, "HasShrapnel", hasShrapnel);
        AddRuleValue(context, "HasDislocation", hasDislocation);
        AddRuleValue(context, "InfectedLimbCount", infectedLimbCount);
        AddRuleValue(context, "MaxLimbInfection", maxLimbInfection);
        AddRuleValue(context, "BrokenLimbName", brokenLimbName);
        AddRuleValue(context, "ShrapnelLimbName", shrapnelLimbName);
        AddRuleValue(context, "DislocatedLimbName", dislocatedLimbName);
        // Descriptors use LargestDanger's tiers and are computed whether or not their condition
        // holds, so a healthy body still gets BrainDamageDescriptor "Minor".
        AddRuleValue(context, "BrainDamageDescriptor", body.brainHealth < 60f ? "Severe" : (body.brainHealth < 90f ? "Moderate" : "Minor"));
        AddRuleValue(context, "SicknessDescriptor", body.sicknessAmount > 70f ? "extremely" : (body.sicknessAmount > 50f ? "very" : "a bit"));
        AddRuleValue(context, "InfectionDescriptor", maxLimbInfection > 70 ? "severely" : (maxLimbInfection > 40 ? "badly" : "mildly"));
        AddRuleValue(context, "InfectionLimbSubject", infectedLimbCount > 1 ? $"{infectedLimbCount} limbs" : "A limb");
        AddRuleValue(context, "InfectionVerb", infectedLimbCount > 1 ? "are" : "is");
        AddRuleValue(context, "SadnessDescriptor", body.totalHappiness < -80f ? "suicidal" : (body.totalHappiness < -50f ? "depressed" : "down"));
        AddRuleValue(context, "HungerDescriptor", body.hunger < 20f ? "Near-starving" : (body.hunger < 50f ? "Feeling hungry" : "Feeling peckish"));
        AddRuleValue(context, "ThirstDescriptor", body.thirst < 15f ? "Parched of water!" : (body.thirst < 40f ? "Feeling very thirsty" : "Feeling a bit thirsty"));
        AddRuleValue(context, "HappinessDescriptor", body.happiness > 80f ? "ecstatic" : (body.happiness > 50f ? "happy" : "content"));
        AddRuleValue(context, "FullnessDescriptor", body.hunger > 80f ? " and well-fed." : (body.hunger > 50f ? " and satisfied." : "."));
    }

    /// <summary>
    /// Disposes the client only when it started. Any exception from Dispose is ignored so teardown
    /// continues.
    /// </summary>
    void OnDestroy()
    {
        try
        {
            if (client != null && client.IsInitialized)
                client.Dispose();
        }
        catch (Exception)
        {
        }
    }

}
