using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SolnoNia.Server
{
    /// <summary>
    /// Keeps the world's save data in a JSON file, with rotating backups
    /// and an audit log.
    /// </summary>
    internal class DataStore
    {
        private const int BackupCount = 5;
        private readonly string _file;
        private readonly string _auditFile;
        private bool _changed;
        private DateTime _lastSave = DateTime.UtcNow;
        private static readonly TimeSpan SaveInterval = TimeSpan.FromMinutes(5);

        public WorldData Data { get; private set; } = new WorldData();

        public DataStore(string worldName)
        {
            string dir = Path.Combine(ConfigLoader.Folder, "data");
            Directory.CreateDirectory(dir);
            // Swaps invalid file-name characters for '_', e.g. "a:b" becomes "a_b".
            string name = worldName.Count(c => Path.GetInvalidFileNameChars().Contains(c)) > 0
                ? new string(worldName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray())
                : worldName;
            _file = Path.Combine(dir, name + ".SolnoNia.json");
            _auditFile = Path.Combine(dir, name + ".audit.log");
        }

        public void Load()
        {
            if (!File.Exists(_file))
            {
                Log.Info("No save data yet at " + _file + ", starting fresh");
                return;
            }

            try
            {
                Data = JsonConvert.DeserializeObject<WorldData>(File.ReadAllText(_file)) ?? new WorldData();
                Log.Info($"Loaded save data: {Data.Players.Count} players, {Data.Listings.Count} listings");
            }
            catch (Exception ex)
            {
                // Keeps the unreadable file aside, since the next save would replace it.
                string bad = _file + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                File.Copy(_file, bad, true);
                Log.Error($"Couldn't read {_file} ({ex.Message}). Copied it to {bad} and started fresh.");
                Data = new WorldData();
            }
        }

        /// <summary>Player record, creating one on first contact.</summary>
        public PlayerData Player(string id, string name = null)
        {
            if (!Data.Players.TryGetValue(id, out PlayerData record))
            {
                record = new PlayerData();
                Data.Players[id] = record;
            }

            // A null or empty name keeps the stored one.
            if (!string.IsNullOrEmpty(name))
                record.Name = name;
            return record;
        }

        /// <summary>Flags the data as changed; actual saving happens on Tick.</summary>
        public void MarkChanged() => _changed = true;

        /// <summary>Saves piled-up changes at most once per interval.</summary>
        public void Tick()
        {
            // _lastSave starts at construction, so the first automatic save comes more than five
            // minutes after startup.
            if (_changed && DateTime.UtcNow - _lastSave > SaveInterval)
                Save();
        }

        public void Save()
        {
            // Reset before writing so a failed save sets the flag again in the catch. Because the
            // timestamp has already moved, the retry waits another full interval.
            _lastSave = DateTime.UtcNow;
            _changed = false;
            try
            {
                string tmp = _file + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(Data, Formatting.Indented));
                if (File.Exists(_file))
                {
                    RotateBackups();
                    // Swaps in the fully written temp file and keeps the previous save as bak1, so
                    // the save file is never left half-written.
                    File.Replace(tmp, _file, _file + ".bak1");
                }
                else
                {
                    File.Move(tmp, _file);
                }
            }
            catch (Exception ex)
            {
                _changed = true;                // try again next time
                Log.Error("Saving " + _file + " failed: " + ex.Message);
            }
        }

        /// <summary>Keeps a few older copies of the save file.</summary>
        private void RotateBackups()
        {
            // Counts down so each backup is copied onward before its own slot is overwritten, e.g.
            // bak4 to bak5, then bak3 to bak4, down to bak1 to bak2. The old bak5 is lost, and
            // File.Replace then fills bak1.
            for (int i = BackupCount; i > 1; i--)
            {
                string from = _file + ".bak" + (i - 1);
                string to = _file + ".bak" + i;
                if (File.Exists(from))
                    File.Copy(from, to, true);
            }
        }

        /// <summary>Appends a line to a chronological log showing who did what.</summary>
        public void Audit(string who, string what)
        {
            try
            {
                File.AppendAllText(_auditFile, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z\t{who}\t{what}" + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Log.Warn("Audit log write failed: " + ex.Message);
            }
        }
    }
}
