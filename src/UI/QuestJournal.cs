using System;
using System.Linq;
using System.Text;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.UI;
using SolnoNia.Client;
using SolnoNia.Shared;

namespace SolnoNia.UI
{
    /// <summary>
    /// The quest journal. One panel with every quest the player has, what each step wants, and the
    /// quests already completed — plus a tracker of the active quests that's always up. Same panel
    /// grammar as the shop: frame, header, rows, one close button.
    ///
    /// The journal reads the state the server last sent; abandoning a quest always goes round the
    /// server.
    /// </summary>
    internal static class QuestJournal
    {
        private const float Width = 760f;
        private const float Height = 620f;

        private static GameObject _window;
        private static GameObject _tracker;
        private static Text _trackerText;

        public static bool IsOpen => _window != null;
        /// <summary>
        /// True only during the frame in which Close ran. Since _closedFrame starts at -1, it is
        /// false before the first close.
        /// </summary>
        public static bool ClosedThisFrame => _closedFrame == Time.frameCount;

        public static void Tick()
        {
            var player = Player.m_localPlayer;
            // Without a local player nothing runs, including the tracker.
            if (player == null) return;

            // Death or Escape closes the window first, and returning here keeps the same Tick from
            // reopening it on the toggle key.
            if (IsOpen && (player.IsDead() || ZInput.GetKeyDown(KeyCode.Escape)))
            {
                Close();
                return;
            }
            // The toggle is ignored while text input or another NPC panel is up. The key name from
            // config is parsed case-insensitively and defaults to "J". A name that doesn't parse
            // disables the toggle.
            if (!TextFocused() && !NpcPanel.IsOpen && !NpcEditor.IsOpen && !DialoguePanel.IsOpen &&
                Enum.TryParse(ClientState.Config?.Settings.Quests.JournalKey ?? "J", true, out KeyCode key) &&
                ZInput.GetKeyDown(key))
            {
                if (IsOpen) Close(); else Open();
            }
            // Called every tick because CustomGUIBack may not exist yet. Once the tracker exists
            // this returns at once.
            EnsureTracker();
        }

        private static bool TextFocused() =>
            Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() ||
            InventoryGui.IsVisible() || Chat.instance != null && Chat.instance.HasFocus();

        public static void Open()
        {
            if (GUIManager.CustomGUIFront == null) return;
            // Closing first means a reopen never leaves two windows or two input blocks. When a
            // window was open, this also sets ClosedThisFrame.
            Close();
            _window = PanelBuilder.Window(Width, Height);
            _window.name = "TSN_Journal";
            // Paired with BlockInput(false) in Close. Every path that drops the window goes
            // through Close.
            GUIManager.BlockInput(true);
            Draw();
        }

        public static void Close()
        {
            if (_window == null) return;
            UnityEngine.Object.Destroy(_window);
            _window = null;
            _closedFrame = Time.frameCount;
            GUIManager.BlockInput(false);
        }

        /// <summary>The state arrived (or progress changed) — redraw what's on screen.</summary>
        public static void Refresh()
        {
            if (IsOpen) Draw();
            UpdateTracker();
        }

        private static void Draw()
        {
            // Only the Body child is replaced, so the panel itself survives a redraw. Destroy is
            // deferred to the end of the frame, so the old body and the new one coexist briefly.
            foreach (Transform child in _window.transform)
                if (child.name == "Body") UnityEngine.Object.Destroy(child.gameObject);

            var body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(_window.transform, false);
            var rt = body.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            var parent = body.transform;
            var state = QuestClient.State;
            PanelBuilder.Label(parent, $"Quest Journal  ({state.Active.Count}/{state.MaxActive})",
                20f, 18f, Width - 120f, 40f, 28, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);
            PanelBuilder.Button(parent, "X", Width - 70f, 18f, 46f, 38f, Close);

            // The list sits under the header with 20-unit margins, 720 × 530.
            var list = PanelBuilder.ScrollList(parent, 20f, 70f, Width - 40f, Height - 90f, out float rowWidth);

            if (state.Active.Count == 0)
                PanelBuilder.AddRow(list, rowWidth, new Row { Label = "No active quests. Talk to a quest giver." });

            foreach (var quest in state.Active)
            {
                var left = quest.ExpiresUtc.HasValue ? "  ·  " + Left(quest.ExpiresUtc.Value) : "";
                PanelBuilder.AddRow(list, rowWidth, new Row
                {
                    Header = true,
                    Label = quest.Name + left,
                    ButtonText = "Abandon",
                    OnClick = _ => ClientState.Send("quest.abandon",
                        new QuestIdRequest { QuestId = quest.Id },
                        r => ClientState.Notify(r.Message)),
                });
                if (!string.IsNullOrEmpty(quest.Description))
                    PanelBuilder.AddRow(list, rowWidth, new Row { Label = "   " + quest.Description });

                foreach (var s in quest.Steps)
                {
                    // Item steps count what the inventory holds right now; the server does the real
                    // check at the turn-in, so it's advice, not a number to trust.
                    var have = QuestStepTypes.IsLive(s.Type) ? s.Have : Mathf.Min(s.Need, InventoryHelper.Count(s.Target));
                    // Live steps use the server's Done flag. Item steps count as done once the
                    // capped count reaches Need, so carrying 30 of 20 shows 20/20 ✓.
                    var done = QuestStepTypes.IsLive(s.Type) ? s.Done : have >= s.Need;
                    PanelBuilder.AddRow(list, rowWidth, new Row { Label = $"   {(done ? "✓" : "•")} {s.Text}   {have}/{s.Need}" });
                }

                // The giver's name, not its id — every label in the journal is in player words.
                var giver = ClientState.Config?.GetProfile(quest.TurnIn)?.Name ?? quest.TurnIn;
                if (!string.IsNullOrEmpty(giver))
                    PanelBuilder.AddRow(list, rowWidth, new Row { Label = "   Hand in to " + giver });
            }

            if (state.Completed.Count > 0)
            {
                PanelBuilder.AddRow(list, rowWidth, new Row { Header = true, Label = $"Completed ({state.Completed.Count})" });
                // Newest completions come first. The stored times are UTC, shown in local time as
                // day and month.
                foreach (var c in state.Completed.OrderByDescending(k => k.Value))
                {
                    var name = ClientState.Config?.GetQuest(c.Key)?.Name ?? c.Key;
                    PanelBuilder.AddRow(list, rowWidth, new Row { Label = $"   {name}  ·  {c.Value.ToLocalTime():d MMM}" });
                }
            }
        }

        private static string Left(DateTime expiresUtc)
        {
            var span = expiresUtc - DateTime.UtcNow;
            if (span.TotalSeconds <= 0) return "expired";
            // For example, 2 h 5 min gives "2h 5m left" and 45 min gives "45m left"; under a
            // minute shows "0m left".
            return span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes}m left" : $"{span.Minutes}m left";
        }

        // ----- tracker -----

        /// <summary>
        /// The active quests, small, top-right, always on, so the player sees progress without
        /// having to open a menu.
        /// </summary>
        private static void EnsureTracker()
        {
            if (_tracker != null || GUIManager.CustomGUIBack == null) return;
            // Anchored top-right, positioned by the centre of a 320 × 200 box. That puts its right
            // edge 10 units and its top edge 20 units inside the screen corner.
            _tracker = GUIManager.Instance.CreateText(
                "",
                GUIManager.CustomGUIBack.transform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-170f, -120f),
                GUIManager.Instance.AveriaSerifBold, 15, GUIManager.Instance.ValheimBeige,
                true, Color.black, 320f, 200f, false);
            _tracker.name = "TSN_Tracker";
            _trackerText = _tracker.GetComponent<Text>();
            _trackerText.alignment = TextAnchor.UpperLeft;
            // Not a raycast target, so the tracker never swallows clicks meant for the world or
            // other UI.
            _trackerText.raycastTarget = false;
            UpdateTracker();
        }

        private static void UpdateTracker()
        {
            // Before EnsureTracker has built the text there is nothing to fill; EnsureTracker
            // calls this once it has.
            if (_trackerText == null) return;
            var sb = new StringBuilder();

            // Your faction first, when there is one; then up to three active quests. The item
            // counts are approximate; the turn-in is what really counts.
            var faction = FactionClient.Names();
            if (faction.Length > 0) sb.AppendLine("<color=#9ad0ff>" + faction + "</color>");

            // Only the first three active quests fit the box.
            foreach (var quest in QuestClient.State.Active.Take(3))
            {
                sb.AppendLine("<color=#ffb84d>" + quest.Name + "</color>");
                foreach (var s in quest.Steps)
                {
                    var have = QuestStepTypes.IsLive(s.Type) ? s.Have : Mathf.Min(s.Need, InventoryHelper.Count(s.Target));
                    // Here a step is ticked whenever have reaches Need, for live steps too.
                    sb.AppendLine($"  {(have >= s.Need ? "✓" : "•")} {s.Text} {have}/{s.Need}");
                }
            }
            _trackerText.text = sb.ToString();
        }

        private static int _closedFrame = -1;
    }
}
