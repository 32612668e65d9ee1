/*
 * Lets an admin edit one profile's trader stock or teleporter destinations in a window of text
 * fields, then sends both lists to the server. Open checks the admin flag and the role, closes the
 * other NPC windows, deep-copies both lists and builds the window. Build draws one field row per
 * entry of the list being edited, in list order, and keeps each row's fields in RowFields at the
 * same index. Collect parses those fields back into the list by index, and must run before any
 * change to the list's length, since Build redraws from the lists and drops unsaved text. Save
 * collects, drops blank rows, redraws, and sends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using SolnoNia.Client;
using SolnoNia.Shared;
using UnityEngine;
using UnityEngine.UI;

namespace SolnoNia.UI
{
    /// <summary>
    /// For admins only: edits a trader's stock or a teleporter's destinations, one row of fields
    /// per entry. Save sends both lists to the server (admin.saveProfile), which writes the
    /// profile file and reloads it, so the change is live at once.
    /// </summary>
    internal static class ConfigEditor
    {
        private const float Width = 960f;
        private const float Height = 740f;

        private static GameObject _window;
        /// <summary>
        /// Kept with the name for the title and sent back as ProfileId on save.
        /// </summary>
        private static string _profileId;
        private static string _profileName;
        /// <summary>
        /// Chooses which list Build shows, Collect fills and Save trims; it is set only in Open.
        /// </summary>
        private static bool _destinations;   // editing destinations (teleporter) rather than stock (trader)

        // Copies of the profile's lists; the one not being edited is sent back untouched.
        private static List<TradeEntry> _stock = new List<TradeEntry>();
        private static List<Destination> _places = new List<Destination>();

        /// <summary>
        /// One array of fields per drawn row; Collect pairs entry i of the edited list with array
        /// i, so the two must stay in the same order.
        /// </summary>
        private static readonly List<InputField[]> RowFields = new List<InputField[]>();
        /// <summary>
        /// Frame number of the last Close; ClosedThisFrame is true only during that same frame.
        /// </summary>
        private static int _closedFrame = -1;

        public static bool IsOpen => _window != null;
        public static bool ClosedThisFrame => _closedFrame == Time.frameCount;

        public static void Open(NpcProfile profile)
        {
            // With no GUI or no config yet, this returns without any message.
            if (GUIManager.CustomGUIFront == null || ClientState.Config == null) return;
            if (!ClientState.IsLocalAdmin)
            {
                ClientState.Notify("Only admins can edit stock and destinations.");
                return;
            }
            if (profile == null || string.IsNullOrEmpty(profile.Id))
            {
                ClientState.Notify("That NPC has no profile to edit.");
                return;
            }
            if (profile.Role != NpcRoles.Trader && profile.Role != NpcRoles.Teleporter)
            {
                ClientState.Notify($"'{profile.Id}' is a {profile.Role}: only traders have stock and only teleporters have destinations.");
                return;
            }

            // Close resets every field, so the other windows and any earlier editor are closed
            // before the new profile's values are stored.
            NpcPanel.Close();
            NpcEditor.Close();
            Close();

            _profileId = profile.Id;
            _profileName = profile.Name;
            _destinations = profile.Role == NpcRoles.Teleporter;
            // The JSON round trip in Clone gives copies, so edits stay out of the profile's own
            // lists until the server reloads it.
            _stock = Clone(profile.Stock ?? new List<TradeEntry>());
            _places = Clone(profile.Destinations ?? new List<Destination>());

            // Input is blocked here and given back only in Close.
            GUIManager.BlockInput(true);
            Build();
        }

        public static void Close()
        {
            if (_window == null) return;
            UnityEngine.Object.Destroy(_window);
            _window = null;
            _profileId = null;
            _profileName = null;
            _stock = new List<TradeEntry>();
            _places = new List<Destination>();
            RowFields.Clear();
            // Stored so ClosedThisFrame holds for the rest of this frame.
            _closedFrame = Time.frameCount;
            GUIManager.BlockInput(false);
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            // Losing the local player closes the editor too, not only Esc.
            if (Player.m_localPlayer == null || ZInput.GetKeyDown(KeyCode.Escape)) Close();
        }

        // ------------------------------------------------------------------ building

        private static void Build()
        {
            // Build always starts over from the lists; any text typed since the last Collect is
            // lost.
            if (_window != null) UnityEngine.Object.Destroy(_window);
            RowFields.Clear();

            _window = PanelBuilder.Window(Width, Height);
            _window.name = "TSN_ConfigEditor";
            var t = _window.transform;

            PanelBuilder.Label(t, (_destinations ? "Destinations: " : "Stock: ") + _profileName + "  (" + _profileId + ")",
                20, 18, Width - 120, 40, 26, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);
            PanelBuilder.Button(t, "X", Width - 70, 18, 46, 38, Close);

            var scroll = PanelBuilder.ScrollList(t, 20, 66, Width - 40, Height - 136, out float w);

            if (_destinations) BuildDestinations(scroll, w);
            else BuildStock(scroll, w);

            float buttonY = Height - 62;
            PanelBuilder.Button(t, "Save (goes live)", 20, buttonY, 190, 40, Save);
            PanelBuilder.Button(t, "Close", 220, buttonY, 120, 40, Close);
        }

        private static void BuildStock(RectTransform scroll, float w)
        {
            Header(scroll, w, "Stock   —   item | amount | sell | buy | stock (-1 = unlimited) | restock hours | daily limit (0 = none) | requires");
            for (int i = 0; i < _stock.Count; i++)
            {
                var e = _stock[i];
                // The loop variable is copied so each Remove button removes its own row. Collect
                // runs first so edits in the other rows survive the rebuild.
                int index = i;
                RowFields.Add(PanelBuilder.AddFieldsRow(scroll, w, new[]
                {
                    e.Item ?? "", e.Amount.ToString(CultureInfo.InvariantCulture),
                    e.Sell.ToString(CultureInfo.InvariantCulture), e.Buy.ToString(CultureInfo.InvariantCulture),
                    e.Stock.ToString(CultureInfo.InvariantCulture), N(e.RestockHours),
                    e.DailyLimit.ToString(CultureInfo.InvariantCulture), e.Requires ?? ""
                }, "Remove", () => { Collect(); _stock.RemoveAt(index); Build(); }));
            }
            PanelBuilder.AddRow(scroll, w, new Row
            {
                Label = "Add a stock entry", ButtonText = "Add",
                OnClick = _ => { Collect(); _stock.Add(new TradeEntry { Item = "Wood", Amount = 1, Sell = 10, Buy = 2 }); Build(); }
            });
        }

        private static void BuildDestinations(RectTransform scroll, float w)
        {
            Header(scroll, w, "Destinations   —   name | x | y | z | cost | requires | allow all items (yes/no) | cooldown seconds");
            for (int i = 0; i < _places.Count; i++)
            {
                var d = _places[i];
                int index = i;
                RowFields.Add(PanelBuilder.AddFieldsRow(scroll, w, new[]
                {
                    d.Name ?? "", N(d.X), N(d.Y), N(d.Z),
                    d.Cost.ToString(CultureInfo.InvariantCulture), d.Requires ?? "",
                    d.AllowAllItems ? "yes" : "no", N(d.CooldownSeconds)
                }, "Remove", () => { Collect(); _places.RemoveAt(index); Build(); }));
            }
            PanelBuilder.AddRow(scroll, w, new Row
            {
                Label = "Add a destination", ButtonText = "Add",
                OnClick = _ => { Collect(); _places.Add(new Destination { Name = "New destination" }); Build(); }
            });
        }

        private static void Header(RectTransform c, float w, string text)
        {
            PanelBuilder.AddRow(c, w, new Row { Header = true, Label = text });
        }

        // ------------------------------------------------------------------ helpers

        private static float Num(string s, float d)
        {
            // Parses with the invariant culture, so "1.5" reads as 1.5 and "1,5" fails and gives
            // the default d; blank or null text also gives d.
            return float.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;
        }

        /// <summary>
        /// Math.Round's default rounds halves to even, so "2.5" gives 2 and "3.5" gives 4.
        /// </summary>
        private static int Int(string s, int d) => (int)Math.Round(Num(s, d));

        private static bool Yes(string s)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                // Any other text, including blank, counts as no.
                case "yes": case "y": case "true": case "1": case "on": return true;
                default: return false;
            }
        }

        /// <summary>
        /// Writes at most two decimals and no trailing zeros: 24 gives "24", 1.5 gives "1.5", 2.333
        /// gives "2.33".
        /// </summary>
        private static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        private static List<T> Clone<T>(List<T> list)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<T>>(
                Newtonsoft.Json.JsonConvert.SerializeObject(list)) ?? new List<T>();
        }

        /// <summary>Put everything from the fields into the list being edited.</summary>
        private static void Collect()
        {
            if (_window == null) return;
            if (_destinations)
            {
                // Bounded by both counts, so a row without an entry, or an entry without a row, is
                // skipped.
                for (int i = 0; i < RowFields.Count && i < _places.Count; i++)
                {
                    var f = RowFields[i];
                    _places[i] = new Destination
                    {
                        Name = f[0].text.Trim(),
                        X = Num(f[1].text, 0),
                        Y = Num(f[2].text, 0),
                        Z = Num(f[3].text, 0),
                        Cost = Math.Max(0, Int(f[4].text, 0)),
                        Requires = f[5].text.Trim(),
                        AllowAllItems = Yes(f[6].text),
                        CooldownSeconds = Math.Max(0, Num(f[7].text, 0))
                    };
                }
            }
            else
            {
                for (int i = 0; i < RowFields.Count && i < _stock.Count; i++)
                {
                    var f = RowFields[i];
                    _stock[i] = new TradeEntry
                    {
                        Item = f[0].text.Trim(),
                        Amount = Math.Max(1, Int(f[1].text, 1)),
                        Sell = Math.Max(0, Int(f[2].text, 0)),
                        Buy = Math.Max(0, Int(f[3].text, 0)),
                        Stock = Math.Max(-1, Int(f[4].text, -1)),
                        RestockHours = Math.Max(0, Num(f[5].text, 24)),
                        DailyLimit = Math.Max(0, Int(f[6].text, 0)),
                        Requires = f[7].text.Trim()
                    };
                }
            }
        }

        private static void Save()
        {
            // Collect, trim, then Build, so the window shows exactly the rows being sent; a row
            // with an empty item or name is dropped.
            Collect();
            // Blank rows of the list being edited are dropped; the other list goes back as it came.
            if (_destinations) _places.RemoveAll(d => string.IsNullOrEmpty(d.Name));
            else _stock.RemoveAll(e => string.IsNullOrEmpty(e.Item));
            Build();

            // Both lists are sent; the one not being edited is still the copy taken in Open. The
            // reply's message is always shown as a notification.
            ClientState.Send("admin.saveProfile", new AdminSaveProfileRequest
            {
                ProfileId = _profileId,
                Stock = _stock,
                Destinations = _places
            }, r => ClientState.Notify(r.Message));
        }
    }
}
