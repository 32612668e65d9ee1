/*
 * Lets an admin add a circular no-PvP zone at given coordinates by appending a YAML entry to
 * territories.yml. The requested id is first turned into a slug, and ids already loaded are
 * rejected.
 */
using System;
using System.IO;
using System.Linq;
using SolnoNia.Shared;

namespace SolnoNia.Server.Services
{
    internal static class TerritoryService
    {
        /// <summary>Adds a zone from in-game coordinates. An in-world add
        /// defaults to a circle.</summary>
        public static Response AddZone(Ctx ctx, AdminZoneRequest req)
        {
            if (!ctx.Admin)
                return ServerHost.Fail("Admins only.");
            // Lowercases, replaces each run of other characters with one underscore and trims
            // underscores, so " My Zone! " becomes "my_zone". A null request ends up empty and
            // fails below before req is used.
            string id = System.Text.RegularExpressions.Regex
                .Replace((req?.Id ?? "").Trim().ToLowerInvariant(), "[^a-z0-9_-]+", "_").Trim('_');
            if (id.Length == 0)
                return ServerHost.Fail("Give the zone an id made of letters and numbers.");
            if (ServerHost.Config.Current.Territories.Any(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)))
                return ServerHost.Fail($"A zone '{id}' already exists; edit territories.yml to change it.");

            string path = Path.Combine(ConfigLoader.Folder, "territories.yml");
            string name = string.IsNullOrWhiteSpace(req.Name) ? id : req.Name.Trim();
            // Wraps the name as a single-quoted YAML scalar, doubling quotes and flattening line
            // breaks so the entry stays on one line.
            name = "'" + name.Replace('\r', ' ').Replace('\n', ' ').Replace("'", "''") + "'";
            // Invariant formatting keeps the decimal separator fixed, and the radius is raised to
            // at least 5.
            string entry = FormattableString.Invariant($@"
- id: {id}
  name: {name}
  shape: circle
  x: {req.X:0}
  z: {req.Z:0}
  radius: {Math.Max(5, req.Radius):0}
  noPvp: true
  noBuild: false
  noSpawn: false
");
            File.AppendAllText(path, entry);
            ServerHost.Store.Audit(ctx.Name, $"admin.zone {id} at {req.X:0},{req.Z:0} r{req.Radius:0}");
            return new Response
            {
                Ok = true,
                Message = $"Added zone '{id}' (no PvP by default). Edit territories.yml for other rules; it reloads on save."
            };
        }
    }
}
