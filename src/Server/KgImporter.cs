/*
 * Converts a folder of .cfg section files and one YAML faction file into YAML and Markdown files
 * under the server config folder. Run uses the Configs subfolder when there is one, then calls one
 * importer per source kind inside Try, so an exception in one kind is recorded and the others
 * still run. Each importer parses files with Sections, Csv, Parts and the number helpers, builds
 * shared model objects, and hands them to Write or WriteText, which never overwrite an existing
 * file. Every importer adds to the shared _written list, _skipped count and _report notes. Run
 * turns these into the returned summary and a saved report file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SolnoNia.Shared;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace SolnoNia.Server
{
    /// <summary>
    /// Reads a KG Marketplace config folder and writes SolnoNia YAML: NPC profiles, quests, buffs,
    /// factions, zones and dialogues.
    /// </summary>
    internal class KgImporter
    {
        /// <summary>
        /// One parsed "item, quantity, level" group from Parts; Qty and Level start at 1 when the
        /// text gives none.
        /// </summary>
        private struct Part { public string Item; public int Qty; public int Level; }

        /// <summary>
        /// Source folder as given; Run checks that it exists before reading anything.
        /// </summary>
        private readonly string _src;
        /// <summary>
        /// Destination root, taken from ConfigLoader.Folder at construction; every relative output
        /// path is combined with it.
        /// </summary>
        private readonly string _dst;
        /// <summary>
        /// Counts output files left alone because they already existed, from both Write and
        /// WriteText.
        /// </summary>
        private int _skipped;
        /// <summary>
        /// Readable notes on anything dropped, changed or needing a manual edit; Run prints them
        /// under "Needs a look".
        /// </summary>
        private readonly List<string> _report = new List<string>();
        /// <summary>
        /// Relative paths of the files actually created, in creation order.
        /// </summary>
        private readonly List<string> _written = new List<string>();

        /// <summary>
        /// One serializer shared by every Write call, so all YAML keys come out camelCase; for
        /// example, a CooldownHours property becomes cooldownHours.
        /// </summary>
        private readonly ISerializer _yaml = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance).Build();

        /// <summary>
        /// Only stores paths; no file is touched until Run.
        /// </summary>
        public KgImporter(string sourceFolder) { _src = sourceFolder; _dst = ConfigLoader.Folder; }

        public string Run()
        {
            // A missing source folder returns early with a message, and no report file is written.
            if (!Directory.Exists(_src)) return "Folder not found: " + _src;
            // Accepts either the folder that holds Configs or the Configs folder itself.
            var configs = Directory.Exists(Path.Combine(_src, "Configs")) ? Path.Combine(_src, "Configs") : _src;

            // Each Try is independent. A folder or file that doesn't exist yields nothing rather
            // than an error, since CfgFiles returns an empty sequence and Factions returns early.
            Try("Traders", () => Traders(Path.Combine(configs, "Traders")));
            Try("Teleporters", () => Teleporters(Path.Combine(configs, "Teleporters")));
            Try("Bankers", () => Bankers(Path.Combine(configs, "Bankers")));
            Try("Buffers", () => Buffers(Path.Combine(configs, "Buffers"), Path.Combine(configs, "BufferProfiles")));
            Try("Gamblers", () => Gamblers(Path.Combine(configs, "Gamblers")));
            // Quests also takes the profile folder because quest givers are read from the profiles
            // before the quest database.
            Try("Quests", () => Quests(Path.Combine(configs, "Quests"), Path.Combine(configs, "QuestProfiles")));
            Try("ServerInfos", () => Infos(Path.Combine(configs, "ServerInfos")));
            Try("Territories", () => Territories(Path.Combine(configs, "Territories")));
            Try("Factions", () => Factions(Path.Combine(configs, "Factions.yml")));
            Try("Dialogues", () => Dialogues(Path.Combine(configs, "Dialogues")));

            // Fixed note listing source content that has no importer here.
            Note("Not imported: Transmog profiles (our transmog needs no profiles), Leaderboard achievements,"
               + " PlayerTags, DistancedUI, KG_Chat, saved player data.");

            var sb = new StringBuilder();
            sb.AppendLine("KG import from " + _src);
            // For example, 7 new files and 2 existing ones give "Wrote 7 files, skipped 2 that
            // already existed."
            sb.AppendLine($"Wrote {_written.Count} files, skipped {_skipped} that already existed.");
            foreach (var w in _written) sb.AppendLine("  + " + w);
            if (_report.Count > 0) { sb.AppendLine("Needs a look:"); foreach (var r in _report) sb.AppendLine("  - " + r); }
            var text = sb.ToString();
            // Unlike the imported files, the report is overwritten on each run. If it can't be
            // saved, the failure is only logged and the text is still returned.
            try { Directory.CreateDirectory(Path.Combine(_dst, "data")); File.WriteAllText(Path.Combine(_dst, "data", "import-report.txt"), text); }
            catch (Exception e) { Log.Warn("Couldn't write import report: " + e.Message); }
            return text;
        }

        /// <summary>
        /// Catches any exception from one importer and records it as "&lt;what&gt;: import failed:
        /// &lt;message&gt;" so later importers still run; files written before the exception stay
        /// written.
        /// </summary>
        private void Try(string what, Action a) { try { a(); } catch (Exception e) { Note($"{what}: import failed: {e.Message}"); } }
        private void Note(string s) => _report.Add(s);

        /// <summary>
        /// Lowercases and trims, replaces each run of characters outside a-z, 0-9, underscore and
        /// hyphen with one underscore, then trims underscores from both ends: " Iron Sword! "
        /// becomes "iron_sword", and null gives "". Different names can slug to the same id, and
        /// then Write keeps only the first file.
        /// </summary>
        private static string Slug(string s) => Regex.Replace((s ?? "").Trim().ToLowerInvariant(), "[^a-z0-9_-]+", "_").Trim('_');

        /// <summary>
        /// Finds .cfg files in all subfolders, sorted by full path so the import order, and which
        /// duplicate wins, stays stable; a missing folder gives an empty sequence.
        /// </summary>
        private static IEnumerable<string> CfgFiles(string folder) =>
            Directory.Exists(folder) ? Directory.GetFiles(folder, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f) : Enumerable.Empty<string>();

        /// <summary>Sections with their lines; keepPreamble gives the lines before the first section a key of ""</summary>
        private static List<KeyValuePair<string, List<string>>> Sections(string file, bool keepPreamble = false)
        {
            // Each entry pairs a section name, with brackets and surrounding spaces removed, with
            // its body lines in file order; duplicate section names give separate entries.
            var result = new List<KeyValuePair<string, List<string>>>();
            // While current is null, the null-conditional add below discards lines that come
            // before the first header.
            var current = keepPreamble ? new List<string>() : null;
            if (keepPreamble) result.Add(new KeyValuePair<string, List<string>>("", current));
            foreach (var raw in File.ReadAllLines(file))
            {
                var line = raw.Trim();
                // Blank lines and lines starting with # or // never reach any section body, so a
                // value line can't start with those.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//")) continue;
                // A header is any trimmed line wrapped in square brackets; for example,
                // "[Blacksmith]" opens section "Blacksmith".
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new List<string>();
                    result.Add(new KeyValuePair<string, List<string>>(line.Substring(1, line.Length - 2).Trim(), current));
                }
                else current?.Add(line);
            }
            return result;
        }

        /// <summary>
        /// Splits on commas, trims, and drops empty tokens, so "Wood, ,5," gives ["Wood","5"];
        /// quoted text that contains commas is still split.
        /// </summary>
        private static string[] Csv(string line) => line.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();

        /// <summary>
        /// Invariant culture, so "1.5" parses the same under every machine locale.
        /// </summary>
        private static bool IsNum(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        /// <summary>
        /// Returns d when parsing fails, including for null, which lets callers pass
        /// ElementAtOrDefault results straight in.
        /// </summary>
        private static float Num(string s, float d = 0f) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;
        /// <summary>
        /// Rounds with Math.Round, whose default sends halves to the even number: "2.5" gives 2,
        /// "3.5" gives 4, and unparseable text gives d.
        /// </summary>
        private static int Int(string s, int d = 0) => (int)Math.Round(Num(s, d));
        /// <summary>
        /// Turns "min-max" into the rounded midpoint; anything else is read as a plain number, with
        /// 1 as the default.
        /// </summary>
        private static int Range(string s)
        {
            var m = Regex.Match(s, @"^(\d+)\s*-\s*(\d+)$");
            if (!m.Success) return Int(s, 1);
            // "2-4" gives 3. "1-2" gives 1.5, which rounds to 2, and "2-3" gives 2.5, which also
            // rounds to 2, because halves round to even.
            return (int)Math.Round((Int(m.Groups[1].Value) + Int(m.Groups[2].Value)) / 2.0);
        }

        /// <summary>
        /// Serializes model under a two-line comment header. When the target already exists, it
        /// counts a skip and returns false, so hand edits to files from an earlier import survive a
        /// re-import.
        /// </summary>
        private bool Write(string relative, object model, string header)
        {
            var path = Path.Combine(_dst, relative);
            // Creates subfolders such as npcs/ or quests/ on demand, before the existence check.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path)) { _skipped++; return false; }
            File.WriteAllText(path, $"# {header}\n# Imported from KG Marketplace config on {DateTime.Now:yyyy-MM-dd}. Edit freely.\n" + _yaml.Serialize(model));
            _written.Add(relative);
            return true;
        }

        /// <summary>
        /// Same no-overwrite rule as Write, but for raw text with no header and no serialization.
        /// </summary>
        private void WriteText(string relative, string text)
        {
            var path = Path.Combine(_dst, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path)) { _skipped++; return; }
            File.WriteAllText(path, text);
            _written.Add(relative);
        }

        /// <summary>
        /// Builds a base NPC profile with id "kg_" plus the slug, the given role and display name,
        /// a fixed model and an empty greeting, then calls FillDefaults before the caller adds
        /// role-specific data.
        /// </summary>
        private NpcProfile Profile(string id, string role, string name)
        {
            var p = new NpcProfile { Id = "kg_" + Slug(id), Name = name, Role = role, Model = "Haldor", Greeting = "" };
            p.FillDefaults();
            return p;
        }

        /// <summary>"Item, qty, level" pairs separated by commas; 'Currency' or a number may stand for money</summary>
        private static List<Part> Parts(string text)
        {
            var toks = Csv(text);
            var list = new List<Part>();
            var i = 0;
            while (i < toks.Length)
            {
                // A leading or leftover number has no item to belong to, so it is dropped.
                if (IsNum(toks[i])) { i++; continue; }
                var p = new Part { Item = toks[i], Qty = 1, Level = 1 };
                i++;
                if (i < toks.Length && IsNum(toks[i])) { p.Qty = Int(toks[i]); i++; }
                // In "Sword, 1, 3, 4" the 3 is followed by a number, so Sword keeps level 1; the
                // check above then skips 3 and 4.
                if (i < toks.Length && IsNum(toks[i]) && (i + 1 >= toks.Length || !IsNum(toks[i + 1]))) { p.Level = Int(toks[i]); i++; }
                list.Add(p);
            }
            return list;
        }

        // ---------------- Traders ----------------

        private void Traders(string folder)
        {
            // Each section of each trader file becomes one trader profile, and each body line is
            // one trade. A trade is written either as "left = right" or as two parts in a row;
            // only trades that have the configured currency alone on one side are kept.
            var currency = ServerHost.Settings.Currency;
            foreach (var file in CfgFiles(folder))
            {
                foreach (var sec in Sections(file))
                {
                    var p = Profile(sec.Key, "trader", sec.Key);
                    foreach (var body in sec.Value)
                    {
                        List<Part> give, take;
                        // With "=", everything left of the first = is the give side and the rest
                        // is the take side; for example, "Coins, 100 = Sword, 1" gives give
                        // [Coins×100] and take [Sword×1].
                        if (body.Contains("="))
                        {
                            var h = body.Split(new[] { '=' }, 2);
                            give = Parts(h[0]); take = Parts(h[1]);
                        }
                        else
                        {
                            // Without "=", only the first two parts found become the two sides,
                            // and any further parts are ignored.
                            var both = Parts(body);
                            if (both.Count < 2) { Note($"Trader {sec.Key}: couldn't read '{body}'"); continue; }
                            give = new List<Part> { both[0] }; take = new List<Part> { both[1] };
                        }
                        // His money on one side: that is what he is selling or buying.
                        if (give.Count == 1 && take.Count == 1 && give[0].Item.Equals(currency, StringComparison.OrdinalIgnoreCase))
                        {
                            // With currency on the give side, the other item goes into stock with
                            // the currency quantity as its Sell price, so "Coins, 100 = Sword, 1"
                            // becomes Sword, amount 1, sell 100. The currency match ignores case.
                            p.Stock.Add(new TradeEntry { Item = take[0].Item, Amount = take[0].Qty, Sell = give[0].Qty });
                            // A quality above 1 is not stored, only reported.
                            if (take[0].Level > 1) Note($"Trader {sec.Key}: {take[0].Item} was sold at quality {take[0].Level}; we sell quality 1.");
                            continue;
                        }
                        if (take.Count == 1 && give.Count == 1 && take[0].Item.Equals(currency, StringComparison.OrdinalIgnoreCase))
                        {
                            // Currency on the take side makes a Buy entry; for example, "Wood, 10
                            // = Coins, 5" becomes Wood, amount 10, buy 5.
                            p.Stock.Add(new TradeEntry { Item = give[0].Item, Amount = give[0].Qty, Buy = take[0].Qty });
                            continue;
                        }
                        // Item-for-item trades and sides with more than one part end up here.
                        Note($"Trader {sec.Key}: barter line '{body}' not carried over (our traders deal in {currency}).");
                    }
                    // A section with no usable trades writes no file.
                    if (p.Stock.Count > 0) Write("npcs/" + p.Id + ".yml", p, $"Trader profile '{sec.Key}' from {Path.GetFileName(file)}");
                }
            }
        }

        // ---------------- Teleporters ----------------

        private void Teleporters(string folder)
        {
            // Each body line "name, x, y, z" becomes one destination. A line with fewer than four
            // tokens is reported and skipped, and tokens after z are ignored.
            foreach (var file in CfgFiles(folder))
            {
                foreach (var sec in Sections(file))
                {
                    var p = Profile(sec.Key, "teleporter", sec.Key);
                    foreach (var body in sec.Value)
                    {
                        var parts = Csv(body);
                        if (parts.Length < 4) { Note($"Teleporter {sec.Key}: couldn't read '{body}'"); continue; }
                        // Strips anything between angle brackets, so "<color=red>Home</color>"
                        // becomes "Home".
                        var name = Regex.Replace(parts[0], "<[^>]+>", "").Trim(); // colour tags
                        // Unparseable coordinates become 0 instead of failing the line.
                        p.Destinations.Add(new Destination { Name = name, X = Num(parts[1]), Y = Num(parts[2]), Z = Num(parts[3]) });
                    }
                    if (p.Destinations.Count > 0) Write("npcs/" + p.Id + ".yml", p, $"Teleporter profile '{sec.Key}' from {Path.GetFileName(file)}");
                }
            }
        }

        // ---------------- Bankers ----------------

        private void Bankers(string folder)
        {
            // Item names from every banker section in every file, gathered without regard to case;
            // the first spelling seen is kept.
            var have = new List<string>();
            foreach (var file in CfgFiles(folder))
            {
                foreach (var sec in Sections(file))
                {
                    var p = Profile(sec.Key, "banker", sec.Key);
                    // Banker profiles carry no role data and are written before their lines are
                    // read, so even a section with no body lines produces a file.
                    Write("npcs/" + p.Id + ".yml", p, $"Banker profile '{sec.Key}' from {Path.GetFileName(file)}");
                    foreach (var body in sec.Value)
                        foreach (var item in Csv(body))
                            if (!have.Contains(item, StringComparer.OrdinalIgnoreCase)) have.Add(item);
                }
            }
            var currency = ServerHost.Settings.Currency;
            // The configured currency is left out of the note, and every other item is listed
            // once.
            var extra = have.Where(i => !i.Equals(currency, StringComparison.OrdinalIgnoreCase)).ToList();
            if (extra.Count > 0) Note("Bankers: our bank is one shared vault. Add these to bank.vaultItems in settings.yml: " + string.Join(", ", extra));
        }

        // ---------------- Buffers ----------------

        private void Buffers(string dbFolder, string profileFolder)
        {
            // Works in two passes: the buff database first fills buffs and a price table keyed by
            // section name, then buffer profiles look up each name they list in that table. A
            // database section needs at least five lines: name, duration, icon, "currency, price"
            // and the modifier list; lines after the fifth are ignored.
            var buffs = new List<BuffDef>();
            // Keys ignore case, so profiles may spell buff names with different case than the
            // database.
            var prices = new Dictionary<string, (int price, float seconds)>(StringComparer.OrdinalIgnoreCase);
            var currency = ServerHost.Settings.Currency;
            foreach (var file in CfgFiles(dbFolder))
            {
                foreach (var sec in Sections(file))
                {
                    var lines = sec.Value;
                    if (lines.Count < 5) { Note($"Buff {sec.Key}: too few lines"); continue; }
                    var buff = new BuffDef { Id = "kg_" + Slug(sec.Key), Name = lines[0], Icon = lines[2] };
                    var currencyParts = Csv(lines[3]);
                    // The price is kept only when the first token equals the configured currency:
                    // with Coins as the currency, "Coins, 50" gives 50, and any other currency
                    // gives 0.
                    var price = currencyParts.Length >= 2 && currencyParts[0].Equals(currency, StringComparison.OrdinalIgnoreCase) ? Int(currencyParts[1]) : 0;
                    // Reports the original pair whenever the result is 0 and a price pair was
                    // present.
                    if (price == 0 && currencyParts.Length >= 2) Note($"Buff {sec.Key}: price was {currencyParts[1]} {currencyParts[0]}; set to free (our buffer takes {currency}).");
                    foreach (var mod in lines[4].Split(','))
                    {
                        // A piece without exactly one "=" is skipped without a note.
                        var kv = mod.Split('=');
                        if (kv.Length != 2) continue;
                        var key = kv[0].Trim().ToLowerInvariant();
                        // An unparseable value counts as 1, which means no change for the
                        // multiplier keys below.
                        var v = Num(kv[1], 1f);
                        switch (key)
                        {
                            // Source values are multipliers, and the stored value is their
                            // difference from 1, so 1.2 becomes 0.2 and 0.8 becomes -0.2.
                            case "modifyspeed": buff.Speed = v - 1f; break;
                            case "modifyhealthregen": buff.HealthRegen = v - 1f; break;
                            case "modifystaminaregen": buff.StaminaRegen = v - 1f; break;
                            // Values above 10 are kept as a flat amount. Smaller ones are treated
                            // as multipliers, and their difference from 1 is scaled by 300, so 1.5
                            // becomes 150 while 50 stays 50.
                            case "modifymaxcarryweight": buff.CarryWeight = v > 10 ? v : (v - 1f) * 300f; break;
                            case "runstaminadrain": buff.RunStaminaDrain = v - 1f; break;
                            default: Note($"Buff {sec.Key}: modifier '{kv[0].Trim()}' has no equivalent and was dropped."); break;
                        }
                    }
                    buffs.Add(buff);
                    // The duration comes from the second line in seconds, defaulting to 600 when
                    // unreadable and never going below 10. A later section with the same name
                    // replaces the earlier price entry.
                    prices[sec.Key] = (price, Math.Max(10f, Num(lines[1], 600f)));
                }
            }
            // Buffs from every database file go into one file; if that file already exists, none
            // of them are written.
            if (buffs.Count > 0) Write("buffs/kg_imported.yml", buffs, "Buffs from KG's Buffers database");

            foreach (var file in CfgFiles(profileFolder))
            {
                foreach (var sec in Sections(file))
                {
                    var p = Profile(sec.Key, "buffer", sec.Key);
                    // Every comma-separated token on every body line is a buff name.
                    foreach (var name in sec.Value.SelectMany(Csv))
                    {
                        if (!prices.TryGetValue(name, out var b)) { Note($"Buffer profile {sec.Key}: buff '{name}' not found in the database."); continue; }
                        // The offer id is rebuilt with the same "kg_" plus Slug rule used for
                        // BuffDef.Id, so it matches the imported buff.
                        p.Buffs.Add(new BuffOffer { Buff = "kg_" + Slug(name), Price = b.price, Seconds = b.seconds });
                    }
                    if (p.Buffs.Count > 0) Write("npcs/" + p.Id + ".yml", p, $"Buffer profile '{sec.Key}' from {Path.GetFileName(file)}");
                }
            }
        }

        // ---------------- Gamblers ----------------

        private void Gamblers(string folder)
        {
            // A section key may be "Name=count"; only the part before = names the profile. The
            // body tokens are read as currency, price, then pairs of item and amount.
            var currency = ServerHost.Settings.Currency;
            foreach (var file in CfgFiles(folder))
            {
                foreach (var sec in Sections(file))
                {
                    var id = sec.Key.Split('=')[0].Trim();
                    var p = Profile(id, "gambler", id);
                    // Tokens from all body lines are joined, so the layout may span several lines.
                    var toks = sec.Value.SelectMany(Csv).ToArray();
                    if (toks.Length < 4) { Note($"Gambler {id}: couldn't read its line"); continue; }
                    // A different currency is reported, and its number is reused as the price in
                    // the configured currency.
                    if (!toks[0].Equals(currency, StringComparison.OrdinalIgnoreCase))
                        Note($"Gambler {id}: rolls cost {toks[1]} {toks[0]}; set to {toks[1]} {currency}.");
                    // An unreadable price becomes 10.
                    p.Gambler.Price = Int(toks[1], 10);
                    // Pairs start at index 2, and a trailing item with no amount is dropped.
                    // "Coins, 20, Ruby, 1-3, Wood, 10" gives price 20 and loot Ruby amount 2 and
                    // Wood amount 10, each with weight 1.
                    for (var i = 2; i + 1 < toks.Length; i += 2)
                        p.Gambler.Loot.Add(new LootEntry { Item = toks[i], Amount = Range(toks[i + 1]), Weight = 1 });
                    // The prize count after = is reported only, not stored.
                    if (sec.Key.Contains("=")) Note($"Gambler {id}: KG gave {sec.Key.Split('=')[1]} prizes per roll; ours gives one (equal odds).");
                    Write("npcs/" + p.Id + ".yml", p, $"Gambler profile '{id}' from {Path.GetFileName(file)}");
                }
            }
        }

        // ---------------- Quests ----------------

        private void Quests(string dbFolder, string profileFolder)
        {
            // Which KG NPC gives which quest.
            var giverOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Profiles are read first so the database pass can fill in each quest's giver. The
            // first profile that lists a quest keeps it, and later ones are only reported.
            foreach (var file in CfgFiles(profileFolder))
            {
                foreach (var sec in Sections(file))
                {
                    var p = Profile(sec.Key, "quest", sec.Key);
                    // Quest giver profiles are written even when they list no quests.
                    Write("npcs/" + p.Id + ".yml", p, $"Quest giver '{sec.Key}' from {Path.GetFileName(file)}");
                    foreach (var q in sec.Value.SelectMany(Csv))
                        if (!giverOf.ContainsKey(q)) giverOf[q] = p.Id;
                        else Note($"Quest {q} is given by several NPCs in KG; ours uses '{giverOf[q]}'.");
                }
            }

            foreach (var file in CfgFiles(dbFolder))
            {
                foreach (var sec in Sections(file))
                {
                    // The part before any "=" identifies the quest; the whole key is only searched
                    // for "autocomplete".
                    var key = sec.Key.Split('=')[0].Trim();
                    var lines = sec.Value;
                    // Expected lines are type, name, description, objectives and rewards, followed
                    // by an optional repeat line and an optional requirements line.
                    if (lines.Count < 5) { Note($"Quest {key}: too few lines"); continue; }
                    var q = new QuestDef { Id = "kg_" + Slug(key), Name = lines[1], Description = lines[2] };
                    // When no profile lists the quest, TryGetValue leaves g null and the giver is
                    // set to empty; the next line tests for that case.
                    q.Giver = giverOf.TryGetValue(key, out var g) ? g : "";
                    if (g == null) Note($"Quest {key}: no quest profile gives it; set 'giver:' by hand.");
                    // "autocomplete" is matched case-sensitively anywhere in the raw key.
                    if (sec.Key.Contains("autocomplete")) Note($"Quest {key}: was autocomplete; ours is handed in at the giver.");

                    // Objectives are separated by | and all share the quest type from the first
                    // line; each objective is a comma list whose first token is the target.
                    foreach (var objective in lines[3].Split('|').Select(t => t.Trim()).Where(t => t.Length > 0))
                    {
                        var t = Csv(objective);
                        var step = new QuestStep();
                        switch (lines[0].Trim().ToLowerInvariant())
                        {
                            case "kill":
                                step.Type = "kill"; step.Target = t[0]; step.Amount = Int(t.ElementAtOrDefault(1), 1);
                                // The stored minimum level is the third source value plus one:
                                // "Troll, 5, 2" gives kill Troll ×5 with MinLevel 3, and a missing
                                // third value gives 1.
                                step.MinLevel = Int(t.ElementAtOrDefault(2)) + 1;
                                break;
                            case "collect":
                                step.Type = "gather"; step.Target = t[0]; step.Amount = Int(t.ElementAtOrDefault(1), 1); break;
                            case "craft":
                                step.Type = "craft"; step.Target = t[0]; step.Amount = Int(t.ElementAtOrDefault(1), 1); break;
                            case "build":
                                step.Type = "build"; step.Target = t[0]; step.Amount = Int(t.ElementAtOrDefault(1), 1); break;
                            case "talk":
                                step.Type = "talk"; step.Npc = t[0];
                                Note($"Quest {key}: talk target '{t[0]}' is an NPC name; set the step's 'npc:' to a profile id."); break;
                            case "harvest":
                                // Removes "Pickable_" anywhere in the name, so "Pickable_Mushroom"
                                // becomes "Mushroom".
                                step.Type = "gather"; step.Target = t[0].Replace("Pickable_", ""); step.Amount = Int(t.ElementAtOrDefault(1), 1);
                                Note($"Quest {key}: harvest became a gather step for '{step.Target}'; check the item name."); break;
                            case "move":
                                step.Type = "explore";
                                // Reads x, z, a radius that defaults to 10, and optional text with
                                // its surrounding quotes removed; no y is read.
                                step.X = Num(t.ElementAtOrDefault(0)); step.Z = Num(t.ElementAtOrDefault(1)); step.Radius = Num(t.ElementAtOrDefault(2), 10);
                                step.Text = (t.ElementAtOrDefault(3) ?? "").Trim('"');
                                break;
                            default:
                                // continue skips adding this step, so a quest with an unsupported
                                // type ends up with no steps and is not written.
                                Note($"Quest {key}: type '{lines[0]}' isn't supported; skipped."); continue;
                        }
                        q.Steps.Add(step);
                    }

                    // Rewards are |-separated "Type: values" pieces; "None" and pieces without a
                    // colon are ignored.
                    foreach (var reward in lines[4].Split('|').Select(t => t.Trim()).Where(t => t.Length > 0 && !t.Equals("None", StringComparison.OrdinalIgnoreCase)))
                    {
                        var kv = reward.Split(new[] { ':' }, 2);
                        if (kv.Length != 2) continue;
                        var t = Csv(kv[1]);
                        switch (kv[0].Trim().ToLowerInvariant())
                        {
                            case "item":
                                // Currency items add to Coins, so several currency rewards sum:
                                // "Item: Coins, 20 | Item: Coins, 5" gives 25 coins.
                                if (t[0].Equals(ServerHost.Settings.Currency, StringComparison.OrdinalIgnoreCase))
                                    q.Rewards.Coins += Int(t.ElementAtOrDefault(1), 1);
                                else q.Rewards.Items.Add(new RewardItem { Item = t[0], Amount = Int(t.ElementAtOrDefault(1), 1), Quality = Math.Max(1, Int(t.ElementAtOrDefault(2), 1)) });
                                break;
                            // The experience value is taken as is, defaulting to 10. Only one
                            // skill is stored, so a later skill reward replaces an earlier one.
                            case "skill_exp": q.Rewards.Skill = t[0]; q.Rewards.SkillXp = Num(t.ElementAtOrDefault(1), 10); break;
                            // Levels are multiplied by 50, so a 2-level reward becomes 100
                            // experience.
                            case "skill": q.Rewards.Skill = t[0]; q.Rewards.SkillXp = Num(t.ElementAtOrDefault(1), 1) * 50; // levels; ours is experience
                                Note($"Quest {key}: 'Skill' reward (levels) became experience; adjust skillXp."); break;
                            default: Note($"Quest {key}: reward '{kv[0].Trim()}' isn't supported; dropped."); break;
                        }
                    }

                    if (lines.Count > 5)
                    {
                        var rep = Csv(lines[5]);
                        var cd = Num(rep.ElementAtOrDefault(0));
                        // Any positive first value makes the quest repeat on a cooldown of half
                        // that many hours; for example, 4 gives 2.
                        if (cd > 0) { q.Repeat = "cooldown"; q.CooldownHours = cd * 0.5f; }
                        var tl = Num(rep.ElementAtOrDefault(1));
                        // The second value is read as seconds and stored as hours: 1800 gives 0.5.
                        if (tl > 0) q.TimeLimitHours = tl / 3600f;
                    }
                    if (lines.Count > 6)
                    {
                        // Requirements use the same | and "Name: args" layout, and only the first
                        // argument of each is kept.
                        foreach (var req in lines[6].Split('|').Select(t => t.Trim()).Where(t => t.Length > 0 && !t.Equals("None", StringComparison.OrdinalIgnoreCase)))
                        {
                            var kv = req.Split(new[] { ':' }, 2);
                            var name = kv[0].Trim().ToLowerInvariant();
                            var arg = kv.Length > 1 ? Csv(kv[1]).FirstOrDefault() ?? "" : "";
                            // QuestFinished ids are slugged like quest ids so they point at
                            // imported quests. A second GlobalKey replaces the first.
                            if (name == "questfinished") q.RequiresQuests.Add("kg_" + Slug(arg));
                            else if (name == "globalkey") q.RequiresKey = arg;
                            else Note($"Quest {key}: requirement '{req}' isn't supported; dropped.");
                        }
                    }

                    // A quest without steps produces no file.
                    if (q.Steps.Count > 0) Write("quests/" + q.Id + ".yml", q, $"Quest '{key}' from {Path.GetFileName(file)}");
                }
            }
        }

        // ---------------- ServerInfos ----------------

        private void Infos(string folder)
        {
            // Each section becomes a Markdown page holding its lines, plus an info profile that
            // lists only that page. Lines before the first header form a page named "default".
            foreach (var file in CfgFiles(folder))
            {
                foreach (var sec in Sections(file, keepPreamble: true))
                {
                    // Empty sections produce nothing, and this includes an empty preamble.
                    if (sec.Value.Count == 0) continue;
                    var name = sec.Key.Length == 0 ? "default" : sec.Key;
                    var pageId = "kg_" + Slug(name);
                    // Sections has already trimmed the lines and removed blank and comment lines,
                    // so the page loses the source's indentation and spacing.
                    WriteText("info/" + pageId + ".md", string.Join("\n", sec.Value) + "\n");
                    // The profile id is built from the same name as the page id, so both carry the
                    // same slug.
                    var p = Profile(name, "info", name);
                    p.Pages.Add(pageId);
                    Write("npcs/" + p.Id + ".yml", p, $"Info profile '{name}' from {Path.GetFileName(file)}");
                }
            }
        }

        // ---------------- Territories ----------------

        private void Territories(string folder)
        {
            // A section key is "Name@priority", with priority defaulting to 1. The first body line
            // is the shape, the second holds the coordinates and sizes, and the optional fourth
            // holds flags; the third line is never read. Sections with fewer than two lines are
            // skipped without a note.
            var defs = new List<TerritoryDef>();
            foreach (var file in CfgFiles(folder))
            {
                foreach (var sec in Sections(file))
                {
                    var lines = sec.Value;
                    if (lines.Count < 2) continue;
                    var nameParts = sec.Key.Split('@');
                    var t = new TerritoryDef { Id = "kg_" + Slug(nameParts[0]), Name = nameParts[0], Priority = nameParts.Length > 1 ? Int(nameParts[1], 1) : 1 };
                    var coords = Csv(lines[1]);
                    t.X = Num(coords.ElementAtOrDefault(0)); t.Z = Num(coords.ElementAtOrDefault(1));
                    switch (lines[0].Trim().ToLowerInvariant())
                    {
                        // For a circle, the third coordinate is the radius, defaulting to 50.
                        case "circle": t.Shape = "circle"; t.Radius = Num(coords.ElementAtOrDefault(2), 50); break;
                        // For a square, the third coordinate is doubled for both sides, so 25
                        // gives a 50 by 50 rect.
                        case "square": t.Shape = "rect"; t.Width = t.Depth = Num(coords.ElementAtOrDefault(2), 50) * 2; break;
                        // Any other shape name is treated as a rectangle whose third and fourth
                        // values are width and depth, each defaulting to 50.
                        default: t.Shape = "rect"; t.Width = Num(coords.ElementAtOrDefault(2), 50); t.Depth = Num(coords.ElementAtOrDefault(3), 50); break;
                    }
                    if (lines.Count > 3)
                    {
                        foreach (var flag in lines[3].Split(','))
                        {
                            var kv = flag.Split('=');
                            // A flag without "=", or with an unreadable value, gets 1.
                            var v = kv.Length > 1 ? Num(kv[1], 1) : 1;
                            switch (kv[0].Trim().ToLowerInvariant())
                            {
                                // "None" and the empty pieces left by trailing commas are ignored.
                                case "none": case "": break;
                                case "nobuild": t.NoBuild = true; break;
                                case "pvponly": t.ForcePvp = true; break;
                                case "pveonly": case "noattack": t.NoPvp = true; break;
                                case "nomonsters": t.NoSpawn = true; break;
                                case "nodeathpenalty": t.NoSkillLossOnDeath = true; break;
                                case "noitemloss": t.KeepInventoryOnDeath = true; break;
                                // For example, "IncreasedPlayerDamage=1.5" sets the multiplier to
                                // 1.5, and the bare flag sets it to 1.
                                case "increasedplayerdamage": t.DamageMultiplier = v; break;
                                case "dropmultiplier": t.DropMultiplier = v; break;
                                case "revealonmap": t.ShowOnMap = true; break;
                                default: Note($"Territory {nameParts[0]}: flag '{kv[0].Trim()}' has no equivalent and was dropped."); break;
                            }
                        }
                    }
                    defs.Add(t);
                }
            }
            if (defs.Count > 0) Write("territories/kg_imported.yml", defs, "Zones from KG's Territories folder");
        }

        // ---------------- Factions ----------------

        private void Factions(string file)
        {
            // A missing file is not an error: the importer returns with nothing noted.
            if (!File.Exists(file)) return;
            // Reads a top-level map from faction name to property map; unknown properties are
            // tolerated, and an empty document becomes an empty map.
            var doc = new DeserializerBuilder().IgnoreUnmatchedProperties().Build()
                .Deserialize<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(file))
                ?? new Dictionary<string, Dictionary<string, object>>();
            var factions = new List<FactionDef>();
            foreach (var kv in doc)
            {
                var f = kv.Value;
                // Each top-level key becomes one faction, and list-valued properties go through
                // Strings. FriendlyFire is true for any CanDamageSameFaction value other than
                // "false" in any case.
                var def = new FactionDef
                {
                    Id = "kg_" + Slug(kv.Key),
                    Name = Arg.Str(f, "Name", kv.Key),
                    Icon = Arg.Str(f, "Icon", ""),
                    Buff = Arg.Str(f, "Buff", ""),
                    MemberOnlyItems = Strings(Arg.Get(f, "SpecificUseItems")),
                    BlockedPickups = Strings(Arg.Get(f, "BlockPickupItems")),
                    MemberOnlyPieces = Strings(Arg.Get(f, "SpecificBuildings")),
                    MemberOnlyRecipes = Strings(Arg.Get(f, "SpecificCraftItems")),
                    NeutralMonsters = Strings(Arg.Get(f, "FriendlyMonsters")),
                    AlliedMonsters = Strings(Arg.Get(f, "FullFriendlyMonsters")),
                    FriendlyFire = !Arg.Str(f, "CanDamageSameFaction", "false").Equals("false", StringComparison.OrdinalIgnoreCase)
                };
                // BonusSkills is used only when it deserializes as a map; each value is parsed as
                // a number, and unreadable values become 0.
                if (Arg.Get(f, "BonusSkills") is System.Collections.IDictionary bs)
                    foreach (System.Collections.DictionaryEntry e in bs) def.SkillBonuses[e.Key.ToString()] = Num(e.Value?.ToString());
                if (!string.IsNullOrEmpty(def.Buff))
                {
                    // The buff reference is rewritten to the shape of an imported buff id, and a
                    // note is left because that buff may not exist.
                    Note($"Faction {kv.Key}: buff '{def.Buff}' refers to a KG buff; use the imported id 'kg_{Slug(def.Buff)}' if it was imported.");
                    def.Buff = "kg_" + Slug(def.Buff);
                }
                // Called after all fields are set.
                def.FillDefaults();
                factions.Add(def);
            }
            if (factions.Count > 0) Write("factions/kg_imported.yml", factions, "Factions from KG's Factions.yml");
        }

        /// <summary>
        /// Flattens a YAML value to strings: a sequence gives one entry per non-null element, any
        /// other non-null value gives one entry, and null gives an empty list. Strings are excluded
        /// from the sequence case so a single name isn't split into characters.
        /// </summary>
        private static List<string> Strings(object v)
        {
            var list = new List<string>();
            if (v is System.Collections.IEnumerable en && !(v is string)) foreach (var x in en) { if (x != null) list.Add(x.ToString()); }
            else if (v != null) list.Add(v.ToString());
            return list;
        }

        // ---------------- Dialogues ----------------

        private void Dialogues(string folder)
        {
            // Sections from all dialogue files merge into one dialogue, and the lowercased section
            // key before = becomes the node id. The first body line is the node text; each later
            // line is one choice made of |-separated "Key: value" pieces.
            var dlg = new Dialogue { Start = "" };
            foreach (var file in CfgFiles(folder))
            {
                foreach (var sec in Sections(file))
                {
                    var uid = sec.Key.Split('=')[0].Trim().ToLowerInvariant();
                    // Empty sections are skipped and never become the start node.
                    if (sec.Value.Count == 0) continue;
                    var node = new DialogueNode { Text = sec.Value[0] };
                    foreach (var body in sec.Value.Skip(1))
                    {
                        // Lines starting with @ are reported by their first word and skipped.
                        if (body.StartsWith("@"))
                        {
                            Note($"Dialogue {uid}: trigger line '{body.Split(' ')[0]}' not carried over (use behaviour greeting/sounds instead).");
                            continue;
                        }
                        var c = new DialogueChoice();
                        var requires = new Dictionary<string, object>();
                        foreach (var part in body.Split('|'))
                        {
                            // Splits at the first colon only, so values can contain colons;
                            // unknown keys are ignored without a note.
                            var kv = part.Split(new[] { ':' }, 2);
                            if (kv.Length != 2) continue;
                            var k = kv[0].Trim().ToLowerInvariant();
                            var v = kv[1].Trim();
                            switch (k)
                            {
                                case "text": c.Text = v; break;
                                // Targets are lowercased to match the lowercased node ids.
                                case "transition": c.Next = v.ToLowerInvariant(); break;
                                // Keeps only the first listed target.
                                case "randomtransition": c.Next = Csv(v).FirstOrDefault()?.ToLowerInvariant() ?? ""; Note($"Dialogue {uid}: random transition became '{c.Next}'."); break;
                                case "condition": MapCondition(uid, v, requires); break;
                                case "command": MapCommand(uid, v, c.Actions); break;
                                case "randomcommand": Note($"Dialogue {uid}: random command '{v}' dropped."); break;
                            }
                        }
                        if (requires.Count > 0) c.Requires = requires;
                        // A choice with no text is dropped, together with its conditions and
                        // actions.
                        if (!string.IsNullOrEmpty(c.Text)) node.Choices.Add(c);
                    }
                    // The first non-empty section read, in sorted file order, becomes the start
                    // node.
                    if (dlg.Start.Length == 0) dlg.Start = uid;
                    // A repeated id replaces the earlier node.
                    dlg.Nodes[uid] = node;
                }
            }
            if (dlg.Nodes.Count == 0) return;
            // All nodes sit on one placeholder profile with id kg_dialogues, so they can be copied
            // by hand.
            var p = Profile("dialogues", "decoration", "KG Dialogues (copy the dialogue block to the right NPC)");
            p.Dialogue = dlg;
            Write("npcs/kg_dialogues.yml", p, "Every KG dialogue node. Copy 'dialogue:' into the NPC profile that should use it and set 'start:'.");
            Note("Dialogues: all nodes were put in npcs/kg_dialogues.yml; move the 'dialogue:' block onto the right NPC profiles and pick each one's 'start' node.");
        }

        /// <summary>
        /// Each || clause is mapped on its own into the same requires map, so a later clause with
        /// the same key replaces an earlier one. A leading ! negates the clause: "!HasQuest, Intro"
        /// sets questNotActive to "kg_intro".
        /// </summary>
        private void MapCondition(string uid, string text, Dictionary<string, object> requires)
        {
            foreach (var clauseText in text.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries)) // OR becomes nothing we can say; just AND them
            {
                var toks = Csv(clauseText); if (toks.Length == 0) continue;
                // The name is matched after any leading ! is removed and the text is lowercased.
                var name = toks[0].TrimStart('!').ToLowerInvariant();
                var negate = toks[0].StartsWith("!");
                switch (name)
                {
                    // Item conditions keep the item name and an amount that defaults to 1.
                    case "hasitem": requires[negate ? "notHasItem" : "hasItem"] = new Dictionary<string, object> { { "item", toks.ElementAtOrDefault(1) ?? "" }, { "amount", Int(toks.ElementAtOrDefault(2), 1) } }; if (negate) Note($"Dialogue {uid}: notHasItem isn't supported; check this choice."); break;
                    case "nothasitem": Note($"Dialogue {uid}: NotHasItem isn't supported; check this choice."); break;
                    case "hasquest": requires[negate ? "questNotActive" : "questActive"] = "kg_" + Slug(toks.ElementAtOrDefault(1)); break;
                    case "nothasquest": requires["questNotActive"] = "kg_" + Slug(toks.ElementAtOrDefault(1)); break;
                    case "questfinished": requires[negate ? "questNotDone" : "questDone"] = "kg_" + Slug(toks.ElementAtOrDefault(1)); break;
                    case "questnotfinished": requires["questNotDone"] = "kg_" + Slug(toks.ElementAtOrDefault(1)); break;
                    case "globalkey": requires[negate ? "notHasKey" : "hasKey"] = toks.ElementAtOrDefault(1) ?? ""; break;
                    case "notglobalkey": requires["notHasKey"] = toks.ElementAtOrDefault(1) ?? ""; break;
                    // The level is parsed as a number with a default of 1: "SkillMore, Swords, 20"
                    // requires Swords at 20 or more.
                    case "skillmore": requires["skillAtLeast"] = new Dictionary<string, object> { { "skill", toks.ElementAtOrDefault(1) ?? "" }, { "level", Num(toks.ElementAtOrDefault(2), 1) } }; break;
                    case "hasfaction": requires[negate ? "notInFaction" : "inFaction"] = "kg_" + Slug(toks.ElementAtOrDefault(1)); break;
                    case "nothasfaction": requires["notInFaction"] = "kg_" + Slug(toks.ElementAtOrDefault(1)); break;
                    default: Note($"Dialogue {uid}: condition '{clauseText.Trim()}' isn't supported; dropped."); break;
                }
                // Runs once per clause whenever the whole text contains ||.
                if (text.Contains("||")) Note($"Dialogue {uid}: OR conditions became AND; check this choice.");
            }
        }

        /// <summary>
        /// The first token selects the action and the rest are its arguments. Each action is a
        /// single-key map appended to actions in order, and unreadable numbers fall back to
        /// per-command defaults such as amount 1 or heal 50.
        /// </summary>
        private void MapCommand(string uid, string text, List<Dictionary<string, object>> actions)
        {
            var t = Csv(text);
            if (t.Length == 0) return;
            switch (t[0].ToLowerInvariant())
            {
                case "giveitem": actions.Add(new Dictionary<string, object> { { "giveItem", new Dictionary<string, object> { { "item", t.ElementAtOrDefault(1) ?? "" }, { "amount", Int(t.ElementAtOrDefault(2), 1) }, { "quality", Int(t.ElementAtOrDefault(3), 1) } } } }); break;
                case "removeitem": actions.Add(new Dictionary<string, object> { { "takeItem", new Dictionary<string, object> { { "item", t.ElementAtOrDefault(1) ?? "" }, { "amount", Int(t.ElementAtOrDefault(2), 1) } } } }); break;
                // Quest and faction references use "kg_" plus the slug, matching the imported ids.
                case "addquest": case "givequest": actions.Add(new Dictionary<string, object> { { "startQuest", "kg_" + Slug(t.ElementAtOrDefault(1)) } }); break;
                case "finishquest": case "completequest": actions.Add(new Dictionary<string, object> { { "completeQuest", "kg_" + Slug(t.ElementAtOrDefault(1)) } }); break;
                case "removequest": actions.Add(new Dictionary<string, object> { { "abandonQuest", "kg_" + Slug(t.ElementAtOrDefault(1)) } }); break;
                case "teleport": actions.Add(new Dictionary<string, object> { { "teleport", new Dictionary<string, object> { { "x", Num(t.ElementAtOrDefault(1)) }, { "y", Num(t.ElementAtOrDefault(2)) }, { "z", Num(t.ElementAtOrDefault(3)) } } } }); break;
                case "heal": actions.Add(new Dictionary<string, object> { { "heal", Num(t.ElementAtOrDefault(1), 50) } }); break;
                case "addfaction": case "setfaction": actions.Add(new Dictionary<string, object> { { "joinFaction", "kg_" + Slug(t.ElementAtOrDefault(1)) } }); break;
                case "removefaction": actions.Add(new Dictionary<string, object> { { "leaveFaction", "kg_" + Slug(t.ElementAtOrDefault(1)) } }); break;
                case "removeallfactions": actions.Add(new Dictionary<string, object> { { "leaveAllFactions", "" } }); break;
                case "addglobalkey": case "setglobalkey": actions.Add(new Dictionary<string, object> { { "setKey", t.ElementAtOrDefault(1) ?? "" } }); break;
                case "openui": actions.Add(new Dictionary<string, object> { { "openShop", "" } }); break;
                // Csv split the message at its commas, so the remaining tokens are rejoined with
                // ", ". Spacing around commas becomes uniform, and empty pieces are lost.
                case "showmessage": case "message": actions.Add(new Dictionary<string, object> { { "message", string.Join(", ", t.Skip(1)) } }); break;
                default: Note($"Dialogue {uid}: command '{t[0]}' isn't supported; dropped."); break;
            }
        }
    }
}
