/*
 * Covers quests end to end: accepting through the giver's dialogue or direct quest.accept
 * requests, steps that advance from kills, crafting, building, exploring and talking, turn-ins
 * that take required items and return them on refusal, and rewards paid as items, bank coins,
 * skills and buffs. Further tests check timed failure with its timeout actions, the accept
 * refusals and the active-quest limit, the repeat rules in QuestRules.Availability, the journal
 * and tracker on screen, and the admin quest designer, which writes, edits and deletes quest files
 * live and refuses non-admins.
 */
using System;
using System.IO;
using System.Linq;
using GameHost;
using SolnoNia.Client;
using SolnoNia.Server;
using SolnoNia.Shared;
using Xunit;
using static SolnoNia.Tests.ServiceTests;

namespace SolnoNia.Tests
{
    /// <summary>Quests, the journal and the quest designer; the availability and repeat rules.</summary>
    public class QuestTests : TestWorld
    {
        /// <summary>
        /// Sends a quest.accept request naming the quest and the NPC profile it is taken from.
        /// </summary>
        private static Response Accept(string id, string giver) =>
            Send("quest.accept", new QuestAcceptRequest { QuestId = id, ProfileId = giver });

        /// <summary>
        /// Single throws unless exactly one active quest has the id, so it also checks the quest is
        /// active.
        /// </summary>
        private static ActiveQuestView Active(string id) => QuestClient.State.Active.Single(a => a.Id == id);

        [Fact]
        public void QuestAcceptedAtTheGiverAdvancesFromKillsAndIsTurnedInForItsRewards()
        {
            Run("tsn place elder");
            Open("Runa", "Show me what else needs doing");
            Click("Accept", "Greydwarf Cull");
            Assert.True(QuestClient.State.IsActive("greydwarf_cull"));
            for (int i = 0; i < 5; i++) GameWorld.Kill("Greydwarf");
            // Five Greydwarf kills are not enough; the step also needs a shaman.
            Assert.False(Active("greydwarf_cull").LiveStepsDone);
            GameWorld.Kill("Greydwarf_Shaman");
            Assert.True(Active("greydwarf_cull").LiveStepsDone);

            Click("In progress");
            Run("click Turn in in Greydwarf Cull");
            Assert.Empty(QuestClient.State.Active);
            Assert.Equal(120, Has("Coins"));
            Assert.Equal(2f, GameWorld.Player.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
            // The completion count feeds the repeat rules, which the quest list then reports as a
            // daily wait.
            Assert.Equal(1, Me.QuestCompletions["greydwarf_cull"]);
            Click("Quests");
            Assert.Contains("Greydwarf Cull  (Come back tomorrow.)", Screen.Show());
        }

        [Fact]
        public void CraftBuildExploreAndTalkStepsAdvanceFromWhatThePlayerDoes()
        {
            Run("tsn place quartermaster");
            foreach (var id in new[] { "hearth_for_all", "first_forge", "scout_the_coast" })
                Assert.True(Accept(id, "quartermaster").Ok);
            GameWorld.Give("Hammer");
            GameWorld.Equip("Hammer");
            GameWorld.Build("fire_pit");
            GameWorld.Build("piece_workbench");
            GameWorld.Give("Copper", 10);
            GameWorld.Give("Tin", 5);
            for (int i = 0; i < 4; i++) GameWorld.Craft("Bronze");
            // The fire pit and the workbench each count once for hearth_for_all; four Bronze
            // crafts count toward first_forge.
            Assert.Equal(new[] { 1, 1 }, Active("hearth_for_all").Steps.Select(s => s.Have));
            Assert.Equal(4, Active("first_forge").Steps[0].Have);
            GameWorld.Craft("Bronze");
            Run("move 250 250");
            Run("wait 2");
            // Reaching the coast completes the explore step; the talk step stays at 0 until Bjorn
            // is used.
            Assert.Equal(new[] { 1, 0 }, Active("scout_the_coast").Steps.Select(s => s.Have));
            Run("use Bjorn");
            Assert.True(QuestClient.State.Active.All(a => a.LiveStepsDone));

            // a_warm_welcome unlocks only after first_forge is turned in.
            Assert.Equal("Not unlocked yet.", Accept("a_warm_welcome", "quartermaster").Message);
            var r = Send("quest.turnin", new QuestTurnInRequest { QuestId = "first_forge", ProfileId = "quartermaster" });
            Assert.True(r.Ok, r.Message);
            Assert.Equal((150, 20), (Given(r, "Coins"), Given(r, "Coal")));
            Assert.True(Accept("a_warm_welcome", "quartermaster").Ok);

            Assert.True(Send("quest.turnin", new QuestTurnInRequest { QuestId = "scout_the_coast", ProfileId = "quartermaster" }).Ok);
            ServerHost.Config.Current.GetQuest("hearth_for_all").Rewards.CoinsToBank = true;
            r = Send("quest.turnin", new QuestTurnInRequest { QuestId = "hearth_for_all", ProfileId = "quartermaster" });
            // With CoinsToBank set on the live definition, no coins go to the inventory and 60
            // land in the bank.
            Assert.Equal((true, 0, 60), (r.Ok, Given(r, "Coins"), Me.BankCoins));
            Assert.True(GameWorld.Player.GetSEMan().HaveStatusEffect("TSN_swift_feet".GetStableHashCode()));
        }

        [Fact]
        public void GatherAndDeliverItemsAreTakenAtTheTurnInAndHandedBackOnRefusal()
        {
            Run("tsn place elder");
            GameWorld.Give("Wood", 25);
            Run("use Runa");
            Assert.Contains("Any wood will do.", Run("click I can fetch firewood"));
            Assert.True(QuestClient.State.IsActive("firewood"));

            // Removing five Wood from the inventory models handing them over with the request.
            InventoryHelper.Take("Wood", 5);
            var r = Send("quest.turnin", new QuestTurnInRequest { QuestId = "firewood", ProfileId = "elder", Given = { ItemRecord.Plain("Wood", 5) } });
            // Five of the twenty needed leaves 15 short, and the refused five come back in the
            // response.
            Assert.Equal((false, "You still need 15 more Wood.", 5), (r.Ok, r.Message, Given(r, "Wood")));
            Assert.True(Accept("honey_run", "quartermaster").Ok);
            r = Send("quest.turnin", new QuestTurnInRequest { QuestId = "honey_run", ProfileId = "quartermaster", Given = { ItemRecord.Plain("Honey", 10) } });
            // honey_run is accepted from quartermaster but handed in to farmer, so this turn-in is
            // refused and the honey returned.
            Assert.Equal((false, "Hand this in to farmer.", 10), (r.Ok, r.Message, Given(r, "Honey")));

            Run("click I'll be back");
            Run("use Runa");
            Click("I brought the wood");
            Assert.False(QuestClient.State.IsActive("firewood"));
            // 25 Wood minus the 20 taken leaves 5, so the refused five were given back.
            Assert.Equal((5, 50, 10), (Has("Wood"), Has("Coins"), Has("Coal")));
        }

        [Fact]
        public void ATimedQuestFailsWhenItsTimeRunsOutAndRunsItsTimeoutActions()
        {
            Assert.True(Accept("greydwarf_cull", "elder").Ok);
            var a = Me.ActiveQuests["greydwarf_cull"];
            Assert.InRange((a.ExpiresUtc.Value - DateTime.UtcNow).TotalHours, 23.9, 24);
            // Moving the expiry into the past and waiting lets the timeout run without a day
            // passing.
            a.ExpiresUtc = DateTime.UtcNow.AddMinutes(-1);
            var said = Run("wait 31");
            Assert.Contains("Quest failed: Greydwarf Cull ran out of time.", said);
            Assert.Contains("The greydwarves have scattered.", said);
            Assert.Empty(Me.ActiveQuests);
            Assert.Empty(QuestClient.State.Active);
        }

        [Fact]
        public void AcceptRefusesLockedHiddenWrongGiverAndTooManyQuests()
        {
            ServerHost.Settings.Quests.MaxActive = 2;
            Assert.Equal("Something must be defeated first.", Accept("troll_trouble", "quartermaster").Message);
            Assert.Equal("Not unlocked yet.", Accept("a_warm_welcome", "quartermaster").Message);
            Assert.Equal("This isn't who gives that quest.", Accept("firewood", "quartermaster").Message);
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            Assert.True(Accept("troll_trouble", "quartermaster").Ok);
            Assert.Equal("Already in your journal.", Accept("troll_trouble", "quartermaster").Message);
            Assert.True(Accept("firewood", "elder").Ok);
            // troll_trouble and firewood already fill the limit of two set above.
            Assert.Equal("You can hold 2 quests at once.", Accept("hearth_for_all", "quartermaster").Message);
            Assert.True(Send("quest.abandon", new QuestIdRequest { QuestId = "firewood" }).Ok);
            Assert.True(Accept("hearth_for_all", "quartermaster").Ok);
        }

        [Fact]
        public void RepeatRulesOnceDailyWeeklyCooldownAndRequiredQuests()
        {
            // The reference time is 23:00 UTC, one hour before midnight, so the daily cases
            // straddle a date change.
            var day = new DateTime(2026, 3, 2, 23, 0, 0, DateTimeKind.Utc);
            var q = new QuestDef { Id = "q", RequiresQuests = { "a" } };
            var st = new PlayerStateView();
            // Sets the repeat mode and returns the refusal text at the given offset, with null
            // meaning available; the third argument answers false for every input.
            string Why(string repeat, double hoursLater)
            {
                q.Repeat = repeat;
                return QuestRules.Availability(q, st, _ => false, day.AddHours(hoursLater));
            }

            Assert.Equal("Finish 'a' first.", Why("once", 0));
            // The requirement names a while the completion is stored as A, so the match ignores
            // case.
            st.Completed["A"] = day;
            Assert.Null(Why("once", 0));
            st.Completed["Q"] = day;
            Assert.Equal("Already completed.", Why("once", 1000));
            // 0.9 hours later is the same day and 1.1 hours later is past midnight, so daily
            // resets at the date change rather than after 24 hours.
            Assert.Equal("Come back tomorrow.", Why("daily", 0.9));
            Assert.Null(Why("daily", 1.1));
            // Weekly opens exactly at 168 hours, seven days.
            Assert.Equal("Come back next week.", Why("weekly", 167));
            Assert.Null(Why("weekly", 168));
            q.CooldownHours = 48;
            // With a 48 hour cooldown, 46.5 hours later leaves 1.5 hours, shown rounded up as 2 h.
            Assert.Equal("Available again in 2 h.", Why("cooldown", 46.5));
            Assert.Null(Why("cooldown", 48));
        }

        [Fact]
        public void JournalOpensOnJListsActiveQuestsAndTheTrackerStaysOn()
        {
            Assert.True(Accept("greydwarf_cull", "elder").Ok);
            Assert.True(Accept("firewood", "elder").Ok);
            Run("key J");
            var shown = Screen.Show();
            // Both accepted quests count in the header, and the timed cull shows 23 hours left of
            // its 24.
            Assert.Contains("Quest Journal  (2/5)", shown);
            Assert.Contains("Greydwarf Cull  ·  23h", shown);
            Assert.Contains("• Bring 20 Wood   0/20", shown);
            Assert.Contains("Hand in to Elder Runa", shown);

            Click("Abandon", "Firewood");
            Assert.DoesNotContain("Firewood", Screen.Show());
            Assert.False(Me.ActiveQuests.ContainsKey("firewood"));
            Run("key J");
            shown = Screen.Show();
            // Pressing J again closes the journal while the tracker stays on screen.
            Assert.DoesNotContain("[TSN_Journal]", shown);
            Assert.Contains("[TSN_Tracker]", shown);
            Assert.Contains("• Kill 5 Greydwarf 0/5", shown);
        }

        [Fact]
        public void QuestDesignerCreatesEditsAndDeletesQuestsLive()
        {
            string file = Path.Combine(Config, "SolnoNia", "quests", "wolf_hunt.yml");
            Run("tsn quests");
            Click("New quest");
            Assert.True(Screen.Type("Id (letters", "wolf_hunt"));
            Assert.True(Screen.Type("Name shown", "Wolf Hunt"));
            Assert.True(Screen.Type("Said when accepted", "Mind the fangs."));
            Click("Save (goes live)");
            Assert.True(File.Exists(file));
            Assert.Equal("Wolf Hunt", ServerHost.Config.Current.GetQuest("wolf_hunt").Name);
            Assert.Contains("Wolf Hunt   (wolf_hunt)   giver: Elder Runa", Screen.Show());
            Assert.Contains("Mind the fangs.", Accept("wolf_hunt", "elder").Message);

            // A hand-written giveItem action follows the accept message, to check that a designer
            // save keeps fields it did not edit.
            File.WriteAllText(file, File.ReadAllText(file).Replace("- message: Mind the fangs.", "- message: Mind the fangs.\n  - giveItem: { item: ArrowFlint, amount: 20 }"));
            Run("tsn reload");
            Run("tsn quests wolf_hunt");
            Assert.True(Screen.Type("Name shown", "Wolf Hunt II"));
            Click("Save (goes live)");
            Assert.Contains("name: Wolf Hunt II", File.ReadAllText(file));
            Assert.Contains("item: ArrowFlint\n      amount: 20", File.ReadAllText(file));
            Assert.Equal("Wolf Hunt II", ClientState.Config.GetQuest("wolf_hunt").Name);

            var bjarne = Peer("Bjarne");
            var quest = ServerHost.Config.Current.GetQuest("wolf_hunt");
            // Bjarne is not an admin, so both designer operations are refused.
            Assert.Equal("Admins only.", Ask(bjarne, "admin.saveQuest", new AdminSaveQuestRequest { Quest = quest }).Message);
            Assert.Equal("Admins only.", Ask(bjarne, "admin.deleteQuest", new QuestIdRequest { QuestId = "wolf_hunt" }).Message);

            // The file's id changed by hand: a save under the old id leaves that quest alone.
            File.WriteAllText(file, File.ReadAllText(file).Replace("id: wolf_hunt", "id: wolf_trail"));
            Run("tsn reload");
            // The quest object still has id wolf_hunt, which no longer matches the file, so the
            // save fails and the file keeps wolf_trail.
            Assert.False(Send("admin.saveQuest", new AdminSaveQuestRequest { Quest = quest }).Ok);
            Assert.Contains("id: wolf_trail", File.ReadAllText(file));
            File.WriteAllText(file, File.ReadAllText(file).Replace("id: wolf_trail", "id: wolf_hunt"));
            Run("tsn reload");

            Run("tsn quests wolf_hunt");
            Click("Delete quest");
            Assert.False(File.Exists(file));
            // Deleting moves the file into quests/_deleted instead of erasing it, and the quest
            // leaves the client config.
            Assert.Single(Directory.GetFiles(Path.Combine(Config, "SolnoNia", "quests", "_deleted")));
            Assert.Null(ClientState.Config.GetQuest("wolf_hunt"));
            Assert.DoesNotContain("wolf_hunt", Screen.Show());
        }
    }
}
