using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using SolnoNia.Client;
using SolnoNia.Npc;
using SolnoNia.Shared;
using UnityEngine;
using UnityEngine.UI;

namespace SolnoNia.UI
{
    /// <summary>
    /// The panel that opens when a player uses an NPC.
    ///
    /// Open takes input with <see cref="GUIManager.BlockInput(bool)" /> and Close gives it
    /// back.  The panel closes itself when the player dies, walks away or presses Esc.
    /// </summary>
    internal static class NpcPanel
    {
        private const float Width = 760f;
        private const float Height = 620f;
        private const float MaxDistance = 8f;

        public static NpcComponent Npc { get; private set; }
        public static NpcProfile Profile { get; private set; }

        /// <summary>Which page of the current role the panel is showing.  Reset on every open.</summary>
        public static int Tab { get; set; }

        /// <summary>
        /// Whether vendors take payment from the bank rather than the inventory.  Kept across
        /// opens, so it follows the player from vendor to vendor.
        /// </summary>
        public static bool PayFromBank { get; set; }

        private static GameObject _window;
        private static GameObject _body;
        private static int _closedFrame = -1;

        public static bool IsOpen => _window != null;
        public static bool ClosedThisFrame => _closedFrame == Time.frameCount;

        public static void Open(NpcComponent npc, NpcProfile profile)
        {
            if (GUIManager.CustomGUIFront == null) return;
            // Close first so any open panel is destroyed and its input block released before this
            // one takes input, keeping BlockInput(true) and BlockInput(false) paired.
            Close();

            Npc = npc;
            Profile = profile;
            Tab = 0;

            _window = PanelBuilder.Window(Width, Height);
            _window.name = "TSN_Panel";
            GUIManager.BlockInput(true);

            Views.OnOpen(profile);
            Refresh();
        }

        public static void Close()
        {
            if (_window == null) return;
            UnityEngine.Object.Destroy(_window);
            _window = null;
            _body = null;
            Npc = null;
            Profile = null;
            // MenuUpdatePatch reads this frame number, so the Esc that closed the panel does not
            // also open the game menu on the same frame.
            _closedFrame = Time.frameCount;
            GUIManager.BlockInput(false);
        }

        public static void Tick()
        {
            if (!IsOpen) return;

            Player player = Player.m_localPlayer;
            // Also closes when the NPC is gone or the player is more than 8 units away.
            if (player == null || player.IsDead() || Npc == null
                || Vector3.Distance(player.transform.position, Npc.transform.position) > MaxDistance)
            {
                Close();
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
        }

        /// <summary>Called when the server's config changes.</summary>
        public static void OnConfigChanged()
        {
            if (!IsOpen) return;
            // Re-read the profile from the NPC because the new config may have replaced it; close
            // when the NPC or its profile is gone.
            NpcProfile profile = Npc != null ? Npc.Profile : null;
            if (profile == null)
            {
                Close();
                return;
            }
            Profile = profile;
            Refresh();
        }

        /// <summary>Rebuilds the content of the window.</summary>
        public static void Refresh()
        {
            if (!IsOpen) return;
            // Each refresh replaces the whole body, so nothing from the previous tab or config
            // remains.
            if (_body != null) Object.Destroy(_body);

            _body = new GameObject("Body", typeof(RectTransform));
            _body.transform.SetParent(_window.transform, false);
            var bodyRect = _body.GetComponent<RectTransform>();
            bodyRect.anchorMin = Vector2.zero;
            bodyRect.anchorMax = Vector2.one;
            bodyRect.offsetMin = bodyRect.offsetMax = Vector2.zero;
            Transform root = _body.transform;

            string title = Npc != null ? Npc.DisplayName : Profile.Name;
            PanelBuilder.Label(root, title, 20f, 18f, Width - 120f, 40f, 28, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);
            PanelBuilder.Button(root, "X", Width - 70f, 18f, 46f, 38f, Close);

            if (!string.IsNullOrEmpty(Profile.Greeting))
            {
                PanelBuilder.Label(root, Profile.Greeting, 20f, 58f, Width - 40f, 28f, 16,
                    GUIManager.Instance.ValheimBeige, TextAnchor.MiddleCenter);
            }

            string[] tabs = Views.Tabs(Profile);
            for (int i = 0; i < tabs.Length; i++)
            {
                // Copy the loop variable so each button's callback keeps its own tab index rather
                // than the loop's final value.
                int index = i;
                string text = i == Tab ? "> " + tabs[i] + " <" : tabs[i];
                // Tabs are 150 wide with an 8 gap, so tab 2 starts at x = 20 + 2 * 158 = 336.
                PanelBuilder.Button(root, text, 20f + i * 158f, 94f, 150f, 34f, () => { Tab = index; Refresh(); });
            }

            // Only shown for roles that take payment, and only when the server has the bank enabled.
            if (Views.UsesPayment(Profile) && ClientState.Config.Settings.Bank.Enabled)
            {
                // Starts at x 530 and is 210 wide, so it ends at 740, leaving the same 20 margin
                // as the left edge.
                PanelBuilder.Button(root, PayFromBank ? "Pay from: Bank" : "Pay from: Inventory",
                    530f, 94f, 210f, 34f,
                    () => { PayFromBank = !PayFromBank; Refresh(); });
            }

            PanelBuilder.Label(root, Views.Status(Profile), 20f, 134f, Width - 40f, 26f, 16, Color.white, TextAnchor.MiddleLeft);

            float width;
            // Runs from y 166 for 434, ending at 600, which leaves 20 below it in the 620-high
            // window.
            RectTransform content = PanelBuilder.ScrollList(root, 20f, 166f, Width - 40f, 434f, out width);

            var rows = new List<Row>();
            Views.Rows(Profile, Tab, rows);
            // Show a placeholder row so an empty tab is not a blank list.
            if (rows.Count == 0)
            {
                rows.Add(new Row { Label = "Nothing here yet." });
            }
            foreach (Row row in rows)
            {
                PanelBuilder.AddRow(content, width, row);
            }
        }
    }

    /// <summary>
    /// Keeps Valheim's Menu from updating while any of the mod's windows is open, and on the
    /// frame one closes, so the Esc that closes a window does not also open the game menu.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class MenuUpdatePatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original Menu.Update for this frame.
        /// </summary>
        private static bool Prefix()
        {
            return !NpcPanel.IsOpen && !NpcPanel.ClosedThisFrame
                && !NpcEditor.IsOpen && !NpcEditor.ClosedThisFrame
                && !ConfigEditor.IsOpen && !ConfigEditor.ClosedThisFrame
                && !QuestDesigner.IsOpen && !QuestDesigner.ClosedThisFrame
                && !DialoguePanel.IsOpen && !DialoguePanel.ClosedThisFrame
                && !QuestJournal.IsOpen && !QuestJournal.ClosedThisFrame;
        }
    }
}
