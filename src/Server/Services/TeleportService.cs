/*
 * Handles a teleport request. It checks the NPC profile, the destination index, the unlock key and
 * a per-destination cooldown, then charges the cost. After that it starts the cooldown and returns
 * the target coordinates in the response.
 */
using SolnoNia.Shared;

namespace SolnoNia.Server.Services
{
    internal static class TeleportService
    {
        public static Response Go(Ctx ctx, TeleportRequest req)
        {
            // Every failure before the charge passes the coins the client sent back as this item
            // record.
            ItemRecord refund = ServerHost.Coins(req?.PaidCoins ?? 0);
            NpcProfile profile = ServerHost.Config.Current.GetProfile(req?.ProfileId);
            if (profile == null || profile.Role != "teleporter")
                return ServerHost.Fail("This teleporter is closed.", refund);

            if (req.Destination < 0 || req.Destination >= profile.Destinations.Count)
                return ServerHost.Fail("Destinations changed; talk to me again.", refund);

            Destination dest = profile.Destinations[req.Destination];
            if (!ServerHost.HasKey(dest.Requires))
                return ServerHost.Fail("You haven't unlocked that place yet.", refund);

            // Cooldowns are stored per player and keyed by profile id and destination index, so
            // each destination has its own timer.
            string cooldownKey = $"{profile.Id}:{req.Destination}";
            if (ctx.Data.Cooldowns.TryGetValue(cooldownKey, out System.DateTime until) &&
                until > System.DateTime.UtcNow)
            {
                // Rounds up so the message never says 0: 2.3 seconds left reads as 3.
                int secs = (int)System.Math.Ceiling((until - System.DateTime.UtcNow).TotalSeconds);
                return ServerHost.Fail($"Wait {secs} more seconds.", refund);
            }

            // Charge first, THEN start the cooldown, so a failed charge doesn't start it.
            var response = new Response { Ok = true, Message = $"Off to {dest.Name}!" };
            if (!Payment.Charge(ctx, req, dest.Cost, response, out Response failure))
                return failure;

            // A cooldown of 0 or less sets no timer.
            if (dest.CooldownSeconds > 0)
                ctx.Data.Cooldowns[cooldownKey] = System.DateTime.UtcNow.AddSeconds(dest.CooldownSeconds);

            response.TeleportTo = new[] { dest.X, dest.Y, dest.Z };
            ServerHost.Store.Audit(ctx.Name, $"tp {profile.Id} -> {dest.Name} for {dest.Cost}");
            return response;
        }
    }
}
