/*
 * Checks a transmog request against the server settings: the feature must be on, a look must be
 * given, and that look must not be blocked (compared case-insensitively). It then charges the
 * configured cost and returns a success message.
 */
using System;
using System.Linq;
using SolnoNia.Shared;

namespace SolnoNia.Server.Services
{
    internal static class TransmogService
    {
        public static Response Apply(Ctx ctx, TransmogRequest req)
        {
            TransmogSettings t = ServerHost.Settings.Transmog;
            ItemRecord refund = ServerHost.Coins(req?.PaidCoins ?? 0);
            if (!t.Enabled)
                return ServerHost.Fail("Transmog is off on this server.", refund);
            if (string.IsNullOrEmpty(req?.Look))
                return ServerHost.Fail("Pick a look first.", refund);
            if (t.BlockedLooks.Any(b => string.Equals(b, req.Look, StringComparison.OrdinalIgnoreCase)))
                return ServerHost.Fail("That look isn't allowed here.", refund);

            var response = new Response { Ok = true, Message = "Looking sharp." };
            // A negative configured cost is charged as 0.
            if (!Payment.Charge(ctx, req, Math.Max(0, t.Cost), response, out Response failure))
                return failure;

            ServerHost.Store.Audit(ctx.Name, $"transmog {req.Item} -> {req.Look} for {t.Cost}");
            return response;
        }
    }
}
