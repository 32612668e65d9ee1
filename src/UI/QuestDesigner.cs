/*
 * An admin-only window that shows the quests from the client's config as a list or, once one is
 * picked or started, as a form editing a working copy of that quest. Each redraw goes through
 * Build, which destroys the window, clears the input maps and draws the list when _quest is null
 * or the form otherwise. Form buttons first call Collect to copy typed text into the working copy,
 * then change it and rebuild, so typed edits survive the redraw. Save and Delete send requests to
 * the server and return to the list when the reply is Ok. Tick closes the window on Escape or when
 * there is no local player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using SolnoNia.Client;
using SolnoNia.Shared;
using UnityEngine;
using UnityEngine.UI;

namespace SolnoNia.UI
{
    /// <summary>
    /// The quest designer, for admins only: lists the server's quests and creates, edits,
    /// saves or deletes one. Saving sends the quest to the server, which makes it live.
    /// </summary>
    internal static class QuestDesigner
    {
        /// <summary>
        /// Layout is measured from these sizes, for example the close button sits at Width - 70 =
        /// 890 and the scroll list is Height - 136 = 604 tall.
        /// </summary>
        private const float Width = 960f;
        private const float Height = 740f;

        /// <summary>
        /// Root of the window; non-null means open, and both Close and Build destroy it.
        /// </summary>
        private static GameObject _window;
        private static QuestDef _quest;   // the quest being edited; null while on the list

        /// <summary>
        /// Text inputs of the form keyed by short names read through V; cleared on every Build so
        /// inputs of a destroyed window are never read.
        /// </summary>
        private static readonly Dictionary<string, InputField> Fields = new();
        /// <summary>
        /// One array of seven inputs per step in step order, so entry i belongs to q.Steps[i];
        /// Collect depends on this alignment.
        /// </summary>
        private static readonly List<InputField[]> StepFields = new();
        /// <summary>
        /// One array of three inputs per reward item, aligned with q.Rewards.Items the same way.
        /// </summary>
        private static readonly List<InputField[]> ItemFields = new();

        public static bool IsOpen => _window != null;
        /// <summary>
        /// True only during the frame in which Close ran, so callers can detect a close that
        /// happened this frame.
        /// </summary>
        public static bool ClosedThisFrame => _closedFrame == Time.frameCount;
        /// <summary>
        /// Starts at -1, which never equals Time.frameCount, so ClosedThisFrame is false until the
        /// first close.
        /// </summary>
        private static int _closedFrame = -1;

        public static void Open(string editQuestId = null)
        {
            // Without the GUI canvas or a loaded config the call returns silently.
            if (GUIManager.CustomGUIFront == null || ClientState.Config == null) return;
            if (!ClientState.IsLocalAdmin)
            {
                ClientState.Notify("Only admins can design quests.");
                return;
            }

            // Other panels and any existing designer window are closed first, so the designer
            // always starts from a fresh state.
            NpcPanel.Close();
            NpcEditor.Close();
            Close();

            // An id edits a clone, leaving the config's quest untouched until the server saves; an
            // unknown id yields a new quest because Clone turns null into NewQuest.
            _quest = editQuestId == null ? null : Clone(ClientState.Config.GetQuest(editQuestId));
            // Input stays blocked until Close releases it.
            GUIManager.BlockInput(true);
            Build();
        }

        public static void Close()
        {
            if (_window == null) return;
            UnityEngine.Object.Destroy(_window);
            _window = null;
            _quest = null;
            Fields.Clear();
            StepFields.Clear();
            ItemFields.Clear();
            _closedFrame = Time.frameCount;
            GUIManager.BlockInput(false);
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            // Called every frame; a missing local player closes the window as well as Escape does.
            if (Player.m_localPlayer == null || ZInput.GetKeyDown(KeyCode.Escape)) Close();
        }

        public static void OnConfigChanged()
        {
            // Only the list view is redrawn; an open form is left alone, because Build recreates
            // its inputs from _quest and would drop text not yet collected.
            if (IsOpen && _quest == null) Build();
        }

        // ------------------------------------------------------------------ building

        private static void Build()
        {
            if (_window != null) UnityEngine.Object.Destroy(_window);
            Fields.Clear();
            StepFields.Clear();
            ItemFields.Clear();

            _window = PanelBuilder.Window(Width, Height);
            _window.name = "TSN_QuestDesigner";
            var t = _window.transform;

            // Close button in the top right corner of the window.
            PanelBuilder.Button(t, "X", Width - 70, 18, 46, 38, Close);

            if (_quest == null) BuildList(t);
            else BuildForm(t);
        }

        // ---- the list of quests on the server ----

        private static void BuildList(Transform t)
        {
            PanelBuilder.Label(t, "Quest Designer", 20, 18, Width - 120, 40, 28,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);

            // Scroll area between the title and the bottom buttons; w is the row width it reports.
            var scroll = PanelBuilder.ScrollList(t, 20, 66, Width - 40, Height - 136, out float w);

            // A fresh quest, preset with the first quest giver as giver.
            PanelBuilder.AddRow(scroll, w, new Row
            {
                Header = true, Label = "Start a new quest", ButtonText = "New quest",
                OnClick = _ => { _quest = NewQuest(); Build(); }
            });
            PanelBuilder.AddRow(scroll, w, new Row
            {
                Label = "Quests are files in quests/ on the server. Edit here or in any text editor; both reload live."
            });

            // Sorted by giver id and then by name, so quests with an empty giver come first.
            foreach (var q in ClientState.Config.Quests.OrderBy(q => q.Giver).ThenBy(q => q.Name))
            {
                // An empty giver shows "dialogue only"; otherwise the profile name, or the raw id
                // when no profile matches.
                string giver = string.IsNullOrEmpty(q.Giver)
                    ? "dialogue only"
                    : ClientState.Config.GetProfile(q.Giver)?.Name ?? q.Giver;
                // Edit clones the quest, so edits stay off the config until saved.
                PanelBuilder.AddRow(scroll, w, new Row
                {
                    Label = $"{q.Name}   ({q.Id})   giver: {giver}   ·   {q.Steps.Count} step(s), {q.Repeat}",
                    ButtonText = "Edit",
                    OnClick = _ => { _quest = Clone(q); Build(); }
                });
            }

            PanelBuilder.Button(t, "Close", 20, Height - 62, 120, 40, Close);
        }

        // ---- editing one quest ----

        private static void BuildForm(Transform t)
        {
            // The button lambdas below capture q and change this same working copy.
            var q = _quest;

            PanelBuilder.Label(t, string.IsNullOrEmpty(q.Id) ? "New quest" : "Quest: " + q.Id,
                20, 18, Width - 120, 40, 26, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);

            var scroll = PanelBuilder.ScrollList(t, 20, 66, Width - 40, Height - 136, out float cw);

            Header(scroll, cw, "Basics");
            Field(scroll, cw, "id", "Id (letters, numbers, _ ; becomes the file name)", q.Id);
            Field(scroll, cw, "name", "Name shown to players", q.Name);
            Field(scroll, cw, "description", "Description", q.Description);

            // Ids of profiles whose role is "quest", shown only as a hint in the label; the giver
            // text is not checked against them.
            var questGivers = ClientState.Config.Profiles.Where(p => p.Role == "quest").Select(p => p.Id).ToList();
            Field(scroll, cw, "giver", "Giver profile id  (quest NPCs: "
                + (questGivers.Count == 0 ? "none yet" : string.Join(", ", questGivers))
                + "; empty = dialogue only)", q.Giver);
            Field(scroll, cw, "turnIn", "Hand in at (profile id, empty = the giver)", q.TurnIn);

            // Collect runs before the change so typed text is kept through the rebuild; every
            // button on the form follows this order.
            PanelBuilder.AddRow(scroll, cw, new Row
            {
                Label = "Repeat: " + q.Repeat, ButtonText = "Change",
                OnClick = _ => { Collect(); q.Repeat = Next(QuestRepeat.All, q.Repeat); Build(); }
            });
            Field(scroll, cw, "cooldownHours", "Cooldown hours (repeat: cooldown)", N(q.CooldownHours));
            Field(scroll, cw, "timeLimitHours", "Time limit hours (0 = none)", N(q.TimeLimitHours));
            PanelBuilder.AddRow(scroll, cw, new Row
            {
                Label = "Hidden until unlocked by another quest: " + (q.Hidden ? "yes" : "no"),
                ButtonText = "Toggle", OnClick = _ => { Collect(); q.Hidden = !q.Hidden; Build(); }
            });
            // Shown comma-joined; Collect splits it back with Csv.
            Field(scroll, cw, "requiresQuests", "Requires quests done first (ids, comma separated)",
                string.Join(", ", q.RequiresQuests));
            Field(scroll, cw, "requiresKey", "Requires global key (e.g. defeated_eikthyr)", q.RequiresKey);

            // The column order here matches f[0] to f[6] as read in Collect.
            Header(scroll, cw, "Steps   —   type | target / npc | amount | min stars+1 | x | z | radius | text shown");
            for (int i = 0; i < q.Steps.Count; i++)
            {
                var step = q.Steps[i];
                // A copy of i per row, so each Remove lambda removes its own step and not the
                // loop's final index.
                int index = i;
                PanelBuilder.AddRow(scroll, cw, new Row
                {
                    Label = $"Step {i + 1}: {step.Type}   ({Hint(step.Type)})",
                    ButtonText = "Change type",
                    OnClick = _ => { Collect(); step.Type = Next(QuestStepTypes.All, step.Type); Build(); }
                });
                // The first column shows Npc for talk steps and Target for all other types;
                // Collect writes back to the same property by type.
                var fields = PanelBuilder.AddFieldsRow(scroll, cw, new[]
                {
                    step.Type == "talk" ? step.Npc : step.Target,
                    step.Amount.ToString(), step.MinLevel.ToString(),
                    N(step.X), N(step.Z), N(step.Radius), step.Text
                }, "Remove", () => { Collect(); q.Steps.RemoveAt(index); Build(); });
                StepFields.Add(fields);

                // The "Here" row appears only for explore steps.
                if (step.Type == "explore")
                {
                    PanelBuilder.AddRow(scroll, cw, new Row
                    {
                        Label = "   Use my current position for this step", ButtonText = "Here",
                        OnClick = _ =>
                        {
                            Collect();
                            // The player's position is rounded to whole units, for example x 123.6
                            // becomes 124.
                            var p = Player.m_localPlayer.transform.position;
                            step.X = Mathf.Round(p.x);
                            step.Z = Mathf.Round(p.z);
                            Build();
                        }
                    });
                }
            }
            PanelBuilder.AddRow(scroll, cw, new Row
            {
                Label = "Add a step", ButtonText = "Add step",
                OnClick = _ =>
                {
                    Collect();
                    // A new step starts as kill 5 Greydwarf, which the admin then edits.
                    q.Steps.Add(new QuestStep { Type = "kill", Target = "Greydwarf", Amount = 5 });
                    Build();
                }
            });

            Header(scroll, cw, "Rewards");
            Field(scroll, cw, "coins", "Coins", q.Rewards.Coins.ToString());
            PanelBuilder.AddRow(scroll, cw, new Row
            {
                Label = "Coins go to: " + (q.Rewards.CoinsToBank ? "bank" : "inventory"),
                ButtonText = "Toggle", OnClick = _ => { Collect(); q.Rewards.CoinsToBank = !q.Rewards.CoinsToBank; Build(); }
            });

            PanelBuilder.AddRow(scroll, cw, new Row { Label = "Items   —   prefab | amount | quality" });
            // Same index capture as the steps, so each Remove deletes its own reward row.
            for (int i = 0; i < q.Rewards.Items.Count; i++)
            {
                var reward = q.Rewards.Items[i];
                int index = i;
                ItemFields.Add(PanelBuilder.AddFieldsRow(scroll, cw, new[]
                {
                    reward.Item, reward.Amount.ToString(), reward.Quality.ToString()
                }, "Remove", () => { Collect(); q.Rewards.Items.RemoveAt(index); Build(); }));
            }
            PanelBuilder.AddRow(scroll, cw, new Row
            {
                Label = "Add a reward item", ButtonText = "Add item",
                OnClick = _ => { Collect(); q.Rewards.Items.Add(new RewardItem { Item = "Coal", Amount = 10 }); Build(); }
            });

            Field(scroll, cw, "skill", "Skill to train (Swords, Bows, Run ...)", q.Rewards.Skill);
            Field(scroll, cw, "skillXp", "Skill experience", N(q.Rewards.SkillXp));
            Field(scroll, cw, "buff", "Buff id or status effect name", q.Rewards.Buff);
            Field(scroll, cw, "buffSeconds", "Buff seconds (0 = its default)", N(q.Rewards.BuffSeconds));
            Field(scroll, cw, "unlockQuests", "Unlocks hidden quests (ids, comma separated)",
                string.Join(", ", q.Rewards.UnlockQuests));

            Header(scroll, cw, "Messages  (more event actions can be added in the YAML file)");
            Field(scroll, cw, "onAccept", "Said when accepted", EventMessage(q, "onAccept"));
            Field(scroll, cw, "onComplete", "Said when completed", EventMessage(q, "onComplete"));
            Field(scroll, cw, "onTimeout", "Said when it times out", EventMessage(q, "onTimeout"));

            float buttonY = Height - 62;
            PanelBuilder.Button(t, "Save (goes live)", 20, buttonY, 190, 40, Save);
            // Back to list drops the working copy without Collect or Save, discarding unsaved
            // edits.
            PanelBuilder.Button(t, "Back to list", 220, buttonY, 150, 40, () => { _quest = null; Build(); });
            // Delete appears only when the config already holds a quest under the id as it was at
            // build time.
            if (ClientState.Config.GetQuest(q.Id) != null)
                PanelBuilder.Button(t, "Delete quest", Width - 180, buttonY, 160, 40, Delete);
        }

        private static void Header(RectTransform c, float w, string text)
        {
            PanelBuilder.AddRow(c, w, new Row { Header = true, Label = text });
        }

        private static void Field(RectTransform c, float w, string key, string label, string value)
        {
            // A null value shows as empty; a repeated key replaces the earlier input.
            Fields[key] = PanelBuilder.AddTextRow(c, w, label, value ?? "");
        }

        // ------------------------------------------------------------------ helpers

        private static string V(string key)
        {
            // A missing key or null text gives ""; text is trimmed.
            return Fields.TryGetValue(key, out var f) ? (f.text ?? "").Trim() : "";
        }

        private static float Num(string s, float d)
        {
            // Invariant culture makes "1.5" parse the same on any locale; blank or invalid text
            // returns d, for example Num("abc", 24) is 24.
            return float.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;
        }

        /// <summary>
        /// "0.##" drops trailing zeros, for example 24 becomes "24" and 1.256 becomes "1.26".
        /// </summary>
        private static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        private static string Next(string[] options, string current)
        {
            // A value not in options gives -1 and so picks options[0]; the last option wraps back
            // to the first.
            int i = Array.IndexOf(options, current);
            return options[(i + 1) % options.Length];
        }

        private static List<string> Csv(string s)
        {
            // Empty pieces are dropped, for example "a, ,b" becomes ["a", "b"].
            return s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        private static string Hint(string type)
        {
            switch (type)
            {
                case "kill": return "creature prefab, e.g. Greydwarf; min stars+1: 1 = any, 2 = one star";
                case "gather": return "item prefab; taken from the player when handed in";
                case "deliver": return "item prefab brought to the hand-in NPC";
                case "craft": return "item prefab crafted";
                case "build": return "piece prefab placed, e.g. fire_pit";
                case "explore": return "reach x, z within radius";
                case "talk": return "profile id of the NPC to speak to";
                default: return "";
            }
        }

        private static string EventMessage(QuestDef q, string ev)
        {
            // Returns the value of the first "message" action of the event, matched
            // case-insensitively, or "" when there is none.
            foreach (var action in q.EventActions(ev))
                if (Arg.Name(action).Equals("message", StringComparison.OrdinalIgnoreCase))
                    return Arg.Scalar(Arg.Value(action));
            return "";
        }

        private static void SetEventMessage(QuestDef q, string ev, string text)
        {
            // Keeps the event's non-message actions, drops every message action, then puts the new
            // message first if the text is not blank.
            var others = q.EventActions(ev)
                .Where(a => !Arg.Name(a).Equals("message", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (!string.IsNullOrWhiteSpace(text))
                others.Insert(0, new Dictionary<string, object> { { "message", text.Trim() } });
            // Reuses an existing key that differs only in case, so the event is not stored twice.
            string key = q.Events.Keys.FirstOrDefault(k => string.Equals(k, ev, StringComparison.OrdinalIgnoreCase)) ?? ev;
            // An event left with no actions is removed entirely.
            if (others.Count == 0) q.Events.Remove(key);
            else q.Events[key] = others;
        }

        private static QuestDef NewQuest()
        {
            // The first profile with role "quest" becomes the giver, or "" when there is none.
            string giver = ClientState.Config.Profiles.FirstOrDefault(p => p.Role == "quest")?.Id ?? "";
            var q = new QuestDef { Id = "", Name = "New quest", Description = "", Giver = giver, Repeat = "once" };
            q.Steps.Add(new QuestStep { Type = "kill", Target = "Greydwarf", Amount = 5 });
            q.Rewards.Coins = 50;
            q.FillDefaults();
            return q;
        }

        private static QuestDef Clone(QuestDef q)
        {
            if (q == null) return NewQuest();
            // A JSON round trip makes a deep copy, so edits never reach the config's object.
            var copy = Newtonsoft.Json.JsonConvert.DeserializeObject<QuestDef>(
                Newtonsoft.Json.JsonConvert.SerializeObject(q));
            copy.FillDefaults();
            return copy;
        }

        /// <summary>Put everything from the fields into the quest being edited.</summary>
        private static void Collect()
        {
            var q = _quest;
            // Nothing to read on the list view or before the form has built its inputs.
            if (q == null || Fields.Count == 0) return;

            q.Id = V("id");
            q.Name = V("name");
            q.Description = V("description");
            q.Giver = V("giver");
            q.TurnIn = V("turnIn");
            // A blank or invalid cooldown becomes 24 hours.
            q.CooldownHours = Num(V("cooldownHours"), 24);
            q.TimeLimitHours = Num(V("timeLimitHours"), 0);
            q.RequiresQuests = Csv(V("requiresQuests"));
            q.RequiresKey = V("requiresKey");

            // Bounded by both counts, so a step added since the last Build, which has no inputs
            // yet, keeps its values.
            for (int i = 0; i < StepFields.Count && i < q.Steps.Count; i++)
            {
                var f = StepFields[i];
                var step = q.Steps[i];
                string thing = f[0].text.Trim();
                if (step.Type == "talk") step.Npc = thing; else step.Target = thing;
                // The cast truncates and the result is at least 1, for example "2.9" gives 2 and
                // "0" gives 1; the radius is at least 2 and defaults to 10.
                step.Amount = Math.Max(1, (int)Num(f[1].text, 1));
                step.MinLevel = Math.Max(1, (int)Num(f[2].text, 1));
                step.X = Num(f[3].text, 0);
                step.Z = Num(f[4].text, 0);
                step.Radius = Math.Max(2, Num(f[5].text, 10));
                step.Text = f[6].text.Trim();
            }

            // Negative or invalid coin text becomes 0.
            q.Rewards.Coins = Math.Max(0, (int)Num(V("coins"), 0));
            for (int i = 0; i < ItemFields.Count && i < q.Rewards.Items.Count; i++)
            {
                var f = ItemFields[i];
                // Each row replaces the entry with a new RewardItem built from its three inputs,
                // with amount and quality at least 1.
                q.Rewards.Items[i] = new RewardItem
                {
                    Item = f[0].text.Trim(),
                    Amount = Math.Max(1, (int)Num(f[1].text, 1)),
                    Quality = Math.Max(1, (int)Num(f[2].text, 1))
                };
            }
            q.Rewards.Skill = V("skill");
            q.Rewards.SkillXp = Num(V("skillXp"), 0);
            q.Rewards.Buff = V("buff");
            q.Rewards.BuffSeconds = Num(V("buffSeconds"), 0);
            q.Rewards.UnlockQuests = Csv(V("unlockQuests"));

            // Each event message is rewritten from its input; a blank input removes the event's
            // message action.
            SetEventMessage(q, "onAccept", V("onAccept"));
            SetEventMessage(q, "onComplete", V("onComplete"));
            SetEventMessage(q, "onTimeout", V("onTimeout"));
        }

        private static void Save()
        {
            Collect();
            var q = _quest;

            // Checks run on the collected values, so an id typed but never saved is still seen.
            if (string.IsNullOrWhiteSpace(q.Id))
            {
                ClientState.Notify("Give the quest an id first.");
                return;
            }
            if (q.Steps.Count == 0)
            {
                ClientState.Notify("Add at least one step.");
                return;
            }
            // Rows with an empty prefab are dropped from the working copy before sending.
            q.Rewards.Items.RemoveAll(i => string.IsNullOrEmpty(i.Item));

            // The reply may arrive after the window closed, so the return to the list checks
            // IsOpen.
            ClientState.Send("admin.saveQuest", new AdminSaveQuestRequest { Quest = q }, r =>
            {
                ClientState.Notify(r.Message);
                if (r.Ok && IsOpen) { _quest = null; Build(); }
            });
        }

        private static void Delete()
        {
            // Uses the id from the last Collect, not text typed into the id field since then.
            string id = _quest?.Id;
            if (string.IsNullOrEmpty(id)) return;
            ClientState.Send("admin.deleteQuest", new QuestIdRequest { QuestId = id }, r =>
            {
                ClientState.Notify(r.Message);
                if (r.Ok && IsOpen) { _quest = null; Build(); }
            });
        }
    }
}
