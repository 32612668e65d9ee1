/*
 * Exercises NPCs from placement to removal: placing by command and by the NPC Hammer, refusal of
 * admin operations from a non-admin peer, how a placed NPC looks, speaks, animates, patrols and
 * shows on the minimap, the editor's apply, snap, reset, preset and remove buttons, and the stock
 * and destination tables that save back to a profile's YAML file. Each test drives the world
 * through commands and screen clicks, then inspects ZDOs, components, files and the registries.
 */
using System.IO;
using System.Linq;
using GameHost;
using SolnoNia.Client;
using SolnoNia.Npc;
using SolnoNia.Server;
using SolnoNia.Shared;
using UnityEngine;
using Xunit;

namespace SolnoNia.Tests
{
    /// <summary>Placing NPCs, the NPC in the world, the NPC editor, the stock and destinations editor.</summary>
    public class NpcTests : TestWorld
    {
        /// <summary>
        /// Returns null instead of throwing when no NPC matches the text.
        /// </summary>
        private static NpcComponent Npc(string text) => GameWorld.FindNpc(text)?.GetComponent<NpcComponent>();
        private string NpcFile(string id) => Path.Combine(Config, "SolnoNia", "npcs", id + ".yml");

        [Fact]
        public void PlaceByCommandAndByHammerThenEditorOpens()
        {
            // A name after the profile id is kept as a per-NPC override in the ZDO under tsn_name,
            // while the reply uses the profile's own name.
            Assert.Contains("Placed Brokk the Smith (trader).", Run("tsn place blacksmith Old Brokk"));
            Assert.Equal("Old Brokk", Npc("blacksmith").Zdo.GetString("tsn_name", ""));
            Assert.Contains("No NPC profile with id 'nobody'", Run("tsn place nobody"));

            // Selecting a profile sets what the hammer's Server NPC piece places; building it must
            // register the NPC with the client and open the editor on it.
            Run("tsn hammer");
            Assert.Contains("The NPC Hammer now places 'elder'.", Run("tsn select elder"));
            Assert.Equal("Equipped NPC Hammer.", GameWorld.Equip("TSN_NpcHammer"));
            Assert.Equal("Built Server NPC.", GameWorld.Build("Server NPC"));
            GameWorld.Frames(3);
            Assert.Contains(ClientState.Npcs, n => n.ProfileId == "elder");
            Assert.Equal("elder", Npc("elder").ProfileId);
            Assert.Contains("[TSN_Editor]", Screen.Show());
            Assert.Contains("{elder}", Screen.Show());
        }

        [Fact]
        public void NonAdminRegisterIsRefusedAndTheirNpcDeleted()
        {
            var peer = ZNet.instance.AddPeer(42, "Mallory", "steam_mallory", 4242);
            // A bare NPC ZDO owned by the non-admin peer, live in the scene before the register
            // call.
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(5f, ZoneSystem.GroundHeight, 5f), NpcPrefabs.PrefabHash);
            zdo.SetOwner(42);
            GameWorld.Frames(2);
            Assert.NotNull(ZNetScene.instance.FindInstance(zdo));

            var resp = Ask(peer, "admin.register", new AdminRegisterRequest { ZdoUser = zdo.m_uid.UserID, ZdoId = zdo.m_uid.ID, ProfileId = "elder" });
            Assert.False(resp.Ok);
            Assert.Equal("Only admins can place NPCs.", resp.Message);
            // A refused register also destroys the ZDO and writes an audit entry, so no
            // unregistered NPC stays in the world.
            Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));
            Assert.Null(GameWorld.FindNpc("elder"));
            Assert.Contains("admin.register refused", File.ReadAllText(Path.Combine(Config, "SolnoNia", "data", "TestWorld.audit.log")));

            Run("tsn place elder");
            var elder = Npc("elder").Zdo.m_uid;
            // One anonymous object carries every field the listed operations might read, so each
            // gets the same payload.
            var target = new { ZdoUser = elder.UserID, ZdoId = elder.ID, PresetId = "x", ProfileId = "elder" };
            foreach (var op in new[] { "admin.place", "admin.edit", "admin.remove", "admin.savePreset", "admin.saveProfile", "admin.reload", "admin.list", "admin.hammer",
                         "admin.faction", "admin.zone", "admin.import", "admin.examples", "admin.writ" })
                Assert.Equal("Admins only.", Ask(peer, op, target).Message);
            Assert.Equal("Only admins can place NPCs.", Ask(peer, "admin.register", target).Message);
            // The elder must survive the refused admin.remove above.
            Assert.NotNull(ZDOMan.instance.GetZDO(elder));

            // Admin rights follow the steam id in m_adminList; the same remove then succeeds.
            ZNet.instance.m_adminList.Add("steam_trusted");
            var trusted = ZNet.instance.AddPeer(43, "Trusted", "steam_trusted", 4343);
            Assert.True(Ask(trusted, "admin.remove", target).Ok);
            Assert.Null(ZDOMan.instance.GetZDO(elder));
        }

        [Fact]
        public void NpcShowsLookSpeaksAnimatesPatrolsAndIsPinned()
        {
            // The elder stands apart at -40, -40 from the two NPCs placed at the origin.
            GameWorld.Move(-40f, -40f);
            Run("tsn place elder");
            GameWorld.Move(0f, 0f);
            Run("tsn place blacksmith");
            string placed = Run("tsn place guard");
            // Placing the guard makes it speak its greeting, which shows in the command output.
            Assert.Contains("Gate Guard Sigrid says: Halt. ... Oh, it's you. Go on through.", placed);

            var guard = Npc("guard");
            var vis = guard.GetComponentInChildren<VisEquipment>(true);
            // The guard's profile gear and pointing emote are applied to its VisEquipment and
            // Animator.
            Assert.Equal(("HelmetIron", "SpearBronze", "Hair12", 1), (vis.m_helmetItem, vis.m_rightItem, vis.m_hairItem, vis.m_modelIndex));
            var animator = guard.GetComponentInChildren<Animator>(true);
            Assert.True(animator.GetBool("emote_point"));

            var start = guard.transform.position;
            // After two seconds a patrolling guard must have moved more than one unit with a
            // positive forward speed.
            GameWorld.Wait(2f);
            Assert.True(Vector3.Distance(start, guard.transform.position) > 1f);
            Assert.True(animator.GetFloat("forward_speed") > 0f);

            var smith = Npc("blacksmith").GetComponentInChildren<Animator>(true);
            // The smith idles with crafting set to 2 and gives a thumbs up when used.
            Assert.Equal(2, smith.GetInteger("crafting"));
            Run("use Brokk");
            Assert.True(smith.GetBool("emote_thumbsup"));

            Assert.Contains("Gate Guard Sigrid says: Keep to the path.", Run("move 300 300"));
            string hover = Run("look Brokk");
            // The hover text pairs E with the role's action and Shift + E with the editor.
            Assert.Contains("Brokk the Smith\n[<color=yellow><b>E</b></color>] Trade", hover);
            Assert.Contains("Shift + E</b></color>] Edit NPC", hover);

            var pins = Minimap.instance.m_pins.Select(p => p.m_name).ToList();
            Assert.Contains("Elder Runa", pins);          // always
            Assert.Contains("Brokk the Smith", pins);     // discovered once it stood in view
            Assert.DoesNotContain("Gate Guard Sigrid", pins);
        }

        [Fact]
        public void EditorAppliesSnapsResetsSavesPresetAndRemoves()
        {
            Run("tsn place elder");
            Run("alt Runa");
            string editor = Screen.Show();
            Assert.Contains("[TSN_Editor]", editor);
            Assert.Contains("{Elder Runa}", editor);
            Assert.Contains("{ArmorRagsChest}", editor);

            float offset = Npc("elder").GetHoverOffset();
            Screen.Type("Name", "Runa the Wise");
            Screen.Type("Chest", "ArmorBronzeChest");
            Screen.Type("Size (0.5 - 3)", "2");
            Assert.True(Screen.Click("Apply"));
            GameWorld.Frames(2);
            var npc = Npc("elder");
            // Resizing scales only the part above 0.3: an offset of 1.3 at size 2 becomes 2 × 1.0
            // + 0.3 = 2.3.
            Assert.Equal(2f * (offset - 0.3f) + 0.3f, npc.GetHoverOffset(), 2);
            Assert.Contains("Runa the Wise", Run("look Runa"));
            Assert.Equal("ArmorBronzeChest", npc.GetComponentInChildren<VisEquipment>().m_chestItem);

            Run("look Runa");
            // The player stands six units along +x and the NPC is lifted five units, so snapping
            // must drop it to ground height and turn it to yaw 90, facing +x.
            GameWorld.Player.transform.position = npc.transform.position + new Vector3(6f, 0f, 0f);
            npc.transform.position += Vector3.up * 5f;
            Run("tsn edit");
            Assert.True(Screen.Click("Snap to ground + face me"));
            GameWorld.Frames(2);
            Assert.Equal(ZoneSystem.GroundHeight, npc.transform.position.y, 2);
            Assert.Equal(90f, npc.transform.eulerAngles.y, 1);

            Run("tsn edit");
            Assert.True(Screen.Click("Use profile defaults"));
            GameWorld.Wait(1f);
            // Profile defaults clear the stored override and bring back the profile's rags chest.
            Assert.Equal("", npc.Zdo.GetString("tsn_override", ""));
            Assert.Equal("ArmorRagsChest", npc.GetComponentInChildren<VisEquipment>().m_chestItem);

            Run("alt Runa");
            Screen.Type("Greeting", "Sit by the fire.");
            // The id Fire Elder is saved as fire_elder.yml, so preset ids are normalised into file
            // names.
            Screen.Type("Preset id", "Fire Elder");
            Assert.True(Screen.Click("Save preset"));
            GameWorld.Frames(2);
            Assert.Contains("greeting: Sit by the fire.", File.ReadAllText(NpcFile("fire_elder")));
            Assert.Contains("Saved preset 'dup'", Run("tsn preset dup"));
            Assert.True(File.Exists(NpcFile("dup")));
            // The preset kept the applied name Runa the Wise, not the profile default.
            Assert.Contains("Placed Runa the Wise", Run("tsn place fire_elder"));

            Run("alt Runa the Wise");
            Assert.True(Screen.Click("Remove NPC"));
            GameWorld.Frames(2);
            // Either output may carry the confirmation, so both are joined before checking.
            Assert.Contains("NPC removed.", Run("look Runa") + Run("tsn remove"));
            GameWorld.Frames(2);
            Assert.Empty(ServerHost.Registry.All);
        }

        [Fact]
        public void StockAndDestinationsSavedToProfileFileAndLive()
        {
            Run("tsn place blacksmith");
            Run("look Brokk");
            Run("tsn config");
            // Pipe-separated row; it shows in the shop as 50x Stone for 99 coins, so the second
            // and third fields are amount and sell price.
            Assert.True(Screen.Type("Stone", "Stone | 50 | 99 | 10 | -1 | 24 | 0 |"));
            Assert.True(Screen.Click("Add"));
            // The added row is the second one, filled under the label 2.
            Assert.True(Screen.Type("2", "Flint | 5 | 12 | 2 | -1 | 24 | 0 |"));
            Assert.Contains("Saved npcs/blacksmith.yml.", Run("click Save (goes live)"));
            string yml = File.ReadAllText(NpcFile("blacksmith"));
            Assert.Contains("item: Flint", yml);
            Assert.Contains("sell: 99", yml);
            Run("click Close");
            Run("use Brokk");
            Run("click Let's trade.");
            string shop = Screen.Show();
            Assert.Contains("50x Stone — 99 coins", shop);
            Assert.Contains("5x Flint — 12 coins", shop);

            // Moving the ferryman profile into ulfar.yml checks that a save writes back to the
            // file it was loaded from, not one named after its id.
            File.Move(NpcFile("ferryman"), NpcFile("ulfar"));   // saved back to the file it came from
            Run("tsn reload");
            Run("tsn place ferryman");
            Run("look ferryman");
            Run("tsn config");
            Run("click Add");
            Assert.True(Screen.Type("New destination", "Bay | 10 | 30 | 100 | 7 | | no | 0"));
            Run("click Save");
            Assert.Contains("- name: Bay", File.ReadAllText(NpcFile("ulfar")));
            Assert.False(File.Exists(NpcFile("ferryman")));
            // The new destination is live in the server config with a cost of 7, the row's fifth
            // field.
            Assert.Contains(ServerHost.Config.Current.GetProfile("ferryman").Destinations, d => d.Name == "Bay" && d.Cost == 7);
        }
    }
}
