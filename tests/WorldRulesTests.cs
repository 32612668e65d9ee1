/*
 * Checks faction membership and territory rules by typing player input through Run from the
 * TestWorld base, so every effect is seen as the player or the host would see it. Helpers write
 * YAML under the world's config folder and reload it, move the player and wait a second so
 * territory tracking notices, strike a character and measure the health it lost, and click through
 * NPC dialogue. Steps inside a test depend on order: config is written before the player moves,
 * and memberships are given a few seconds of waiting before their effects are checked.
 */
using System.IO;
using System.Linq;
using GameHost;
using SolnoNia.Client;
using SolnoNia.Server;
using UnityEngine;
using Xunit;

namespace SolnoNia.Tests
{
    /// <summary>Factions (dialogue, tsn faction and what membership does) and territories.</summary>
    public class WorldRulesTests : TestWorld
    {
        /// <summary>
        /// Read again on every access, so it always gives the player the world currently holds as
        /// local.
        /// </summary>
        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Paths are relative to Config/SolnoNia, and missing folders are created first. The reload
        /// report must say "no problems", so a YAML mistake fails the test here rather than in a
        /// later, less clear assert.
        /// </summary>
        private void WriteConfig(string relative, string yaml)
        {
            string path = Path.Combine(Config, "SolnoNia", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, yaml);
            Assert.Contains("no problems", Run("tsn reload"));
        }

        /// <summary>Goes somewhere and stays a second, so the territory watch notices; returns what was shown.</summary>
        private static string Go(float x, float z) => Run($"move {x} {z}") + Run("wait 1");

        /// <summary>
        /// Returns the health actually lost, not the damage asked for. For example, 10 slash inside
        /// a zone with damageMultiplier 2 loses 20, and a hit that is blocked loses 0. The local
        /// player is set as attacker so faction and PvP checks know who struck.
        /// </summary>
        private static float Hit(Character target, float damage)
        {
            float before = target.GetHealth();
            var hit = new HitData();
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(Me);
            target.Damage(hit);
            return before - target.GetHealth();
        }

        /// <summary>
        /// Opens the NPC with "use" and then clicks each answer in turn, joining all the output.
        /// Each answer must match a choice shown at that step exactly.
        /// </summary>
        private static string Say(string npc, params string[] answers)
        {
            string shown = Run("use " + npc);
            foreach (string a in answers) shown += Run("click " + a);
            return shown;
        }

        [Fact]
        public void ElderRunaTakesAPlayerIntoTheWardensAndOutAgainByDialogue()
        {
            Run("tsn place elder");
            Say("Runa", "What happened here?");
            Assert.DoesNotContain("I would join the Wardens.", Run("show"));   // not before the firewood is in
            // Closes the window so the next "use" starts a fresh conversation.
            Run("key Escape");
            Say("Runa", "I can fetch firewood.", "I'll be back.");
            // The wood arrives between taking the task and the turn-in choice, so the turn-in has
            // it to hand over.
            GameWorld.Give("Wood", 20);
            Say("Runa", "I brought the wood", "Until then.");

            string shown = Say("Runa", "What happened here?", "I would join the Wardens.");
            Assert.Contains("You are a Warden now.", shown);
            // Membership is checked in three places: the client's quest state, the server's
            // faction list and FactionClient.Mine.
            Assert.Contains("wardens", QuestClient.State.Factions);
            Assert.Contains("Wardens of the Wood\": Astrid", Run("tsn faction list"));
            Assert.Equal(new[] { "wardens" }, FactionClient.Mine().Select(f => f.Id));

            // Leaving through dialogue has to clear all three places again.
            Say("Runa", "What happened here?", "I must leave the Wardens.");
            Assert.Empty(QuestClient.State.Factions);
            Assert.DoesNotContain("Wardens of the Wood\": Astrid", Run("tsn faction list"));
        }

        [Fact]
        public void MembershipGivesSkillsBuffMonsterPeaceAndShieldsFellowMembersAndLocksOutsiders()
        {
            // One guild entry sets every kind of restriction, so that before joining each action
            // below is refused.
            WriteConfig("factions/guild.yml",
                "- { id: guild, name: Smiths Guild, memberOnlyItems: [ SwordIron ], memberOnlyPieces: [ guard_stone ],\n" +
                "    memberOnlyRecipes: [ AxeFlint ], blockedPickups: [ Resin ], alliedMonsters: [ Troll ] }\n");
            // (900, 0) lies outside every zone, as the territory test shows, so no zone rule mixes
            // with faction rules here.
            Go(900, 0);
            GameWorld.Give("SwordIron");
            GameWorld.Give("Hammer");
            GameWorld.Give("Wood", 10);
            GameWorld.Give("Flint", 10);
            Assert.Contains("Only the Smiths Guild may use that.", Run("equip SwordIron"));
            Run("equip Hammer");
            Assert.Contains("Ward isn't available to you.", Run("build guard_stone"));
            Assert.Contains("Couldn't craft", Run("craft AxeFlint"));
            var troll = GameWorld.Spawn("Troll");
            var greydwarf = GameWorld.Spawn("Greydwarf").GetComponent<Character>();
            Assert.True(BaseAI.IsEnemy(troll.GetComponent<Character>(), Me));

            Run("tsn faction Astrid join guild");
            Run("tsn faction Astrid join wardens");
            // The buff and the skill bonus are given time to apply before they are checked.
            Run("wait 6");
            Assert.Contains("Equipped", Run("equip SwordIron"));
            Assert.Contains("Crafted", Run("craft AxeFlint"));
            Run("equip Hammer");
            Assert.Contains("Built Ward.", Run("build guard_stone"));
            Assert.Contains(Me.GetSEMan().GetStatusEffects(), s => s.name == "TSN_warden_blade");
            Assert.Equal(6f + 10f, Me.GetSkills().GetSkillLevel(Skills.SkillType.Swords));   // faction bonus + the faction's buff
            Assert.False(BaseAI.IsEnemy(troll.GetComponent<Character>(), Me));
            // Peace with Greydwarfs comes from the wardens membership, because the guild lists
            // only Troll.
            Assert.False(BaseAI.IsEnemy(greydwarf, Me));
            Hit(greydwarf, 1f);
            Assert.True(BaseAI.IsEnemy(greydwarf, Me));   // neutral until struck
            // Resin is in blockedPickups, so the kill adds none, while the single stone shows that
            // other drops still arrive.
            int resin = Me.GetInventory().CountItems("$item_resin");
            Run("kill Greydwarf");
            Assert.Equal(resin, Me.GetInventory().CountItems("$item_resin"));
            Assert.Equal(1, Me.GetInventory().CountItems("$item_stone"));

            // A fellow Warden (no friendly fire) can't be hurt, even with PvP on; once they leave, they can.
            var peer = ZNet.instance.AddPeer(55, "Bjarki", "steam_55", 555, new Vector3(900f, ZoneSystem.GroundHeight, 2f));
            Ask(peer, "hello");
            Run("tsn faction Bjarki join wardens");
            Me.SetPVP(true);
            // The remote player's object is found by player ID 555, the value passed to AddPeer.
            var other = Frame.RootObjects.Select(g => g.GetComponent<Player>()).Single(p => p != null && p.GetPlayerID() == 555);
            other.SetPVP(true);
            Assert.Equal(0f, Hit(other, 5f));
            Run("tsn faction Bjarki leave wardens");
            // Outside every zone there is no multiplier, so the full 5 arrives once Bjarki is no
            // longer a Warden.
            Assert.Equal(5f, Hit(other, 5f));

            // Clearing every membership must take away both the status effect and the Swords
            // bonus, bringing the skill back to 0.
            Run("tsn faction Astrid clear");
            Run("wait 6");
            Assert.DoesNotContain(Me.GetSEMan().GetStatusEffects(), s => s.name == "TSN_warden_blade");
            Assert.Equal(0f, Me.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
        }

        [Fact]
        public void GreywaterHoldAndTheDefaultZonesApplyTheirRulesWhereThePlayerStands()
        {
            // These pins come from the default zones and exist as soon as the world starts.
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Greywater Hold");
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "The Thingstead");

            // Inside the Hold: no PvP, no spawns, death keeps the pack and the skills.
            Assert.Contains("PvP is not allowed here.", Shown(() => Me.SetPVP(true)));
            // The player starts inside the Hold, since PvP is refused without any move.
            Assert.False(Me.IsPVPEnabled());
            // Spawn returns null where a zone forbids spawning.
            Assert.Null(GameWorld.Spawn("Boar"));
            GameWorld.Give("Wood", 5);
            Me.RaiseSkill(Skills.SkillType.Swords, 10f);
            Run("die");
            Assert.Equal(5, Me.GetInventory().CountItems("$item_wood"));
            Assert.Equal(10f, Me.GetSkills().GetSkillLevel(Skills.SkillType.Swords));

            // Go returns the text shown on the way, including the message for leaving the zone.
            Assert.Contains("You leave the palisade behind.", Go(900, 0));
            Me.SetPVP(true);
            Assert.True(Me.IsPVPEnabled());
            Assert.NotNull(GameWorld.Spawn("Boar"));

            // The Thingstead forces PvP and forbids building; leaving gives the player's own choice back.
            Me.SetPVP(false);
            // Entering turns PvP on, although the player had just turned it off.
            Assert.Contains("Entering The Thingstead", Go(300, 300));
            Assert.True(Me.IsPVPEnabled());
            GameWorld.Give("Hammer");
            Run("equip Hammer");
            Assert.Contains("Building isn't allowed here.", Run("build fire_pit"));
            Go(900, 0);
            // Back outside, PvP is off again, which was the player's own setting before entering.
            Assert.False(Me.IsPVPEnabled());

            // Freya's Hunting Grounds: double drops, one and a half times the skill gain.
            Go(-500, 400);
            Me.RaiseSkill(Skills.SkillType.Run, 1f);
            // A raise of 1 becomes 1.5 under the zone's skill multiplier.
            Assert.Equal(1.5f, Me.GetSkills().GetSkillLevel(Skills.SkillType.Run));
            Run("kill Boar");
            Assert.Equal(2, Me.GetInventory().CountItems("$item_rawmeat"));

            // Outside every zone death costs the pack and some skill.
            Go(900, 0);
            Run("die");
            Assert.Equal(0, Me.GetInventory().CountItems("$item_wood"));
            // Swords goes from 10 to 9.5, so this death costs 0.5, while the earlier death inside
            // the Hold cost nothing.
            Assert.Equal(9.5f, Me.GetSkills().GetSkillLevel(Skills.SkillType.Swords));

            // tsn zone adds a no-PvP circle around the admin.
            Assert.Contains("Added zone 'camp'", Run("tsn zone camp 30 Camp Fire"));
            // The new zone is only entered after a reload and a second of waiting for the
            // territory watch.
            Assert.Contains("Entering Camp Fire", Run("tsn reload") + Run("wait 1"));
            Me.SetPVP(true);
            Assert.False(Me.IsPVPEnabled());
            Assert.Contains("already exists", Run("tsn zone camp 30"));
        }

        [Fact]
        public void OverlappingZonesFollowPriorityAndNoPvpWinsWithinAZone()
        {
            // "both" sets both PvP flags on one zone. "low" and "high" share a centre but differ
            // in radius, priority and damage multiplier.
            WriteConfig("territories/rules.yml",
                "- { id: both, x: 2000, z: 0, radius: 20, noPvp: true, forcePvp: true }\n" +
                "- { id: low, x: 3000, z: 0, radius: 60, priority: 1, noPvp: true, damageMultiplier: 3 }\n" +
                "- { id: high, x: 3000, z: 0, radius: 20, priority: 5, forcePvp: true, damageMultiplier: 2 }\n");
            Go(2000, 0);
            Me.SetPVP(true);
            // Within a single zone noPvp wins over forcePvp.
            Assert.False(Me.IsPVPEnabled());

            Go(3000, 0);
            Assert.True(Me.IsPVPEnabled());
            // At the centre both zones apply, and "high" (priority 5) wins: PvP is forced and 10
            // damage becomes 20.
            Assert.Equal(20f, Hit(GameWorld.Spawn("Troll").GetComponent<Character>(), 10f));

            Go(3040, 0);
            Assert.False(Me.IsPVPEnabled());
            // At x 3040 the player is 40 from the centre, outside "high" (radius 20) but inside
            // "low" (radius 60), so PvP is off and 10 becomes 30.
            Assert.Equal(30f, Hit(GameWorld.Spawn("Troll").GetComponent<Character>(), 10f));
        }
    }
}
