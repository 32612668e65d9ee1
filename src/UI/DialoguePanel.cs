using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using SolnoNia.Client;
using SolnoNia.Npc;
using SolnoNia.Shared;
using UnityEngine;

namespace SolnoNia.UI
{
    /// <summary>
    /// A conversation with an NPC that has a dialogue: the NPC's name, the current node's text
    /// and one button per answer the player may give. Every answer goes round the server
    /// (dialogue.choose), which runs its actions and says which node comes next.
    ///
    /// Open takes input with <see cref="GUIManager.BlockInput(bool)" /> and Close gives it
    /// back. The window closes itself when the player dies, walks away or presses Esc.
    /// </summary>
    internal static class DialoguePanel
    {
        private const float Width = 760f;
        private const float Height = 620f;
        /// <summary>
        /// If the player gets farther than this from the NPC, Tick ends the conversation.
        /// </summary>
        private const float MaxDistance = 8f;

        private static GameObject _window;
        private static GameObject _body;
        private static NpcComponent _npc;
        private static NpcProfile _profile;
        private static string _node;
        /// <summary>
        /// Raised on every Open and never reset by Close, so a reply can tell whether its
        /// conversation is still the one shown.
        /// </summary>
        private static int _session;
        private static int _closedFrame = -1;

        public static bool IsOpen => _window != null;
        public static bool ClosedThisFrame => _closedFrame == Time.frameCount;

        public static void Open(NpcComponent npc, NpcProfile profile)
        {
            if (GUIManager.CustomGUIFront == null || npc == null || profile?.Dialogue == null) return;
            NpcPanel.Close();
            Close();

            // Checked before taking input, so a dialogue without its start node only shows a
            // message and blocks nothing.
            if (profile.Dialogue.Node(profile.Dialogue.Start) == null)
            {
                ClientState.Notify($"{profile.Name} has nothing to say (no '{profile.Dialogue.Start}' node).");
                return;
            }

            _npc = npc;
            _profile = profile;
            _node = profile.Dialogue.Start;
            _session++;

            _window = PanelBuilder.Window(Width, Height);
            _window.name = "TSN_Dialogue";
            GUIManager.BlockInput(true);
            Refresh();
        }

        /// <summary>
        /// The openShop action: ends the conversation and opens the same NPC's role window.
        /// </summary>
        public static void OpenShop()
        {
            if (!IsOpen) return;
            NpcComponent npc = _npc;
            // Prefer the NPC's current profile and fall back to the one the conversation began
            // with. Both are read before Close clears them.
            NpcProfile profile = npc != null ? npc.Profile ?? _profile : _profile;
            Close();
            if (npc != null && profile != null) NpcPanel.Open(npc, profile);
        }

        public static void Close()
        {
            if (_window == null) return;
            UnityEngine.Object.Destroy(_window);
            _window = null;
            _body = null;
            _npc = null;
            _profile = null;
            _node = null;
            _closedFrame = Time.frameCount;
            GUIManager.BlockInput(false);
        }

        public static void Tick()
        {
            if (!IsOpen) return;

            Player player = Player.m_localPlayer;
            // Unity's == null is also true for a destroyed NPC object, so a despawned NPC closes
            // the window.
            if (player == null || player.IsDead() || _npc == null
                || Vector3.Distance(player.transform.position, _npc.transform.position) > MaxDistance)
            {
                Close();
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
        }

        /// <summary>Rebuilds the window for the current node.</summary>
        private static void Refresh()
        {
            if (!IsOpen) return;
            DialogueNode node = _profile.Dialogue.Node(_node);
            if (node == null)
            {
                Close();
                return;
            }
            // Only the body is replaced. The window and its input block stay across nodes.
            if (_body != null) UnityEngine.Object.Destroy(_body);

            _body = new GameObject("Body", typeof(RectTransform));
            _body.transform.SetParent(_window.transform, false);
            var bodyRect = _body.GetComponent<RectTransform>();
            bodyRect.anchorMin = Vector2.zero;
            bodyRect.anchorMax = Vector2.one;
            bodyRect.offsetMin = bodyRect.offsetMax = Vector2.zero;
            Transform root = _body.transform;

            string title = _npc != null ? _npc.DisplayName : _profile.Name;
            PanelBuilder.Label(root, title, 20f, 18f, Width - 120f, 40f, 28, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);
            PanelBuilder.Button(root, "X", Width - 70f, 18f, 46f, 38f, Close);

            PanelBuilder.Label(root, node.Text ?? "", 30f, 70f, Width - 60f, 180f, 18,
                GUIManager.Instance.ValheimBeige, TextAnchor.UpperLeft);

            // Only the answers whose conditions hold here; the index sent is the one in the
            // node's own list, which is what the server looks up.
            ConditionContext conditions = QuestClient.Conditions();
            float y = 264f;
            List<DialogueChoice> choices = node.Choices ?? new List<DialogueChoice>();
            for (int i = 0; i < choices.Count; i++)
            {
                DialogueChoice choice = choices[i];
                if (!Conditions.Check(choice.Requires, conditions)) continue;
                // Copied per pass so each button sends its own index, not the loop's final value.
                int index = i;
                PanelBuilder.Button(root, choice.Text, 30f, y, Width - 60f, 40f, () => Choose(index, choice));
                y += 46f;
            }
        }

        private static void Choose(int index, DialogueChoice choice)
        {
            if (!IsOpen) return;

            // Remember which conversation this answer belongs to: the reply may carry an
            // openShop action, which closes this window before the callback below runs.
            int session = _session;
            string profileId = _profile.Id;

            ClientState.Send("dialogue.choose", new DialogueChooseRequest
            {
                ProfileId = profileId,
                Node = _node,
                Choice = index,
                Given = GivenFor(choice)
            }, r =>
            {
                ClientState.Notify(r.Message);
                // The message is shown even for a stale reply. Only the current, still-open
                // conversation moves on.
                if (!IsOpen || session != _session) return;
                // An empty or unknown next node ends the conversation.
                if (string.IsNullOrEmpty(r.Next) || _profile.Dialogue.Node(r.Next) == null)
                {
                    Close();
                    return;
                }
                _node = r.Next;
                Refresh();
            });
        }

        /// <summary>
        /// The items a completeQuest answer hands over: what the quest's gather and deliver steps
        /// ask for, taken from the inventory only when all of it is there.
        /// </summary>
        private static List<ItemRecord> GivenFor(DialogueChoice choice)
        {
            var given = new List<ItemRecord>();
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> action in choice.Actions ?? new List<Dictionary<string, object>>())
            {
                if (!Arg.Name(action).Equals("completeQuest", StringComparison.OrdinalIgnoreCase)) continue;
                string questId = Arg.Scalar(Arg.Value(action)).Trim();
                // Each quest counts once, ignoring case, so listing it twice never hands its items
                // over twice.
                if (!done.Add(questId)) continue;

                ActiveQuestView quest = QuestClient.State.Active.FirstOrDefault(
                    a => string.Equals(a.Id, questId, StringComparison.OrdinalIgnoreCase));
                // A quest not ready to turn in adds nothing. The answer is still sent, with
                // whatever the other quests give.
                if (quest != null && QuestClient.CanTurnIn(quest))
                {
                    given.AddRange(QuestClient.CollectFor(quest));
                }
            }
            return given;
        }
    }
}
