// Part of the stand-in for the service's server (see StandInServer.cs): chart candles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;

namespace StandIn
{
    /// <summary>
    /// Chart candles (candles_command / chart_data): one reply per requested symbol, a CSV whose
    /// header is the prototype's column names.
    /// </summary>
    public partial class StandInServer
    {
        /// <summary>
        /// The prototype is a list "kind {columns} {options}": kind daily or intraday, each column
        /// a list whose first word is its name (START, END, OPEN, HIGH, LOW, CLOSE, VOLUME, or
        /// "EMA n FIELD" / "SMA n FIELD" over the candles), the options key/value pairs
        /// (minutes_per_candle, candle_size day/week/month). The candles run in a straight line
        /// from the symbol's previous close to its price over row_count + extra_row_count
        /// candles (the extra ones only warm the averages up); the last row_count are sent, the
        /// newest starting before start_before (default now), going back to at_least_from when
        /// that is older, less the ones that start before since.
        /// </summary>
        [Command("candles_command/chart_data")]
        private void ChartData(Request request)
        {
            List<string> prototype = CandleTable.SplitList(request["prototype"] ?? "");
            List<string> names = CandleTable.SplitList(prototype.Count > 1 ? prototype[1] : "")
                .Select(column => CandleTable.SplitList(column).FirstOrDefault() ?? "").ToList();
            List<string> options = CandleTable.SplitList(prototype.Count > 2 ? prototype[2] : "");
            Func<string, string> option = key =>
            {
                int at = options.IndexOf(key);
                return at >= 0 && at + 1 < options.Count ? options[at + 1] : null;
            };
            bool intraday = prototype.FirstOrDefault() == "intraday";
            int minutes = Math.Max(1, (int)TopListTable.Number(option("minutes_per_candle"), 1L));
            Func<DateTime, int, DateTime> step;
            if (intraday)
                step = (time, count) => time.AddMinutes(minutes * count);
            else if (option("candle_size") == "month")
                step = (time, count) => time.AddMonths(count);
            else
                step = (time, count) => time.AddDays((option("candle_size") == "week" ? 7 : 1) * count);
            long nowT = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The newest candle is the one that holds the second before start_before (or now).
            DateTime last = DateTimeOffset.FromUnixTimeSeconds(TopListTable.Number(request["start_before"], nowT) - 1).UtcDateTime;
            DateTime newest = intraday ? new DateTime(last.Ticks - last.Ticks % (minutes * TimeSpan.TicksPerMinute), DateTimeKind.Utc) : last.Date;
            int rowCount = Math.Max(0, request.Int("row_count", (int)TopListTable.Number(option("row_count"), 0L)));
            if (null != request["at_least_from"])
            {
                DateTime oldest = DateTimeOffset.FromUnixTimeSeconds(TopListTable.Number(request["at_least_from"], nowT)).UtcDateTime;
                while (rowCount < 5000 && step(newest, 1 - rowCount) > oldest)
                    rowCount++;
            }
            int total = rowCount + Math.Max(0, request.Int("extra_row_count", 0));
            long since = TopListTable.Number(request["since"], 0L);
            foreach (string symbol in (request["symbols"] ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                MarketRow row = Market.Find(symbol);
                if (null == row)
                {
                    request.Reply("<API symbol=\"" + SecurityElement.Escape(symbol) + "\" type=\"error\">unknown symbol</API>");
                    continue;
                }
                var candles = new List<Dictionary<string, double>>();
                for (int i = 0; i < total; i++)
                {
                    DateTime start = step(newest, i + 1 - total);
                    double open = Math.Round(row.PrevClose + (row.Price - row.PrevClose) * i / total, 4);
                    double close = Math.Round(row.PrevClose + (row.Price - row.PrevClose) * (i + 1) / total, 4);
                    candles.Add(new Dictionary<string, double>
                    {
                        { "START", new DateTimeOffset(start).ToUnixTimeSeconds() },
                        { "END", new DateTimeOffset(step(start, 1)).ToUnixTimeSeconds() },
                        { "OPEN", open }, { "CLOSE", close },
                        { "HIGH", Math.Round(Math.Max(open, close) + row.Price * 0.001, 4) },
                        { "LOW", Math.Round(Math.Min(open, close) - row.Price * 0.001, 4) },
                        { "VOLUME", row.Volume / Math.Max(1, total) }
                    });
                }
                var csv = new StringBuilder(string.Join(",", names) + "\n");
                for (int i = total - rowCount; i < total; i++)
                {
                    if (candles[i]["START"] >= since)
                        csv.Append(string.Join(",", names.Select(name => CandleTable.Cell(candles, i, name)))).Append("\n");
                }
                request.Reply("<API symbol=\"" + SecurityElement.Escape(symbol) + "\" type=\"result\">" + SecurityElement.Escape(csv.ToString()) + "</API>");
            }
        }
    }

    /// <summary>The prototype's lists and the candle columns.</summary>
    public static class CandleTable
    {
        /// <summary>The elements of a brace-quoted list: "a {b c} d" gives a, "b c", d.</summary>
        public static List<string> SplitList(string text)
        {
            var items = new List<string>();
            int at = 0;
            while (true)
            {
                while (at < text.Length && char.IsWhiteSpace(text[at]))
                    at++;
                if (at >= text.Length)
                    return items;
                int start = at;
                if (text[at] == '{')
                {
                    int depth = 0;
                    do
                    {
                        depth += text[at] == '{' ? 1 : text[at] == '}' ? -1 : 0;
                        at++;
                    } while (at < text.Length && depth > 0);
                    items.Add(text.Substring(start + 1, Math.Max(0, at - start - 2)));
                }
                else
                {
                    while (at < text.Length && !char.IsWhiteSpace(text[at]))
                        at++;
                    items.Add(text.Substring(start, at - start));
                }
            }
        }

        /// <summary>
        /// A column of candle i: a field, or "EMA n FIELD" / "SMA n FIELD" over candles 0..i; an
        /// unknown name is an empty cell.
        /// </summary>
        public static string Cell(List<Dictionary<string, double>> candles, int i, string name)
        {
            string[] words = name.Split(' ');
            if (words.Length == 3 && (words[0] == "EMA" || words[0] == "SMA") && int.TryParse(words[1], out int period) && period > 0 &&
                candles[i].ContainsKey(words[2]))
            {
                double value;
                if (words[0] == "SMA")
                    value = candles.Skip(Math.Max(0, i + 1 - period)).Take(Math.Min(period, i + 1)).Average(candle => candle[words[2]]);
                else
                {
                    double alpha = 2.0 / (period + 1);
                    value = candles[0][words[2]];
                    for (int k = 1; k <= i; k++)
                        value = alpha * candles[k][words[2]] + (1 - alpha) * value;
                }
                return Math.Round(value, 4).ToString(CultureInfo.InvariantCulture);
            }
            return candles[i].TryGetValue(name, out double field) ? field.ToString(CultureInfo.InvariantCulture) : "";
        }
    }
}
