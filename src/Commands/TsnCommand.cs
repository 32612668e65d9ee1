/*
 * Adds the "tsn" console command, which takes a subcommand and either acts locally or sends a
 * request to the server. Run dispatches on the lowercased first argument. Most branches build a
 * request and send it through ClientState.Send, with PrintResponse as the callback, so the
 * server's reply message is printed. Local branches read ClientState's cached NPC list and config,
 * open editor panels, or teleport the player. Hovered and Ref find the NPC under the cursor and
 * pack its ZDO id for requests that target one NPC. Print writes every message both to the in-game
 * console and to the log.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using SolnoNia.Client;
using SolnoNia.Npc;
using SolnoNia.Shared;
using SolnoNia.UI;
using UnityEngine;

namespace SolnoNia.Commands
{
    internal class TsnCommand : ConsoleCommand
    {
        public override string Name => "tsn";
        public override string Help => "Fennelia Server NPCs: tsn hammer | select <profile> | place <profile> [name] | edit | config | quests | remove | preset <id> | goto <name> | npcs | faction | zone | import | writ | ledger | top | profiles | reload | pos";

        /// <summary>
        /// Offered as completions for the first argument; "list" is also handled in Run as another
        /// name for "profiles".
        /// </summary>
        public override List<string> CommandOptionList()
        {
            return new List<string>
            {
                "hammer", "select", "place", "edit", "remove", "preset", "goto", "npcs", "faction", "top", "zone", "import", "config", "quests", "examples", "writ", "ledger", "profiles", "reload", "pos"
            };
        }

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // With no arguments, only the usage text is printed.
            if (args.Length == 0) { Print(Help); return; }

            switch (args[0].ToLowerInvariant())
            {
                case "hammer":
                    ClientState.Send("admin.hammer", null, PrintResponse);
                    break;

                case "select":
                    if (args.Length < 2) { Print($"Hammer places: {NpcHammer.SelectedProfile}. Usage: tsn select <profile id>"); return; }
                    // The profile is checked against the cached config before the hammer changes.
                    // If no config has arrived, the check fails and the known list is printed
                    // empty.
                    if (ClientState.Config?.GetProfile(args[1]) == null)
                    {
                        Print($"No profile '{args[1]}'. Known: {string.Join(", ", ClientState.Config?.Profiles.Select(p => p.Id) ?? Enumerable.Empty<string>())}");
                        return;
                    }
                    NpcHammer.SelectedProfile = args[1];
                    Print($"The NPC Hammer now places '{args[1]}'.");
                    break;

                case "place":
                    if (player == null || args.Length < 2) { Print("Usage: tsn place <profile id> [custom name]. Stand where the NPC should go."); return; }
                    {
                        // The NPC spot is two units in front of the player, dropped to ground
                        // height when the zone system can report it.
                        var spot = player.transform.position + player.transform.forward * 2f;
                        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out var groundY)) spot.y = groundY;
                        // The added 180 degrees turns the NPC to face the player. For example, a
                        // player facing yaw 90 gives an NPC yaw of 270.
                        var rotY = player.transform.rotation.eulerAngles.y + 180f;
                        ClientState.Send("admin.place", new AdminPlaceRequest
                        {
                            ProfileId = args[1],
                            Name = args.Length > 2 ? string.Join(" ", args.Skip(2)) : "",
                            X = spot.x, Y = spot.y, Z = spot.z, RotY = rotY
                        }, PrintResponse);
                    }
                    break;

                case "edit":
                {
                    var npc = Hovered(player);
                    // Hovered has already printed a hint when nothing usable is under the cursor,
                    // so the branch just stops.
                    if (npc == null) break;
                    NpcEditor.Open(npc);
                    break;
                }

                case "remove":
                {
                    var npc = Hovered(player);
                    if (npc == null) break;
                    ClientState.Send("admin.remove", Ref(npc), PrintResponse);
                    break;
                }

                case "preset":
                {
                    var npc = Hovered(player);
                    if (npc == null) break;
                    // The hovered NPC is checked before the arguments, so with no NPC in view the
                    // usage text is not shown.
                    if (args.Length < 2) { Print("Usage: tsn preset <id>  (saves the NPC you're looking at as npcs/<id>.yml)"); return; }
                    var r = Ref(npc);
                    // Ref splits the NPC's ZDO id into its user and id parts so the server can
                    // find the same object.
                    ClientState.Send("admin.savePreset", new AdminSavePresetRequest { ZdoUser = r.ZdoUser, ZdoId = r.ZdoId, PresetId = args[1] }, PrintResponse);
                    break;
                }

                case "goto":
                    if (player == null) return;
                    // This admin check uses the client's own view of admin or host status.
                    if (!ClientState.IsLocalAdmin) { Print("Admins only."); return; }
                    var query = string.Join(" ", args.Skip(1)).ToLowerInvariant();
                    // Case-insensitive substring match on name or profile id, and the first match
                    // in the cached list wins. With no query the empty string matches every NPC,
                    // so the first one is chosen.
                    var target = ClientState.Npcs.FirstOrDefault(n => n.Name.ToLowerInvariant().Contains(query) || n.ProfileId.ToLowerInvariant().Contains(query));
                    if (target == null) { Print("No NPC matches that. Try: tsn npcs"); return; }
                    // The landing point is half a unit above the NPC and one unit along world Z,
                    // so the player does not land inside it.
                    player.TeleportTo(new Vector3(target.X, target.Y + 0.5f, target.Z) + Vector3.forward, player.transform.rotation, true);
                    Print($"Going to {target.Name}.");
                    break;

                case "npcs":
                    // The list comes from the last "npcs" message, so it is empty until the server
                    // has sent one.
                    if (ClientState.Npcs.Count == 0) { Print("No NPCs placed (or the list hasn't arrived yet)."); return; }
                    Print(string.Join("\n", ClientState.Npcs.Select(n => $"  {n.Name}  [{n.ProfileId}, {n.Role}]  at {n.X:0}, {n.Y:0}, {n.Z:0}")));
                    break;

                case "faction":
                    // "list" is the only action that needs no player name.
                    if (args.Length >= 2 && args[1].ToLowerInvariant() == "list") { ClientState.Send("admin.faction", new AdminFactionRequest { Action = "list" }, PrintResponse); return; }
                    if (args.Length < 3) { Print("Usage: tsn faction <player> join|leave|clear [faction id]   or   tsn faction list"); return; }
                    // The faction id is optional and is sent as an empty string when left out.
                    ClientState.Send("admin.faction", new AdminFactionRequest { PlayerName = args[1], Action = args[2], FactionId = args.Length > 3 ? args[3] : "" }, PrintResponse);
                    break;

                case "top":
                    ClientState.Send("leaderboard.get", null, r =>
                    {
                        // A response without State is a failure or refusal, and only its message
                        // is printed.
                        if (r.State == null) { Print(r.Message); return; }
                        var board = r.State.ToObject<LeaderboardView>();
                        var filter = args.Length > 1 ? args[1].ToLowerInvariant() : null;
                        // The optional filter is a lowercase prefix of the category id; entries
                        // are numbered from 1 in the order the server sent them.
                        foreach (var cat in board.Categories.Where(c => filter == null || c.Id.StartsWith(filter)))
                            Print($"{cat.Name}: " + string.Join(", ", cat.Entries.Select((e, i) => $"{i + 1}. {e.Name} {e.Value}")));
                    });
                    break;

                case "zone":
                    if (player == null || args.Length < 2) { Print("Usage: tsn zone <id> [radius] [name]  - adds a no-PvP circle around you to territories.yml"); return; }
                    // The radius defaults to 50. A value that fails to parse becomes 0 and, like
                    // any negative value, is also replaced with 50, so "tsn zone market abc" makes
                    // a 50-unit circle.
                    float.TryParse(args.Length > 2 ? args[2] : "50", NumberStyles.Float, CultureInfo.InvariantCulture, out var radius);
                    ClientState.Send("admin.zone", new AdminZoneRequest
                    {
                        Id = args[1], Radius = radius <= 0 ? 50f : radius,
                        Name = args.Length > 3 ? string.Join(" ", args.Skip(3)) : "",
                        X = player.transform.position.x, Z = player.transform.position.z
                    }, PrintResponse);
                    break;

                case "examples":
                    ClientState.Send("admin.examples", null, PrintResponse);
                    break;

                case "quests":
                    QuestDesigner.Open(args.Length > 1 ? args[1] : null);
                    break;

                case "writ":
                    // Needs exactly the "grant" keyword plus a player and a key; anything else
                    // prints the usage.
                    if (args.Length < 4 || args[1].ToLowerInvariant() != "grant")
                    { Print("Usage: tsn writ grant <player> <boss key>   e.g. tsn writ grant Astrid defeated_eikthyr"); return; }
                    ClientState.Send("admin.writ", new AdminWritRequest { PlayerName = args[2], Key = args[3] }, PrintResponse);
                    break;

                case "ledger":
                    ClientState.Send("ledger", null, PrintResponse);
                    break;

                case "import":
                    // The rest of the arguments are joined with spaces, so a path containing
                    // spaces survives; with no path an empty string is sent.
                    ClientState.Send("admin.import", new AdminImportRequest { Path = args.Length > 1 ? string.Join(" ", args.Skip(1)) : "" }, PrintResponse);
                    break;

                case "config":
                    var hovered = Hovered(player);
                    if (hovered == null) break;
                    // Opens the config editor on the hovered NPC's profile rather than on a
                    // profile named in the arguments.
                    ConfigEditor.Open(hovered.Profile);
                    break;

                case "reload":
                    ClientState.Send("admin.reload", null, PrintResponse);
                    break;

                case "list":
                case "profiles":
                    ClientState.Send("admin.list", null, PrintResponse);
                    break;

                case "pos":
                {
                    if (player == null) return;
                    var p = player.transform.position;
                    Print($"x: {p.x:0}  y: {p.y:0}  z: {p.z:0}");
                    break;
                }

                // Unknown subcommands print the help text instead of sending anything.
                default:
                    Print(Help);
                    break;
            }
        }

        /// <summary>
        /// Uses the object under the local player's cursor and searches up its parents for an
        /// NpcComponent. An NPC without a ZDO counts as no NPC, and the hint is printed in both
        /// cases.
        /// </summary>
        private static NpcComponent Hovered(Player player)
        {
            var hover = player?.GetHoverObject();
            var npc = hover?.GetComponentInParent<NpcComponent>();
            if (npc == null || npc.Zdo == null) { Print("Look at one of this mod's NPCs first."); }
            return npc != null && npc.Zdo != null ? npc : null;
        }

        private static NpcRef Ref(NpcComponent npc)
        {
            return new NpcRef { ZdoUser = npc.Zdo.m_uid.UserID, ZdoId = npc.Zdo.m_uid.ID };
        }

        private static void PrintResponse(Response r) => Print(r.Message);

        /// <summary>
        /// The message goes to the log even when the console is not available.
        /// </summary>
        private static void Print(string msg)
        {
            if (Console.instance != null) Console.instance.Print(msg);
            Log.Info(msg);
        }
    }
}
