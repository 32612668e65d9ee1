/*
 * Describes designer-made quests and the rules for offering and labelling them. QuestDef and
 * QuestStep come from loaded data; their FillDefaults methods replace nulls, trim ids and
 * lower-case Type and Repeat, and the constant comparisons in IsLive, Matches and Availability are
 * case-sensitive, so those methods assume FillDefaults has run. PlayerStateView is the snapshot of
 * a player's active, completed and unlocked quests and factions that both the condition checks and
 * QuestRules.Availability read. QuestRules.Availability returns the first reason a quest cannot be
 * taken or null, and Describe builds a journal line for a step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolnoNia.Shared
{
    public static class QuestStepTypes
    {
        /// <summary>
        /// Step type names are compared with ==, which is case-sensitive, so IsLive treats "Gather"
        /// as live unless QuestStep.FillDefaults has lower-cased it first.
        /// </summary>
        public const string Kill = "kill", Gather = "gather", Craft = "craft", Build = "build",
                            Deliver = "deliver", Explore = "explore", Talk = "talk";

        // Live types advance from game events the server already receives; Gather and Deliver
        // are checked against the inventory instead.
        public static bool IsLive(string type) => type != Gather && type != Deliver;

        public static readonly string[] All = { Kill, Gather, Craft, Build, Deliver, Explore, Talk };
    }

    // How a quest may be taken again.
    public static class QuestRepeat
    {
        /// <summary>
        /// Availability blocks any Repeat value other than daily, weekly or cooldown forever after
        /// one completion, the same as once.
        /// </summary>
        public const string Once = "once", Daily = "daily", Weekly = "weekly", Cooldown = "cooldown";
        public static readonly string[] All = { Once, Daily, Weekly, Cooldown };
    }

    /// <summary>
    /// A designer-made quest.
    /// </summary>
    public class QuestDef
    {
        public string Id { get; set; }

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";

        public bool   Hidden         { get; set; }          // only available once unlocked
        public string Giver          { get; set; } = "";    // profile id that offers it ("" = not offered anywhere)
        public string TurnIn         { get; set; } = "";    // profile id to hand it in at (default: the giver)
        public List<QuestStep> Steps { get; set; } = new List<QuestStep>();

        public List<string> RequiresQuests { get; set; } = new List<string>();   // must be completed first
        public string RequiresKey          { get; set; } = "";  // world key needed, e.g. defeated_eikthyr
        public float  TimeLimitHours       { get; set; }        // > 0 = must finish within this

        public string Repeat        { get; set; } = QuestRepeat.Once;
        public float  CooldownHours { get; set; } = 24f;         // for Repeat = cooldown

        public QuestRewards Rewards { get; set; } = new QuestRewards();

        public Dictionary<string, List<Dictionary<string, object>>> Events { get; set; }
            = new Dictionary<string, List<Dictionary<string, object>>>();

        /// <summary>
        /// The event name is matched ignoring case; a missing event or a null list gives a new
        /// empty list, so callers can loop without null checks.
        /// </summary>
        public List<Dictionary<string, object>> EventActions(string eventName)
        {
            foreach (var kv in Events)
                if (string.Equals(kv.Key, eventName, StringComparison.OrdinalIgnoreCase))
                    return kv.Value ?? new List<Dictionary<string, object>>();
            return new List<Dictionary<string, object>>();
        }

        public void FillDefaults()
        {
            // A blank Name falls back to the Id, or "" when Id is null.
            Name = string.IsNullOrWhiteSpace(Name) ? (Id ?? "") : Name;
            Description = Description ?? "";
            Giver  = (Giver  ?? "").Trim();
            TurnIn = (TurnIn ?? "").Trim();
            Steps = Steps ?? new List<QuestStep>();
            foreach (var s in Steps) s.FillDefaults();
            RequiresQuests = RequiresQuests ?? new List<string>();
            RequiresKey = RequiresKey ?? "";
            // Example: " Daily " becomes "daily", which the switch in Availability then matches.
            Repeat = string.IsNullOrWhiteSpace(Repeat) ? QuestRepeat.Once : Repeat.Trim().ToLowerInvariant();
            Rewards = Rewards ?? new QuestRewards();
            Rewards.Items = Rewards.Items ?? new List<RewardItem>();
            Rewards.UnlockQuests = Rewards.UnlockQuests ?? new List<string>();
            Rewards.Skill = Rewards.Skill ?? "";
            Rewards.Buff  = Rewards.Buff  ?? "";
            Events = Events ?? new Dictionary<string, List<Dictionary<string, object>>>();
        }

        // profile the quest is handed in at
        public string TurnInProfile => !string.IsNullOrEmpty(TurnIn) ? TurnIn : Giver;
    }

    public class QuestStep
    {
        public string Type { get; set; } = QuestStepTypes.Kill;
        public string Target { get; set; } = "";          // item/prefab name; "*" or "" = any
        public int    Amount { get; set; } = 1;            // how many
        public int    MinLevel { get; set; } = 1;          // kill only: minimum level counted (1 = any)
        public float  Radius { get; set; } = 10f;          // explore only
        public float  X { get; set; }
        public float  Y { get; set; }
        public float  Z { get; set; }
        // Talk only: which profile to talk to
        public string Npc { get; set; } = "";
        public string Text { get; set; } = "";             // journal line; blank = generated from type+target+amount

        public void FillDefaults()
        {
            // A blank Type becomes kill; the rest is trimmed and lower-cased so it can match the
            // lower-case constants.
            Type   = string.IsNullOrWhiteSpace(Type) ? QuestStepTypes.Kill : Type.Trim().ToLowerInvariant();
            Target = (Target ?? "").Trim();
            Npc    = (Npc    ?? "").Trim();
            Text   = Text ?? "";
            // Amount 0 becomes 1 and a Radius of -3 becomes 10; values that are already valid are
            // left alone.
            if (Amount < 1) Amount = 1;
            if (MinLevel < 1) MinLevel = 1;
            if (Radius <= 0f) Radius = 10f;
        }

        /// <summary>
        /// A Talk step matches on Npc instead of Target; a blank or "*" matches any target.
        /// Example: a kill step for Troll with MinLevel 2 rejects ("kill","troll",1) but accepts
        /// ("KILL","Troll",2).
        /// </summary>
        public bool Matches(string kind, string target, int level)
        {
            if (!string.Equals(Type, kind, StringComparison.OrdinalIgnoreCase)) return false;
            if (Type == "kill" && level < MinLevel) return false;
            string t = Type == "talk" ? Npc : Target;
            return string.IsNullOrEmpty(t) || t == "*"
                || string.Equals(t, target, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class QuestRewards
    {
        public int   Coins      { get; set; }
        public bool  CoinsToBank{ get; set; }
        public string Skill      { get; set; } = "";
        public float  SkillXp    { get; set; }
        public string Buff       { get; set; } = "";
        public float  BuffSeconds{ get; set; }
        public List<RewardItem> Items { get; set; } = new List<RewardItem>();
        public List<string> UnlockQuests { get; set; } = new List<string>();  // a designer can chain a secret quest here
    }

    public class RewardItem
    {
        public string Item    { get; set; }
        public int    Amount  { get; set; } = 1;
        public int    Quality { get; set; } = 1;
    }

    // What the client knows about a player's quests and factions.
    public class PlayerStateView
    {
        public List<ActiveQuestView> Active = new List<ActiveQuestView>();
        /// <summary>
        /// Maps each quest id to the time it was last completed, which Availability uses for the
        /// repeat rules.
        /// </summary>
        public Dictionary<string, DateTime> Completed = new Dictionary<string, DateTime>();
        public List<string> Unlocked = new List<string>();
        public List<string> Factions = new List<string>();
        public int MaxActive = 5;

        /// <summary>
        /// These lookups ignore case, matching how the quest ids are compared elsewhere.
        /// </summary>
        public bool IsActive(string questId)
            => Active.Any(a => string.Equals(a.Id, questId, StringComparison.OrdinalIgnoreCase));

        public bool IsDone(string questId)
            => Completed.Keys.Any(k => string.Equals(k, questId, StringComparison.OrdinalIgnoreCase));

        public bool InFaction(string id)
            => Factions.Any(f => string.Equals(f, id, StringComparison.OrdinalIgnoreCase));
    }

    public class ActiveQuestView
    {
        public string Id;
        public string Name;
        public string Description;
        public string TurnIn;
        public DateTime? ExpiresUtc;
        public bool LiveStepsDone;
        public List<StepView> Steps = new List<StepView>();
    }

    public class StepView
    {
        public string Type;
        public string Target;
        public string Text;
        public int    Have;
        public int    Need;
        public int    MinLevel;
        public float  X, Y, Z;
        public float  Radius;
        public bool   Done;
    }

    public static class QuestRules
    {
        // null = the quest may be taken; otherwise the reason it may not.
        public static string Availability(QuestDef q, PlayerStateView st, Func<string, bool> hasKey, DateTime nowUtc)
        {
            if (st.IsActive(q.Id)) return "Already in your journal.";
            if (st.Active.Count >= st.MaxActive)
                return string.Format("You can hold {0} quests at once.", st.MaxActive);
            if (q.Hidden && !st.Unlocked.Any(u => string.Equals(u, q.Id, StringComparison.OrdinalIgnoreCase)))
                return "Not unlocked yet.";
            foreach (string req in q.RequiresQuests)
                if (!st.IsDone(req)) return "Finish '" + req + "' first.";
            if (!string.IsNullOrWhiteSpace(q.RequiresKey) && !hasKey(q.RequiresKey.Trim()))
                return "Something must be defeated first.";

            DateTime last = DateTime.MinValue;
            // If ids differing only in case both appear, the last one enumerated sets the time.
            foreach (var kv in st.Completed)
                if (string.Equals(kv.Key, q.Id, StringComparison.OrdinalIgnoreCase)) last = kv.Value;
            if (last == DateTime.MinValue) return null;

            switch (q.Repeat)
            {
                case QuestRepeat.Daily:
                    // Compares calendar dates, so a quest finished at 23:50 is available again at
                    // 00:10 the next day.
                    return nowUtc.Date > last.Date ? null : "Come back tomorrow.";
                case QuestRepeat.Weekly:
                    // Needs seven full 24-hour days since completion.
                    return (nowUtc - last).TotalDays >= 7d ? null : "Come back next week.";
                case QuestRepeat.Cooldown:
                    // Example: CooldownHours 24, completed 20.5 hours ago, leaves 3.5 hours, shown
                    // rounded up as "Available again in 4 h".
                    double left = q.CooldownHours - (nowUtc - last).TotalHours;
                    return left <= 0d ? null : string.Format("Available again in {0} h.", Math.Ceiling(left));
                default:
                    return "Already completed.";
            }
        }

        public static string Describe(QuestStep s)
        {
            // A designer's Text always wins over the generated line.
            if (!string.IsNullOrEmpty(s.Text)) return s.Text;
            string what = string.IsNullOrEmpty(s.Target) || s.Target == "*" ? "anything" : s.Target;
            switch (s.Type)
            {
                case QuestStepTypes.Kill:
                    // MinLevel 1 means no stars, so MinLevel 3 adds " (2+ star)", as in "Kill 5
                    // Troll (2+ star)".
                    return string.Format("Kill {0} {1}", s.Amount, what)
                         + (s.MinLevel > 1 ? string.Format(" ({0}+ star)", s.MinLevel - 1) : "");
                case QuestStepTypes.Gather:  return string.Format("Bring {0} {1}", s.Amount, what);
                case QuestStepTypes.Deliver: return string.Format("Deliver {0} {1}", s.Amount, what);
                case QuestStepTypes.Craft:   return string.Format("Craft {0} {1}", s.Amount, what);
                case QuestStepTypes.Build:   return string.Format("Build {0} {1}", s.Amount, what);
                // Explore ignores target and amount and shows X and Z as whole numbers.
                case QuestStepTypes.Explore: return string.Format("Go to {0:0}, {1:0}", s.X, s.Z);
                case QuestStepTypes.Talk:    return "Talk to " + (string.IsNullOrEmpty(s.Npc) ? "someone" : s.Npc);
                // An unknown type is shown as the type string itself.
                default:                     return s.Type;
            }
        }
    }
}
