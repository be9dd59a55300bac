/*
 * Turns user-editable templates into the four text fields of a Discord rich presence, and records
 * the last line a Talker spoke. DiscordPresenceSettings keeps one template per
 * DiscordPresenceField in PlayerPrefs. For each field, Render either uses the context's default
 * text or expands the stored template's {token} placeholders from a DiscordPresenceContext, then
 * clamps the result to 120 characters. Only the State field may hold a rule script of
 * if(condition) { "message" } lines, which the nested parser evaluates against the context's
 * RuleValues; the chosen message then has its {Variable:format} values filled in before the
 * ordinary tokens. DiscordRPCHelper adds a Harmony postfix on Talker.Talk that strips markup from
 * the spoken text, and creates a hidden, scene-persistent object carrying DiscordManager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using DiscordRPC;
using DiscordRPC.Logging;
using DiscordRPC.Message;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using QoL_Unknown;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// Static store and renderer for presence templates. All persistence goes through PlayerPrefs
    /// under the four keys below, and a field counts as customized only while its key exists.
    /// </summary>
    internal static class DiscordPresenceSettings
    {
        /// <summary>
        /// Upper bound on every rendered field. ClampField cuts longer text to 117 characters plus
        /// "..." so the total stays at exactly 120.
        /// </summary>
        public const int MaxFieldLength = 120;
        /// <summary>
        /// PlayerPrefs keys, one per DiscordPresenceField, chosen by GetPrefKey. Renaming one
        /// leaves any template already saved under the old key unread.
        /// </summary>
        public const string DetailsPrefKey = "DiscordPresenceTemplate_Details";
        public const string StatePrefKey = "DiscordPresenceTemplate_State";
        public const string LargeImageTextPrefKey = "DiscordPresenceTemplate_LargeImageText";
        public const string SmallImageTextPrefKey = "DiscordPresenceTemplate_SmallImageText";
        /// <summary>
        /// Default State script. Rules are checked top to bottom and the first true condition wins,
        /// so narrower thresholds sit above wider ones: with BloodPressure 55 both "&lt; 60" and
        /// "&lt; 75" hold, and the earlier line yields "Profound hypotension! 55 mmHg.". The final
        /// bare string is the fallback when nothing matches. {Name:format} placeholders are filled
        /// from RuleValues, while {death} is left for ExpandTokens because it appears in
        /// TokenNames.
        /// </summary>
        private const string DefaultStateRules = "" +
            "if(!Alive) { \"{death}\" }\n" +
            "if(BrainHealth < 20) { \"Comatose! {BrainHealth:0}% brain health.\" }\n" +
            "if(InCardiacArrest) { \"Cardiac arrest. No pulse detected.\" }\n" +
            "if(FibrillationProgress > 80) { \"Fibrillation crisis! {FibrillationProgress:0}% severity.\" }\n" +
            "if(FibrillationWorsening == true) { \"Fibrillation worsening... ({FibrillationProgress:0}% severity).\" }\n" +
            "if(StrokeRisk == true) { \"Experiencing a stroke. ({StrokeAmount:0}% severity).\" }\n" +
            "if(Oxygen <= 5) { \"Cardiac Arrest!! {BrainHealth:0}% brain health.\" }\n" +
            "if(BloodPressure < 60) { \"Profound hypotension! {BloodPressure:0} mmHg.\" }\n" +
            "if(BloodPressure < 75) { \"Hypotensive! {BloodPressure:0} mmHg.\" }\n" +
            "if(BloodPressure > 180) { \"Hypertensive crisis! {BloodPressure:0} mmHg.\" }\n" +
            "if(BloodPressure > 160) { \"Severe hypertension! {BloodPressure:0} mmHg.\" }\n" +
            "if(BleedingOut == true) { \"Bleeding Out!! {BleedRatePerMinute:0.00}L/m bleed rate.\" }\n" +
            "if(Drowning == true) { \"Drowning!! {Oxygen:0}% oxygen remaining.\" }\n" +
            "if(ThoraxMuscleHealth < 4) { \"Lung failure! {ThoraxMuscleHealth:0} thorax health.\" }\n" +
            "if(HorrifiedLevel > 0) { \"RUNNING FROM AN ELDER THORNBACK!!\" }\n" +
            "if(Unchipped) { \"Chipless. Status unknown.\" }\n" +
            "if(BloodVolume < 30) { \"Hypovolemic! {BloodVolume:0.00}L blood amount.\" }\n" +
            "if(SepticShock > 52.5) { \"In septic shock! {SepticShock:0}% severity.\" }\n" +
            "if(RadiationSickness > 70) { \"Irradiated! {RadiationSickness:0}% severity.\" }\n" +
            "if(HypothermicUnconscious == true) { \"Hypothermic! {Temperature:0.0}C body temp.\" }\n" +
            "if(Temperature > 41.5) { \"Heatstroke! {Temperature:0.0}C body temp.\" }\n" +
            "if(StarvingWithLungDamage == true) { \"Starving! {Hunger:0}% fullness.\" }\n" +
            "if(Dessicated == true) { \"Dessicated! {Thirst:0}% thirst.\" }\n" +
            "if(AveragePain > 96) { \"In shock from {AveragePain:0}% pain!\" }\n" +
            "if(MindWipeActive) { \" .. Hollow .. \" }\n" +
            "if(HasBrokenLimb) { \"Healing a {BrokenLimbName} fracture...\" }\n" +
            "if(TotalBleedSpeed > 0) { \"Treating {BleedRatePerMinute:0.00}L/m of bleeding...\" }\n" +
            "if(HasShrapnel) { \"Removing shrapnel from the {ShrapnelLimbName}...\" }\n" +
            "if(HasDislocation) { \"Tending a {DislocatedLimbName} dislocation...\" }\n" +
            "if(BrainHealth < 95) { \"{BrainDamageDescriptor} brain damage! ({BrainHealth:0}% brain health)\" }\n" +
            "if(Energy < 10) { \"Taking a nap... {Energy:0}% energy..\" }\n" +
            "if(AveragePain > 50) { \"In {AveragePain:0}% pain. Ouch!\" }\n" +
            "if(SicknessAmount > 35) { \"Feeling {SicknessDescriptor} sick. ({SicknessAmount:0}% sickness)\" }\n" +
            "if(MaxLimbInfection > 30) { \"{InfectionLimbSubject} {InfectionVerb} {InfectionDescriptor} infected! ({MaxLimbInfection:0}% infection)\" }\n" +
            "if(Stamina < 40) { \"{Stamina:0}% exhausted... phew..\" }\n" +
            "if(TotalHappiness < -5) { \"Feeling {SadnessDescriptor}... ({TotalHappiness:0.0} happiness)\" }\n" +
            "if(Hunger < 66) { \"{HungerDescriptor}.. ({Hunger:0} hunger)\" }\n" +
            "if(Thirst < 66) { \"{ThirstDescriptor}.. ({Thirst:0} thirst)\" }\n" +
            "\"Feeling {HappinessDescriptor}{FullnessDescriptor} ({Happiness:0.0} happiness)\"";
        /// <summary>
        /// Placeholders filled by ExpandTokens. TokensDisplay lists them for display, and
        /// ExpandRuleValues uses them to leave these exact spellings untouched for the later token
        /// pass.
        /// </summary>
        private static readonly string[] TokenNames =
        {
            "{depth}", "{layer}", "{status}", "{lastSpeech}", "{health}", "{hunger}", "{thirst}", "{happiness}",
            "{mode}", "{death}", "{alive}", "{tutorialCourse}"
        };

        /// <summary>
        /// Line-based interpreter for State scripts. Each non-blank line is either a rule or a bare
        /// quoted fallback; there are no else branches, logical operators or nested blocks.
        /// </summary>
        private static class DiscordPresenceRuleParser
        {
            /// <summary>
            /// Returns true with the selected message, or false with an error prefixed by the
            /// 1-based line number (blank lines count). The first rule whose condition holds ends
            /// the scan. A fallback line only records its text, so if several appear, the last one
            /// seen wins. With no match and no fallback, the result is DefaultState, then Status,
            /// then an empty string.
            /// </summary>
            public static bool TryEvaluate(string script, DiscordPresenceContext context, out string selected, out string error)
            {
                selected = null;
                error = null;
                if (context == null)
                {
                    error = "Presence context is unavailable.";
                    return false;
                }

                // A missing dictionary is replaced by an empty case-insensitive one and stored on
                // the context. Any variable a rule names then fails with "unknown variable" rather
                // than a null dereference.
                if (context.RuleValues == null)
                {
                    context.RuleValues = new Dictionary<string, DiscordPresenceRuleValue>(
                        StringComparer.OrdinalIgnoreCase);
                }

                string fallback = null;
                // Normalizing CRLF and lone CR to LF keeps the line numbers in errors the same
                // whatever line endings the text was saved with.
                string[] lines = script.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0)
                        continue;
                    // A line starting with "if" in any letter case is parsed as a rule; every
                    // other non-blank line must be exactly one quoted string.
                    if (line.StartsWith("if", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!TryParseRuleLine(line, out string condition, out string message, out error))
                        {
                            error = string.Format("Line {0}: {1}", i + 1, error);
                            return false;
                        }

                        if (!TryEvaluateCondition(condition, context.RuleValues, out bool matched, out error))
                        {
                            error = string.Format("Line {0}: {1}", i + 1, error);
                            return false;
                        }

                        if (matched)
                        {
                            selected = message;
                            return true;
                        }

                        continue;
                    }

                    // The fallback must be a quoted string with only whitespace after its closing
                    // quote. A line such as "Idle" extra fails here with the generic syntax
                    // message.
                    if (!TryParseQuotedString(line, 0, out string fallbackValue, out int afterFallback, out error)
                        || !string.IsNullOrWhiteSpace(line.Substring(afterFallback)))
                    {
                        error = string.Format("Line {0}: expected if(condition) {{ \"message\" }} or \"fallback\".", i + 1);
                        return false;
                    }

                    fallback = fallbackValue;
                }

                selected = fallback ?? (context.DefaultState ?? context.Status ?? string.Empty);
                return true;
            }

            /// <summary>
            /// Parses if ( condition ) { "message" } with optional whitespace between the parts. It
            /// returns the raw condition text and the unescaped message, and treats anything after
            /// the closing brace as an error.
            /// </summary>
            private static bool TryParseRuleLine(string line, out string condition, out string message, out string error)
            {
                condition = null;
                message = null;
                error = null;

                int index = 0;
                SkipWhitespace(line, ref index);
                if (!ConsumeWord(line, ref index, "if"))
                {
                    error = "expected if.";
                    return false;
                }

                SkipWhitespace(line, ref index);
                if (index >= line.Length || line[index] != '(')
                {
                    error = "expected condition opening parenthesis.";
                    return false;
                }

                // Parentheses are balanced by counting depth, so a condition may contain
                // parentheses of its own; the loop stops with index on the matching ')'. For
                // "if(a(b)) {...}" the depth goes 1, 2, 1, 0 and the condition is "a(b)".
                index++;
                int conditionStart = index;
                int depth = 1;
                while (index < line.Length && depth > 0)
                {
                    if (line[index] == '(')
                        depth++;
                    else if (line[index] == ')')
                        depth--;
                    if (depth > 0)
                        index++;
                }

                if (depth != 0)
                {
                    error = "missing condition closing parenthesis.";
                    return false;
                }

                condition = line.Substring(conditionStart, index - conditionStart).Trim();
                // Step past the closing parenthesis before looking for the opening brace.
                index++;
                SkipWhitespace(line, ref index);

                if (index >= line.Length || line[index] != '{')
                {
                    error = "expected message opening brace.";
                    return false;
                }

                index++;
                SkipWhitespace(line, ref index);
                // The message is read by the quoted-string parser, so a '}' inside the quotes does
                // not end the block.
                if (!TryParseQuotedString(line, index, out message, out index, out error))
                    return false;

                SkipWhitespace(line, ref index);
                if (index >= line.Length || line[index] != '}')
                {
                    error = "expected message closing brace.";
                    return false;
                }

                index++;
                if (!string.IsNullOrWhiteSpace(line.Substring(index)))
                {
                    error = "unexpected text after rule.";
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Supports three forms: a bare variable read as a boolean, the same prefixed with '!',
            /// and "Variable op literal" with the variable on the left and the literal on the
            /// right. The leading '!' is applied only in the bare form.
            /// </summary>
            private static bool TryEvaluateCondition(
                string condition,
                Dictionary<string, DiscordPresenceRuleValue> values,
                out bool matched,
                out string error)
            {
                matched = false;
                error = null;
                if (string.IsNullOrWhiteSpace(condition))
                {
                    error = "condition is empty.";
                    return false;
                }

                string trimmed = condition.Trim();
                bool invertBoolean = false;
                if (trimmed.StartsWith("!", StringComparison.Ordinal))
                {
                    invertBoolean = true;
                    trimmed = trimmed.Substring(1).Trim();
                }

                // Two-character operators are searched before '<' and '>' so that "Oxygen <= 5"
                // splits at "<=" instead of leaving "= 5" as an unparseable literal. The first
                // operator in this list found anywhere in the text decides the split.
                string[] operators = { "<=", ">=", "==", "!=", "<", ">" };
                foreach (string op in operators)
                {
                    int operatorIndex = trimmed.IndexOf(op, StringComparison.Ordinal);
                    if (operatorIndex < 0)
                        continue;

                    string variableName = trimmed.Substring(0, operatorIndex).Trim();
                    string literalText = trimmed.Substring(operatorIndex + op.Length).Trim();
                    if (!TryGetValue(values, variableName, out DiscordPresenceRuleValue left, out error))
                        return false;
                    if (!TryParseLiteral(literalText, out DiscordPresenceRuleValue right))
                    {
                        error = "could not parse literal '" + literalText + "'.";
                        return false;
                    }

                    // If either side is boolean, only equality tests are allowed and both sides
                    // are compared through their Boolean members. So "StrokeRisk == true" and
                    // "StrokeRisk != false" match the same values.
                    if (left.IsBoolean || right.IsBoolean)
                    {
                        if (op != "==" && op != "!=")
                        {
                            error = "boolean values only support == and !=.";
                            return false;
                        }

                        matched = left.Boolean == right.Boolean;
                        if (op == "!=")
                            matched = !matched;
                        return true;
                    }

                    // Both sides are numeric here. For example, BloodPressure 55 against "< 60"
                    // gives Compare(55, 60, "<") = true.
                    matched = Compare(left.Number, right.Number, op);
                    return true;
                }

                // No operator was found, so the whole text minus any '!' must name a variable read
                // as a boolean. For example, "!Alive" matches when Alive is false.
                if (!TryGetValue(values, trimmed, out DiscordPresenceRuleValue booleanValue, out error))
                    return false;

                matched = booleanValue.Boolean;
                if (invertBoolean)
                    matched = !matched;
                return true;
            }

            /// <summary>
            /// Equality uses an absolute tolerance of 0.0001, so 0.99995 == 1 is true and 0.9998 ==
            /// 1 is false; the ordering operators compare exactly. An unrecognized operator yields
            /// false.
            /// </summary>
            private static bool Compare(double left, double right, string op)
            {
                switch (op)
                {
                    case "<":
                        return left < right;
                    case "<=":
                        return left <= right;
                    case ">":
                        return left > right;
                    case ">=":
                        return left >= right;
                    case "==":
                        return Math.Abs(left - right) < 0.0001;
                    case "!=":
                        return Math.Abs(left - right) >= 0.0001;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Looks the name up in RuleValues, which ignores case when the dictionary was built
            /// case-insensitively, as TryEvaluate does when it creates one. An empty name or an
            /// absent key produces an error message.
            /// </summary>
            private static bool TryGetValue(
                Dictionary<string, DiscordPresenceRuleValue> values,
                string variableName,
                out DiscordPresenceRuleValue value,
                out string error)
            {
                error = null;
                value = default(DiscordPresenceRuleValue);
                if (string.IsNullOrWhiteSpace(variableName))
                {
                    error = "variable name is empty.";
                    return false;
                }

                if (values.TryGetValue(variableName, out value))
                    return true;

                error = "unknown variable '" + variableName + "'.";
                return false;
            }

            /// <summary>
            /// "true" and "false" in any case become booleans. Any other text must be a number in
            /// the invariant culture, so "52.5" reads the same under every system locale and "52,5"
            /// is rejected. NumberStyles.Float allows a sign, a decimal point and an exponent, but
            /// no thousands separators.
            /// </summary>
            private static bool TryParseLiteral(string literalText, out DiscordPresenceRuleValue value)
            {
                value = default(DiscordPresenceRuleValue);
                if (string.Equals(literalText, "true", StringComparison.OrdinalIgnoreCase))
                {
                    value = DiscordPresenceRuleValue.FromBoolean(true);
                    return true;
                }

                if (string.Equals(literalText, "false", StringComparison.OrdinalIgnoreCase))
                {
                    value = DiscordPresenceRuleValue.FromBoolean(false);
                    return true;
                }

                double number;
                if (double.TryParse(literalText, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    value = DiscordPresenceRuleValue.FromNumber(number);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Reads a double-quoted string starting at startIndex and reports the index just past
            /// the closing quote. \n becomes a newline, and any other escaped character, including
            /// \" and \\, is kept without its backslash. A backslash as the very last character is
            /// appended as is, after which the loop reports a missing closing quote.
            /// </summary>
            private static bool TryParseQuotedString(
                string line,
                int startIndex,
                out string value,
                out int nextIndex,
                out string error)
            {
                value = null;
                nextIndex = startIndex;
                error = null;
                if (startIndex >= line.Length || line[startIndex] != '"')
                {
                    error = "expected quoted message.";
                    return false;
                }

                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                int index = startIndex + 1;
                while (index < line.Length)
                {
                    char current = line[index];
                    if (current == '"')
                    {
                        value = builder.ToString();
                        nextIndex = index + 1;
                        return true;
                    }

                    if (current == '\\' && index + 1 < line.Length)
                    {
                        char escaped = line[index + 1];
                        switch (escaped)
                        {
                            case '"':
                            case '\\':
                                builder.Append(escaped);
                                break;
                            case 'n':
                                builder.Append('\n');
                                break;
                            default:
                                builder.Append(escaped);
                                break;
                        }

                        index += 2;
                        continue;
                    }

                    builder.Append(current);
                    index++;
                }

                error = "missing closing quote.";
                return false;
            }

            /// <summary>
            /// Matches word at index case-insensitively and advances past it; on a mismatch or too
            /// little remaining text, index is left unchanged.
            /// </summary>
            private static bool ConsumeWord(string line, ref int index, string word)
            {
                if (index + word.Length > line.Length)
                    return false;
                if (!string.Equals(line.Substring(index, word.Length), word, StringComparison.OrdinalIgnoreCase))
                    return false;

                index += word.Length;
                return true;
            }

            private static void SkipWhitespace(string line, ref int index)
            {
                while (index < line.Length && char.IsWhiteSpace(line[index]))
                    index++;
            }
        }

        /// <summary>
        /// Placeholder names joined with two spaces, for showing users which tokens are available.
        /// </summary>
        public static string TokensDisplay
        {
            get { return string.Join("  ", TokenNames); }
        }

        /// <summary>
        /// Returns the stored template, or the built-in default when no key is stored.
        /// </summary>
        public static string GetTemplate(DiscordPresenceField field)
        {
            return PlayerPrefs.GetString(GetPrefKey(field), GetDefaultTemplate(field));
        }

        /// <summary>
        /// Writing a value identical to the default deletes the key instead, so the field reverts
        /// to uncustomized and Render shows the context's default text for it. Null is stored as an
        /// empty string. Nothing is written to disk until Save is called.
        /// </summary>
        public static void SetTemplate(DiscordPresenceField field, string template)
        {
            if (string.Equals(template ?? string.Empty, GetDefaultTemplate(field), StringComparison.Ordinal))
            {
                ResetTemplate(field);
                return;
            }

            PlayerPrefs.SetString(GetPrefKey(field), template ?? string.Empty);
        }

        public static void Save()
        {
            PlayerPrefs.Save();
        }

        public static void ResetTemplate(DiscordPresenceField field)
        {
            PlayerPrefs.DeleteKey(GetPrefKey(field));
        }

        /// <summary>
        /// Clears all four keys and flushes immediately, unlike ResetTemplate.
        /// </summary>
        public static void ResetAll()
        {
            ResetTemplate(DiscordPresenceField.Details);
            ResetTemplate(DiscordPresenceField.State);
            ResetTemplate(DiscordPresenceField.LargeImageText);
            ResetTemplate(DiscordPresenceField.SmallImageText);
            PlayerPrefs.Save();
        }

        public static bool HasCustomTemplate(DiscordPresenceField field)
        {
            return PlayerPrefs.HasKey(GetPrefKey(field));
        }

        /// <summary>
        /// With no context, a main-menu context is built so that a preview still renders. Each
        /// field then goes through RenderField with the matching context default as its fallback.
        /// </summary>
        public static DiscordPresencePreview Render(DiscordPresenceContext context)
        {
            if (context == null)
            {
                context = new DiscordPresenceContext
                {
                    DefaultDetails = "In the Main Menu",
                    DefaultState = "Preparing to descend...",
                    DefaultLargeImageText = string.Empty,
                    DefaultSmallImageText = string.Empty,
                    LastSpeech = "...",
                    LayerName = "Depth: Unknown..",
                    Mode = "Main Menu",
                    Death = string.Empty,
                    TutorialCourse = string.Empty,
                    Status = "Preparing to descend..."
                };
            }

            return new DiscordPresencePreview
            {
                Details = RenderField(DiscordPresenceField.Details, context, context.DefaultDetails),
                State = RenderField(DiscordPresenceField.State, context, context.DefaultState),
                LargeImageText = RenderField(DiscordPresenceField.LargeImageText, context, context.DefaultLargeImageText),
                SmallImageText = RenderField(DiscordPresenceField.SmallImageText, context, context.DefaultSmallImageText)
            };
        }

        /// <summary>
        /// Tokens are expanded, then the result is trimmed and clamped. If it ends up empty or
        /// whitespace, the clamped fallback is returned instead; for example, a template "{death}"
        /// while Death is empty yields the fallback.
        /// </summary>
        public static string RenderTemplate(string template, DiscordPresenceContext context, string fallback)
        {
            string expanded = ExpandTokens(template ?? string.Empty, context);
            expanded = ClampField(expanded);
            if (!string.IsNullOrWhiteSpace(expanded))
            {
                return expanded;
            }

            return ClampField(fallback);
        }

        /// <summary>
        /// For a rule script, an evaluation error is reported through ruleError and the clamped
        /// fallback is returned. On success, the selected message first has its {Variable:format}
        /// values filled from RuleValues, then passes through normal token expansion and clamping.
        /// Any other template renders as a plain token template.
        /// </summary>
        public static string RenderStateTemplate(
            string template,
            DiscordPresenceContext context,
            string fallback,
            out string ruleError)
        {
            ruleError = null;
            string source = template ?? string.Empty;
            if (IsStateRuleScript(source))
            {
                string selected;
                if (DiscordPresenceRuleParser.TryEvaluate(source, context, out selected, out ruleError))
                {
                    return RenderTemplate(ExpandRuleValues(selected, context), context, fallback);
                }

                return ClampField(fallback);
            }

            return RenderTemplate(source, context, fallback);
        }

        /// <summary>
        /// Without a stored template, the field shows the context's default text directly rather
        /// than the built-in default template; only a stored template is expanded. State is routed
        /// through the rule path, and its error text is discarded.
        /// </summary>
        private static string RenderField(DiscordPresenceField field, DiscordPresenceContext context, string fallback)
        {
            if (!HasCustomTemplate(field))
            {
                return ClampField(fallback);
            }

            if (field == DiscordPresenceField.State)
            {
                string ruleError;
                return RenderStateTemplate(GetTemplate(field), context, fallback, out ruleError);
            }

            return RenderTemplate(GetTemplate(field), context, fallback);
        }

        /// <summary>
        /// Returns true as soon as a rule line has been seen and another non-blank line follows it,
        /// or at the end if any rule line appeared. Either way, the answer is whether some trimmed
        /// line starts with "if" in any letter case, so a plain template with a line beginning "If"
        /// is treated as a script.
        /// </summary>
        private static bool IsStateRuleScript(string template)
        {
            if (string.IsNullOrWhiteSpace(template))
                return false;

            string[] lines = template.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            bool hasRuleLine = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                    continue;
                if (line.StartsWith("if", StringComparison.OrdinalIgnoreCase))
                {
                    hasRuleLine = true;
                    continue;
                }

                if (hasRuleLine && line.StartsWith("\"", StringComparison.Ordinal))
                    return true;

                if (hasRuleLine)
                    return true;
            }

            return hasRuleLine;
        }

        /// <summary>
        /// Each placeholder is substituted by plain string replacement, which matches the key's
        /// exact spelling and case. Numbers are rounded to whole values, and empty or whitespace
        /// speech shows as "...".
        /// </summary>
        private static string ExpandTokens(string template, DiscordPresenceContext context)
        {
            if (string.IsNullOrEmpty(template))
                return string.Empty;

            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "{depth}", context.Depth.ToString() },
                { "{layer}", context.LayerName ?? "Depth: Unknown.." },
                { "{status}", context.Status ?? string.Empty },
                { "{lastSpeech}", string.IsNullOrWhiteSpace(context.LastSpeech) ? "..." : context.LastSpeech },
                { "{health}", FormatNumber(context.Health) },
                { "{hunger}", FormatNumber(context.Hunger) },
                { "{thirst}", FormatNumber(context.Thirst) },
                { "{happiness}", FormatNumber(context.Happiness) },
                { "{mode}", context.Mode ?? string.Empty },
                { "{death}", context.Death ?? string.Empty },
                { "{alive}", context.Alive ? "Alive" : "Dead" },
                { "{tutorialCourse}", context.TutorialCourse ?? string.Empty }
            };

            string result = template;
            foreach (KeyValuePair<string, string> pair in values)
            {
                result = result.Replace(pair.Key, pair.Value);
            }

            return result;
        }

        /// <summary>
        /// Null or whitespace-only input becomes empty. Anything else is trimmed and, if longer
        /// than 120 characters, cut to 117 plus "..."; a 150-character value, for example, becomes
        /// exactly 120.
        /// </summary>
        private static string ClampField(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim();
            if (trimmed.Length <= MaxFieldLength)
            {
                return trimmed;
            }

            return trimmed.Substring(0, MaxFieldLength - 3) + "...";
        }

        /// <summary>
        /// Rounds to the nearest integer with Mathf.RoundToInt before formatting, e.g. 72.6 becomes
        /// "73".
        /// </summary>
        private static string FormatNumber(float value)
        {
            return Mathf.RoundToInt(value).ToString();
        }

        /// <summary>
        /// Unknown enum values throw, so every new DiscordPresenceField needs a key here, a default
        /// in GetDefaultTemplate, and an entry in ResetAll.
        /// </summary>
        private static string GetPrefKey(DiscordPresenceField field)
        {
            switch (field)
            {
                case DiscordPresenceField.Details:
                    return DetailsPrefKey;
                case DiscordPresenceField.State:
                    return StatePrefKey;
                case DiscordPresenceField.LargeImageText:
                    return LargeImageTextPrefKey;
                case DiscordPresenceField.SmallImageText:
                    return SmallImageTextPrefKey;
                default:
                    throw new ArgumentOutOfRangeException("field", field, null);
            }
        }

        /// <summary>
        /// Built-in template per field. SetTemplate compares against these to decide whether a
        /// value counts as a customization.
        /// </summary>
        public static string GetDefaultTemplate(DiscordPresenceField field)
        {
            switch (field)
            {
                case DiscordPresenceField.Details:
                    return "{mode}";
                case DiscordPresenceField.State:
                    return DefaultStateRules;
                case DiscordPresenceField.LargeImageText:
                    return "\"{lastSpeech}\"";
                case DiscordPresenceField.SmallImageText:
                    return "{layer}";
                default:
                    throw new ArgumentOutOfRangeException("field", field, null);
            }
        }

        /// <summary>
        /// Replaces {Name} and {Name:format} with values from RuleValues; for example,
        /// "{BrainHealth:0}" with 87.6 becomes "88". Braces whose full text is one of TokenNames,
        /// names missing from RuleValues, and a '{' with no later '}' are copied unchanged, so
        /// ExpandTokens can still handle them afterwards.
        /// </summary>
        private static string ExpandRuleValues(string template, DiscordPresenceContext context)
        {
            if (string.IsNullOrEmpty(template) || context == null || context.RuleValues == null)
                return template ?? string.Empty;

            System.Text.StringBuilder result = new System.Text.StringBuilder();
            for (int i = 0; i < template.Length; i++)
            {
                char c = template[i];
                if (c != '{')
                {
                    result.Append(c);
                    continue;
                }

                int close = template.IndexOf('}', i + 1);
                if (close < 0)
                {
                    result.Append(c);
                    continue;
                }

                // Text between the braces. The first ':' separates the variable name from a .NET
                // numeric format string.
                string token = template.Substring(i + 1, close - i - 1);
                string variableName = token;
                string format = null;
                int colon = token.IndexOf(':');
                if (colon >= 0)
                {
                    variableName = token.Substring(0, colon);
                    format = token.Substring(colon + 1);
                }

                DiscordPresenceRuleValue value;
                // The TokenNames check uses the whole token case-sensitively, so "{death}" stays
                // for ExpandTokens while "{BrainHealth:0}" is looked up as BrainHealth. Setting i
                // to close makes the loop resume after the '}'.
                if (Array.IndexOf(TokenNames, "{" + token + "}") < 0 && context.RuleValues.TryGetValue(variableName, out value))
                {
                    result.Append(FormatRuleValue(value, format));
                    i = close;
                }
                else
                {
                    result.Append(template, i, close - i + 1);
                    i = close;
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Booleans print as "true" or "false", and strings as they are. Numbers use the given
        /// format, or else up to two decimals in the invariant culture, e.g. 2.456 becomes "2.46"
        /// and 3.0 becomes "3".
        /// </summary>
        private static string FormatRuleValue(DiscordPresenceRuleValue value, string format)
        {
            if (value.IsBoolean)
                return value.Boolean ? "true" : "false";
            if (value.IsString)
                return value.String ?? string.Empty;
            if (!string.IsNullOrEmpty(format))
                return value.Number.ToString(format, CultureInfo.InvariantCulture);

            return value.Number.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    /* -------------------- Discord RPC Controller -------------------- */
    [HarmonyPatch(typeof(Talker), "Talk", new Type[] { typeof(List<string>), typeof(Limb), typeof(bool), typeof(bool) })]
    class DiscordRPCHelper
    {
        // Last line a Talker spoke, with markup tags removed. It stays "..." until the first
        // non-empty line is seen.
        public static string LastSpokenSentence = "...";
        // Static guard that keeps Initialize from patching twice or creating a second manager
        // object.
        private static bool initialized = false;

        // Applies the Harmony patch declared on this class. It then creates a DiscordManager on a
        // GameObject that is hidden from the hierarchy, not saved with scenes, and kept across
        // scene loads. Calls after the first do nothing.
        public static void Initialize(ManualLogSource logger)
        {
            if (initialized) return;
            initialized = true;

            Harmony harmony = new Harmony("org.bepinex.plugins.qol.discordrpc");
            // PatchAll with this type applies the class-level HarmonyPatch on
            // Talker.Talk(List<string>, Limb, bool, bool). The parameter type list must match that
            // overload exactly for Harmony to find the target.
            harmony.PatchAll(typeof(DiscordRPCHelper));

            GameObject rpcObj = new GameObject("DiscordManager_Persistent");
            rpcObj.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(rpcObj);
            rpcObj.AddComponent<DiscordManager>();
        }

        // Runs after Talk returns and reads Talker's currentString field through Traverse
        // reflection. A null or empty value keeps the previous sentence.
        [HarmonyPostfix]
        static void Postfix(Talker __instance)
        {
            string currentString = Traverse.Create(__instance).Field("currentString").GetValue<string>();
            if (!string.IsNullOrEmpty(currentString))
            {
                // The lazy pattern removes each <...> tag separately, so "<b>Hi</b> there" becomes
                // "Hi there". A greedy pattern would remove everything from the first '<' to the
                // last '>'.
                LastSpokenSentence = System.Text.RegularExpressions.Regex.Replace(currentString, "<.*?>", string.Empty);
            }
        }
    }
}
