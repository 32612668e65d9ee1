/*
 * Reads the SolnoNia YAML config folder into a ConfigBundle and rebuilds it when files change.
 * Start creates the folders and default content, runs a first Load, then starts a watcher whose
 * events only mark the loader dirty. The game thread polls TickReload, which calls Load once
 * events have been quiet for a second. Load builds a fresh bundle in a fixed order, because quest
 * checks look up profiles and faction checks look up buffs in the bundle being built. Each kind
 * falls back to its last cleanly loaded value on error, and the save and delete methods use the
 * id-to-file maps that loading records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolnoNia.Shared;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace SolnoNia.Server
{
    // Loads the YAML bundle from BepInEx/config/SolnoNia and watches it for changes.
    //
    // Layout:
    //   SolnoNia/
    //     settings.yml          <- server-wide settings
    //     npcs/*.yml            <- one file per NPC profile (any name)
    //     quests/*.yml          <- one file per quest definition (any name)
    //     buffs.yml, factions.yml, territories.yml  <- plus any *.yml in buffs/, factions/, territories/
    //     info/*.md             <- info pages
    //
    // Reload policy: the FileSystemWatcher fires on a background thread, so this class only marks
    // itself dirty there; TickReload() is called from the game thread.
    // A save mid-write or a typo must never take the running bundle down, so the last version
    // that loaded cleanly is kept and the problems are listed in Errors.
    internal class ConfigLoader
    {
        /// <summary>
        /// Replaced as a whole at the end of Load; the loader fills a new bundle rather than
        /// editing this one, so the game only sees a finished bundle.
        /// </summary>
        public ConfigBundle Current { get; private set; } = new ConfigBundle();
        /// <summary>
        /// Cleared at the start of every Load and refilled with one line per problem, each prefixed
        /// with the file it came from; SaveQuest returns its problems instead of adding them here.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();

        private FileSystemWatcher _watcher;
        /// <summary>
        /// Volatile because the watcher thread writes it while the game thread reads it in
        /// TickReload.
        /// </summary>
        private volatile bool _dirty;
        /// <summary>
        /// Time of the most recent file event; every new event moves it forward and pushes the
        /// reload back.
        /// </summary>
        private DateTime _dirtySince;

        public static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "SolnoNia");
        public static string NpcFolder => Path.Combine(Folder, "npcs");
        private static string SettingsFile => Path.Combine(Folder, "settings.yml");

        /// <summary>
        /// With camelCase naming, a C# member such as MapPin is read from the key mapPin, which is
        /// the spelling the validation messages use.
        /// </summary>
        private readonly IDeserializer _yaml = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()       // unknown fields don't break loading
            .Build();

        /// <summary>
        /// Uses the same naming convention as _yaml, so files written by SaveProfile and SaveQuest
        /// read back unchanged.
        /// </summary>
        private readonly ISerializer _yamlOut = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

        // Keep-last-good versions, per thing, so one bad number in one NPC file can't undo
        // everyone else's editing.
        private ServerSettings _lastGoodSettings = new ServerSettings();
        /// <summary>
        /// Keyed by file name, not by id, so a file keeps its fallback even if its id was edited or
        /// is broken.
        /// </summary>
        private readonly Dictionary<string, NpcProfile> _lastGoodProfiles =
            new Dictionary<string, NpcProfile>(StringComparer.OrdinalIgnoreCase);

        // Map id -> file per folder so a save writes back to the file the entry came from.
        private readonly Dictionary<string, string> _profileFiles =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Quest fallbacks, also keyed by file name within quests/.
        /// </summary>
        private readonly Dictionary<string, QuestDef> _lastGoodQuests =
            new Dictionary<string, QuestDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The list-based kinds keep one whole list each, replaced only when every file of that
        /// kind loads.
        /// </summary>
        private List<BuffDef> _lastGoodBuffs = new List<BuffDef>();
        private List<FactionDef> _lastGoodFactions = new List<FactionDef>();
        private List<TerritoryDef> _lastGoodTerritories = new List<TerritoryDef>();
        /// <summary>
        /// Unlike _profileFiles, this map is cleared and rebuilt on each LoadQuests, so quests
        /// whose files are gone drop out of it.
        /// </summary>
        private readonly Dictionary<string, string> _questFiles =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string QuestFolder => Path.Combine(Folder, "quests");

        /// <summary>
        /// The order matters here. The npcs folder must exist before Load, because
        /// Directory.GetFiles throws on a missing folder. The watcher is created after the first
        /// Load, so files written by WriteIfMissing don't queue a reload.
        /// </summary>
        public void Start()
        {
            Directory.CreateDirectory(NpcFolder);
            DefaultContent.WriteIfMissing(Folder);
            Load();

            // The constructor's *.yml filter and the added *.md filter both apply. Subdirectories
            // are included, so edits in npcs/, quests/, info/ and the extra
            // buffs/factions/territories folders all count.
            _watcher = new FileSystemWatcher(Folder, "*.yml") { IncludeSubdirectories = true };
            _watcher.Filters.Add("*.md");   // info pages
            _watcher.Changed += OnFileEvent;
            _watcher.Created += OnFileEvent;
            _watcher.Deleted += OnFileEvent;
            _watcher.Renamed += OnFileEvent;
            _watcher.EnableRaisingEvents = true;
        }

        public void Stop()
        {
            // Returns early when Start never ran or Stop was already called.
            if (_watcher == null) return;
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _watcher = null;
        }

        /// <summary>
        /// Runs on the watcher's thread for every kind of event, so it only records the time and
        /// the flag; loading happens later on the game thread.
        /// </summary>
        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            _dirtySince = DateTime.UtcNow;
            _dirty = true;
        }

        // call from the game thread; returns true if a reload actually happened
        public bool TickReload()
        {
            // Example: events at 0.0s and 0.4s set _dirtySince to 0.4s. A tick at 1.2s sees 0.8s
            // and waits; a tick at 1.5s sees 1.1s and reloads once for both events.
            if (!_dirty || (DateTime.UtcNow - _dirtySince).TotalSeconds < 1.0) return false;  // debounce: editors often write twice
            _dirty = false;
            Load();
            return true;
        }

        /// <summary>
        /// The recorded file is reused only when overwrite is true and the id was seen by a
        /// previous Load; otherwise it writes npcs/&lt;id&gt;.yml. Example: id smith loaded from
        /// blacksmith.yml goes to blacksmith.yml with overwrite, and to smith.yml without it. The
        /// return value is the path relative to the config folder.
        /// </summary>
        public string SaveProfile(NpcProfile profile, bool overwrite = false)
        {
            string path = _profileFiles.TryGetValue(profile.Id, out string existing) && overwrite
                ? existing
                : Path.Combine(NpcFolder, profile.Id + ".yml");
            // The leading # line is a YAML comment, so the deserializer ignores it on the next
            // load.
            File.WriteAllText(path,
                "# Saved from in-game. Edit freely; the file reloads on save.\n" +
                _yamlOut.Serialize(profile));
            _dirty = false;
            return "npcs/" + Path.GetFileName(path);
        }

        /// <summary>
        /// Settings are loaded first and NPC profiles next, because later steps validate against
        /// what is already in the bundle.
        /// </summary>
        public void Load()
        {
            Errors.Clear();
            var bundle = new ConfigBundle { Settings = LoadSettings() };
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Files are sorted so the result doesn't depend on directory order: when two files
            // share an id, the one earlier in this order keeps it.
            foreach (string file in Directory.GetFiles(NpcFolder, "*.yml").OrderBy(f => f))
            {
                string name = Path.GetFileName(file);
                NpcProfile p;
                try
                {
                    // An empty file deserializes to null and becomes a default profile, which must
                    // then pass the same defaults and validation as any other.
                    p = _yaml.Deserialize<NpcProfile>(File.ReadAllText(file)) ?? new NpcProfile();
                    p.FillDefaults();
                    var problems = Validate(p);
                    // Throwing sends validation failures through the same catch and fallback path
                    // as YAML parse errors.
                    if (problems.Count > 0) throw new InvalidDataException(string.Join("; ", problems));
                    // Stored only after validation passes, so the fallback is always a version
                    // that was fully accepted.
                    _lastGoodProfiles[name] = p;
                }
                catch (Exception e)
                {
                    Errors.Add($"npcs/{name}: {Short(e)}");
                    // A file that has never loaded cleanly has no fallback and is left out of the
                    // bundle entirely.
                    if (!_lastGoodProfiles.TryGetValue(name, out p)) continue;
                    Errors.Add($"npcs/{name}: keeping the last version that loaded");
                }

                // The duplicate check also applies to fallback versions, so a broken file whose
                // old version shares an id with an earlier file is skipped too.
                if (!seenIds.Add(p.Id)) { Errors.Add($"npcs/{name}: id '{p.Id}' is already used by another file, skipped"); continue; }
                _profileFiles[p.Id] = file;
                bundle.Profiles.Add(p);
            }

            // Quests must come after profiles, because ValidateQuest checks giver and turnIn
            // against this bundle. Factions come after buffs so their buff warning can see
            // bundle.Buffs.
            LoadQuests(bundle);
            LoadBuffs(bundle);
            LoadInfoPages(bundle);
            LoadFactions(bundle);
            LoadTerritories(bundle);

            // drop last-good entries for files that no longer exist
            var existing = new HashSet<string>(Directory.GetFiles(NpcFolder, "*.yml").Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            // ToList takes a copy of the keys first, because removing from a Dictionary while
            // enumerating its Keys throws.
            foreach (string k in _lastGoodProfiles.Keys.Where(k => !existing.Contains(k)).ToList())
                _lastGoodProfiles.Remove(k);

            // Swapped in only after every part has loaded or fallen back.
            Current = bundle;
            Log.Info($"Loaded {bundle.Profiles.Count} NPC profiles from {Folder}");
            foreach (var err in Errors) Log.Warn(err);
        }

        private void LoadQuests(ConfigBundle bundle)
        {
            // Created on demand, because GetFiles throws on a missing folder.
            Directory.CreateDirectory(QuestFolder);
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Materialized once, so the pruning at the end uses the same file snapshot as the
            // loop.
            var files = Directory.GetFiles(QuestFolder, "*.yml").OrderBy(f => f).ToList();
            _questFiles.Clear();
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                QuestDef q;
                try
                {
                    q = _yaml.Deserialize<QuestDef>(File.ReadAllText(file)) ?? new QuestDef();
                    q.FillDefaults();
                    // Validated against the bundle being built, so a quest naming an NPC whose
                    // file failed with no fallback is rejected as well.
                    var problems = ValidateQuest(q, bundle);
                    if (problems.Count > 0) throw new InvalidDataException(string.Join("; ", problems));
                    _lastGoodQuests[name] = q;
                }
                catch (Exception e)
                {
                    Errors.Add($"quests/{name}: {Short(e)}");
                    // Same fallback rule as profiles: no earlier clean version means the quest is
                    // skipped.
                    if (!_lastGoodQuests.TryGetValue(name, out q)) continue;
                    Errors.Add($"quests/{name}: keeping the last version that loaded");
                }

                if (!seenIds.Add(q.Id)) { Errors.Add($"quests/{name}: id '{q.Id}' is already used by another file, skipped"); continue; }
                _questFiles[q.Id] = file;
                bundle.Quests.Add(q);
            }

            // Drops fallbacks for quest files that were not in this load's snapshot.
            var existing = new HashSet<string>(files.Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            foreach (string k in _lastGoodQuests.Keys.Where(k => !existing.Contains(k)).ToList())
                _lastGoodQuests.Remove(k);
        }

        // buffs loaded alongside config: covered by the same hot-reload as settings.
        private void LoadBuffs(ConfigBundle bundle)
        {
            string file = Path.Combine(Folder, "buffs.yml");
            try
            {
                var list = new List<BuffDef>();
                // Files are read lazily as ListFiles yields them, so a parse error in any one file
                // abandons the whole set.
                foreach (string f in ListFiles(file, "buffs"))
                    list.AddRange(_yaml.Deserialize<List<BuffDef>>(File.ReadAllText(f)) ?? new List<BuffDef>());
                foreach (var b in list)
                {
                    // One entry without an id rejects every buff from every file, and the previous
                    // list stays in use.
                    if (string.IsNullOrWhiteSpace(b.Id)) throw new InvalidDataException("a buff is missing its 'id'");
                    b.Id = b.Id.Trim();
                    // A buff without a display name shows its trimmed id.
                    b.Name = string.IsNullOrWhiteSpace(b.Name) ? b.Id : b.Name;
                }
                _lastGoodBuffs = list;
            }
            catch (Exception e)
            {
                Errors.Add($"buffs.yml: {Short(e)}");
                Errors.Add("buffs.yml: keeping the last version that loaded");
            }
            // Assigned even after a failure. Before the first clean load this is the empty list
            // the field starts with.
            bundle.Buffs = _lastGoodBuffs;
        }

        private void LoadFactions(ConfigBundle bundle)
        {
            string file = Path.Combine(Folder, "factions.yml");
            try
            {
                var list = new List<FactionDef>();
                foreach (string f in ListFiles(file, "factions"))
                    list.AddRange(_yaml.Deserialize<List<FactionDef>>(File.ReadAllText(f)) ?? new List<FactionDef>());
                foreach (var fd in list)
                {
                    if (string.IsNullOrWhiteSpace(fd.Id)) throw new InvalidDataException("a faction is missing its 'id'");
                    // A faction buff not found in bundle.Buffs is only a warning: the faction
                    // still loads and the error line explains why.
                    fd.Id = fd.Id.Trim(); fd.FillDefaults();
                    // warn about a buff that isn't in buffs.yml
                    if (!string.IsNullOrEmpty(fd.Buff) && bundle.GetBuff(fd.Buff) == null)
                        Errors.Add($"factions.yml: faction '{fd.Id}' buff '{fd.Buff}' is not in buffs.yml (a vanilla effect name still works)");
                }
                _lastGoodFactions = list;
            }
            catch (Exception e) { Errors.Add($"factions.yml: {Short(e)}"); Errors.Add("factions.yml: keeping the last version that loaded"); }
            bundle.Factions = _lastGoodFactions;
        }

        private void LoadTerritories(ConfigBundle bundle)
        {
            string file = Path.Combine(Folder, "territories.yml");
            try
            {
                var list = new List<TerritoryDef>();
                foreach (string f in ListFiles(file, "territories"))
                    list.AddRange(_yaml.Deserialize<List<TerritoryDef>>(File.ReadAllText(f)) ?? new List<TerritoryDef>());
                foreach (var z in list)
                {
                    if (string.IsNullOrWhiteSpace(z.Id)) throw new InvalidDataException("a zone is missing its 'id'");
                    z.Id = z.Id.Trim(); z.FillDefaults();
                    // The shape is checked after FillDefaults, and the comparison is exact, so
                    // Circle or RECT rejects the whole territory set.
                    if (z.Shape != "circle" && z.Shape != "rect") throw new InvalidDataException($"zone '{z.Id}' shape must be circle or rect");
                }
                _lastGoodTerritories = list;
            }
            catch (Exception e) { Errors.Add($"territories.yml: {Short(e)}"); Errors.Add("territories.yml: keeping the last version that loaded"); }
            bundle.Territories = _lastGoodTerritories;
        }

        // the main file first, then every *.yml in the matching subfolder
        private static IEnumerable<string> ListFiles(string mainFile, string subfolder)
        {
            // A missing main file or subfolder is simply skipped, so a kind with no files yields
            // an empty list rather than an error.
            if (File.Exists(mainFile)) yield return mainFile;
            string dir = Path.Combine(Folder, subfolder);
            if (Directory.Exists(dir)) foreach (string f in Directory.GetFiles(dir, "*.yml").OrderBy(x => x)) yield return f;
        }

        // info-page bodies keyed by file name without extension
        private void LoadInfoPages(ConfigBundle bundle)
        {
            // Info pages have no fallback: a page that can't be read is just missing from this
            // bundle, and the rest still load.
            string dir = Path.Combine(Folder, "info");
            Directory.CreateDirectory(dir);
            foreach (string f in Directory.GetFiles(dir, "*.md"))
            {
                // Keyed by file name without extension, so rules.md becomes the page rules.
                try { bundle.InfoPages[Path.GetFileNameWithoutExtension(f)] = File.ReadAllText(f); }
                catch (Exception e) { Errors.Add($"info/{Path.GetFileName(f)}: {Short(e)}"); }
            }
        }

        // ---- editing (called from game thread only) ----

        public List<string> SaveQuest(QuestDef q)
        {
            // Defaults are filled before validation, so the same checks apply as when the file is
            // loaded.
            q.FillDefaults();
            // Actions from the client arrive as JSON tokens; read them back as the YAML files hold them.
            q.Events = _yaml.Deserialize<Dictionary<string, List<Dictionary<string, object>>>>(Newtonsoft.Json.JsonConvert.SerializeObject(q.Events));
            // Validated against the live bundle, so giver and turnIn must name profiles that are
            // already loaded. An empty list means the save went through.
            var problems = ValidateQuest(q, Current);
            if (problems.Count > 0) return problems;
            Directory.CreateDirectory(QuestFolder);
            // When the id isn't mapped, TryGetValue leaves existing null, which the following
            // guard relies on to spot a new quest whose default file name is taken.
            string path = _questFiles.TryGetValue(q.Id, out string existing) ? existing : Path.Combine(QuestFolder, q.Id + ".yml");
            // A file whose id was changed by hand holds another quest now: never write over it.
            if (existing == null && _questFiles.ContainsValue(path)) { problems.Add($"quests/{Path.GetFileName(path)} holds another quest; give this one another id"); return problems; }
            File.WriteAllText(path, "# Saved from the in-game Quest Designer. Edit freely; the file reloads on save.\n" + _yamlOut.Serialize(q));
            _dirty = false;
            return problems;
        }

        public bool DeleteQuest(string id)
        {
            if (!_questFiles.TryGetValue(id, out string path) || !File.Exists(path)) return false;
            string folder = Path.Combine(QuestFolder, "_deleted");
            Directory.CreateDirectory(folder);
            // The file moves rather than being deleted, with a UTC timestamp added to its name,
            // for example hunt.yml becomes _deleted/hunt.<yyyyMMddHHmmss>.yml. LoadQuests doesn't
            // search subfolders, so it is not loaded again.
            File.Move(path, Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(path)}.{DateTime.UtcNow:yyyyMMddHHmmss}.yml"));
            // Both records are dropped right away instead of waiting for the next Load to prune
            // them.
            _questFiles.Remove(id);
            _lastGoodQuests.Remove(Path.GetFileName(path));
            _dirty = false;
            return true;
        }

        // ---- loading ----

        private static List<string> ValidateQuest(QuestDef q, ConfigBundle bundle)
        {
            // Collects every problem instead of stopping at the first, so the editor or Errors can
            // show them all at once.
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(q.Id)) problems.Add("missing 'id'");
            if (q.Steps.Count == 0) problems.Add("needs at least one step");
            for (int i = 0; i < q.Steps.Count; i++)
            {
                var s = q.Steps[i];
                // Steps are numbered from 1 in messages, matching how they read in the file.
                if (!QuestStepTypes.All.Contains(s.Type)) problems.Add($"step #{i + 1} type '{s.Type}' must be one of: {string.Join(", ", QuestStepTypes.All)}");
                // Only gather and deliver steps need a target item; other step types may leave it
                // empty.
                if ((s.Type == "gather" || s.Type == "deliver") && string.IsNullOrEmpty(s.Target)) problems.Add($"step #{i + 1} needs a target item");
            }
            if (!QuestRepeat.All.Contains(q.Repeat)) problems.Add($"repeat '{q.Repeat}' must be one of: {string.Join(", ", QuestRepeat.All)}");
            // An empty giver or turnIn is allowed; only a named profile that doesn't exist is a
            // problem.
            if (!string.IsNullOrEmpty(q.Giver) && bundle.GetProfile(q.Giver) == null) problems.Add($"giver '{q.Giver}' is not a known NPC profile");
            if (!string.IsNullOrEmpty(q.TurnIn) && bundle.GetProfile(q.TurnIn) == null) problems.Add($"turnIn '{q.TurnIn}' is not a known NPC profile");
            return problems;
        }

        private ServerSettings LoadSettings()
        {
            // A missing settings.yml makes ReadAllText throw, so the first load then falls back to
            // a default ServerSettings and reports the error.
            try
            {
                var s = _yaml.Deserialize<ServerSettings>(File.ReadAllText(SettingsFile)) ?? new ServerSettings();
                // Every nested block and list is filled here, so code that reads settings can skip
                // null checks.
                s.Marketplace = s.Marketplace ?? new MarketplaceSettings();
                s.Bank = s.Bank ?? new BankSettings();
                s.Marketplace.BlockedItems = s.Marketplace.BlockedItems ?? new List<string>();
                s.Bank.VaultItems = s.Bank.VaultItems ?? new List<string>();
                s.Quests = s.Quests ?? new QuestSettings();
                s.Feedback = s.Feedback ?? new FeedbackSettings();
                // The default categories apply only when the key is absent; an explicit empty list
                // stays empty.
                s.Feedback.Categories = s.Feedback.Categories ?? new List<string> { "Bug", "Player report", "Idea" };
                s.Leaderboard = s.Leaderboard ?? new LeaderboardSettings();
                s.Leaderboard.Categories = s.Leaderboard.Categories ?? new List<string>();
                s.Leaderboard.WeeklyRewardCoins = s.Leaderboard.WeeklyRewardCoins ?? new List<int>();
                s.Transmog = s.Transmog ?? new TransmogSettings();
                s.Transmog.BlockedLooks = s.Transmog.BlockedLooks ?? new List<string>();
                s.Writs = s.Writs ?? new WritSettings();
                // A missing or empty boss list is replaced by WritSettings.Defaults().
                if (s.Writs.Bosses == null || s.Writs.Bosses.Count == 0) s.Writs.Bosses = WritSettings.Defaults();
                foreach (var w in s.Writs.Bosses)
                {
                    // The key is trimmed before the removal below, so a key of only spaces becomes
                    // empty and the entry is dropped.
                    w.Key = (w.Key ?? "").Trim(); w.Name = string.IsNullOrWhiteSpace(w.Name) ? w.Key : w.Name;
                    w.Prefab = w.Prefab ?? ""; w.Item = w.Item ?? "";
                }
                s.Writs.Bosses.RemoveAll(b => b.Key.Length == 0);
                if (string.IsNullOrEmpty(s.Currency)) s.Currency = "Coins";
                // The fallback is updated only after the whole block succeeds, and s is a fresh
                // object, so a failure leaves the previous settings untouched.
                _lastGoodSettings = s;
            }
            catch (Exception e)
            {
                Errors.Add($"settings.yml: {Short(e)}");
                Errors.Add("settings.yml: keeping the last version that loaded");
            }
            return _lastGoodSettings;
        }

        private static List<string> Validate(NpcProfile p)
        {
            // Like ValidateQuest, this reports every problem found, and Load joins them into one
            // InvalidDataException message.
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(p.Id)) problems.Add("missing 'id'");
            if (!NpcRoles.All.Contains(p.Role)) problems.Add($"role '{p.Role}' must be one of: {string.Join(", ", NpcRoles.All)}");
            if (!MapPinModes.All.Contains(p.Behaviour.MapPin)) problems.Add($"behaviour.mapPin '{p.Behaviour.MapPin}' must be one of: {string.Join(", ", MapPinModes.All)}");
            // Both ends are allowed: 0.5 and 3 pass, while 0.4 or 3.1 fail.
            if (p.Look.Scale < 0.5f || p.Look.Scale > 3f) problems.Add("look.scale must be between 0.5 and 3");
            for (int i = 0; i < p.Stock.Count; i++)
            {
                var t = p.Stock[i];
                if (string.IsNullOrWhiteSpace(t.Item)) problems.Add($"stock #{i + 1} has no item");
                // Amount must be at least 1, but a price of 0 passes; only negative sell or buy
                // prices are rejected.
                if (t.Amount < 1) problems.Add($"stock #{i + 1} amount must be 1 or more");
                if (t.Sell < 0 || t.Buy < 0) problems.Add($"stock #{i + 1} prices can't be negative");
            }
            for (int i = 0; i < p.Destinations.Count; i++)
                if (string.IsNullOrWhiteSpace(p.Destinations[i].Name)) problems.Add($"destination #{i + 1} has no name");
            for (int i = 0; i < p.Buffs.Count; i++)
                if (string.IsNullOrWhiteSpace(p.Buffs[i].Buff)) problems.Add($"buffs #{i + 1} has no buff id");
            for (int i = 0; i < p.Gambler.Loot.Count; i++)
                if (string.IsNullOrWhiteSpace(p.Gambler.Loot[i].Item)) problems.Add($"gambler loot #{i + 1} has no item");
            return problems;
        }

        /// <summary>
        /// Adds the inner exception's message in parentheses and turns line breaks into spaces, so
        /// each entry in Errors stays on one log line.
        /// </summary>
        private static string Short(Exception e) => (e.InnerException != null ? $"{e.Message} ({e.InnerException.Message})" : e.Message)
            .Replace('\n', ' ').Replace('\r', ' ');
    }
}
