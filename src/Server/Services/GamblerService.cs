/*
 * Handles three paid or player-driven NPC requests: a weighted-chance prize roll, a timed buff
 * purchase, and player feedback that goes to a log file and optionally to Discord. The roll and
 * the buff share one flow. They resolve the NPC profile from the live config and check its role,
 * validate the request, charge through Payment.Charge, then fill the Response with items, client
 * actions or state and write an audit line. Failures before the charge attach the paid coins as an
 * item to the failure response. Feedback instead checks the text and a per-player cooldown, then
 * appends a log line and starts a webhook coroutine that runs after the reply is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoNia.Shared;

namespace SolnoNia.Server.Services
{
    internal static class GamblerService
    {
        public static Response Roll(Ctx ctx, GamblerRollRequest req)
        {
            // The coin amount is turned into an item here so that every early failure below can
            // carry it in its response.
            var coins = ServerHost.Coins(req?.PaidCoins ?? 0);
            var npc = ServerHost.Config.Current.GetProfile(req?.ProfileId);
            if (npc == null || npc.Role != "gambler") return ServerHost.Fail("This gambler has packed up.", coins);
            var table = npc.Gambler;
            // Entries with no item or a zero or negative weight are dropped, so they can never be
            // picked and do not add to the total weight.
            var loot = table.Loot.Where(l => !string.IsNullOrEmpty(l.Item) && l.Weight > 0).ToList();
            if (loot.Count == 0) return ServerHost.Fail("Nothing to win here yet.", coins);
            // The daily limit covers losses too, or a bad day is infinite.
            string rollKey = "gamble:" + npc.Id + ":" + DateTime.UtcNow.ToString("yyyyMMdd");
            // A missing key leaves rolled at 0.
            ctx.Data.DailyPurchases.TryGetValue(rollKey, out var rolled);
            // A DailyLimit of 0 or less means unlimited rolls.
            if (table.DailyLimit > 0 && rolled >= table.DailyLimit)
                return ServerHost.Fail($"You've rolled {table.DailyLimit} times today. Come back tomorrow.", coins);
            var resp = new Response { Ok = true };
            // The price is clamped at zero, and the charge happens before the roll; on failure
            // Charge supplies the response to return.
            if (!Payment.Charge(ctx, req, Math.Max(0, table.Price), resp, out var fail)) return fail;
            float total = loot.Sum(l => l.Weight);
            // Weighted pick. With weights 1 and 3 the total is 4; a roll of 2.5 minus 1 leaves
            // 1.5, minus 3 leaves -1.5, so the second entry wins.
            double roll = Rng.NextDouble() * total;
            // Defaults to the last entry in case float rounding leaves the roll just above zero
            // after the loop.
            var pick = loot.Last();
            foreach (var l in loot) { roll -= l.Weight; if (roll <= 0) { pick = l; break; } }
            // The counter rises after a successful charge, whatever was won.
            ctx.Data.DailyPurchases[rollKey] = rolled + 1;
            // Amount and quality are floored at 1, so a prize entry with 0 still gives one item of
            // quality 1.
            var won = new ItemRecord { Prefab = pick.Item, Stack = Math.Max(1, pick.Amount), Quality = Math.Max(1, pick.Quality) };
            resp.Give.Add(won);
            resp.Message = $"You won {won.Stack}x {pick.Item}!";
            resp.State = Newtonsoft.Json.Linq.JObject.FromObject(new { won });
            ServerHost.Store.Audit(ctx.Name, $"gamble {npc.Id} paid {table.Price} won {won.Stack}x {pick.Item}");
            return resp;
        }

        static readonly Random Rng = new Random();
    }

    internal static class BufferService
    {
        public static Response Buy(Ctx ctx, BufferBuyRequest req)
        {
            var coins = ServerHost.Coins(req?.PaidCoins ?? 0);
            var npc = ServerHost.Config.Current.GetProfile(req?.ProfileId);
            if (npc == null || npc.Role != "buffer") return ServerHost.Fail("This buffer is away.", coins);
            // The index refers to the NPC's current offer list, which may have changed since the
            // client displayed it.
            if (req.Index < 0 || req.Index >= npc.Buffs.Count) return ServerHost.Fail("That offer changed; look again.", coins);
            var offer = npc.Buffs[req.Index];
            // The offer's Requires key must be held, checked through ServerHost.HasKey.
            if (!ServerHost.HasKey(offer.Requires)) return ServerHost.Fail("You haven't earned that blessing yet.", coins);
            var resp = new Response { Ok = true };
            if (!Payment.Charge(ctx, req, Math.Max(0, offer.Price), resp, out var fail)) return fail;
            string effect = ServerHost.Config.Current.BuffEffectName(offer.Buff);
            // The buff is applied by the client as an action; its duration is floored at 1 second.
            resp.Actions.Add(new ClientAction { Kind = "buff", Arg = effect, Amount = Math.Max(1, offer.Seconds) });
            // Falls back to the raw buff id when the config has no named buff for it.
            string name = ServerHost.Config.Current.GetBuff(offer.Buff)?.Name ?? offer.Buff;
            resp.Message = name + " for " + FormatTime(offer.Seconds) + ".";
            ServerHost.Store.Audit(ctx.Name, $"buff {npc.Id} {offer.Buff} {offer.Seconds}s for {offer.Price}");
            return resp;
        }

        /// <summary>
        /// Picks a unit by size: 5400 gives "1.5 h", 120 gives "2 min", 45 gives "45 s".
        /// </summary>
        public static string FormatTime(float seconds) =>
            seconds >= 3600 ? $"{seconds / 3600f:0.#} h" : seconds >= 60 ? $"{seconds / 60f:0} min" : $"{seconds:0} s";
    }

    // Player feedback: written to a per-world log and, if configured, posted to a
    // Discord webhook; the sender gets a nod and a rate limit so the channel stays usable.
    internal static class FeedbackService
    {
        /// <summary>
        /// Text shorter than 3 characters after trimming is rejected, and longer text is cut to
        /// MaxLength.
        /// </summary>
        public static Response Submit(Ctx ctx, FeedbackRequest req)
        {
            var cfg = ServerHost.Settings.Feedback;
            string text = (req?.Text ?? "").Trim();
            if (text.Length < 3) return ServerHost.Fail("Write a few words first.");
            if (text.Length > cfg.MaxLength) text = text.Substring(0, cfg.MaxLength);
            // The category must match a configured one, ignoring case, and is stored with the
            // configured spelling; anything else becomes "Other".
            string category = cfg.Categories.FirstOrDefault(c => string.Equals(c, req.Category, StringComparison.OrdinalIgnoreCase)) ?? "Other";
            double since = (DateTime.UtcNow - ctx.Data.LastFeedbackUtc).TotalMinutes;
            // With MinutesBetween at 10 and 3.2 minutes elapsed, the player is told 7 min.
            if (since < cfg.MinutesBetween) return ServerHost.Fail($"You can send another in {Math.Ceiling(cfg.MinutesBetween - since)} min.");
            // The timestamp is set before the log and webhook writes, so a failed write still
            // counts toward the cooldown.
            ctx.Data.LastFeedbackUtc = DateTime.UtcNow;
            // Tab-separated fields; newlines in the text become spaces so each entry stays on one
            // log line.
            string line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm}Z\t{category}\t{ctx.Name} ({ctx.PlayerId})\tat {req.X:0},{req.Z:0}\t{text.Replace('\n', ' ')}";
            // A failed write is only logged, so the player still gets a success reply.
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(ConfigLoader.Folder, "data", ZNet.instance.GetWorldName() + ".feedback.log"), line + Environment.NewLine); }
            catch (Exception e) { Log.Warn("Couldn't write feedback log: " + e.Message); }
            // The post needs a configured URL and a live plugin instance to host the coroutine.
            if (!string.IsNullOrWhiteSpace(cfg.DiscordWebhook) && Plugin.Instance != null)
            {
                string msg = $"**{category}** from **{ctx.Name}** at {req.X:0}, {req.Z:0}\n{text}";
                // The post is not awaited, so the reply goes out before it finishes.
                Plugin.Instance.StartCoroutine(PostWebhook(cfg.DiscordWebhook.Trim(), msg));
            }
            ServerHost.Store.Audit(ctx.Name, "feedback " + category + ": " + text);
            return new Response { Ok = true, Message = "Thanks, the admins will see it." };
        }

        static System.Collections.IEnumerator PostWebhook(string url, string content)
        {
            // No @everyone, @here, role or user pings from what a player typed.
            var body = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new { content, allowed_mentions = new { parse = new string[0] } }));
            // The using block disposes the request once the coroutine resumes after the send.
            using (var www = new UnityEngine.Networking.UnityWebRequest(url, "POST"))
            {
                www.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(body);
                www.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                www.SetRequestHeader("Content-Type", "application/json");
                yield return www.SendWebRequest();
                // A failed post is only logged; the feedback has already been accepted.
                if (www.result != UnityEngine.Networking.UnityWebRequest.Result.Success) Log.Warn("Feedback webhook failed: " + www.error);
            }
        }
    }
}
