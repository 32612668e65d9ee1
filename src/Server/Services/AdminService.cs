/*
 * Handles admin requests for the mod's server NPCs and for the config files behind them. Every
 * public method checks ctx.Admin before changing anything, except Register, which first finds the
 * NPC and deletes it for a non-admin caller if it has no profile yet. NPC actions locate their
 * target through Find, write the tsn_* keys onto the ZDO, refresh the registry and broadcast the
 * NPC list. Config actions save to disk, call Config.Load to reparse, then BroadcastConfig, so
 * clients get what was read back. Most actions finish with an audit entry under the caller's name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using SolnoNia.Npc;
using SolnoNia.Shared;
using UnityEngine;

namespace SolnoNia.Server.Services
{
    internal static class AdminService
    {
        /// <summary>
        /// Place a profile NPC where the admin clicked. No item needed, which makes
        /// automation scripts possible.
        /// </summary>
        public static Response Place(Ctx ctx, AdminPlaceRequest req)
        {
            if (!ctx.Admin) return ServerHost.Fail("Admins only.");

            var profile = ServerHost.Config.Current.GetProfile(req?.ProfileId);
            if (profile == null) return ServerHost.Fail($"No NPC profile with id '{req?.ProfileId}'. Try: tsn profiles");

            // The new ZDO is created at the requested point with the mod's prefab hash. Only RotY
            // is used for rotation, so the NPC always stands upright.
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(req.X, req.Y, req.Z), NpcPrefabs.PrefabHash);
            zdo.SetPrefab(NpcPrefabs.PrefabHash);
            zdo.SetRotation(Quaternion.Euler(0f, req.RotY, 0f));
            // Persistent keeps this ZDO saved with the world instead of treating it as temporary.
            zdo.Persistent = true;
            zdo.Set("tsn_profile", profile.Id);
            zdo.Set("tsn_name", req.Name ?? "");
            // The revision starts at 1 here, and Edit raises it by one on every change.
            zdo.Set("tsn_rev", 1);
            // The registry is refreshed before the broadcast, the same order that Register and
            // Edit follow.
            ServerHost.Registry.Refresh(zdo);
            ServerHost.BroadcastNpcs();

            // The 0 format rounds each coordinate to a whole number for the log, so 12.7 is
            // written as 13.
            ServerHost.Store.Audit(ctx.Name, $"admin.place {profile.Id} at {req.X:0},{req.Y:0},{req.Z:0}");
            return new Response { Ok = true, Message = $"Placed {profile.Name} ({profile.Role})." };
        }

        /// <summary>
        /// Takes over the NPC a player just spawned with the hammer.
        /// </summary>
        public static Response Register(Ctx ctx, AdminRegisterRequest req)
        {
            // Find runs before the admin check, so even a refused request must point at a real NPC
            // of this mod.
            var zdo = Find(req, out var error);
            if (zdo == null) return ServerHost.Fail(error);

            // The server asks, not trusts. A spoofed message from someone without the
            // item is downgraded back into a plain NPC; one that is already placed stays.
            if (!ctx.Admin)
            {
                // An empty tsn_profile marks an NPC that nobody has registered yet. Only those are
                // destroyed, and already placed NPCs are left alone.
                bool fresh = zdo.GetString("tsn_profile", "") == "";
                if (fresh) Destroy(zdo);
                ServerHost.Store.Audit(ctx.Name, "admin.register refused (not admin)" + (fresh ? ", NPC deleted" : ""));
                return ServerHost.Fail("Only admins can place NPCs.");
            }

            // An unknown or missing ProfileId falls back to the first configured profile instead
            // of failing.
            var profile = ServerHost.Config.Current.GetProfile(req.ProfileId)
                          ?? ServerHost.Config.Current.Profiles.FirstOrDefault();
            // With no profiles configured at all, the fresh NPC is destroyed rather than left
            // without a profile.
            if (profile == null) { Destroy(zdo); return ServerHost.Fail("No NPC profiles are configured on the server yet."); }

            // Ownership is claimed before the writes below.
            Claim(zdo);
            zdo.Set("tsn_profile", profile.Id);
            // The name and the override are cleared and the revision is reset to 1, so registering
            // wipes any earlier customisation.
            zdo.Set("tsn_name", "");
            zdo.Set("tsn_override", "");
            zdo.Set("tsn_rev", 1);
            ServerHost.Registry.Refresh(zdo);
            ServerHost.BroadcastNpcs();

            ServerHost.Store.Audit(ctx.Name, $"admin.register {profile.Id} at {zdo.GetPosition()}");
            // State returns the profile id that was actually used, which can differ from the
            // requested one after the fallback.
            return new Response
            {
                Ok = true,
                Message = $"Placed {profile.Name}.",
                State = JObject.FromObject(new { profileId = profile.Id })
            };
        }

        public static Response Edit(Ctx ctx, AdminEditRequest req)
        {
            if (!ctx.Admin) return ServerHost.Fail("Admins only.");
            var zdo = Find(req, out var error);
            if (zdo == null) return ServerHost.Fail(error);

            // A missing or blank ProfileId becomes an empty string. That is accepted only when an
            // Override is supplied, which gives a fully custom NPC.
            string profileId = (req.ProfileId ?? "").Trim();
            if (ServerHost.Config.Current.GetProfile(profileId) == null && req.Override == null)
                return ServerHost.Fail($"No profile '{profileId}'. Pick an existing profile or keep the custom settings.");

            if (req.Override != null)
            {
                // Defaults are filled in before validation, so the role check and the scale clamp
                // see the completed override. For example, a scale of 5 becomes 3 and a scale of
                // 0.1 becomes 0.5.
                req.Override.FillDefaults();
                if (!NpcRoles.All.Contains(req.Override.Role))
                    return ServerHost.Fail($"Role must be one of: {string.Join(", ", NpcRoles.All)}");
                // Out-of-range scales are clamped instead of rejected.
                req.Override.Look.Scale = Mathf.Clamp(req.Override.Look.Scale, 0.5f, 3f);
            }

            Claim(zdo);
            zdo.Set("tsn_profile", profileId);
            zdo.Set("tsn_name", req.Name ?? "");
            // Serialize is called even when Override is null, so this key is rewritten on every
            // edit.
            zdo.Set("tsn_override", NpcData.Serialize(req.Override));
            // The revision goes up from its stored value, for example from 1 to 2. A missing key
            // counts as 0 and becomes 1.
            zdo.Set("tsn_rev", zdo.GetInt("tsn_rev", 0) + 1);

            // X, Y, Z and RotY are ignored unless Move is set.
            if (req.Move)
            {
                var pos = new Vector3(req.X, req.Y, req.Z);
                var rot = Quaternion.Euler(0f, req.RotY, 0f);
                zdo.SetPosition(pos);
                zdo.SetRotation(rot);
                // Moving the ZDO does not move a spawned GameObject.
                ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
                // Unity's bool conversion treats a missing or destroyed view as false, so only a
                // loaded instance is moved.
                if (view)
                    view.transform.SetPositionAndRotation(pos, rot);
            }

            ServerHost.Registry.Refresh(zdo);
            ServerHost.BroadcastNpcs();
            ServerHost.Store.Audit(ctx.Name, $"admin.edit {profileId} custom={req.Override != null} move={req.Move}");
            return new Response { Ok = true, Message = "NPC updated." };
        }

        public static Response Remove(Ctx ctx, NpcRef req)
        {
            if (!ctx.Admin) return ServerHost.Fail("Admins only.");
            var zdo = Find(req, out var error);
            if (zdo == null) return ServerHost.Fail(error);

            // The profile id is read before Destroy so the audit line can still name it.
            string profileId = zdo.GetString("tsn_profile", "");
            Destroy(zdo);
            ServerHost.Store.Audit(ctx.Name, $"admin.remove {profileId}");
            return new Response { Ok = true, Message = "NPC removed." };
        }

        /// <summary>
        /// Turn this exact NPC into a reusable profile: set everything on a live NPC until
        /// it looks right, then save it as a preset and every NPC after it is one 'tsn place'.
        /// </summary>
        public static Response SavePreset(Ctx ctx, AdminSavePresetRequest req)
        {
            if (!ctx.Admin) return ServerHost.Fail("Admins only.");
            var zdo = Find(req, out var error);
            if (zdo == null) return ServerHost.Fail(error);

            // The name is lowercased, each run of characters other than a-z, 0-9, _ and - becomes
            // one underscore, and underscores at the ends are trimmed. For example, " My Trader! "
            // becomes "my_trader".
            string id = Regex.Replace((req.PresetId ?? "").Trim().ToLowerInvariant(), "[^a-z0-9_-]+", "_").Trim('_');
            // Input with no usable characters, such as "!!!", reduces to an empty string and is
            // refused here.
            if (id.Length == 0) return ServerHost.Fail("Give the preset a name made of letters and numbers.");

            // Effective combines the current config with this ZDO's stored settings. A null result
            // is refused because there is nothing to copy.
            var effective = NpcData.Effective(ServerHost.Config.Current, zdo);
            if (effective == null) return ServerHost.Fail("This NPC has no profile to save.");

            var preset = effective.CloneForOverride();
            preset.Id = id;
            // Stock and destinations are copied into new lists, so the preset does not share list
            // instances with the effective profile.
            preset.Stock = effective.Stock.ToList();
            preset.Destinations = effective.Destinations.ToList();

            // This passes overwrite: false, unlike SaveProfile. The returned string is reported to
            // the admin as the save location.
            string saved = ServerHost.Config.SaveProfile(preset, overwrite: false);
            ServerHost.Config.Load();
            ServerHost.BroadcastConfig();
            ServerHost.Store.Audit(ctx.Name, $"admin.savePreset {id}");
            return new Response { Ok = true, Message = $"Saved preset '{id}' to {saved}. Place it with the NPC Hammer or 'tsn place {id}'." };
        }

        /// <summary>Pull a Marketplace folder into this mod's config.</summary>
        public static Response Import(Ctx ctx, AdminImportRequest req)
        {
            if (!ctx.Admin) return ServerHost.Fail("Admins only.");
            // A blank or missing path defaults to a Marketplace folder under the BepInEx config
            // path.
            string source = string.IsNullOrWhiteSpace(req?.Path)
                ? Path.Combine(Paths.ConfigPath, "Marketplace")
                : req.Path.Trim();

            // The importer returns a text report that becomes the chat reply below.
            string report = new KgImporter(source).Run();

            // Pick up the import in the same breath, so there is no separate reload to remember.
            ServerHost.Config.Load();
            ServerHost.BroadcastConfig();
            ServerHost.Store.Audit(ctx.Name, $"admin.import {source}");

            // Chat is not the place for an entire changelog. The first lines carry the story.
            var lines = report.Split('\n');
            // Chat gets at most 40 report lines. A 55-line report, for example, shows 40 lines
            // followed by a note about 15 more.
            string shown = string.Join("\n", lines.Take(40));
            if (lines.Length > 40) shown += $"\n... {lines.Length - 40} more lines in data/import-report.txt";
            return new Response { Ok = true, Message = shown };
        }

        /// <summary>Save a whole profile from the editor.</summary>
        public static Response SaveProfile(Ctx ctx, AdminSaveProfileRequest req)
        {
            if (!ctx.Admin) return ServerHost.Fail("Admins only.");
            // Only an existing profile can be saved here; this path never creates a new one.
            var profile = ServerHost.Config.Current.GetProfile(req?.ProfileId);
            if (profile == null) return ServerHost.Fail($"No profile '{req?.ProfileId}'.");

            // Null lists from the editor become empty lists, which clears that part of the
            // profile.
            profile.Stock      = req.Stock ?? new List<TradeEntry>();
            profile.Destinations = req.Destinations ?? new List<Destination>();
            // Each entry is normalised before saving: the item name is trimmed, a null Requires
            // becomes empty, and amounts below 1 are raised to 1, so 0 or -3 both become 1.
            foreach (var t in profile.Stock)
            {
                t.Item = (t.Item ?? "").Trim();
                t.Requires ??= "";
                if (t.Amount < 1) t.Amount = 1;
            }
            foreach (var d in profile.Destinations)
            {
                d.Name = (d.Name ?? "").Trim();
                d.Requires ??= "";
            }

            // The profile taken from Current is edited in place and then written with overwrite:
            // true, which replaces its file.
            string path = ServerHost.Config.SaveProfile(profile, overwrite: true);
            // Reparse from disk so what the editor shows is byte-for-byte what the server uses.
            ServerHost.Config.Load();
            ServerHost.BroadcastConfig();

            ServerHost.Store.Audit(ctx.Name, $"admin.saveProfile {profile.Id}: {profile.Stock.Count} stock, {profile.Destinations.Count} destinations");
            // Load errors count as this profile's problems when their text contains the profile
            // id.
            var problems = ServerHost.Config.Errors.Where(e => e.Contains(profile.Id)).ToList();
            return new Response
            {
                Ok = problems.Count == 0,
                Message = problems.Count == 0 ? $"Saved {path}." : $"Saved {path} but: {string.Join("; ", problems)}"
            };
        }

        /// <summary>
        /// Save a quest from the editor straight into the config folder. Two clients editing
        /// at once are last-write-wins, the same as the profile editor.
        /// </summary>
        public static Response SaveQuest(Ctx ctx, AdminSaveQuestRequest req)
        {
            if (!ctx.Admin) return ServerHost.Fail("Admins only.");
            var quest = req?.Quest;
            if (quest == null || string.IsNullOrWhiteSpace(quest.Id))
                return ServerHost.Fail("The quest needs an id.");

            // The id is the filename. A free-typed "../something" must not walk out of the
            // quests folder, so anything outside a safe filename becomes an underscore.
            quest.Id = Regex.Replace(quest.Id.Trim().ToLowerInvariant(), "[^a-z0-9_-]+", "_").Trim('_');

            // After sanitising, an id like "../Boss Fight" is now "boss_fight". Any problem
            // returned by SaveQuest means nothing is reloaded or broadcast.
            var problems = ServerHost.Config.SaveQuest(quest);
            if (problems.Count > 0)
                return ServerHost.Fail("Not saved: " + string.Join("; ", problems));

            // Read the file back, so what an admin sees in the editor is what the server is
            // actually running.
            ServerHost.Config.Load();
            ServerHost.BroadcastConfig();
            ServerHost.Store.Audit(ctx.Name, $"admin.saveQuest {quest.Id}");
            return new Response { Ok = true, Message = $"Saved quests/{quest.Id}.yml. It's live now." };
        }

        public static Response DeleteQuest(Ctx ctx, QuestIdRequest req)
        {
            if (!ctx.Admin) return ServerHost.Fail("Admins only.");
            // A null request or a null id is passed on as an empty string.
            if (!ServerHost.Config.DeleteQuest(req?.QuestId ?? ""))
                return ServerHost.Fail("No quest file with that id.");

            ServerHost.Config.Load();
            ServerHost.BroadcastConfig();
            ServerHost.Store.Audit(ctx.Name, $"admin.deleteQuest {req!.QuestId}");
            return new Response { Ok = true, Message = $"Deleted {req.QuestId} (moved to quests/_deleted)." };
        }

        public static Response Examples(Ctx ctx)
        {
            if (!ctx.Admin) return ServerHost.Fail("Admins only.");
            // WriteMissing returns the files it wrote. When the list is empty, nothing is
            // reloaded, broadcast or audited.
            var written = DefaultContent.WriteMissing(ConfigLoader.Folder);
            if (written.Count == 0) return new Response { Ok = true, Message = "Every example file is already there." };
            ServerHost.Config.Load();
            ServerHost.BroadcastConfig();
            ServerHost.Store.Audit(ctx.Name, $"admin.examples wrote {written.Count} files");
            return new Response { Ok = true, Message = $"Added {written.Count} example file(s):\n  " + string.Join("\n  ", written) };
        }

        public static Response Hammer(Ctx ctx)
        {
            if (!ctx.Admin) return ServerHost.Fail("Admins only.");
            // The hammer item reaches the caller through the response's Give list.
            return new Response
            {
                Ok = true,
                Message = "Here's the NPC Hammer. Equip it and build a Server NPC.",
                Give = { ItemRecord.Plain("TSN_NpcHammer", 1) }
            };
        }

        public static Response Reload(Ctx ctx)
        {
            if (!ctx.Admin) return ServerHost.Fail("Admins only.");
            ServerHost.Config.Load();
            ServerHost.BroadcastConfig();
            var problems = ServerHost.Config.Errors;
            string msg = problems.Count == 0
                ? $"Reloaded {ServerHost.Config.Current.Profiles.Count} profiles, no problems."
                : $"Reloaded with {problems.Count} problem(s):\n" + string.Join("\n", problems);
            // Ok reports whether the reload finished without problems.
            return new Response { Ok = problems.Count == 0, Message = msg };
        }

        public static Response List(Ctx ctx)
        {
            if (!ctx.Admin) return ServerHost.Fail("Admins only.");
            var lines = ServerHost.Config.Current.Profiles
                .Select(p => $"  {p.Id}  ({p.Role}, {p.Model})  \"{p.Name}\"").ToList();
            string msg = $"{lines.Count} profiles in {ConfigLoader.Folder}:\n" + string.Join("\n", lines);
            // Registry.Count is the number of placed NPCs the registry currently tracks.
            msg += $"\n{ServerHost.Registry.Count} NPCs placed in this world.";
            if (ServerHost.Config.Errors.Count > 0)
                msg += "\nProblems:\n  " + string.Join("\n  ", ServerHost.Config.Errors);
            return new Response { Ok = true, Message = msg };
        }

        /// <summary>
        /// Resolves the request's user and id pair to a ZDO. It returns null with a player-facing
        /// message when the ZDO is gone or its prefab is not this mod's. Every action that targets
        /// an existing NPC goes through this method.
        /// </summary>
        private static ZDO Find(NpcRef req, out string error)
        {
            error = null;
            var zdo = req == null ? null : ZDOMan.instance.GetZDO(new ZDOID(req.ZdoUser, req.ZdoId));
            if (zdo == null) { error = "That NPC is already gone."; return null; }
            if (!NpcPrefabs.IsOurs(zdo.GetPrefab()))
            {
                // Refuse before anything else, so admin messages can never be used to
                // delete or reskin a tree, a door, or someone else's creature.
                error = "That's not one of this mod's NPCs.";
                return null;
            }
            return zdo;
        }

        /// <summary>
        /// Sets ownership to this session only when it does not already own the ZDO. Register and
        /// Edit call it before writing keys, and Destroy calls it before destroying.
        /// </summary>
        private static void Claim(ZDO zdo)
        {
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        }

        /// <summary>
        /// Removes the NPC from the registry, takes ownership, destroys the ZDO and broadcasts the
        /// shorter NPC list, in that order.
        /// </summary>
        private static void Destroy(ZDO zdo)
        {
            ServerHost.Registry.Remove(zdo.m_uid);
            Claim(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
            ServerHost.BroadcastNpcs();
        }
    }
}
