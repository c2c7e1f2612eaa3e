// Part of the stand-in for the service's server (see StandInServer.cs): Money Machine profiles and the journal, performance and AI feeds.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using Newtonsoft.Json;

namespace StandIn
{
    /// <summary>
    /// money_machine_command (the account's Money Machine profiles), journal_command (the trade
    /// journal and its performance), ai_feed_command (the AI segments feed) and the AI long-term
    /// feed, which answers under whatever command name the caller passes.
    /// </summary>
    public partial class StandInServer
    {
        private class MoneyMachineProfile
        {
            public int Id;
            public int UserId;
            public string Broker;
            public string UserAccountId;
            public string Name;
            public string Description;
            public bool IsDefault;
            /// <summary>The base64 settings as the client sent them.</summary>
            public string Settings;
            public DateTime Created;
            public DateTime Updated;
        }

        private class MoneyMachineProfiles
        {
            public readonly List<MoneyMachineProfile> Profiles = new List<MoneyMachineProfile>();
            public int LastId;
        }

        /// <summary>A connection's live listeners by feed and window id.</summary>
        private class FeedListeners : ConcurrentDictionary<string, Request>
        {
        }

        private class JournalTrade
        {
            public string Symbol;
            public DateTime Date;
            public int Shares;
            public double Entry;
            public double Exit;

            public double Profit
            {
                get { return Math.Round((Exit - Entry) * Shares, 2); }
            }
        }

        /// <summary>An account's journal: the trades of one trading account and month, by "account/year/month".</summary>
        private class JournalBook : ConcurrentDictionary<string, List<JournalTrade>>
        {
        }

        // ---- Money Machine profiles ----

        [Command("money_machine_command/get_all_profiles")]
        private void GetAllProfiles(Request request)
        {
            var book = request.Client.Account.State<MoneyMachineProfiles>("money_machine");
            lock (book)
                request.Reply(JsonConvert.SerializeObject(new { book.Profiles }));
        }

        [Command("money_machine_command/get_profile")]
        private void GetMoneyMachineProfile(Request request)
        {
            var book = request.Client.Account.State<MoneyMachineProfiles>("money_machine");
            lock (book)
                ReplyProfile(request, FindProfile(book, request));
        }

        [Command("money_machine_command/add_profile")]
        private void AddProfile(Request request)
        {
            var book = request.Client.Account.State<MoneyMachineProfiles>("money_machine");
            lock (book)
            {
                var profile = new MoneyMachineProfile { Id = ++book.LastId, UserId = request.Client.Account.UserId, Created = DateTime.UtcNow };
                book.Profiles.Add(profile);
                ReplyProfile(request, SetProfile(book, profile, request));
            }
        }

        [Command("money_machine_command/update_profile")]
        private void UpdateProfile(Request request)
        {
            var book = request.Client.Account.State<MoneyMachineProfiles>("money_machine");
            lock (book)
            {
                MoneyMachineProfile profile = FindProfile(book, request);
                ReplyProfile(request, null == profile ? null : SetProfile(book, profile, request));
            }
        }

        [Command("money_machine_command/delete_profile")]
        private void DeleteProfile(Request request)
        {
            var book = request.Client.Account.State<MoneyMachineProfiles>("money_machine");
            lock (book)
            {
                MoneyMachineProfile profile = FindProfile(book, request);
                book.Profiles.Remove(profile);
                ReplyProfile(request, profile);
            }
        }

        private static MoneyMachineProfile FindProfile(MoneyMachineProfiles book, Request request)
        {
            return book.Profiles.FirstOrDefault(profile => profile.Id.ToString(CultureInfo.InvariantCulture) == request["profile_id"]);
        }

        /// <summary>The request's fields into the profile; one default per user.</summary>
        private static MoneyMachineProfile SetProfile(MoneyMachineProfiles book, MoneyMachineProfile profile, Request request)
        {
            profile.Broker = request["broker"];
            profile.UserAccountId = request["user_account_id"];
            profile.Name = request["profile_name"];
            profile.Description = request["profile_description"];
            profile.IsDefault = request["profile_default"] == "1";
            profile.Settings = request["settings"];
            profile.Updated = DateTime.UtcNow;
            if (profile.IsDefault)
                foreach (MoneyMachineProfile other in book.Profiles)
                    other.IsDefault = other == profile;
            return profile;
        }

        /// <summary>{"Profile":{...}}, or {"Profile":null} when no profile has the id.</summary>
        private static void ReplyProfile(Request request, MoneyMachineProfile profile)
        {
            request.Reply(JsonConvert.SerializeObject(new { Profile = profile }));
        }

        // ---- Listeners ----

        /// <summary>
        /// Answers a streaming listen request with messages(0) now and messages(1), messages(2) ...
        /// every period, until the connection closes, StopListening, or a new listen request for the
        /// same feed and window replaces it.
        /// </summary>
        private void Listen(Request request, string feed, TimeSpan period, Func<int, IEnumerable<string>> messages)
        {
            var listeners = request.Client.State<FeedListeners>("feeds");
            string key = feed + "/" + request["window_id"];
            listeners[key] = request;
            foreach (string message in messages(0))
                request.Reply(message);
            int tick = 0;
            Repeat(period, () => !request.Client.Closed && listeners.TryGetValue(key, out Request current) && current == request, () =>
            {
                tick++;
                foreach (string message in messages(tick))
                    request.Reply(message);
            });
        }

        private static void StopListening(Request request, string feed)
        {
            request.Client.State<FeedListeners>("feeds").TryRemove(feed + "/" + request["window_id"], out Request unused);
        }

        /// <summary>The root attributes that every feed message carries, then the extra ones.</summary>
        private static string FeedRoot(Request request, string type, params object[] attributes)
        {
            var root = new StringBuilder("<API type=\"" + type + "\" epoch=\"" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "\"");
            if (null != request["window_id"])
                root.Append(" window_id=\"" + SecurityElement.Escape(request["window_id"]) + "\"");
            for (int i = 0; i + 1 < attributes.Length; i += 2)
                root.Append(" " + attributes[i] + "=\"" + SecurityElement.Escape(Convert.ToString(attributes[i + 1], CultureInfo.InvariantCulture)) + "\"");
            return root.ToString();
        }

        // ---- Trade journal ----

        /// <summary>Each user keeps two trading accounts in the journal.</summary>
        private static string[] JournalAccounts(Account account)
        {
            return new[] { account.Name + "-paper", account.Name + "-live" };
        }

        /// <summary>
        /// The trades that the journal keeps for the trading account and month, made on first use:
        /// one long trade per table symbol (only US symbols in the live account) on the month's n-th
        /// weekday, in at the previous close and out at the price; none
        /// dated after today and none for an account the user doesn't have.
        /// </summary>
        private List<JournalTrade> JournalTrades(Account account, string tradingAccount, int year, int month)
        {
            return account.State<JournalBook>("journal").GetOrAdd(tradingAccount + "/" + year + "/" + month, _ =>
            {
                var trades = new List<JournalTrade>();
                int index = Array.IndexOf(JournalAccounts(account), tradingAccount);
                if (index < 0 || month < 1 || month > 12 || year < 1 || year > 9999)
                    return trades;
                DateTime date = new DateTime(year, month, 1).AddDays(-1);
                foreach (MarketRow row in Market.Rows.Where(row => index == 0 || row.Country == "US"))
                {
                    do
                        date = date.AddDays(1);
                    while (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday);
                    if (date.Month != month || date > DateTime.Today)
                        break;
                    trades.Add(new JournalTrade { Symbol = row.Symbol, Date = date, Shares = index == 0 ? 100 : 50, Entry = row.PrevClose, Exit = row.Price });
                }
                return trades;
            });
        }

        [Command("journal_command/journal_get_accounts")]
        private void JournalGetAccounts(Request request)
        {
            string[] accounts = JournalAccounts(request.Client.Account);
            var attributes = new List<object> { "count", accounts.Length };
            for (int i = 0; i < accounts.Length; i++)
                attributes.AddRange(new object[] { "name" + (i + 1), accounts[i] });
            request.Reply(FeedRoot(request, "journal_accounts", attributes.ToArray()) + "/>");
        }

        /// <summary>update, status and monthly_stats at once, then intraday every second.</summary>
        [Command("journal_command/journal_add_listener")]
        private void JournalAddListener(Request request)
        {
            string tradingAccount = request["account"] ?? "";
            int year = request.Int("year", DateTime.Today.Year), month = request.Int("month", DateTime.Today.Month);
            List<JournalTrade> trades = JournalTrades(request.Client.Account, tradingAccount, year, month);
            Listen(request, "journal", TimeSpan.FromSeconds(1), tick =>
            {
                if (tick > 0)
                    return new[] { FeedRoot(request, "intraday", "account", tradingAccount) + ">" +
                        string.Concat(trades.Select(trade => Market.Find(trade.Symbol)).Distinct().Select(row =>
                            "<POSITION symbol=\"" + row.Symbol + "\" price=\"" + MarketRow.Text(row.Price) + "\" change=\"" + MarketRow.Text(row.Change) + "\"/>")) +
                        "</API>" };
                int winners = trades.Count(trade => trade.Profit > 0);
                return new[]
                {
                    FeedRoot(request, "update", "account", tradingAccount, "year", year, "month", month, "count", trades.Count) + ">" +
                        string.Concat(trades.Select(trade => "<TRADE symbol=\"" + trade.Symbol + "\" date=\"" + trade.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                            "\" side=\"long\" shares=\"" + trade.Shares + "\" entry=\"" + MarketRow.Text(trade.Entry) +
                            "\" exit=\"" + MarketRow.Text(trade.Exit) + "\" profit=\"" + MarketRow.Text(trade.Profit) + "\"/>")) + "</API>",
                    FeedRoot(request, "status", "account", tradingAccount, "state", "ready", "trades", trades.Count) + "/>",
                    FeedRoot(request, "monthly_stats", "account", tradingAccount, "year", year, "month", month, "trades", trades.Count,
                        "winners", winners, "losers", trades.Count - winners, "profit", Math.Round(trades.Sum(trade => trade.Profit), 2)) + "/>",
                };
            });
        }

        [Command("journal_command/journal_remove_listener")]
        private void JournalRemoveListener(Request request)
        {
            StopListening(request, "journal");
        }

        /// <summary>The account's months of this year so far, now and every two seconds.</summary>
        [Command("journal_command/journal_add_performance_listener")]
        private void JournalAddPerformanceListener(Request request)
        {
            string tradingAccount = request["account"] ?? "";
            Listen(request, "performance", TimeSpan.FromSeconds(2), tick =>
            {
                DateTime today = DateTime.Today;
                var months = Enumerable.Range(1, today.Month).Select(month => Tuple.Create(month, JournalTrades(request.Client.Account, tradingAccount, today.Year, month))).ToList();
                List<JournalTrade> all = months.SelectMany(month => month.Item2).ToList();
                return new[]
                {
                    FeedRoot(request, "performance", "account", tradingAccount, "trades", all.Count, "winners", all.Count(trade => trade.Profit > 0),
                        "profit", Math.Round(all.Sum(trade => trade.Profit), 2)) + ">" +
                    string.Concat(months.Select(month => "<MONTH year=\"" + today.Year + "\" month=\"" + month.Item1 + "\" trades=\"" + month.Item2.Count +
                        "\" profit=\"" + MarketRow.Text(Math.Round(month.Item2.Sum(trade => trade.Profit), 2)) + "\"/>")) + "</API>"
                };
            });
        }

        [Command("journal_command/journal_remove_performance_listener")]
        private void JournalRemovePerformanceListener(Request request)
        {
            StopListening(request, "performance");
        }

        // ---- AI feeds ----

        /// <summary>The AI segments are the exchanges that the market table has symbols on.</summary>
        private List<KeyValuePair<string, string>> AiSegments()
        {
            return Catalogue.Exchanges.Where(exchange => Market.Rows.Any(row => row.Exchange == exchange.Key)).ToList();
        }

        /// <summary>A long signal for a rise from the close, a short one for a fall; the score grows with the move.</summary>
        private static string AiSignal(MarketRow row)
        {
            return row.ChangePercent >= 0 ? "Long" : "Short";
        }

        private static int AiScore(MarketRow row)
        {
            return (int)Math.Max(0, Math.Min(100, Math.Round(50 + 25 * Math.Abs(row.ChangePercent))));
        }

        [Command("ai_feed_command/ai_get_segments")]
        private void AiGetSegments(Request request)
        {
            List<KeyValuePair<string, string>> segments = AiSegments();
            var attributes = new List<object> { "count", segments.Count };
            for (int i = 0; i < segments.Count; i++)
                attributes.AddRange(new object[] { "NAME" + (i + 1), segments[i].Value, "CODE" + (i + 1), segments[i].Key });
            request.Reply(FeedRoot(request, "ai_segments", attributes.ToArray()) + "/>");
        }

        /// <summary>The segment's CSV as an update now, then status and refresh in turn every half second.</summary>
        [Command("ai_feed_command/ai_add_listener")]
        private void AiAddListener(Request request)
        {
            string segment = request["segment"] ?? "";
            Listen(request, "ai", TimeSpan.FromMilliseconds(500), tick =>
            {
                if (tick > 0 && tick % 2 == 0)
                    return new[] { FeedRoot(request, "refresh", "segment", segment) + "/>" };
                var csv = new StringBuilder("Symbol,Name,Price,Change %,Signal,Score\n");
                foreach (MarketRow row in Market.Rows.Where(row => row.Exchange == segment))
                    csv.Append(string.Join(",", row.Symbol, CsvField(row.Name), MarketRow.Text(row.Price), MarketRow.Text(row.ChangePercent), AiSignal(row), AiScore(row)) + "\n");
                return new[] { FeedRoot(request, tick == 0 ? "update" : "status", "segment", segment) + ">" + SecurityElement.Escape(csv.ToString()) + "</API>" };
            });
        }

        [Command("ai_feed_command/ai_remove_listener")]
        private void AiRemoveListener(Request request)
        {
            StopListening(request, "ai");
        }

        /// <summary>One strategy per symbol of the segment, as XML text in the content attribute.</summary>
        [Command("ai_feed_command/ai_get_strategies")]
        private void AiGetStrategies(Request request)
        {
            string segment = request["segment"] ?? "";
            string content = "<STRATEGIES SEGMENT=\"" + SecurityElement.Escape(segment) + "\">" +
                string.Concat(Market.Rows.Where(row => row.Exchange == segment).Select(row =>
                    "<STRATEGY NAME=\"" + AiSignal(row) + " " + row.Symbol + "\" SYMBOL=\"" + row.Symbol + "\" DIRECTION=\"" + AiSignal(row) +
                    "\" SCORE=\"" + AiScore(row) + "\"/>")) + "</STRATEGIES>";
            request.Reply(FeedRoot(request, "strategies", "content", content, "segment", segment) + "/>");
        }

        /// <summary>The whole table's long-term trend as CSV, now and every second.</summary>
        [Command("*/ailt_add_listener")]
        private void AiLongTermAddListener(Request request)
        {
            Listen(request, "ailt", TimeSpan.FromSeconds(1), tick =>
            {
                var csv = new StringBuilder("Symbol,Name,Exchange,Price,Prev Close,Trend\n");
                foreach (MarketRow row in Market.Rows)
                    csv.Append(string.Join(",", row.Symbol, CsvField(row.Name), row.Exchange, MarketRow.Text(row.Price), MarketRow.Text(row.PrevClose),
                        row.Change > 0 ? "Up" : row.Change < 0 ? "Down" : "Flat") + "\n");
                return new[] { FeedRoot(request, "update") + ">" + SecurityElement.Escape(csv.ToString()) + "</API>" };
            });
        }

        [Command("*/ailt_remove_listener")]
        private void AiLongTermRemoveListener(Request request)
        {
            StopListening(request, "ailt");
        }
    }
}
