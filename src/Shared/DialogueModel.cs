/*
 * Holds an NPC conversation as a map of named nodes, each one message with the answers the player
 * may pick, plus helpers to read and test the loosely typed maps attached to those answers.
 * FillDefaults is run after loading to replace null fields and fold a one-word Action into the
 * Actions list. Arg reads keys and values the same way whether a map arrived as a Newtonsoft
 * JObject or as a plain IDictionary, always using the invariant culture. Conditions.Check walks a
 * choice's Requires map and tests each entry against a ConditionContext, which carries the
 * player's quest and faction state and optional callbacks for items, skills and world keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolnoNia.Shared
{
    /// <summary>
    /// A conversation tree an NPC can hold with a player. Nodes is a map of node name -> node;
    /// a node is one message plus the list of answers the player may pick.
    /// </summary>
    public class Dialogue
    {
        public string Start { get; set; } = "start";                 // the node a conversation opens at
        public Dictionary<string, DialogueNode> Nodes { get; set; }
            = new Dictionary<string, DialogueNode>();

        /// <summary>
        /// Finds a node by a linear scan that ignores case, so "Start" finds a key stored as
        /// "start"; a null or empty id returns null, and this throws if Nodes is null, which
        /// FillDefaults prevents.
        /// </summary>
        public DialogueNode Node(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var kv in Nodes)
                if (string.Equals(kv.Key, id, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            return null;
        }

        public void FillDefaults()
        {
            // A blank Start falls back to "start"; any other value is trimmed.
            Start = string.IsNullOrWhiteSpace(Start) ? "start" : Start.Trim();
            Nodes = Nodes ?? new Dictionary<string, DialogueNode>();
            foreach (DialogueNode node in Nodes.Values)
            {
                node.Text = node.Text ?? "";
                node.Choices = node.Choices ?? new List<DialogueChoice>();
                foreach (DialogueChoice c in node.Choices)
                {
                    c.Text    = c.Text    ?? "...";
                    c.Next    = c.Next    ?? "";
                    c.Action  = c.Action  ?? "";
                    // Example: Action " open_shop " with Actions [{"give":…}] ends as Actions
                    // [{"open_shop":""}, {"give":…}].
                    c.Actions = c.Actions ?? new List<Dictionary<string, object>>();
                    // a single-word Action becomes the first entry of Actions
                    if (!string.IsNullOrWhiteSpace(c.Action))
                        c.Actions.Insert(0, new Dictionary<string, object> { { c.Action.Trim(), "" } });
                    // Clearing Action means a second FillDefaults call does not insert the same
                    // entry again.
                    c.Action = "";
                }
            }
        }
    }

    public class DialogueNode
    {
        public string Text { get; set; } = "";
        public List<DialogueChoice> Choices { get; set; } = new List<DialogueChoice>();
    }

    public class DialogueChoice
    {
        /// <summary>
        /// Null means no conditions, since Conditions.Check returns true for null.
        /// </summary>
        public Dictionary<string, object> Requires { get; set; }    // only shown when these conditions pass
        public string Text { get; set; } = "";                      // what the player says
        public string Next { get; set; } = "";                      // where that answer leads
        public string Action { get; set; } = "";
        public List<Dictionary<string, object>> Actions { get; set; } = new List<Dictionary<string, object>>();
    }

    /// <summary>Reads action/condition arguments that may come as JSON tokens or plain values.</summary>
    public static class Arg
    {
        /// <summary>
        /// An action is read as a one-entry map whose key is its name; with more entries only the
        /// first enumerated is used, and null or empty gives "" here and null from Value.
        /// </summary>
        public static string Name(IDictionary<string, object> action)
            => action != null && action.Count != 0 ? action.Keys.First() : "";

        public static object Value(IDictionary<string, object> action)
            => action != null && action.Count != 0 ? action.Values.First() : null;

        /// <summary>
        /// The key is matched ignoring case, first match wins; anything that is neither a JObject
        /// nor an IDictionary, such as a string or a JValue, yields null.
        /// </summary>
        public static object Get(object map, string key)
        {
            if (map == null) return null;
            if (map is JObject jo)
            {
                foreach (JProperty p in jo.Properties())
                    if (string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)) return p.Value;
                return null;
            }
            if (map is IDictionary d)
            {
                foreach (DictionaryEntry e in d)
                    if (string.Equals(e.Key?.ToString(), key, StringComparison.OrdinalIgnoreCase)) return e.Value;
            }
            return null;
        }

        public static bool IsMap(object v) => v is IDictionary || v is JObject;

        /// <summary>
        /// A JValue is unwrapped to its raw value, so the JSON number 1.5 becomes "1.5" and a JSON
        /// string comes back without quotes; other tokens such as objects and arrays become compact
        /// JSON text.
        /// </summary>
        public static string Str(object v)
        {
            if (v == null) return "";
            if (v is JValue jv) return Convert.ToString(jv.Value, CultureInfo.InvariantCulture) ?? "";
            if (v is JToken t) return t.Type != JTokenType.String ? t.ToString(Formatting.None) : t.ToString();
            return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        }

        public static string Str(object map, string key, string fallback = "")
        {
            object v = Get(map, key);
            return v != null ? Str(v) : fallback;
        }

        /// <summary>
        /// Parses the text form, so JSON numbers, boxed numbers and numeric strings all work; null,
        /// empty or non-numeric input returns the fallback.
        /// </summary>
        public static float Float(object v, float fallback = 0f)
        {
            return float.TryParse(Str(v), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : fallback;
        }

        public static float Float(object map, string key, float fallback = 0f) => Float(Get(map, key), fallback);

        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static int Int(object v, int fallback = 0) => (int)Math.Round(Float(v, fallback));

        public static int Int(object map, string key, int fallback = 0) => Int(Get(map, key), fallback);

        /// <summary>
        /// A map gives "", so a condition written as an object passes an empty id to the quest and
        /// faction checks.
        /// </summary>
        public static string Scalar(object v) => IsMap(v) ? "" : Str(v);
    }

    /// <summary>
    /// A null HasItem or SkillAtLeast makes that condition pass, and HasKey passes every key unless
    /// replaced.
    /// </summary>
    public class ConditionContext
    {
        public Func<string, int, bool>   HasItem;
        public Func<string, float, bool> SkillAtLeast;
        public PlayerStateView State = new PlayerStateView();
        public Func<string, bool> HasKey = _ => true;
    }

    public static class Conditions
    {
        // Every condition in the map must hold; an unknown condition fails.
        public static bool Check(object requires, ConditionContext c)
        {
            // Null or an empty map passes; so does any value that is not a map, through the else
            // branch below.
            if (requires == null) return true;
            var pairs = new List<KeyValuePair<string, object>>();
            if (requires is JObject jo)
            {
                foreach (JProperty p in jo.Properties())
                    pairs.Add(new KeyValuePair<string, object>(p.Name, p.Value));
            }
            else if (requires is IDictionary d)
            {
                foreach (DictionaryEntry e in d)
                    pairs.Add(new KeyValuePair<string, object>(e.Key?.ToString() ?? "", e.Value));
            }
            else return true;

            foreach (var kv in pairs)
            {
                // Keys are trimmed and compared in lower case, so " QuestDone " is read as
                // questdone; checking stops at the first failing entry.
                string key = kv.Key.Trim();
                object value = kv.Value;
                string arg = Arg.Scalar(value);
                bool ok;
                switch (key.ToLowerInvariant())
                {
                    case "questactive":      ok = c.State.IsActive(arg);  break;
                    case "questnotactive":   ok = !c.State.IsActive(arg); break;
                    case "questdone":        ok = c.State.IsDone(arg);    break;
                    case "questnotdone":     ok = !c.State.IsDone(arg);   break;
                    case "haskey":           ok = c.HasKey(arg);          break;
                    case "nothaskey":        ok = !c.HasKey(arg);         break;
                    case "infaction":        ok = c.State.InFaction(arg); break;
                    case "notinfaction":     ok = !c.State.InFaction(arg); break;
                    case "hasanyfaction":    ok = c.State.Factions.Count > 0;  break;
                    case "nothasanyfaction": ok = c.State.Factions.Count == 0; break;
                    // Accepts a plain item name, asking for 1, or a map such as
                    // {"item":"Wood","amount":5}, where a missing amount means 1.
                    case "hasitem":
                        ok = c.HasItem == null || c.HasItem(
                            Arg.IsMap(value) ? Arg.Str(value, "item", "") : arg,
                            Arg.IsMap(value) ? Arg.Int(value, "amount", 1) : 1);
                        break;
                    // Only the map form works here: for a plain value Get finds nothing, so the
                    // skill is "" and the level falls back to 1.
                    case "skillatleast":
                        ok = c.SkillAtLeast == null || c.SkillAtLeast(
                            Arg.Str(value, "skill", ""), Arg.Float(value, "level", 1f));
                        break;
                    // Any unrecognised key fails the whole check.
                    default:
                        ok = false;
                        break;
                }
                if (!ok) return false;
            }
            return true;
        }
    }
}
