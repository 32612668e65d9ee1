using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolnoNia.Shared
{
    /// <summary>
    /// The per-NPC identity the server writes into each spawn ZDO via RequestSpawn options.
    /// Clients read these on zdo add, so every NPC shows its own look and answers with its own data.
    /// </summary>
    public static class NpcData
    {
        public const string ProfileKey = "tsn_profile";  // config profile id (stock, dialogue, ...)
        public const string NameKey    = "tsn_name";     // GM-chosen nameplate override ("" = use profile)
        public const string OverrideKey= "tsn_override"; // serialized NpcProfile override ("" = none)
        public const string RevKey     = "tsn_rev";      // bumped on every edit so clients re-render

        // The EFFECTIVE profile = the GM override (or the preset when there is none), with the
        // preset's stock, destinations, gambler, buffs, pages and dialogue.
        public static NpcProfile Effective(ConfigBundle config, string profileId,
                                           string nameOverride, string overrideJson)
        {
            NpcProfile preset = config?.GetProfile(profileId);
            NpcProfile ovr = null;
            if (!string.IsNullOrEmpty(overrideJson))
            {
                // Unreadable override JSON is treated as no override, so the preset is used
                // instead.
                try { ovr = JsonConvert.DeserializeObject<NpcProfile>(overrideJson); } catch { ovr = null; }
            }
            // Both missing gives null. Callers must handle that.
            if (preset == null && ovr == null) return null;       // unregistered NPC: keep its own look

            // Works on a copy so the preset is never changed by the merge. The copy starts with
            // empty role data.
            NpcProfile p = (ovr ?? preset).CloneForOverride();
            // The id is always the one asked for, even when the override JSON carries its own.
            p.Id = profileId ?? "";
            if (preset != null)
            {
                // Role data always comes from the preset, even when there is an override. These
                // are the preset's own lists, not copies, so changing them on the result changes
                // the preset. Without a preset they stay empty.
                p.Stock        = preset.Stock;
                p.Destinations = preset.Destinations;
                p.Gambler      = preset.Gambler;
                p.Buffs        = preset.Buffs;
                p.Pages        = preset.Pages;
                p.Dialogue     = preset.Dialogue;        // dialogue edits live with the NPC type
                // The override's Role wins when there is one.
                if (ovr == null) p.Role = preset.Role;
            }
            // A non-empty name override beats both the override and the preset.
            if (!string.IsNullOrEmpty(nameOverride)) p.Name = nameOverride;
            // Runs last, so anything the merge left null is filled.
            p.FillDefaults();
            return p;
        }

        public static NpcProfile Effective(ConfigBundle config, ZDO zdo)
        {
            if (zdo == null) return null;
            return Effective(config,
                zdo.GetString(ProfileKey, ""),
                zdo.GetString(NameKey, ""),
                zdo.GetString(OverrideKey, ""));
        }

        public static string Serialize(NpcProfile p)
            => p == null ? "" : JsonConvert.SerializeObject(p,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
    }
}
