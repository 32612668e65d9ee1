/*
 * Seeds a config folder with a starter set of YAML, Markdown and text files. The Files table maps
 * each folder-relative path to its text, and both public methods walk that table and pass each
 * entry to Write. Write creates the parent folder and writes the text only where no file exists
 * yet. WriteIfMissing also holds back the npcs/ and quests/ YAML entries whenever that folder
 * already has any .yml file, so a server that has pruned its cast is not refilled. WriteMissing
 * skips that folder check, restores every absent file and returns the paths it created. The texts
 * are const strings, so the static table can name them before their declarations without picking
 * up nulls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolnoNia.Server
{
    /// <summary>
    /// The Greywater Hold pack. Every file is only written if it does not exist, so anything you
    /// edit stays edited across updates.
    /// </summary>
    internal static class DefaultContent
    {
        // key = path relative to the config folder, value = file text
        public static readonly Dictionary<string, string> Files = new Dictionary<string, string>
        {
            ["settings.yml"] = Settings,
            ["buffs.yml"] = Buffs,
            ["factions.yml"] = Factions,
            ["territories.yml"] = Territories,
            ["info/rules.md"] = InfoRules,
            ["info/guide.md"] = InfoGuide,
            ["info/lore.md"] = InfoLore,
            ["quests/HOW-TO-MAKE-QUESTS.txt"] = QuestHowTo,

            // npcs/ - one NPC per file, named after them.
            ["npcs/elder.yml"] = Elder,
            ["npcs/quartermaster.yml"] = Quartermaster,
            ["npcs/market.yml"] = Market,
            ["npcs/blacksmith.yml"] = Blacksmith,
            ["npcs/banker.yml"] = Banker,
            ["npcs/ferryman.yml"] = Ferryman,
            ["npcs/guard.yml"] = Guard,
            ["npcs/hunter.yml"] = Hunter,
            ["npcs/farmer.yml"] = Farmer,
            ["npcs/armorer.yml"] = Armorer,
            ["npcs/alchemist.yml"] = Alchemist,
            ["npcs/gambler.yml"] = Gambler,
            ["npcs/seer.yml"] = Seer,
            ["npcs/innkeeper.yml"] = Innkeeper,
            ["npcs/herald.yml"] = Herald,
            ["npcs/scribe.yml"] = Scribe,
            ["npcs/champion.yml"] = Champion,
            ["npcs/tailor.yml"] = Tailor,
            ["npcs/chronicler.yml"] = Chronicler,
            ["npcs/bard.yml"] = Bard,

            // quests/ - one quest per file inside the Hold's quests folder
            ["quests/firewood.yml"] = QuestFirewood,
            ["quests/greydwarf_cull.yml"] = QuestGreydwarf,
            ["quests/troll_trouble.yml"] = QuestTroll,
            ["quests/first_forge.yml"] = QuestForge,
            ["quests/honey_run.yml"] = QuestHoney,
            ["quests/hearth_for_all.yml"] = QuestHearth,
            ["quests/scout_the_coast.yml"] = QuestScout,
            ["quests/a_warm_welcome.yml"] = QuestWelcome,
        };

        /// <summary>
        /// Writes the starter files, but treats the npcs and quests folders as all-or-nothing:
        /// their .yml entries are only written when that folder has no .yml of its own. Example:
        /// with npcs/elder.yml deleted and npcs/guard.yml still present, seedNpcs is false and
        /// elder.yml stays gone. In the same run, settings.yml, the info pages and
        /// quests/HOW-TO-MAKE-QUESTS.txt are still recreated if they are absent. The return value
        /// of Write is dropped, so the caller learns nothing about what was created.
        /// </summary>
        public static void WriteIfMissing(string folder)
        {
            // The Directory.Exists test comes first because || short-circuits, and GetFiles throws
            // DirectoryNotFoundException on a missing folder. GetFiles with no SearchOption looks
            // at the top level only, so YAML in subfolders of npcs does not count. Files with
            // other extensions do not stop the seeding either.
            bool seedNpcs = !Directory.Exists(Path.Combine(folder, "npcs")) || Directory.GetFiles(Path.Combine(folder, "npcs"), "*.yml").Length == 0;
            // Same test for quests. The HOW-TO text file sits in that folder but does not match
            // *.yml, so having written it never turns quest seeding off on a later run; only YAML
            // quests do.
            bool seedQuests = !Directory.Exists(Path.Combine(folder, "quests")) || Directory.GetFiles(Path.Combine(folder, "quests"), "*.yml").Length == 0;
            foreach (KeyValuePair<string, string> kv in Files)
                if ((!kv.Key.StartsWith("npcs/") || !kv.Key.EndsWith(".yml") || seedNpcs)
                    && (!kv.Key.StartsWith("quests/") || !kv.Key.EndsWith(".yml") || seedQuests))
                    Write(folder, kv.Key, kv.Value);
        }

        /// <summary>Writes anything missing and reports what is new, so an update can tell the admin.</summary>
        public static List<string> WriteMissing(string folder)
        {
            // Unlike WriteIfMissing, no folder rule applies: any entry whose file is absent is
            // written, so a single deleted NPC or quest comes back. Write runs inside the Where
            // predicate, and the files are only created because ToList enumerates the query at
            // once. A bare query would write nothing until someone iterated it, and would run
            // Write again on each iteration. The list holds the '/'-style keys of the files just
            // created and is empty when everything already existed. If a write throws, files
            // already written stay on disk and no list is returned.
            return Files.Where(kv => Write(folder, kv.Key, kv.Value)).Select(kv => kv.Key).ToList();
        }

        /// <summary>
        /// Returns true only when it created the file, which is what lets WriteMissing report new
        /// paths. An existing file is never opened, read or compared, so edited content and default
        /// content are treated alike.
        /// </summary>
        private static bool Write(string folder, string relative, string content)
        {
            // Keys use '/' in the table, and swapping in the host separator keeps the path native
            // on each platform. Example: relative npcs/elder.yml under folder cfg becomes
            // cfg\npcs\elder.yml on Windows and cfg/npcs/elder.yml elsewhere.
            string path = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
            // Existence is the only test: an empty or unreadable file with this name still counts
            // as present and is left alone.
            if (File.Exists(path))
                return false;
            // Creates the config folder itself and any subfolder such as info or quests in one
            // call, and does nothing for folders that already exist. Without this call,
            // WriteAllText would throw DirectoryNotFoundException on a fresh install. For a
            // top-level key like settings.yml, the directory name is the config folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // WriteAllText creates the file and writes the string as UTF-8 without a byte order
            // mark. The text goes out exactly as the constant holds it, including whatever line
            // endings the literal carries.
            File.WriteAllText(path, content);
            // Reached only after a successful write, so true always means the file is new.
            return true;
        }

        // ------------------------------------------------------------------------------------------------

        private const string Settings =
            "# Dorbevo's Valheim Server NPCs and Marketplace Mod - global settings\n" +
            "# Save this file and changes reach every player within a few seconds.\n" +
            "\n" +
            "# Item prefab used as money everywhere.\n" +
            "currency: Coins\n" +
            "\n" +
            "marketplace:\n" +
            "  enabled: true\n" +
            "  listingFeePercent: 0     # taken when an item is listed, not refunded on cancel\n" +
            "  saleTaxPercent: 5        # taken from the seller's payout\n" +
            "  maxListingsPerPlayer: 20\n" +
            "  listingLifetimeHours: 168\n" +
            "  blockedItems: []         # prefab names that can't be listed, e.g. [ Coins ]\n" +
            "\n" +
            "bank:\n" +
            "  enabled: true\n" +
            "  interestPercentPerDay: 0\n" +
            "  interestCapPerDay: 0     # 0 = no cap\n" +
            "  withdrawFee: 0\n" +
            "  vaultItems: [ Iron, Bronze, Silver, BlackMetal, Copper, Tin ]\n" +
            "\n" +
            "quests:\n" +
            "  enabled: true\n" +
            "  maxActive: 5\n" +
            "  journalKey: J\n" +
            "\n" +
            "feedback:\n" +
            "  discordWebhook: ''       # paste a Discord webhook URL to get reports in a channel\n" +
            "  minutesBetween: 5\n" +
            "  maxLength: 500\n" +
            "  categories: [ Bug, Player report, Idea ]\n" +
            "\n" +
            "leaderboard:\n" +
            "  enabled: true\n" +
            "  top: 10\n" +
            "  categories: [ kills, bosses, deaths, quests, sales, explored ]\n" +
            "  weeklyReset: false\n" +
            "  weeklyRewardCoins: [ 100, 50, 25 ]   # paid into the bank of each category's top players on reset\n" +
            "\n" +
            "transmog:\n" +
            "  enabled: true\n" +
            "  cost: 50\n" +
            "  blockedLooks: [ ]\n" +
            "\n" +
            "# Boss Writs: the chronicler sells catch-up boss unlocks to players who missed the fight.\n" +
            "# Works with You Are Not Worthy (per-player boss keys) when it is installed; keys are recorded either way.\n" +
            "writs:\n" +
            "  enabled: true\n" +
            "  daysAfterFirstKill: 3      # on sale this many real days after the world first beat the boss\n" +
            "  requireOrder: true         # must hold the previous boss key first\n" +
            "  bosses:\n" +
            "    - { key: defeated_eikthyr, name: Eikthyr, prefab: Eikthyr, price: 200, item: TrophyEikthyr, itemAmount: 0 }\n" +
            "    - { key: defeated_gdking, name: The Elder, prefab: gd_king, price: 400, item: TrophyTheElder, itemAmount: 0 }\n" +
            "    - { key: defeated_bonemass, name: Bonemass, prefab: Bonemass, price: 800, item: TrophyBonemass, itemAmount: 0 }\n" +
            "    - { key: defeated_dragon, name: Moder, prefab: Dragon, price: 1200, item: TrophyDragonQueen, itemAmount: 0 }\n" +
            "    - { key: defeated_goblinking, name: Yagluth, prefab: GoblinKing, price: 1600, item: TrophyGoblinKing, itemAmount: 0 }\n" +
            "    - { key: defeated_queen, name: The Queen, prefab: SeekerQueen, price: 2000, item: TrophySeekerQueen, itemAmount: 0 }\n" +
            "    - { key: defeated_fader, name: Fader, prefab: Fader, price: 2500, item: TrophyFader, itemAmount: 0 }\n";

        /// <summary>
        /// Five buff definitions in one YAML list, each entry starting with "- id:" and using
        /// two-space indents embedded in the string. Other files point at these ids: warden_blade
        /// and swift_feet are faction buffs in factions.yml, all five are sold by Seer Vigdis,
        /// hearth_warmth and ox_back by Innkeeper Gudrun, and swift_feet is the reward of
        /// scout_the_coast. Renaming an id here means changing each of those references too. By the
        /// header's fraction rule, the runStaminaDrain of -0.2 in swift_feet reads as 20% less
        /// drain.
        /// </summary>
        private const string Buffs =
            "# Custom buffs. Buffer NPCs, quest rewards, dialogue 'buff' actions and factions refer to them by id.\n" +
            "# Multipliers are fractions: speed 0.1 = 10% faster, healthRegen 0.5 = 50% more regeneration.\n" +
            "- id: swift_feet\n  name: Swift Feet\n  description: The wind at your back.\n  icon: MeadStaminaMinor\n  speed: 0.1\n  runStaminaDrain: -0.2\n" +
            "- id: ox_back\n  name: Back of an Ox\n  description: Carry more before you slow.\n  icon: BeltStrength\n  carryWeight: 100\n" +
            "- id: hearth_warmth\n  name: Hearth Warmth\n  description: Wounds close faster.\n  icon: MeadHealthMinor\n  healthRegen: 0.5\n  healthPerSecond: 1\n" +
            "- id: warden_blade\n  name: Warden's Blade\n  description: The grove remembers its friends.\n  icon: SwordIron\n  skillBonusSkill: Swords\n  skillBonus: 10\n" +
            "- id: seers_sight\n  name: Seer's Sight\n  description: Quieter steps, keener eyes.\n  icon: HelmetTrollLeather\n  speed: 0.05\n  staminaRegen: 0.2\n";

        /// <summary>
        /// Two factions. wardens spells out every member list, while raiders sets only the keys it
        /// uses and leaves the rest absent. skillBonuses maps a skill name to a number, and buff
        /// names an id from buffs.yml. Dialogue in this pack gates on these ids: Elder Runa's
        /// joinFaction wardens needs the firewood quest done, and Quartermaster Bjorn's joinFaction
        /// raiders needs troll_trouble done. Seer Vigdis gives wardens members a seers_sight buff
        /// through a dialogue action.
        /// </summary>
        private const string Factions =
            "# Factions players join through dialogue (joinFaction / leaveFaction actions) or 'tsn faction'.\n" +
            "# A player can be in several at once. Lists hold prefab names.\n" +
            "- id: wardens\n" +
            "  name: Wardens of the Wood\n" +
            "  icon: SwordIron\n" +
            "  skillBonuses:\n" +
            "    Swords: 6\n" +
            "    Blocking: 3\n" +
            "  buff: warden_blade             # a buff id from buffs.yml, kept on members permanently\n" +
            "  memberOnlyItems: [ ]           # e.g. [ SwordIronWarden ]\n" +
            "  blockedPickups: [ ]            # things members may not pick up\n" +
            "  memberOnlyPieces: [ ]          # e.g. [ guard_stone ]\n" +
            "  memberOnlyRecipes: [ ]         # item prefabs only members can craft\n" +
            "  neutralMonsters: [ Greydwarf, Greydwarf_Elite, Greydwarf_Shaman ]   # ignore members until attacked\n" +
            "  alliedMonsters: [ ]            # never attack members\n" +
            "  friendlyFire: false\n" +
            "- id: raiders\n" +
            "  name: Sea Raiders\n" +
            "  icon: AxeBronze\n" +
            "  skillBonuses:\n" +
            "    Axes: 6\n" +
            "    Swim: 10\n" +
            "  buff: swift_feet\n" +
            "  alliedMonsters: [ Serpent ]\n" +
            "  friendlyFire: true\n";

        /// <summary>
        /// Three zones. greywater_hold is a circle of radius 80 centred on the world origin, which
        /// is also the Ferryman's first destination; both gate-guard patrol points lie inside it.
        /// The Thingstead is a 60 by 60 rect at 300, 300 with priority 2, and it sits hundreds of
        /// units from the origin, so it does not touch the Hold's circle. hunting_grounds sets no
        /// priority and no rule flags, only drop and skill-gain multipliers. Its centre, -500, 400,
        /// is the spot the Ferryman's hunting-grounds destination uses.
        /// </summary>
        private const string Territories =
            "# Map zones with their own rules. Add one from in-game with:  tsn zone <id> <radius>\n" +
            "# shape: circle (x, z, radius) or rect (x, z, width, depth). Higher priority wins where zones overlap.\n" +
            "- id: greywater_hold\n" +
            "  name: Greywater Hold\n" +
            "  shape: circle\n" +
            "  x: 0\n" +
            "  z: 0\n" +
            "  radius: 80\n" +
            "  priority: 1\n" +
            "  showOnMap: true\n" +
            "  enterMessage: Greywater Hold. Keep the peace inside the palisade.\n" +
            "  exitMessage: You leave the palisade behind.\n" +
            "  noPvp: true\n" +
            "  noBuild: false\n" +
            "  noSpawn: true\n" +
            "  keepInventoryOnDeath: true\n" +
            "  noSkillLossOnDeath: true\n" +
            "- id: arena\n" +
            "  name: The Thingstead\n" +
            "  shape: rect\n" +
            "  x: 300\n" +
            "  z: 300\n" +
            "  width: 60\n" +
            "  depth: 60\n" +
            "  priority: 2\n" +
            "  forcePvp: true\n" +
            "  noBuild: true\n" +
            "  damageMultiplier: 1.0\n" +
            "- id: hunting_grounds\n" +
            "  name: Freya's Hunting Grounds\n" +
            "  shape: circle\n" +
            "  x: -500\n" +
            "  z: 400\n" +
            "  radius: 150\n" +
            "  dropMultiplier: 2.0\n" +
            "  skillGainMultiplier: 1.5\n";

        /// <summary>
        /// Rules page, listed as rules in Herald Thora's pages (the file name without .md). It
        /// sends players to Scribe Ottar, the NPC whose role is feedback.
        /// </summary>
        private const string InfoRules = "# Rules of Greywater Hold\nBe kind. Ask before taking from shared chests.\nNo griefing of other players' builds.\nPvP only by agreement, or at the Thingstead.\nReport problems to Scribe Ottar or in Discord.\n";

        private const string InfoGuide = "# Finding your way\nSteward Ingrid runs the market; sell to other players there.\nGold Keeper Halla keeps coins safe across deaths.\nElder Runa and Quartermaster Bjorn have work for anyone who asks.\nUlfar the Ferryman can send you across the world, for a price.\nChronicler Halvard records every boss the Hold has beaten.\nType 'tsn pos' in the console to see your coordinates.\n";

        /// <summary>
        /// Lore page, the third of Herald Thora's pages. Its facts (forty sailed, nineteen ashore,
        /// five winters, the burned grove, Arnbjorn lost in the wood) recur in the dialogue of
        /// Runa, Einar and others. A change here leaves those lines out of step unless they change
        /// with it.
        /// </summary>
        private const string InfoLore = "# The saga of the Skarn\nFive winters ago the longship Skarn broke on the rocks at the mouth of the Greywater.\nForty sailed. Nineteen walked ashore. They raised a palisade on the headland and called it Greywater Hold.\nIn the first year they burned a grove for timber. The Elder woke, and Arnbjorn, who led them, did not come back from the wood.\nHis widow Runa holds the Hold together. Her Wardens keep peace with the forest; Bjorn's Raiders look to the sea.\nNew Vikings arrive with every raven. The Hold takes them in. Perhaps it will take you.\n";

        /// <summary>
        /// Elder Runa's profile as a verbatim string. Each doubled quote becomes one quote in the
        /// written file, and line breaks and leading spaces are kept as they stand, so the YAML
        /// nesting is exactly the indentation seen here; reindenting this literal changes the file.
        /// Every next target (who, grove, warden, thanks, done, joined) is a node defined below.
        /// The firewood offer hides once the quest is active or done, and the hand-in shows only
        /// while it is active. Joining needs firewood done and no membership, and leaving needs
        /// membership, so at most one of the two shows.
        /// </summary>
        private const string Elder = @"# Elder Runa - leader of Greywater Hold, founder's widow, voice of the Wardens.
id: elder
name: Elder Runa
role: quest
model: PlayerFemale
greeting: The Hold has stood five winters. It will stand a sixth, with hands like yours.
look:
  chest: ArmorRagsChest
  legs: ArmorRagsLegs
  cape: CapeDeerHide
  hair: Hair6
  hairColor: '#cccccc'
behaviour:
  greetAnimation: emote_wave
  goodbyeAnimation: emote_wave
  mapPin: always
dialogue:
  start: hello
  nodes:
    hello:
      text: ""Welcome to Greywater Hold, traveller. Winter is close and the woodpile is thin, but there is room by the fire.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""Greetings, Elder. A Warden reports.""
          requires: { inFaction: wardens }
          next: warden
        - text: ""What happened here?""
          next: grove
        - text: ""I can fetch firewood.""
          requires: { questNotDone: firewood, questNotActive: firewood }
          actions: [ { startQuest: firewood } ]
          next: thanks
        - text: ""I brought the wood you asked for.""
          requires: { questActive: firewood }
          actions: [ { completeQuest: firewood } ]
          next: done
        - text: ""Show me what else needs doing.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Runa, once of the Skarn. My husband Arnbjorn led the nineteen who walked ashore. Now I lead what he built, and I keep the peace he broke.""
      choices:
        - text: ""The peace he broke?""
          next: grove
        - text: ""Back.""
          next: hello
    grove:
      text: ""In our first year we burned a grove for timber. The Elder woke. Arnbjorn went into the wood to answer for it and did not come back. The Wardens of the Wood are my answer. We take only what the forest gives, and the greydwarves leave us be.""
      choices:
        - text: ""I would join the Wardens.""
          requires: { notInFaction: wardens, questDone: firewood }
          actions:
            - joinFaction: wardens
            - message: You are a Warden now. The greydwarves will leave you be unless you strike first.
          next: joined
        - text: ""I must leave the Wardens.""
          requires: { inFaction: wardens }
          actions: [ { leaveFaction: wardens } ]
          next: hello
        - text: ""Perhaps later.""
          next: hello
    joined:
      text: ""Then the grove is yours to guard. Vigdis will want to see you. She sees more than the rest of us.""
      choices:
        - text: ""I'll find her.""
    warden:
      text: ""Good. The greydwarves grow bold on the edge of the meadow again, and Bjorn would sooner burn them out than talk. Thin their numbers quietly, and come back tomorrow.""
      choices:
        - text: ""Show me the work.""
          action: openShop
        - text: ""Another time.""
    thanks:
      text: ""Twenty logs will see us through. Thank you. Eyvind the farmer says the greydwarves steal more than they burn these days. Keep an eye out.""
      choices:
        - text: ""I'll be back.""
    done:
      text: ""Bless you. Take this for your trouble. Einar will put you in a song if you keep this up, and his songs are long.""
      choices:
        - text: ""Until then.""
";

        /// <summary>
        /// Six of the eight sample quests name quartermaster as giver, and scout_the_coast also
        /// ends with a talk step to him. The raiders node opens only after troll_trouble is done,
        /// and that quest itself needs the defeated_eikthyr key. Inside the node, the join and
        /// leave choices are gated on raiders membership, so only one of them shows. Each side
        /// branch offers a way back to hello.
        /// </summary>
        private const string Quartermaster = @"# Quartermaster Bjorn - ex-raider, keeps the stores and the quest board, voice of the Sea Raiders.
id: quartermaster
name: Quartermaster Bjorn
role: quest
model: Player
greeting: Stores are counted. Board is posted. Work is yours if you want it.
look:
  chest: ArmorLeatherChest
  legs: ArmorLeatherLegs
  cape: CapeDeerHide
  rightHand: AxeBronze
  hair: Hair7
  beard: Beard3
  hairColor: '#5a3a1a'
behaviour:
  greetAnimation: emote_point
  interactAnimation: emote_nonono
  mapPin: always
dialogue:
  start: hello
  nodes:
    hello:
      text: ""Looking for work? The board's behind me, and I've a few things of my own that need a blade.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""What have you heard lately?""
          next: rumours
        - text: ""Tell me about the Raiders.""
          requires: { questDone: troll_trouble }
          next: raiders
        - text: ""Show me the board.""
          action: openShop
        - text: ""Just passing through.""
    who:
      text: ""Bjorn. I had a crew once, and a ship, and a serpent took both off the southern cape. Runa pulled me out of the water. I count her nails and her arrows now, and I don't complain. Much.""
      choices:
        - text: ""Do you miss the sea?""
          next: sea
        - text: ""Back.""
          next: hello
    sea:
      text: ""Every day. Some of the old crew's kin are still here. We call ourselves the Sea Raiders, more out of habit than anything. Kill me a troll and we'll talk about it.""
      choices:
        - text: ""Show me the board.""
          action: openShop
        - text: ""Later.""
    rumours:
      text: ""Trolls to the west, Sigrid swears it. Eyvind's bees won't make honey. And nobody has checked the lookout on the coast in weeks. Take your pick.""
      choices:
        - text: ""Show me the board.""
          action: openShop
        - text: ""Later.""
    raiders:
      text: ""You handled that troll like a raider. We're few, but we swim well and the serpents know our oars. Want in? Runa won't like it, but Runa doesn't have to.""
      choices:
        - text: ""I'll sail with the Raiders.""
          requires: { notInFaction: raiders }
          actions:
            - joinFaction: raiders
            - message: Welcome aboard. Swim strong and swing wide.
          next: hello
        - text: ""I'm done with the Raiders.""
          requires: { inFaction: raiders }
          actions: [ { leaveFaction: raiders } ]
          next: hello
        - text: ""Not today.""
          next: hello
";

        /// <summary>
        /// Steward Ingrid, role marketplace, with no stock list unlike the trader files. The tax
        /// her tax node explains is saleTaxPercent in settings.yml, 5 by default, so that dialogue
        /// only stays accurate while the setting is above zero.
        /// </summary>
        private const string Market = @"# Steward Ingrid - runs the player market. A fair ledger is a kind of peace.
id: market
name: Steward Ingrid
role: marketplace
model: Hildir
greeting: Every price written, every coin counted. Buy and sell with your neighbours.
behaviour:
  goodbye: Come back when your pockets are heavier.
  mapPin: always
dialogue:
  start: hello
  nodes:
    hello:
      text: ""The market of Greywater Hold. List what you don't need, buy what you do, and the ledger keeps everyone honest.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""Why is there a tax?""
          next: tax
        - text: ""Open the market.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Ingrid. I kept the books for a counting-house before the sea took the town. Halla kept its vault. We came ashore with nothing but our habits, and it turns out a village needs both.""
      choices:
        - text: ""Open the market.""
          action: openShop
        - text: ""Back.""
          next: hello
    tax:
      text: ""A sliver of every sale goes to the palisade and the gate watch. Sigrid's spear doesn't sharpen itself. Sven calls it theft. Sven also calls dice a profession.""
      choices:
        - text: ""Fair enough. Open the market.""
          action: openShop
        - text: ""Back.""
          next: hello
";

        /// <summary>
        /// Trader whose stock is gated by the same boss key as its dialogue. 'Why no iron?' shows
        /// only without defeated_bonemass and 'The swamp is quiet now' only with it, so exactly one
        /// appears; the Iron and SwordIron entries also require defeated_bonemass. Entries set
        /// sell, buy or both, and Resin has only sell. Iron alone sets stock and restockHours.
        /// SwordIron omits amount and adds dailyLimit: 1.
        /// </summary>
        private const string Blacksmith = @"# Brokk the Smith - learned his craft from a dvergr he freed. Won't work swamp iron until Bonemass falls.
id: blacksmith
name: Brokk the Smith
role: trader
model: Player
greeting: Steel for coin, friend. Mind the sparks.
look:
  helmet: HelmetBronze
  chest: ArmorBronzeChest
  legs: ArmorBronzeLegs
  rightHand: Hammer
  hair: Hair3
  beard: Beard5
  hairColor: '#4a2a12'
  skinColor: '#d8b49a'
  scale: 1.05
behaviour:
  greetAnimation: emote_wave
  goodbyeAnimation: emote_wave
  interactAnimation: emote_thumbsup
  craftingPose: 2
  mapPin: discovered
dialogue:
  start: hello
  nodes:
    hello:
      text: ""Brokk's forge. Bronze today, iron when the swamp allows it. What do you need?""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""Why no iron?""
          requires: { notHasKey: defeated_bonemass }
          next: iron
        - text: ""The swamp is quiet now.""
          requires: { hasKey: defeated_bonemass }
          next: ironok
        - text: ""Let's trade.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""I was a farmhand with soft hands until I cut a dvergr out of a Fuling cage. He taught me the forge for a year and vanished the way they do. Torsten says a dvergr's secrets are wasted on me. Torsten buys my rivets.""
      choices:
        - text: ""Let's trade.""
          action: openShop
        - text: ""Back.""
          next: hello
    iron:
      text: ""Swamp iron comes out of the crypts under Bonemass's nose, and what comes out of there carries the rot with it. Bring the Hold his head and I'll stock iron the same day. Until then, bronze.""
      choices:
        - text: ""Let's trade.""
          action: openShop
        - text: ""Back.""
          next: hello
    ironok:
      text: ""Aye, I felt it in the bellows the night he fell. Iron's on the table now. Freya brought me a fresh hide for the bellows to celebrate, and I've never seen her celebrate anything.""
      choices:
        - text: ""Let's trade.""
          action: openShop
        - text: ""Back.""
          next: hello
stock:
  - { item: Wood, amount: 50, sell: 25, buy: 10 }
  - { item: Stone, amount: 50, sell: 25, buy: 10 }
  - { item: Resin, amount: 20, sell: 30 }
  - { item: Coal, amount: 20, sell: 40, buy: 15 }
  - { item: Bronze, amount: 5, sell: 150, buy: 60, requires: defeated_gdking }
  - { item: Iron, amount: 5, sell: 250, buy: 100, stock: 50, restockHours: 24, requires: defeated_bonemass }
  - { item: SwordIron, sell: 900, requires: defeated_bonemass, dailyLimit: 1 }
";

        /// <summary>
        /// Role banker with no stock or destinations. The vault's rules (interest, withdraw fee,
        /// and the vaultItems list of metals) live in the bank section of settings.yml, which the
        /// 'Metal goes in the vault too' line describes. Under behaviour only interactAnimation is
        /// set, so she has no greeting animation or map pin entry.
        /// </summary>
        private const string Banker = @"# Gold Keeper Halla - kept a drowned town's vault. Trusts stone and ledgers.
id: banker
name: Gold Keeper Halla
role: banker
model: PlayerFemale
greeting: Your coin is safe with me. Safer than with you, if we're honest.
look:
  chest: ArmorLeatherChest
  legs: ArmorLeatherLegs
  hair: Hair16
  hairColor: '#3a3a3a'
behaviour:
  interactAnimation: emote_nonono
dialogue:
  start: hello
  nodes:
    hello:
      text: ""The vault of Greywater Hold. Coin in, coin out, and nothing in between touches it. Not death, not fire, not Sven.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""How does the vault work?""
          next: how
        - text: ""Open the vault.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Halla. I held the keys to a vault under a town that is under the sea now. I carried the ledgers out on my back and left the gold. Ingrid says that tells you everything about me. She's right.""
      choices:
        - text: ""Open the vault.""
          action: openShop
        - text: ""Back.""
          next: hello
    how:
      text: ""Deposit here, withdraw at any Keeper's desk. Metal goes in the vault too, so it doesn't drown with you. Bjorn keeps a share here for his crew's kin; I've never told him what it's grown to.""
      choices:
        - text: ""Open the vault.""
          action: openShop
        - text: ""Back.""
          next: hello
";

        /// <summary>
        /// Role teleporter. Each destination has world x, y, z and a cost, and may add a boss key
        /// and a cooldown. The first point is the origin, the centre of greywater_hold. The second
        /// is the centre of hunting_grounds in territories.yml, so moving either zone means moving
        /// the matching destination as well. Only the swamp camp sets cooldownSeconds, 300, which
        /// is five minutes.
        /// </summary>
        private const string Ferryman = @"# Ulfar the Ferryman - drowned with the Skarn and came back by the roads beneath.
id: ferryman
name: Ulfar the Ferryman
role: teleporter
model: BogWitch
greeting: Where shall I send you? Everywhere is closer than you think.
behaviour:
  goodbye: Mind the mists.
  greetRange: 4
  mapPin: always
dialogue:
  start: hello
  nodes:
    hello:
      text: ""The roads beneath run under every hill and every sea. I know them. For a few coins, so will you.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""The roads beneath?""
          next: roads
        - text: ""Send me somewhere.""
          action: openShop
        - text: ""Not today.""
    who:
      text: ""Ulfar. I was the Skarn's helmsman. I went down with her. I came up somewhere else, some time later, and walked here along a road nobody else can see. Vigdis says I should not have. Vigdis says many things.""
      choices:
        - text: ""Send me somewhere.""
          action: openShop
        - text: ""Back.""
          next: hello
    roads:
      text: ""Ask Einar why he won't sing of me, and he'll change the subject. The roads don't like being sung about. They like coin, and they like travellers who don't carry ore. Some rules even I keep.""
      choices:
        - text: ""Send me somewhere.""
          action: openShop
        - text: ""Back.""
          next: hello
destinations:
  # Coordinates are world positions. Stand somewhere and type 'tsn pos' to see yours.
  - { name: The Hold's gate, x: 0, y: 40, z: 0, cost: 10 }
  - { name: Freya's hunting grounds, x: -500, y: 40, z: 400, cost: 30, requires: defeated_eikthyr }
  - { name: The swamp camp, x: 1200, y: 40, z: -800, cost: 50, requires: defeated_gdking, cooldownSeconds: 300 }
";

        /// <summary>
        /// Decoration role, so talk only: no stock, buffs or destinations. The patrol has two
        /// points ten units apart along x, at the same y and z, both inside the Hold's radius-80
        /// circle, with speed 1.5 and pauseSeconds 4. Her hello text and the Quartermaster's
        /// rumours both place a troll to the west, which sets up troll_trouble.
        /// </summary>
        private const string Guard = @"# Gate Guard Sigrid - youngest survivor of the Skarn, the gate's whole watch.
id: guard
name: Gate Guard Sigrid
role: decoration
model: PlayerFemale
greeting: Halt. ... Oh, it's you. Go on through.
look:
  helmet: HelmetIron
  chest: ArmorIronChest
  legs: ArmorIronLegs
  cape: CapeDeerHide
  rightHand: SpearBronze
  leftHand: ShieldBronzeBuckler
  hair: Hair12
  hairColor: '#f0d890'
behaviour:
  goodbye: Keep to the path.
  greetRange: 6
  greetAnimation: emote_point
  idleAnimation: emote_sit
  idleEverySeconds: 90
  patrol:
    speed: 1.5
    pauseSeconds: 4
    points:
      - { x: 10, y: 30, z: 10 }
      - { x: 20, y: 30, z: 10 }
dialogue:
  start: hello
  nodes:
    hello:
      text: ""Gate's quiet. Trolls west, wolves north, and a quartermaster who thinks I don't notice him checking on me. Anything to report?""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""Anything out there?""
          next: watch
        - text: ""Carry on.""
    who:
      text: ""Sigrid. I was nine when the Skarn went down. Bjorn taught me the spear so I'd stop crying. It worked. Now I am the watch, all of it, and nothing gets past me twice.""
      choices:
        - text: ""Back.""
          next: hello
    watch:
      text: ""A troll's been testing the west palisade at night; tell Bjorn if you've a bow and a grudge. Freya came through at dawn with wolf pelts and a face like thunder. Don't ask her about the mountain.""
      choices:
        - text: ""Noted.""
";

        /// <summary>
        /// Trader that mostly buys. Every hide, meat and feather entry has buy and no sell, while
        /// the arrows and the bow have sell and no buy. The wolves node is reached from two
        /// choices, both gated on defeated_bonemass like the WolfPelt entry, and LoxPelt waits for
        /// defeated_dragon. Without the bonemass key, the hello menu offers only who, trade and
        /// farewell.
        /// </summary>
        private const string Hunter = @"# Hunter Freya - tracker who lost her brother Kol to the mountain wolves. Buys pelts and meat.
id: hunter
name: Hunter Freya
role: trader
model: PlayerFemale
greeting: Pelts and meat, fair prices. What did the forest give you?
look:
  chest: ArmorTrollLeatherChest
  legs: ArmorTrollLeatherLegs
  helmet: HelmetTrollLeather
  cape: CapeTrollHide
  rightHand: Bow
  hair: Hair11
  hairColor: '#8b2d12'
behaviour:
  greetAnimation: emote_wave
  idleAnimation: emote_sit
  idleEverySeconds: 120
dialogue:
  start: hello
  nodes:
    hello:
      text: ""Lay it out on the table. Hides, meat, feathers. I pay better than Ingrid's market and I don't ask where it came from.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""You buy wolf pelts?""
          requires: { hasKey: defeated_bonemass }
          next: wolves
        - text: ""Let's trade.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Freya. I track, I skin, I sell. My brother Kol and I hunted the hills together until the mountain. Brokk gets my best hides for his bellows; the rest is yours if you've coin.""
      choices:
        - text: ""The mountain?""
          requires: { hasKey: defeated_bonemass }
          next: wolves
        - text: ""Let's trade.""
          action: openShop
        - text: ""Back.""
          next: hello
    wolves:
      text: ""I buy them. I pay well for them. And every one of them I burn after dark, because a pack took Kol on the ridge above the silver and I never found enough of him to bury. Bring me pelts. Bring me many.""
      choices:
        - text: ""Let's trade.""
          action: openShop
        - text: ""I'm sorry.""
          next: hello
stock:
  - { item: DeerHide, amount: 10, buy: 30 }
  - { item: LeatherScraps, amount: 10, buy: 25 }
  - { item: TrollHide, amount: 5, buy: 60 }
  - { item: WolfPelt, amount: 5, buy: 120, requires: defeated_bonemass }
  - { item: LoxPelt, amount: 3, buy: 200, requires: defeated_dragon }
  - { item: RawMeat, amount: 10, buy: 20 }
  - { item: Feathers, amount: 20, buy: 15 }
  - { item: ArrowFlint, amount: 40, sell: 30 }
  - { item: ArrowBronze, amount: 40, sell: 80, requires: defeated_eikthyr }
  - { item: Bow, amount: 1, sell: 60 }
";

        /// <summary>
        /// Hand-in point for honey_run. That quest's turnIn is farmer, and the choice shown here
        /// while it is active completes it. Seeds and bread unlock one tier per boss key (gdking,
        /// bonemass, goblinking), while Honey, Carrot and Turnip are buy-only. Alchemist Yrsa also
        /// buys Honey, at 12 against 15 here.
        /// </summary>
        private const string Farmer = @"# Farmer Eyvind - patient beekeeper. Hand-in for Honey Run.
id: farmer
name: Farmer Eyvind
role: trader
model: Player
greeting: Seeds for the patient, bread for the hungry.
look:
  chest: ArmorRagsChest
  legs: ArmorRagsLegs
  rightHand: Cultivator
  hair: Hair2
  beard: Beard9
  hairColor: '#c8a050'
behaviour:
  craftingPose: 0
  greetAnimation: emote_wave
dialogue:
  start: hello
  nodes:
    hello:
      text: ""Mind the hives. The bees are slow this year, and I have a theory about why that nobody wants to hear.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""Tell me the theory.""
          next: theory
        - text: ""I've brought honey for you.""
          requires: { questActive: honey_run }
          actions: [ { completeQuest: honey_run } ]
          next: honey
        - text: ""Let's trade.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Eyvind. I farmed before the Skarn and I farm after it. The soil doesn't care what sea you crossed. Yrsa buys my honey for her meads, when there is any.""
      choices:
        - text: ""Let's trade.""
          action: openShop
        - text: ""Back.""
          next: hello
    theory:
      text: ""Greydwarves. They don't just burn and smash, they steal. I've seen one carry off a whole comb. Runa says to leave them be. Runa doesn't keep bees.""
      choices:
        - text: ""Let's trade.""
          action: openShop
        - text: ""Back.""
          next: hello
    honey:
      text: ""Ten jars! The hives will thank you, and so will I. Take some of last year's jam; it's better than this year's will be.""
      choices:
        - text: ""Thank you.""
stock:
  - { item: CarrotSeeds, amount: 10, sell: 20 }
  - { item: TurnipSeeds, amount: 10, sell: 25, requires: defeated_gdking }
  - { item: OnionSeeds, amount: 10, sell: 40, requires: defeated_bonemass }
  - { item: BarleyFlour, amount: 10, sell: 120, requires: defeated_goblinking }
  - { item: Honey, amount: 10, buy: 15 }
  - { item: Carrot, amount: 10, buy: 10 }
  - { item: Turnip, amount: 10, buy: 12 }
  - { item: Bread, amount: 5, sell: 90, requires: defeated_goblinking }
";

        /// <summary>
        /// Hand-in for a_warm_welcome, whose turnIn is armorer. The completing choice shows only
        /// while that quest is active, and the quest can only become active after first_forge
        /// unlocks it. Every stock line is one item with sell only. The bronze pieces need
        /// defeated_eikthyr, the banded shield and iron helm need defeated_bonemass, and all five
        /// gated pieces carry dailyLimit: 1.
        /// </summary>
        private const string Armorer = @"# Armorer Torsten - shield-wall veteran, Brokk's rival. Hand-in for A Warm Welcome.
id: armorer
name: Armorer Torsten
role: trader
model: Player
greeting: Iron on your back is cheaper than a tombstone.
look:
  helmet: HelmetIron
  chest: ArmorIronChest
  legs: ArmorIronLegs
  rightHand: MaceIron
  leftHand: ShieldIronTower
  beard: Beard12
behaviour:
  interactAnimation: emote_thumbsup
  craftingPose: 1
dialogue:
  start: hello
  nodes:
    hello:
      text: ""You walk like someone who's never stood in a shield wall. That's fine. Armour fixes most of it.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""What do you think of Brokk?""
          next: brokk
        - text: ""I've brought the bronze axe.""
          requires: { questActive: a_warm_welcome }
          actions: [ { completeQuest: a_warm_welcome } ]
          next: axe
        - text: ""Let's trade.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Torsten. Twelve years in the wall, three ships, one shipwreck. I fit armour now because the alternative is burying people I fitted badly.""
      choices:
        - text: ""Let's trade.""
          action: openShop
        - text: ""Back.""
          next: hello
    brokk:
      text: ""Good hands, bad habits. Won't touch iron until some bog horror is dead, as if the metal cares. Still, his rivets hold, and I buy them, and if you tell him I said so I'll charge you double.""
      choices:
        - text: ""Let's trade.""
          action: openShop
        - text: ""Back.""
          next: hello
    axe:
      text: ""Brokk's bronze, your work. Not bad. The forge is christened. Here, you'll want something between you and the next troll.""
      choices:
        - text: ""Much obliged.""
stock:
  - { item: ShieldWood, amount: 1, sell: 40 }
  - { item: ArmorLeatherChest, amount: 1, sell: 80 }
  - { item: ArmorLeatherLegs, amount: 1, sell: 80 }
  - { item: HelmetBronze, amount: 1, sell: 300, requires: defeated_eikthyr, dailyLimit: 1 }
  - { item: ArmorBronzeChest, amount: 1, sell: 450, requires: defeated_eikthyr, dailyLimit: 1 }
  - { item: ArmorBronzeLegs, amount: 1, sell: 450, requires: defeated_eikthyr, dailyLimit: 1 }
  - { item: ShieldBanded, amount: 1, sell: 700, requires: defeated_bonemass, dailyLimit: 1 }
  - { item: HelmetIron, amount: 1, sell: 900, requires: defeated_bonemass, dailyLimit: 1 }
";

        /// <summary>
        /// Trader whose buy entries (Honey, Thistle, Bloodbag) are the ingredients named in her who
        /// text. Her sell entries are meads, ungated for the minor ones and gated up to
        /// defeated_bonemass for the rest. Under behaviour she sets interactSound, a sound name,
        /// where most profiles here set an animation.
        /// </summary>
        private const string Alchemist = @"# Alchemist Yrsa - carries a Yagluth burn and a recipe for every resistance.
id: alchemist
name: Alchemist Yrsa
role: trader
model: PlayerFemale
greeting: Drink first, ask later.
look:
  chest: ArmorRagsChest
  legs: ArmorRagsLegs
  cape: CapeLinen
  hair: Hair19
  hairColor: '#2a6a3a'
behaviour:
  interactSound: sfx_haldor_laugh
dialogue:
  start: hello
  nodes:
    hello:
      text: ""Meads for cold, for poison, for the stupidity of standing in fire. I have brewed for all three. Mostly the third.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""Where did you get that burn?""
          next: burn
        - text: ""Let's trade.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Yrsa. I brew. Eyvind's honey, Freya's bloodbags, thistle from the dark wood. Bring me those and I pay; buy the result and you live longer. Simple trade.""
      choices:
        - text: ""Let's trade.""
          action: openShop
        - text: ""Back.""
          next: hello
    burn:
      text: ""A plains king with a crown of fire. I stood too close with the wrong mead in my hand. Now I make the right one. If you ever go south, buy two.""
      choices:
        - text: ""Let's trade.""
          action: openShop
        - text: ""Back.""
          next: hello
stock:
  - { item: MeadHealthMinor, amount: 3, sell: 60 }
  - { item: MeadStaminaMinor, amount: 3, sell: 60 }
  - { item: MeadPoisonResist, amount: 3, sell: 90, requires: defeated_gdking }
  - { item: MeadFrostResist, amount: 3, sell: 120, requires: defeated_bonemass }
  - { item: MeadHealthMedium, amount: 3, sell: 150, requires: defeated_bonemass }
  - { item: Honey, amount: 10, buy: 12 }
  - { item: Thistle, amount: 10, buy: 20 }
  - { item: Bloodbag, amount: 5, buy: 25 }
";

        /// <summary>
        /// Role gambler. Instead of stock it has a gambler block with an entry price, a daily limit
        /// and weighted loot. The seven weights add up to exactly 100 (40+20+15+10+8+5+2), so each
        /// weight reads directly as a percentage, as the block's comment describes: the 1000-coin
        /// prize is 2 in 100, and any coin prize at all is 62 in 100. Changing one weight alone
        /// changes the total and so every chance. The SwordIron prize sets quality instead of
        /// amount. The gudrun node needs firewood done.
        /// </summary>
        private const string Gambler = @"# Lucky Sven - won the inn from Gudrun at dice and lost it back the same night.
id: gambler
name: Lucky Sven
role: gambler
model: Player
greeting: Feeling lucky? One roll, one prize. Ingrid's not watching.
look:
  chest: ArmorLeatherChest
  legs: ArmorLeatherLegs
  hair: Hair9
  beard: Beard2
behaviour:
  interactAnimation: emote_laugh
dialogue:
  start: hello
  nodes:
    hello:
      text: ""Coins on the table, bones in the cup. Everybody wins something. Nobody wins what they wanted. That's dice.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""Gudrun sends her regards.""
          requires: { questDone: firewood }
          next: gudrun
        - text: ""Roll the bones.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Sven. Lucky Sven, though the name's older than the luck. I won Gudrun's inn off her at dice once. Lost it back before the candle burned down. Best night of my life, worst morning.""
      choices:
        - text: ""Roll the bones.""
          action: openShop
        - text: ""Back.""
          next: hello
    gudrun:
      text: ""Does she now. Tell her the cup's still warm and the offer's still open. Then duck.""
      choices:
        - text: ""Roll the bones.""
          action: openShop
        - text: ""Back.""
          next: hello
gambler:
  price: 50
  dailyLimit: 10
  # weight sets the odds: 50 of a total 100 is a 50% chance
  loot:
    - { item: Coins, amount: 10, weight: 40 }
    - { item: Coins, amount: 100, weight: 20 }
    - { item: Wood, amount: 50, weight: 15 }
    - { item: Bronze, amount: 5, weight: 10 }
    - { item: Iron, amount: 5, weight: 8 }
    - { item: SwordIron, quality: 2, weight: 5 }
    - { item: Coins, amount: 1000, weight: 2 }
";

        /// <summary>
        /// Role buffer. Her buffs list sells all five ids from buffs.yml, and warden_blade
        /// additionally needs defeated_bonemass. Separately, wardens members get seers_sight for
        /// 600 seconds through a dialogue action that carries no price. That choice lists next
        /// before actions, which YAML allows because key order inside a mapping does not matter.
        /// </summary>
        private const string Seer = @"# Seer Vigdis - blind since the grove burned. Sees people as threads.
id: seer
name: Seer Vigdis
role: buffer
model: PlayerFemale
greeting: Come closer. I can hear what you're carrying.
look:
  chest: ArmorRagsChest
  legs: ArmorRagsLegs
  cape: CapeWolf
  hair: Hair15
  hairColor: '#eeeeee'
behaviour:
  greetRange: 4
  idleSound: sfx_haldor_laugh
  idleSoundEverySeconds: 0
dialogue:
  start: hello
  nodes:
    hello:
      text: ""A new thread in the weave. Frayed at one end. They all are, when they come off the ravens. Sit. I have blessings, and I have questions.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""Runa said you'd want to see me.""
          requires: { inFaction: wardens }
          next: warden
          actions: [ { buff: { name: seers_sight, seconds: 600 } } ]
        - text: ""What do you see?""
          next: see
        - text: ""I'll take a blessing.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Vigdis. I had eyes until the grove burned; the smoke took them and gave me something else in trade. Runa and I were girls together on the Skarn's home shore. I knew her husband would not come back. I did not say so. I have been paying for that since.""
      choices:
        - text: ""I'll take a blessing.""
          action: openShop
        - text: ""Back.""
          next: hello
    see:
      text: ""I see the ferryman, and I see that he is not entirely here. I see Bjorn pretending he isn't counting the days until he sails. I see you deciding whether to believe me. Decide quickly; blessings fade.""
      choices:
        - text: ""I'll take a blessing.""
          action: openShop
        - text: ""Back.""
          next: hello
    warden:
      text: ""Then hold still. The grove remembers its friends, and so do I. Take the Warden's Blade when you need it; it's cheaper for your kind.""
      choices:
        - text: ""I'll take a blessing.""
          action: openShop
        - text: ""Thank you.""
buffs:
  # buff = an id from buffs.yml, or a vanilla status effect name (Rested, Resting ...)
  - { buff: swift_feet, price: 30, seconds: 900 }
  - { buff: ox_back, price: 40, seconds: 1200 }
  - { buff: hearth_warmth, price: 25, seconds: 600 }
  - { buff: seers_sight, price: 35, seconds: 900 }
  - { buff: warden_blade, price: 80, seconds: 600, requires: defeated_bonemass }
";

        /// <summary>
        /// Second buffer, mixing the vanilla Rested effect with two pack buffs. Her hearth_warmth
        /// lasts 900 seconds for the same 25 coins Vigdis charges for 600 seconds, and her ox_back
        /// matches Vigdis exactly. Her sven node answers the Gambler's gudrun node, but unlike that
        /// node it has no quest gate.
        /// </summary>
        private const string Innkeeper = @"# Innkeeper Gudrun - warmest hearth, sharpest tongue. Sven's ex.
id: innkeeper
name: Innkeeper Gudrun
role: buffer
model: PlayerFemale
greeting: Sit, eat, and leave the cold at the door.
look:
  chest: ArmorRagsChest
  legs: ArmorRagsLegs
  hair: Hair8
  hairColor: '#4a2a1a'
behaviour:
  greetAnimation: emote_wave
  craftingPose: 3
dialogue:
  start: hello
  nodes:
    hello:
      text: ""The Drowned Oar. Only inn for a hundred miles, which is the only reason anyone drinks here. What'll it be?""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""Sven says the cup's still warm.""
          next: sven
        - text: ""Food and rest.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Gudrun. I built this hall with my own hands and lost it at dice for exactly one night. Einar sings about it. Einar sings about everything, which is why he drinks free and sleeps in the stable.""
      choices:
        - text: ""Food and rest.""
          action: openShop
        - text: ""Back.""
          next: hello
    sven:
      text: ""Then the cup can stay warm. Tell him the door's open, the dice aren't, and if he brings those bones in here again I'll feed them to the boar.""
      choices:
        - text: ""Food and rest.""
          action: openShop
        - text: ""Back.""
          next: hello
buffs:
  - { buff: Rested, price: 10, seconds: 1200 }
  - { buff: hearth_warmth, price: 25, seconds: 900 }
  - { buff: ox_back, price: 40, seconds: 1200 }
";

        private const string Herald = @"# Herald Thora - the Hold's crier. Pages are files in info/ without .md
id: herald
name: Herald Thora
role: info
model: Hildir
greeting: Hear ye! Rules, directions and the saga of the Skarn, for anyone with ears.
pages: [ rules, guide, lore ]
dialogue:
  start: hello
  nodes:
    hello:
      text: ""New to the Hold? I'll tell you the rules so Ottar doesn't have to write you up, and the saga so Einar doesn't have to sing it.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""Read me the notices.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Thora. Loudest voice on the Skarn, loudest voice in the Hold. Runa made it official. Somebody has to tell the new ones where the privy is.""
      choices:
        - text: ""Read me the notices.""
          action: openShop
        - text: ""Back.""
          next: hello
";

        /// <summary>
        /// Role feedback with talk-only dialogue. The limits on reports (minutesBetween 5,
        /// maxLength 500, three categories) sit in the feedback section of settings.yml. Both the
        /// rules page and this hello text send players here.
        /// </summary>
        private const string Scribe = @"# Scribe Ottar - nervous keeper of complaints for the Thing. Reports reach the admins.
id: scribe
name: Scribe Ottar
role: feedback
model: Player
greeting: Found a problem? Tell me and the Thing will hear of it. Eventually.
look:
  chest: ArmorRagsChest
  legs: ArmorRagsLegs
  hair: Hair4
  beard: Beard10
behaviour:
  interactAnimation: emote_nonono
dialogue:
  start: hello
  nodes:
    hello:
      text: ""Complaints, bugs in the palisade, neighbours behaving badly. I write it down. Twice. Then it goes to the people who can do something about it.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""I have something to report.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Ottar. I kept the Skarn's log. I kept it so well that it's the only thing that survived her. Now I keep the Hold's. Halvard says records are for the dead. Halvard is wrong, and I have that in writing.""
      choices:
        - text: ""I have something to report.""
          action: openShop
        - text: ""Back.""
          next: hello
";

        /// <summary>
        /// Role leaderboard. The stone's size and categories come from the leaderboard section of
        /// settings.yml (top 10, six categories). The greeting's 'this week' only matches when
        /// weeklyReset is turned on there, and it is false by default.
        /// </summary>
        private const string Champion = @"# Keeper Gorm - tends the Champion's Stone. Counts deeds, not words.
id: champion
name: Keeper Gorm
role: leaderboard
model: Haldor
greeting: Who stands tallest this week? The stone knows.
behaviour:
  mapPin: discovered
dialogue:
  start: hello
  nodes:
    hello:
      text: ""The Champion's Stone. Every kill, every death, every coin earned at market, carved and counted. Words don't go on it. Deeds do.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""Show me the stone.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Gorm. I carve. Halvard writes. He says his ledger is the truer record because it remembers why. I say mine is, because it remembers how many. We've argued five winters. Ask again in six.""
      choices:
        - text: ""Show me the stone.""
          action: openShop
        - text: ""Back.""
          next: hello
";

        /// <summary>
        /// Role transmog. The price (cost 50) and the blockedLooks list belong to the transmog
        /// section of settings.yml, not to this profile. No behaviour block is set.
        /// </summary>
        private const string Tailor = @"# Tailor Astrid - a warrior should look like the saga they'll be.
id: tailor
name: Tailor Astrid
role: transmog
model: PlayerFemale
greeting: Wear what you like, not what you must.
look:
  chest: ArmorLeatherChest
  legs: ArmorLeatherLegs
  hair: Hair20
  hairColor: '#8a2a1a'
dialogue:
  start: hello
  nodes:
    hello:
      text: ""Iron keeps you alive. It doesn't have to look like iron. Bring me the gear you fight in and the look you'd rather die in, and I'll marry the two.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""Change my look.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Astrid. I dressed jarls before the Skarn and I dress Einar for feasts now, which is harder. A warrior should look like the saga they'll be. Most of you look like the ditch you'll be found in.""
      choices:
        - text: ""Change my look.""
          action: openShop
        - text: ""Back.""
          next: hello
";

        /// <summary>
        /// Role chronicler. The writs on offer are the seven bosses in the writs list of
        /// settings.yml, priced from 200 up to 2500, with daysAfterFirstKill set to 3. The writ
        /// node's line that a writ is not sold before the Hold has earned it describes that delay.
        /// Each writ key, such as defeated_eikthyr or defeated_bonemass, is the same string the
        /// trader stock lines and the quest requiresKey field use.
        /// </summary>
        private const string Chronicler = @"# Chronicler Halvard - records every boss defeated; sells writs. Prices live in settings.yml under writs:.
id: chronicler
name: Chronicler Halvard
role: chronicler
model: Player
greeting: Every victory is written here. Missed one? We can see about that.
look:
  chest: ArmorRagsChest
  legs: ArmorRagsLegs
  cape: CapeDeerHide
  hair: Hair2
  beard: Beard8
  hairColor: '#aaaaaa'
behaviour:
  mapPin: always
dialogue:
  start: hello
  nodes:
    hello:
      text: ""The chronicle of Greywater Hold. Every creature of power the Hold has brought down is written here, and who stood in the circle when it fell.""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""What is a writ?""
          next: writ
        - text: ""Open the chronicle.""
          action: openShop
        - text: ""Farewell.""
    who:
      text: ""Halvard. I wrote Bjorn's raids before the sea ended them, and I write the Hold's victories now. Gorm carves numbers on his stone. Numbers forget why. I don't.""
      choices:
        - text: ""Open the chronicle.""
          action: openShop
        - text: ""Back.""
          next: hello
    writ:
      text: ""Some miss the night a beast falls. Work, sickness, a raven that dropped them late. A writ records that the Hold's victory is theirs too. The Allfather counts the deed; the writ counts the debt, and the debt is paid in coin. It is not sold before the Hold has earned it.""
      choices:
        - text: ""Open the chronicle.""
          action: openShop
        - text: ""Back.""
          next: hello
";

        /// <summary>
        /// Decoration with dialogue only. Every branch from hello leads to a node with a single
        /// Back choice, so the tree is one level deep. idleAnimation and interactAnimation are both
        /// emote_dance, with idleEverySeconds 45.
        /// </summary>
        private const string Bard = @"# Skald Einar - the village's memory in verse. No shop, just atmosphere and lore.
id: bard
name: Skald Einar
role: decoration
model: Player
greeting: A song for the road, friend?
look:
  chest: ArmorLeatherChest
  legs: ArmorLeatherLegs
  cape: CapeLinen
  hair: Hair5
  beard: Beard14
  hairColor: '#e0c060'
behaviour:
  goodbye: May your mead never run dry.
  greetAnimation: emote_cheer
  goodbyeAnimation: emote_wave
  interactAnimation: emote_dance
  idleAnimation: emote_dance
  idleEverySeconds: 45
dialogue:
  start: hello
  nodes:
    hello:
      text: ""Sit, sit. I've the saga of the Skarn, the lay of the burning grove, and a new one about a quartermaster who counts arrows in his sleep. Which?""
      choices:
        - text: ""Who are you?""
          next: who
        - text: ""The saga of the Skarn.""
          next: skarn
        - text: ""The lay of the burning grove.""
          next: grove
        - text: ""Sing of the Ferryman.""
          next: ferryman
        - text: ""Another time.""
    who:
      text: ""Einar, skald of Greywater Hold, by appointment of nobody. Gudrun feeds me, Astrid dresses me, and Runa pretends not to listen. Everything that happens here ends up in a verse. Behave accordingly.""
      choices:
        - text: ""Back.""
          next: hello
    skarn:
      text: ""Forty oars on the grey tide, forty throats in song; the rocks of Greywater sang back, and nineteen crawled ashore. Arnbjorn carried the fire, Runa carried the rest. That's the short version. The long one takes a whole barrel.""
      choices:
        - text: ""Back.""
          next: hello
    grove:
      text: ""They cut the old trees for a palisade, and the oldest of them stood up. Arnbjorn went to speak with it. The forest kept him. Runa built the Wardens from the ashes so nobody would have to write that verse twice.""
      choices:
        - text: ""Back.""
          next: hello
    ferryman:
      text: ""... No. Some things don't want singing, and he's one of them. Ask Vigdis, if you must. Buy me a drink first, so I can pretend I didn't hear the question.""
      choices:
        - text: ""Back.""
          next: hello
";

        /// <summary>
        /// Reference for quest files, kept as a .txt so the *.yml checks in WriteIfMissing never
        /// count it as a quest. It is therefore restored whenever it is missing, whatever
        /// seedQuests says. Its field list covers every field the eight sample quests use, and its
        /// sample steps show each of the seven step types once. Admins are pointed here, so it
        /// should change together with any new quest field.
        /// </summary>
        private const string QuestHowTo =
            "HOW TO MAKE QUESTS\n" +
            "==================\n" +
            "\n" +
            "Easiest: in game, as an admin, open the console (F5) and type   tsn quests\n" +
            "That opens the Quest Designer: pick a quest to edit or press New quest, fill in the boxes,\n" +
            "add steps, press Save. The quest is live immediately and saved as quests/<id>.yml here.\n" +
            "\n" +
            "By hand: copy any .yml in this folder, change the id (it must be unique), edit, save.\n" +
            "The server reloads the file within seconds. A broken file is skipped and 'tsn reload' tells you why.\n" +
            "\n" +
            "Every field, with what it does:\n" +
            "\n" +
            "id: my_quest                 # unique, letters/numbers/_ ; also the file name\n" +
            "name: My Quest               # shown to players\n" +
            "description: One line.       # shown under the name\n" +
            "giver: elder                 # profile id of the NPC that offers it (role: quest). Empty = only started by dialogue\n" +
            "turnIn: ''                   # profile id to hand in at. Empty = the giver\n" +
            "repeat: once                 # once | daily | weekly | cooldown\n" +
            "cooldownHours: 24            # only for repeat: cooldown\n" +
            "timeLimitHours: 0            # 0 = no limit\n" +
            "hidden: false                # true = only offered after another quest unlocks it (unlockQuests)\n" +
            "requiresQuests: [ ]          # ids that must be completed first\n" +
            "requiresKey: ''              # a global key, e.g. defeated_eikthyr\n" +
            "steps:                       # any number, any mix; all must be done\n" +
            "  - { type: kill, target: Greydwarf, amount: 5, minLevel: 1 }   # minLevel 2 = one star or better\n" +
            "  - { type: gather, target: Wood, amount: 20 }                  # taken from the player at hand-in\n" +
            "  - { type: deliver, target: Honey, amount: 10 }                # same as gather, reads better for deliveries\n" +
            "  - { type: craft, target: SwordBronze, amount: 1 }\n" +
            "  - { type: build, target: fire_pit, amount: 1 }                # piece prefab name\n" +
            "  - { type: explore, x: 120, z: -340, radius: 15, text: Find the old watchtower }\n" +
            "  - { type: talk, npc: banker }                                 # profile id\n" +
            "rewards:\n" +
            "  coins: 100\n" +
            "  coinsToBank: false\n" +
            "  items: [ { item: Coal, amount: 10, quality: 1 } ]\n" +
            "  skill: Swords                # optional\n" +
            "  skillXp: 2\n" +
            "  buff: swift_feet             # a buff id from buffs.yml or a vanilla effect name\n" +
            "  buffSeconds: 600\n" +
            "  unlockQuests: [ ]            # hidden quests this one unlocks\n" +
            "events:                        # optional; same actions as dialogue (giveItem, heal, teleport, joinFaction ...)\n" +
            "  onAccept: [ { message: Good hunting. } ]\n" +
            "  onComplete: [ { heal: 100 } ]\n" +
            "  onTimeout: [ { message: Too slow. } ]\n" +
            "  onCancel: [ ]\n" +
            "  onDeath: [ ]\n" +
            "\n" +
            "Prefab names: creatures (Greydwarf, Troll, Wolf, Fuling), items (Wood, Honey, SwordBronze), pieces (fire_pit,\n" +
            "piece_workbench, portal_wood). The in-game console command 'tsn pos' prints your coordinates for explore steps.\n";

        /// <summary>
        /// Started from Elder Runa's dialogue (startQuest firewood), and also lists her as giver.
        /// Its single gather step asks for 20 Wood, the 'Twenty logs' of her thanks node. Finishing
        /// it opens the Wardens join choice in her grove node and Sven's gudrun node.
        /// </summary>
        private const string QuestFirewood =
            "id: firewood\nname: Firewood for the Elder\ndescription: Elder Runa needs 20 wood before winter.\ngiver: elder\nrepeat: once\nsteps:\n  - { type: gather, target: Wood, amount: 20 }\nrewards:\n  coins: 50\n  items: [ { item: Coal, amount: 10 } ]\nevents:\n  onAccept: [ { message: Any wood will do. Bring it back to Runa. } ]\n";

        /// <summary>
        /// Daily repeat with a 24-hour time limit. It has two kill steps that must both be done,
        /// and an onTimeout message that points the player back to Runa. The second step carries
        /// its own text line, which the first leaves out.
        /// </summary>
        private const string QuestGreydwarf =
            "id: greydwarf_cull\nname: Greydwarf Cull\ndescription: Thin out the greydwarves around the Hold. Repeats daily.\ngiver: elder\nrepeat: daily\ntimeLimitHours: 24\nsteps:\n  - { type: kill, target: Greydwarf, amount: 5 }\n  - { type: kill, target: Greydwarf_Shaman, amount: 1, text: Kill the shaman that leads them }\nrewards:\n  coins: 120\n  skill: Swords\n  skillXp: 2\nevents:\n  onComplete: [ { heal: 100 } ]\n  onTimeout: [ { message: The greydwarves have scattered. Ask Runa again tomorrow. } ]\n";

        /// <summary>
        /// Cooldown repeat with 48 hours between runs, gated by the defeated_eikthyr key.
        /// Completing it opens Bjorn's raiders dialogue node (questDone: troll_trouble). Its
        /// onAccept message echoes Sigrid's watch report about the west palisade.
        /// </summary>
        private const string QuestTroll =
            "id: troll_trouble\nname: Troll Trouble\ndescription: A troll has been testing the west palisade at night. Put it down.\ngiver: quartermaster\nrepeat: cooldown\ncooldownHours: 48\nrequiresKey: defeated_eikthyr\nsteps:\n  - { type: kill, target: Troll, amount: 1 }\nrewards:\n  coins: 250\n  items: [ { item: TrollHide, amount: 5 } ]\n  skill: Blocking\n  skillXp: 3\nevents:\n  onAccept: [ { message: Sigrid saw it west of the gate. Bring a bow. } ]\n  onComplete: [ { heal: 100 } ]\n";

        /// <summary>
        /// Crafts five Bronze. Its unlockQuests names a_warm_welcome, the only quest here marked
        /// hidden, so the chain runs first_forge then a_warm_welcome; renaming either id breaks
        /// that link.
        /// </summary>
        private const string QuestForge =
            "id: first_forge\nname: First Forge\ndescription: Smelt five bars of bronze and prove the Hold can arm itself.\ngiver: quartermaster\nrepeat: once\nsteps:\n  - { type: craft, target: Bronze, amount: 5 }\nrewards:\n  coins: 150\n  items: [ { item: Coal, amount: 20 } ]\n  unlockQuests: [ a_warm_welcome ]\n";

        /// <summary>
        /// Weekly. Given by the quartermaster but handed in at the farmer (turnIn: farmer), where
        /// Eyvind's dialogue offers the completion choice while the quest is active. The deliver
        /// step takes ten Honey, the 'Ten jars' of his honey node.
        /// </summary>
        private const string QuestHoney =
            "id: honey_run\nname: Honey Run\ndescription: Eyvind's bees are slow this year. Bring ten honey to the farm.\ngiver: quartermaster\nturnIn: farmer\nrepeat: weekly\nsteps:\n  - { type: deliver, target: Honey, amount: 10 }\nrewards:\n  coins: 80\n  items: [ { item: QueensJam, amount: 4 } ]\n";

        /// <summary>
        /// Two build steps that name piece prefabs, fire_pit and piece_workbench, the same examples
        /// the how-to uses. The reward adds skill xp in Crafting.
        /// </summary>
        private const string QuestHearth =
            "id: hearth_for_all\nname: A Hearth for All\ndescription: Build a campfire and a workbench where new arrivals can rest.\ngiver: quartermaster\nrepeat: once\nsteps:\n  - { type: build, target: fire_pit, amount: 1 }\n  - { type: build, target: piece_workbench, amount: 1 }\nrewards:\n  coins: 60\n  skill: Crafting\n  skillXp: 2\n";

        /// <summary>
        /// An explore step at x 250, z 250 with radius 20, followed by a talk step to
        /// quartermaster, who is also the giver, so the run ends back at Bjorn. The reward grants
        /// swift_feet through buff and buffSeconds for 600 seconds.
        /// </summary>
        private const string QuestScout =
            "# Change x and z to a place on your map ('tsn pos' shows your coordinates, or use Here in the Quest Designer).\nid: scout_the_coast\nname: Scout the Coast\ndescription: Nobody has checked the lookout in weeks. Walk there and report back to Bjorn.\ngiver: quartermaster\nrepeat: once\nsteps:\n  - { type: explore, x: 250, z: 250, radius: 20, text: Reach the lookout point }\n  - { type: talk, npc: quartermaster }\nrewards:\n  coins: 40\n  buff: swift_feet\n  buffSeconds: 600\n";

        /// <summary>
        /// Hidden, so it is offered only after first_forge unlocks it. Crafting the axe and
        /// delivering one are separate steps, and the hand-in goes to Torsten (turnIn: armorer).
        /// Its reward, ArmorBronzeChest, is also on Torsten's own stock list.
        /// </summary>
        private const string QuestWelcome =
            "# Hidden until 'first_forge' unlocks it.\nid: a_warm_welcome\nname: A Warm Welcome\ndescription: Christen the new forge with a bronze axe, and take it to Torsten.\ngiver: quartermaster\nturnIn: armorer\nhidden: true\nrepeat: once\nsteps:\n  - { type: craft, target: AxeBronze, amount: 1 }\n  - { type: deliver, target: AxeBronze, amount: 1 }\nrewards:\n  coins: 300\n  items: [ { item: ArmorBronzeChest, amount: 1 } ]\n";
    }
}
