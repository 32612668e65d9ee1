/*
 * Shows an admin page for one NPC and turns what is typed there back into a profile for the
 * server. Every profile field becomes an input box registered by key in a shared dictionary. Open
 * closes the NPC panel and any earlier editor, fills defaults, remembers the role and map pin,
 * builds the page and blocks game input; Close reverses all of this and records the frame. The
 * bottom buttons read the boxes through Collect and Request and post "admin.edit",
 * "admin.savePreset" or "admin.remove" with the NPC's ZDO id. The role and pin buttons rebuild the
 * page through Reopen without losing typed text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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
    /// The admin editor: everything about one authored NPC on one scrollable page.
    ///
    /// Apply sends the fields as an override, "Snap to ground + face me" also moves the NPC
    /// onto the ground where it stands and turns it towards the admin, "Use profile defaults"
    /// drops the override and "Save preset" writes the current fields to a new profile file
    /// on the server.
    /// </summary>
    internal static class NpcEditor
    {
        private const float Width = 840f;
        private const float Height = 720f;

        /// <summary>
        /// Maps each field key to its input box. Field adds entries during Build, V reads them, and
        /// Close and Reopen empty the map. A repeated key would replace the earlier box.
        /// </summary>
        private static readonly Dictionary<string, InputField> Fields = new Dictionary<string, InputField>();
        private static GameObject _window;
        private static NpcComponent _npc;

        // Choices made with a Change button rather than typed in a field.
        private static string _role;
        /// <summary>
        /// Kept outside Fields like _role, so Collect copies it straight into the profile instead
        /// of parsing text.
        /// </summary>
        private static string _pin;
        /// <summary>
        /// Starts at -1, which is never a frame count, so ClosedThisFrame is false until the first
        /// Close.
        /// </summary>
        private static int _closedFrame = -1;

        public static bool IsOpen => _window != null;
        /// <summary>
        /// True only during the frame Close ran, so MenuUpdatePatch in NpcPanel.cs can ignore the
        /// Esc that closed this page.
        /// </summary>
        public static bool ClosedThisFrame => _closedFrame == Time.frameCount;

        public static void Open(NpcComponent npc)
        {
            // Without the front GUI canvas or an NPC nothing is built and input is not blocked.
            if (GUIManager.CustomGUIFront == null || npc == null) return;
            // Closing both first means only one window is open, and input is blocked once,
            // matching the single release in Close.
            NpcPanel.Close();
            Close();

            _npc = npc;
            // An NPC without a loaded profile is edited from a blank one carrying only its profile
            // id, with FillDefaults supplying the rest.
            NpcProfile profile = npc.Profile ?? new NpcProfile { Id = npc.ProfileId };
            profile.FillDefaults();

            // Role and pin are held apart from the text boxes so the Change buttons can cycle
            // them.
            _role = profile.Role;
            _pin = profile.Behaviour.MapPin;

            Build(profile);
            GUIManager.BlockInput(true);
        }

        public static void Close()
        {
            // A second Close does nothing, so input is never released twice.
            if (_window == null) return;
            UnityEngine.Object.Destroy(_window);
            _window = null;
            _npc = null;
            Fields.Clear();
            _closedFrame = Time.frameCount;
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// Closes the page on Esc, when the local player is missing or dead, or when the NPC
        /// reference is gone.
        /// </summary>
        public static void Tick()
        {
            if (!IsOpen) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || _npc == null)
            {
                Close();
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
        }

        /// <summary>
        /// eff is the profile shown: the NPC's own on Open, or the Collect result on Reopen. Rows
        /// appear in call order, and every Field call registers its key.
        /// </summary>
        private static void Build(NpcProfile eff)
        {
            _window = PanelBuilder.Window(Width, Height);
            _window.name = "TSN_Editor";
            Transform root = _window.transform;

            PanelBuilder.Label(root, "Edit NPC", 20f, 18f, Width - 120f, 40f, 28, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);
            PanelBuilder.Button(root, "X", Width - 70f, 18f, 46f, 38f, Close);

            float width;
            // width comes back as the row width, 10 less than the list: 840 - 40 - 10 = 790.
            RectTransform content = PanelBuilder.ScrollList(root, 20f, 66f, Width - 40f, Height - 136f, out width);

            Header(content, width, "Identity");
            Field(content, width, "profile", "Profile id (which config file)", eff.Id);
            Field(content, width, "name", "Name", eff.Name);
            // The role decides which extra button the title bar shows.
            PanelBuilder.AddRow(content, width, new Row
            {
                Label = "Role: " + _role,
                ButtonText = "Change",
                OnClick = _ => { _role = Next(NpcRoles.All, _role); Reopen(); }
            });
            Field(content, width, "model", "Model (Haldor, Hildir, BogWitch, Player, PlayerFemale, Troll, ...)", eff.Model);
            Field(content, width, "greeting", "Greeting", eff.Greeting);
            Field(content, width, "goodbye", "Goodbye", eff.Behaviour.Goodbye);

            Header(content, width, "Look  (gear, hair and colours need the Player or PlayerFemale model)");
            Appearance look = eff.Look;
            Field(content, width, "helmet", "Helmet", look.Helmet);
            Field(content, width, "chest", "Chest", look.Chest);
            Field(content, width, "legs", "Legs", look.Legs);
            Field(content, width, "cape", "Cape", look.Cape);
            Field(content, width, "leftHand", "Left hand", look.LeftHand);
            Field(content, width, "rightHand", "Right hand", look.RightHand);
            Field(content, width, "leftBack", "Left back", look.LeftBack);
            Field(content, width, "rightBack", "Right back", look.RightBack);
            Field(content, width, "hair", "Hair (Hair1 .. Hair23)", look.Hair);
            Field(content, width, "beard", "Beard (Beard1 .. Beard21)", look.Beard);
            Field(content, width, "hairColor", "Hair colour (#hex)", look.HairColor);
            Field(content, width, "skinColor", "Skin colour (#hex)", look.SkinColor);
            // Shown with F; Collect clamps whatever is typed to 0.5 - 3.
            Field(content, width, "scale", "Size (0.5 - 3)", F(look.Scale));

            Header(content, width, "Behaviour");
            NpcBehaviour behaviour = eff.Behaviour;
            Field(content, width, "greetRange", "Greet range (m)", F(behaviour.GreetRange));
            Field(content, width, "greetAnimation", "Greet animation (emote_wave ...)", behaviour.GreetAnimation);
            Field(content, width, "goodbyeAnimation", "Goodbye animation", behaviour.GoodbyeAnimation);
            Field(content, width, "interactAnimation", "Interact animation", behaviour.InteractAnimation);
            Field(content, width, "idleAnimation", "Idle animation", behaviour.IdleAnimation);
            Field(content, width, "idleEvery", "Idle animation every (s)", F(behaviour.IdleEverySeconds));
            Field(content, width, "interactSound", "Interact sound (sfx_...)", behaviour.InteractSound);
            Field(content, width, "idleSound", "Idle sound", behaviour.IdleSound);
            Field(content, width, "idleSoundEvery", "Idle sound every (s, 0 = off)", F(behaviour.IdleSoundEverySeconds));
            Field(content, width, "craftingPose", "Crafting pose (-1 none, 0-3)", behaviour.CraftingPose.ToString());
            PanelBuilder.AddRow(content, width, new Row
            {
                Label = "Map pin: " + _pin,
                ButtonText = "Change",
                OnClick = _ => { _pin = Next(MapPinModes.All, _pin); Reopen(); }
            });
            // Points are written with F in the same "x,y,z ; x,y,z" form ParsePoints reads back,
            // for example (10, 2.5, -3) as "10,2.5,-3". Invariant formatting keeps the decimal
            // point from clashing with the commas.
            Field(content, width, "patrol", "Patrol points  x,y,z ; x,y,z  (empty = stand still)",
                string.Join(" ; ", behaviour.Patrol.Points.Select(p => F(p.X) + "," + F(p.Y) + "," + F(p.Z))));
            Field(content, width, "patrolSpeed", "Patrol speed (m/s)", F(behaviour.Patrol.Speed));
            Field(content, width, "patrolPause", "Pause at each point (s)", F(behaviour.Patrol.PauseSeconds));

            Header(content, width, "Preset  (saves everything above as a new profile file on the server)");
            // Always built empty; Reopen restores whatever was typed here.
            Field(content, width, "preset", "Preset id (letters, numbers, - and _)", "");
            PanelBuilder.AddRow(content, width, new Row
            {
                Label = "Save this NPC as a preset",
                ButtonText = "Save preset",
                OnClick = _ => SavePreset()
            });

            // Height - 62 = 658 places the buttons below the scroll list, which ends at 66 + 584 =
            // 650.
            float buttonY = Height - 62f;
            PanelBuilder.Button(root, "Apply", 20f, buttonY, 150f, 40f, () => Send(false));
            PanelBuilder.Button(root, "Snap to ground + face me", 180f, buttonY, 230f, 40f, () => Send(true));
            PanelBuilder.Button(root, "Use profile defaults", 420f, buttonY, 200f, 40f, UseDefaults);
            PanelBuilder.Button(root, "Remove NPC", 630f, buttonY, 150f, 40f, Remove);

            // After Reopen, eff.Role is the picked role, so this button appears or goes with the
            // choice. ConfigEditor still gets the NPC's stored profile, not the fields.
            if (eff.Role == "trader" || eff.Role == "teleporter")
            {
                PanelBuilder.Button(root, eff.Role == "trader" ? "Edit stock" : "Edit destinations",
                    Width - 230f, 18f, 150f, 38f,
                    () => ConfigEditor.Open(_npc?.Profile));
            }
            if (eff.Role == "quest")
            {
                PanelBuilder.Button(root, "Quest Designer", Width - 230f, 18f, 150f, 38f,
                    () => QuestDesigner.Open(null));
            }
        }

        // ---------- rows ----------

        // Picking a role or a map pin rebuilds the page from the edit in hand and puts back
        // everything that was typed.
        private static void Reopen()
        {
            // Both the text and the collected profile are taken before the window is destroyed,
            // because the boxes go with it.
            Dictionary<string, string> typed = Fields.ToDictionary(k => k.Key, k => k.Value.text);
            NpcComponent npc = _npc;
            NpcProfile state = Collect();

            // The window is destroyed without Close, so input stays blocked and _closedFrame is
            // left alone; Build replaces it straight away.
            UnityEngine.Object.Destroy(_window);
            _window = null;
            Fields.Clear();
            _npc = npc;
            Build(state);

            // Raw text is put back because Collect fills defaults and reformats numbers. Without
            // this, a blank field would return filled in, and "abc" in Size would come back as
            // "1".
            foreach (KeyValuePair<string, string> kv in typed)
            {
                // Keys with no box on the rebuilt page are skipped.
                if (Fields.TryGetValue(kv.Key, out InputField input))
                {
                    input.text = kv.Value;
                }
            }
        }

        private static void Header(RectTransform content, float width, string text)
        {
            PanelBuilder.AddRow(content, width, new Row { Header = true, Label = text });
        }

        private static void Field(RectTransform content, float width, string key, string label, string value)
        {
            // A null value shows as an empty box.
            Fields[key] = PanelBuilder.AddTextRow(content, width, label, value ?? "");
        }

        private static string V(string key)
        {
            // Gives the trimmed text, or "" for an unknown key or null text.
            return Fields.TryGetValue(key, out InputField input) ? (input.text ?? "").Trim() : "";
        }

        private static float Num(string key, float fallback)
        {
            // Parses with invariant culture and NumberStyles.Float, so "2.5" is read but "2,5" or
            // a blank gives the fallback.
            return float.TryParse(V(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;
        }

        private static string F(float v)
        {
            // Up to two decimals with no trailing zeros: 2 gives "2", 1.5 gives "1.5", 1.456 gives
            // "1.46".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Next(string[] options, string current)
        {
            int index = Array.IndexOf(options, current);
            // Wraps around: with three options, the last gives the first. A value not in the list
            // gives options[0]. An empty array would throw on the modulo.
            return options[(index + 1) % options.Length];
        }

        // ---------- collecting ----------

        private static NpcProfile Collect()
        {
            // Builds a new profile from the fields, not from the NPC. Role and pin come from the
            // Change buttons. Bad numbers take the fallbacks shown. Scale is clamped, so "5"
            // becomes 3. CraftingPose is truncated, so "2.7" becomes 2.
            var profile = new NpcProfile
            {
                Id = V("profile"),
                Name = V("name"),
                Role = _role,
                Model = V("model"),
                Greeting = V("greeting"),
                Look = new Appearance
                {
                    Helmet = V("helmet"),
                    Chest = V("chest"),
                    Legs = V("legs"),
                    Cape = V("cape"),
                    LeftHand = V("leftHand"),
                    RightHand = V("rightHand"),
                    LeftBack = V("leftBack"),
                    RightBack = V("rightBack"),
                    Hair = V("hair"),
                    Beard = V("beard"),
                    HairColor = V("hairColor"),
                    SkinColor = V("skinColor"),
                    Scale = Mathf.Clamp(Num("scale", 1f), 0.5f, 3f)
                },
                Behaviour = new NpcBehaviour
                {
                    Goodbye = V("goodbye"),
                    GreetRange = Num("greetRange", 5f),
                    GreetAnimation = V("greetAnimation"),
                    GoodbyeAnimation = V("goodbyeAnimation"),
                    InteractAnimation = V("interactAnimation"),
                    IdleAnimation = V("idleAnimation"),
                    IdleEverySeconds = Num("idleEvery", 60f),
                    InteractSound = V("interactSound"),
                    IdleSound = V("idleSound"),
                    IdleSoundEverySeconds = Num("idleSoundEvery", 0f),
                    CraftingPose = (int)Num("craftingPose", -1),
                    MapPin = _pin,
                    Patrol = new Patrol
                    {
                        Speed = Num("patrolSpeed", 1.5f),
                        PauseSeconds = Num("patrolPause", 3f),
                        Points = ParsePoints(V("patrol"))
                    }
                }
            };
            // Blank fields fall back to the profile defaults.
            profile.FillDefaults();
            return profile;
        }

        /// <summary>
        /// Groups are split on ';'. A group is kept only if it has exactly three non-empty,
        /// comma-separated numbers; others are dropped silently. "1,2,3 ; 4,5 ; 6,7,8" gives two
        /// points. Empty text gives an empty list.
        /// </summary>
        private static List<PatrolPoint> ParsePoints(string text)
        {
            var list = new List<PatrolPoint>();
            foreach (string group in text.Split(';'))
            {
                string[] bits = group.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                if (bits.Length == 3
                    && float.TryParse(bits[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    && float.TryParse(bits[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                {
                    list.Add(new PatrolPoint { X = x, Y = y, Z = z });
                }
            }
            return list;
        }

        private static AdminEditRequest Request(NpcProfile over)
        {
            // The ZDO id travels as its user and id parts. ProfileId and Name are read from the
            // fields directly. A null override is how UseDefaults asks for the profile defaults.
            ZDOID id = _npc.Zdo.m_uid;
            return new AdminEditRequest
            {
                ZdoUser = id.UserID,
                ZdoId = id.ID,
                ProfileId = V("profile"),
                Name = V("name"),
                Override = over
            };
        }

        private static void Send(bool move)
        {
            // Without a live NPC there is nothing to address, so the page just closes.
            if (_npc == null || _npc.Zdo == null)
            {
                Close();
                return;
            }

            AdminEditRequest request = Request(Collect());
            if (move)
            {
                // Drop the NPC onto the ground where it stands and turn it to face the player.
                Player player = Player.m_localPlayer;
                Vector3 pos = _npc.transform.position;
                // The ground height is used only when ZoneSystem exists and the lookup succeeds;
                // otherwise the NPC keeps its height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground))
                {
                    pos.y = ground;
                }
                // The height difference is dropped so the turn is a flat yaw.
                Vector3 toPlayer = player.transform.position - pos;
                toPlayer.y = 0f;

                request.Move = true;
                request.X = pos.x;
                request.Y = pos.y;
                request.Z = pos.z;
                // Yaw faces the player, so a player straight along +x gives 90. Within 0.1 m
                // (squared 0.01) the direction is too short to use, and the current yaw is kept.
                request.RotY = toPlayer.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(toPlayer).eulerAngles.y
                    : _npc.transform.eulerAngles.y;
            }

            // The message is shown either way. The page stays open on failure so the fields can be
            // corrected.
            ClientState.Send("admin.edit", request, response =>
            {
                ClientState.Notify(response.Message);
                if (response.Ok) Close();
            });
        }

        private static void UseDefaults()
        {
            if (_npc == null || _npc.Zdo == null)
            {
                Close();
                return;
            }
            // A null override asks the server to drop the override.
            ClientState.Send("admin.edit", Request(null), response =>
            {
                ClientState.Notify(response.Message);
                if (response.Ok) Close();
            });
        }

        private static void SavePreset()
        {
            if (_npc == null || _npc.Zdo == null)
            {
                Close();
                return;
            }
            // The id is taken now because a callback may run after Close has cleared _npc.
            ZDOID id = _npc.Zdo.m_uid;

            // Apply the current fields first, so the preset matches what is on screen and not
            // whatever the world was last saved as.
            ClientState.Send("admin.edit", Request(Collect()), response =>
            {
                if (!response.Ok)
                {
                    ClientState.Notify(response.Message);
                    return;
                }
                // The preset request is sent only after the edit succeeds. A failed edit shows its
                // message and saves nothing.
                ClientState.Send("admin.savePreset", new AdminSavePresetRequest
                {
                    ZdoUser = id.UserID,
                    ZdoId = id.ID,
                    PresetId = V("preset")
                }, r =>
                {
                    ClientState.Notify(r.Message);
                    if (r.Ok) Close();
                });
            });
        }

        private static void Remove()
        {
            if (_npc == null || _npc.Zdo == null)
            {
                Close();
                return;
            }
            ZDOID id = _npc.Zdo.m_uid;
            // The page closes at once without waiting; the response only produces a notification.
            ClientState.Send("admin.remove", new NpcRef { ZdoUser = id.UserID, ZdoId = id.ID }, response =>
            {
                ClientState.Notify(response.Message);
            });
            Close();
        }
    }
}
