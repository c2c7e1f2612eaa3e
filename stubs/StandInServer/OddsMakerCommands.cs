// Part of the stand-in for the service's server (see StandInServer.cs): OddsMaker.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;

namespace StandIn
{
    /// <summary>
    /// oddsmaker_listen, oddsmaker_new_request and oddsmaker_cancel_request: a back-test over the
    /// market table, its messages sent on the connection's listen channel.
    /// </summary>
    public partial class StandInServer
    {
        /// <summary>A connection's listen channel and its running back-tests by window id.</summary>
        private class OddsMakerChannel
        {
            public volatile Request Listen;
            public readonly ConcurrentDictionary<string, object> Running = new ConcurrentDictionary<string, object>();
        }

        /// <summary>Finished CSV files by window id, for the csv_location reply's URL.</summary>
        private readonly ConcurrentDictionary<string, string> _oddsMakerFiles = new ConcurrentDictionary<string, string>();

        [Command("oddsmaker_listen")]
        private void OddsMakerListen(Request request)
        {
            request.Client.State<OddsMakerChannel>("oddsmaker").Listen = request;
        }

        [Command("oddsmaker_cancel_request")]
        private void OddsMakerCancel(Request request)
        {
            request.Client.State<OddsMakerChannel>("oddsmaker").Running.TryRemove(request["window_id"] ?? "", out object unused);
        }

        /// <summary>
        /// One simulated trade per table symbol (in the request's location, passing the entry
        /// condition's MinX/MaxX filters) on each test day: entry at the table's price, and the move
        /// replays the table's change from the close scaled by 1, 0.5, 0 and -0.5 in turn, cut at
        /// the profit target or the stop loss. A trade wins when its move in the success direction
        /// reaches success_min_move ($ or % of the entry). One test day goes out per tick: progress,
        /// then its csv_row messages; at the end the CSV (csv_header, csv_list or csv_location, as
        /// return_csv_file asks) and finished.
        /// </summary>
        [Command("oddsmaker_new_request")]
        private void OddsMakerNewRequest(Request request)
        {
            var channel = request.Client.State<OddsMakerChannel>("oddsmaker");
            string windowId = request["window_id"] ?? "";
            var run = new object();
            channel.Running[windowId] = run;
            bool up = request["success_direction"] != "-";
            bool percent = request["success_type"] == "%";
            double minMove = request.Double("success_min_move", 0.01);
            double? target = request["profit_target"] == null ? (double?)null : request.Double("profit_target", 0);
            double? stop = request["stop_loss"] == null ? (double?)null : request.Double("stop_loss", 0);
            int days = Math.Max(1, request.Int("days_of_test", 1));
            int skip = Math.Max(0, request.Int("days_to_skip", 0));
            bool xml = request["xml_mode"] == "1";
            string csvMode = request["return_csv_file"] ?? "0";
            string location = request["location"] == "Canada" ? "Canada" : "US";
            List<MarketRow> rows = Market.Rows.Where(row => row.Country == location && PassesFilters(row, request["entry_condition"])).ToList();
            var csv = new StringBuilder();
            int day = 0, trades = 0, winners = 0;
            double profit = 0;
            Repeat(TimeSpan.FromMilliseconds(100), () => !request.Client.Closed && channel.Running.TryGetValue(windowId, out object current) && current == run, () =>
            {
                var messages = new StringBuilder();
                if (day < days)
                {
                    day++;
                    DateTime date = WeekdaysBefore(DateTime.Today, skip + day);
                    double scale = 1 - ((day - 1) % 4) * 0.5;
                    var dayRows = new StringBuilder();
                    foreach (MarketRow row in rows)
                    {
                        double move = (row.Price - row.PrevClose) * scale * (up ? 1 : -1);
                        Func<double?, double?> dollars = amount => amount.HasValue && percent ? amount * row.Price / 100 : amount;
                        if (target.HasValue && move >= dollars(target))
                            move = dollars(target).Value;
                        if (stop.HasValue && -move >= dollars(stop))
                            move = -dollars(stop).Value;
                        bool winner = (percent ? 100 * move / row.Price : move) >= minMove;
                        trades++;
                        winners += winner ? 1 : 0;
                        profit += move;
                        string line = string.Join(",", row.Symbol, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), MarketRow.Text(row.Price),
                            MarketRow.Text(Math.Round(row.Price + (up ? move : -move), 2)), MarketRow.Text(Math.Round(move, 2)), winner ? "1" : "0") + "\n";
                        csv.Append(line);
                        dayRows.Append(line);
                    }
                    string progress = xml
                        ? "<MESSAGE><PROGRESS DAY=\"" + day + "\" DAYS=\"" + days + "\" TRADES=\"" + trades + "\" WINNERS=\"" + winners +
                          "\" PROFIT=\"" + MarketRow.Text(Math.Round(profit, 2)) + "\"/></MESSAGE>"
                        : "\\b Day " + day + " of " + days + "\\b0\\par Trades: " + trades + ", winners: " + winners +
                          ", profit: $" + MarketRow.Text(Math.Round(profit, 2)) + "\\par";
                    messages.Append(OddsMakerMessage(windowId, "progress", progress));
                    if (csvMode == "streaming" && dayRows.Length > 0)
                        messages.Append(OddsMakerMessage(windowId, "csv_row", SecurityElement.Escape(dayRows.ToString())));
                }
                else
                {
                    const string header = "Symbol,Date,Entry Price,Exit Price,Profit,Winner\n";
                    if (csvMode == "streaming")
                        messages.Append(OddsMakerMessage(windowId, "csv_header", header));
                    else if (csvMode == "list")
                        messages.Append(OddsMakerMessage(windowId, "csv_list", SecurityElement.Escape(header + csv)));
                    else if (csvMode == "location")
                    {
                        _oddsMakerFiles[windowId] = header + csv;
                        messages.Append(OddsMakerMessage(windowId, "csv_location", "http://127.0.0.1:" + HttpPort + "/oddsmaker/" + Uri.EscapeDataString(windowId) + ".csv"));
                    }
                    messages.Append(OddsMakerMessage(windowId, "finished", ""));
                    channel.Running.TryRemove(windowId, out object unused);
                }
                channel.Listen?.Reply("<API>" + messages + "</API>");
            });
        }

        [Http]
        private HttpReply OddsMakerFile(HttpRequest request)
        {
            string path = request.Url.AbsolutePath;
            if (!path.StartsWith("/oddsmaker/") || !path.EndsWith(".csv") ||
                !_oddsMakerFiles.TryGetValue(Uri.UnescapeDataString(path.Substring(11, path.Length - 15)), out string csv))
                return null;
            return new HttpReply { ContentType = "text/csv; charset=utf-8", Body = Encoding.UTF8.GetBytes(csv) };
        }

        private static string OddsMakerMessage(string windowId, string type, string body)
        {
            return "<M WINDOW=\"" + SecurityElement.Escape(windowId) + "\" TYPE=\"" + type + "\">" + body + "</M>";
        }

        /// <summary>The entry condition's MinX=N / MaxX=N pairs, X a market table column.</summary>
        private static bool PassesFilters(MarketRow row, string condition)
        {
            foreach (string pair in (condition ?? "").Split('&'))
            {
                string[] parts = pair.Split('=');
                if (parts.Length != 2 || parts[0].Length < 4 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double limit))
                    continue;
                string column = parts[0].Substring(3);
                if (!double.TryParse(row.Get(column), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    continue;
                if ((parts[0].StartsWith("Min") && value < limit) || (parts[0].StartsWith("Max") && value > limit))
                    return false;
            }
            return true;
        }

        private static DateTime WeekdaysBefore(DateTime date, int count)
        {
            while (count > 0)
            {
                date = date.AddDays(-1);
                if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday)
                    count--;
            }
            return date;
        }
    }
}
