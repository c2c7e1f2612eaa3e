// Part of the stand-in for the service's server (see StandInServer.cs): alert images, general info, holidays, market snapshots and heartbeats.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace StandIn
{
    /// <summary>
    /// download (also GET /images/NAME on the HTTP side), general_info, holidays_command/get_holidays,
    /// and alerts_service_command's market_snapshot_subscribe / _unsubscribe and stream_heartbeat.
    /// </summary>
    public partial class StandInServer
    {
        /// <summary>The alert history kept: general_info's oldest alert is this many days back.</summary>
        private const int HistoryDays = 90;
        private static readonly TimeSpan SnapshotPeriod = TimeSpan.FromSeconds(2);
        private int _nextSnapshotId;

        private static readonly TimeZoneInfo MarketZone = FindMarketZone();

        private static TimeZoneInfo FindMarketZone()
        {
            foreach (string id in new[] { "America/New_York", "Eastern Standard Time" })
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(id);
                }
                catch (Exception)
                {
                }
            }
            return TimeZoneInfo.Local;
        }

        private static DateTime MarketNow
        {
            get { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, MarketZone); }
        }

        /// <summary>Midnight of the day in the market's zone, as time_t.</summary>
        private static long TimeT(DateTime day)
        {
            DateTime utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified), MarketZone);
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private class MarketHoliday
        {
            public DateTime Day;
            public string Country;
            public bool Closed;
            public bool HalfDay;
        }

        /// <summary>
        /// The small holiday calendar: (country, day of a year, closed, half day). A holiday that
        /// falls on a weekend is left out (no observed days).
        /// </summary>
        private static readonly Tuple<string, Func<int, DateTime>, bool, bool>[] HolidayRules =
        {
            Tuple.Create("US", (Func<int, DateTime>)(year => new DateTime(year, 1, 1)), true, false),
            Tuple.Create("US", (Func<int, DateTime>)(year => Easter(year).AddDays(-2)), true, false),
            Tuple.Create("US", (Func<int, DateTime>)(year => NthWeekday(year, 6, DayOfWeek.Monday, 1).AddDays(-7)), true, false),
            Tuple.Create("US", (Func<int, DateTime>)(year => new DateTime(year, 7, 4)), true, false),
            Tuple.Create("US", (Func<int, DateTime>)(year => NthWeekday(year, 9, DayOfWeek.Monday, 1)), true, false),
            Tuple.Create("US", (Func<int, DateTime>)(year => NthWeekday(year, 11, DayOfWeek.Thursday, 4)), true, false),
            Tuple.Create("US", (Func<int, DateTime>)(year => NthWeekday(year, 11, DayOfWeek.Thursday, 4).AddDays(1)), false, true),
            Tuple.Create("US", (Func<int, DateTime>)(year => new DateTime(year, 12, 24)), false, true),
            Tuple.Create("US", (Func<int, DateTime>)(year => new DateTime(year, 12, 25)), true, false),
            Tuple.Create("Canada", (Func<int, DateTime>)(year => new DateTime(year, 1, 1)), true, false),
            Tuple.Create("Canada", (Func<int, DateTime>)(year => Easter(year).AddDays(-2)), true, false),
            Tuple.Create("Canada", (Func<int, DateTime>)(year => LastMondayUpTo(new DateTime(year, 5, 24))), true, false),
            Tuple.Create("Canada", (Func<int, DateTime>)(year => new DateTime(year, 7, 1)), true, false),
            Tuple.Create("Canada", (Func<int, DateTime>)(year => NthWeekday(year, 9, DayOfWeek.Monday, 1)), true, false),
            Tuple.Create("Canada", (Func<int, DateTime>)(year => NthWeekday(year, 10, DayOfWeek.Monday, 2)), true, false),
            Tuple.Create("Canada", (Func<int, DateTime>)(year => new DateTime(year, 12, 25)), true, false),
            Tuple.Create("Canada", (Func<int, DateTime>)(year => new DateTime(year, 12, 26)), true, false),
        };

        /// <summary>The n-th weekday of the month.</summary>
        private static DateTime NthWeekday(int year, int month, DayOfWeek day, int n)
        {
            var first = new DateTime(year, month, 1);
            return first.AddDays(((int)day - (int)first.DayOfWeek + 7) % 7 + 7 * (n - 1));
        }

        private static DateTime LastMondayUpTo(DateTime day)
        {
            return day.AddDays(-(((int)day.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7));
        }

        /// <summary>Easter Sunday (the Gregorian computus).</summary>
        private static DateTime Easter(int year)
        {
            int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
            int h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m = (a + 11 * h + 22 * l) / 451, month = (h + l - 7 * m + 114) / 31, day = (h + l - 7 * m + 114) % 31 + 1;
            return new DateTime(year, month, day);
        }

        /// <summary>The weekday holidays of the years given, in date order.</summary>
        private static List<MarketHoliday> HolidaysOf(params int[] years)
        {
            return (from year in years
                    from rule in HolidayRules
                    let day = rule.Item2(year)
                    where day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday
                    orderby day
                    select new MarketHoliday { Day = day, Country = rule.Item1, Closed = rule.Item3, HalfDay = rule.Item4 }).ToList();
        }

        private static bool IsTradingDay(DateTime day, List<MarketHoliday> holidays)
        {
            return day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday &&
                !holidays.Any(holiday => holiday.Country == "US" && holiday.Closed && holiday.Day == day.Date);
        }

        /// <summary>A GIF drawn from the file name: a 20 x 20 square in a colour taken from the name.</summary>
        private static byte[] DrawImage(string fileName)
        {
            byte[] hash;
            using (MD5 md5 = MD5.Create())
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(fileName.ToLowerInvariant()));
            using (var bitmap = new Bitmap(20, 20))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.FromArgb(hash[0], hash[1], hash[2]));
                graphics.DrawRectangle(Pens.Black, 0, 0, 19, 19);
                bitmap.Save(stream, ImageFormat.Gif);
                return stream.ToArray();
            }
        }

        /// <summary>The image of "file" (the location is not needed to draw it).</summary>
        [Command("download")]
        private void Download(Request request)
        {
            request.Reply(DrawImage(request["file"] ?? ""));
        }

        [Http]
        private HttpReply ImageHttp(HttpRequest request)
        {
            const string prefix = "/images/";
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            if (request.Method != "GET" || !path.StartsWith(prefix, StringComparison.Ordinal))
                return null;
            string name = path.Substring(path.LastIndexOf('/') + 1);
            return "" == name ? null : new HttpReply { ContentType = "image/gif", Body = DrawImage(name) };
        }

        [Command("general_info")]
        private void GeneralInfo(Request request)
        {
            var xml = new StringBuilder("<API><ALERT_TYPES>");
            foreach (CatalogueAlert alert in Catalogue.Alerts)
                xml.Append("<" + alert.Code + " DIRECTION=\"" + SecurityElement.Escape(alert.Direction) + "\" DESCRIPTION=\"" + SecurityElement.Escape(alert.Description) +
                    "\" QUALITY_NAME=\"" + SecurityElement.Escape(alert.QualityName) + "\" QUALITY_FORMAT=\"" + SecurityElement.Escape(alert.QualityFormat) + "\"/>");
            xml.Append("</ALERT_TYPES><EXCHANGES>");
            foreach (KeyValuePair<string, string> exchange in Catalogue.Exchanges)
                xml.Append("<E CODE=\"" + SecurityElement.Escape(exchange.Key) + "\" DESCRIPTION=\"" + SecurityElement.Escape(exchange.Value) + "\"/>");
            // The OddsMaker can run over the trading days of the alert history.
            DateTime today = MarketNow.Date, oldest = today.AddDays(-HistoryDays);
            List<MarketHoliday> holidays = HolidaysOf(oldest.Year, today.Year);
            int tradingDays = Enumerable.Range(0, HistoryDays).Count(i => IsTradingDay(oldest.AddDays(i), holidays));
            xml.Append("</EXCHANGES><OM_DAY_COUNT><COUNT DAYS=\"" + tradingDays + "\"/></OM_DAY_COUNT><HISTORY OLDEST_ALERT=\"" + TimeT(oldest) + "\"/></API>");
            request.Reply(xml.ToString());
        }

        /// <summary>This year's and next year's weekday holidays.</summary>
        [Command("holidays_command/get_holidays")]
        private void GetHolidays(Request request)
        {
            int year = MarketNow.Year;
            List<MarketHoliday> holidays = HolidaysOf(year, year + 1);
            var xml = new StringBuilder("<API type=\"holidays\" COUNT=\"" + holidays.Count + "\"");
            for (int i = 1; i <= holidays.Count; i++)
            {
                MarketHoliday holiday = holidays[i - 1];
                xml.Append(" DAY" + i + "=\"" + TimeT(holiday.Day) + "\" COUNTRY" + i + "=\"" + holiday.Country + "\" CLOSED" + i + "=\"" +
                    (holiday.Closed ? 1 : 0) + "\" HALF_DAY" + i + "=\"" + (holiday.HalfDay ? 1 : 0) + "\"");
            }
            request.Reply(xml.Append("/>").ToString());
        }

        /// <summary>The connection's live market snapshot subscriptions.</summary>
        private static ConcurrentDictionary<string, bool> Snapshots(Request request)
        {
            return request.Client.State<ConcurrentDictionary<string, bool>>("market_snapshot");
        }

        [Command("alerts_service_command/market_snapshot_subscribe")]
        private void MarketSnapshotSubscribe(Request request)
        {
            string id = "snapshot-" + Interlocked.Increment(ref _nextSnapshotId).ToString(CultureInfo.InvariantCulture);
            ConcurrentDictionary<string, bool> live = Snapshots(request);
            live[id] = true;
            request.Reply(JsonConvert.SerializeObject(new { SubCommand = "market_snapshot_subscribe_success", SubscriptionId = id, HeartbeatSeconds = 60 }));
            Func<bool> keepGoing = () => live.ContainsKey(id) && !request.Client.Closed;
            Action send = () =>
            {
                if (!request.Reply(MarketSnapshotData()))
                    live.TryRemove(id, out bool unused);
            };
            send();
            Repeat(SnapshotPeriod, keepGoing, send);
        }

        /// <summary>
        /// The share of the table's symbols up and down from the previous close. The table has one
        /// move per symbol, so every window shows that move; it has no highs or lows.
        /// </summary>
        private string MarketSnapshotData()
        {
            int count = Math.Max(1, Market.Rows.Count);
            var window = new
            {
                BullishPercent = Math.Round(100.0 * Market.Rows.Count(row => row.Price > row.PrevClose) / count, 1),
                BearishPercent = Math.Round(100.0 * Market.Rows.Count(row => row.Price < row.PrevClose) / count, 1)
            };
            DateTime now = MarketNow;
            TimeSpan time = now.TimeOfDay;
            string state = !IsTradingDay(now, HolidaysOf(now.Year)) ? "closed"
                : time < TimeSpan.FromHours(4) ? "closed"
                : time < new TimeSpan(9, 30, 0) ? "premarket"
                : time < TimeSpan.FromHours(16) ? "open"
                : time < TimeSpan.FromHours(20) ? "postmarket" : "closed";
            return JsonConvert.SerializeObject(new
            {
                SubCommand = "market_snapshot_data",
                Data = new
                {
                    Type = "market_snapshot",
                    HasData = true,
                    AsOf = DateTime.UtcNow,
                    MarketState = state,
                    Data = new { Session = window, Last15m = window, Last5m = window }
                },
                Timestamp = DateTime.UtcNow
            });
        }

        [Command("alerts_service_command/market_snapshot_unsubscribe")]
        private void MarketSnapshotUnsubscribe(Request request)
        {
            Snapshots(request).TryRemove(request["subscription_id"] ?? "", out bool unused);
        }

        [Command("alerts_service_command/stream_heartbeat")]
        private void StreamHeartbeat(Request request)
        {
            string id = request["subscription_id"] ?? "";
            request.Reply(Snapshots(request).ContainsKey(id)
                ? JsonConvert.SerializeObject(new { SubCommand = "stream_heartbeat_success", SubscriptionId = id })
                : JsonConvert.SerializeObject(new { SubCommand = "stream_heartbeat_error", SubscriptionId = id, Message = "subscription not found" }));
        }
    }
}
