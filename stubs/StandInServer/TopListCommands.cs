// Part of the stand-in for the service's server (see StandInServer.cs): top list windows and formula queries.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace StandIn
{
    /// <summary>
    /// Top list windows (top_list_listen, top_list_start, top_list_stop) and formula queries
    /// (ms_top_list_start, ms_top_list_stop), answered from the market table.
    /// </summary>
    public partial class StandInServer
    {
        /// <summary>Seconds between two data messages of a live window or a streaming query.</summary>
        public static readonly TimeSpan TopListPeriod = TimeSpan.FromSeconds(2);

        /// <summary>One connection's listen channel and the windows and queries that are running.</summary>
        private class TopListState
        {
            public volatile Request Listen;
            public readonly ConcurrentDictionary<string, object> Windows = new ConcurrentDictionary<string, object>();
            public readonly ConcurrentDictionary<string, object> Queries = new ConcurrentDictionary<string, object>();
        }

        [Command("top_list_listen")]
        private void TopListListen(Request request)
        {
            request.Client.State<TopListState>("top_list").Listen = request;
        }

        /// <summary>
        /// A window's config is the long form the client sends: sort=MaxX / MinX sorts on column X
        /// (largest or smallest first), count=N cuts, MinX=v / MaxX=v filter, EXCHANGE=on keeps
        /// those exchanges, WN names the window, showN lists the columns, hist=1 with exact_time
        /// asks for one past batch (DONE). A live window sends its data again every TopListPeriod.
        /// </summary>
        [Command("top_list_start")]
        private void TopListStart(Request request)
        {
            var state = request.Client.State<TopListState>("top_list");
            string window = request["window_id"] ?? "";
            string config = request["long_form"] ?? "";
            NameValueCollection settings = HttpUtility.ParseQueryString(config);
            string sort = settings["sort"] ?? "";
            var codes = new List<string>();
            for (int i = 0; !string.IsNullOrEmpty(settings["show" + i]); i++)
                codes.Add(settings["show" + i]);
            if (codes.Count == 0)
                codes.AddRange(new[] { "D_Symbol", "Price" });
            var info = new StringBuilder("<M WINDOW=\"" + SecurityElement.Escape(window) + "\" TYPE=\"info\" SHORT_FORM=\"" +
                SecurityElement.Escape(config) + "\" WINDOW_NAME=\"" + SecurityElement.Escape(settings["WN"] ?? "") + "\">");
            if (sort != "")
                info.Append("<SORT_BY FIELD=\"" + SecurityElement.Escape(sort) + "\"/>");
            info.Append("<COLUMNS>");
            foreach (string code in codes)
                info.Append(TopListTable.ColumnXml(Market, code));
            info.Append("</COLUMNS></M>");
            bool history = settings["hist"] == "1";
            Func<string> data = () =>
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                long start = history ? TopListTable.Number(settings["exact_time"], now) : now - now % 60;
                var rows = TopListTable.Select(Market, settings);
                var text = new StringBuilder("<M WINDOW=\"" + SecurityElement.Escape(window) + "\" TYPE=\"data\" START_TIME=\"" + start +
                    "\" END_TIME=\"" + (history ? start + 60 : now) + "\"" + (history ? " DONE=\"1\"" : "") + ">");
                foreach (MarketRow row in rows)
                {
                    text.Append("<R c_D_Symbol=\"" + SecurityElement.Escape(row.Symbol) + "\"");
                    foreach (string code in codes.Where(code => code != "D_Symbol"))
                        text.Append(" " + TopListTable.WireName("c_" + code) + "=\"" + SecurityElement.Escape(row.Get(code) ?? "") + "\"");
                    text.Append("/>");
                }
                return text.Append("</M>").ToString();
            };
            Request listen = state.Listen;
            if (null == listen)
                return;
            listen.Reply("<API>" + info + data() + "</API>");
            if (history)
                return;
            object running = new object();
            state.Windows[window] = running;
            Repeat(TopListPeriod, () => !listen.Client.Closed && state.Listen == listen && state.Windows.TryGetValue(window, out object current) && current == running,
                () => listen.Reply("<API>" + data() + "</API>"));
        }

        [Command("top_list_stop")]
        private void TopListStop(Request request)
        {
            request.Client.State<TopListState>("top_list").Windows.TryRemove(request["window_id"] ?? "", out _);
        }

        /// <summary>
        /// A formula query: each extra column (wire=formula, URL-encoded) is evaluated per row
        /// (TopListTable.Evaluate). where_formula keeps the rows whose value is neither empty nor 0, sort_formula
        /// puts the largest first, result_count cuts, single_symbol gives exactly that symbol's row.
        /// The info comes first unless skip_metadata; streaming=1 repeats the data every
        /// TopListPeriod until ms_top_list_stop.
        /// </summary>
        [Command("ms_top_list_start")]
        private void MsTopListStart(Request request)
        {
            var state = request.Client.State<TopListState>("top_list");
            string name = request["name"] ?? "";
            NameValueCollection extra = HttpUtility.ParseQueryString(request["extra_column_formulas"] ?? "");
            var columns = extra.AllKeys.Where(key => null != key).Select(key => Tuple.Create(key, extra[key])).ToList();
            string sort = request["sort_formula"];
            string where = request["where_formula"];
            // A request that is not streaming on the wire gets one reply: the data.
            if (request["skip_metadata"] != "1" && request.Streaming)
            {
                var info = new StringBuilder("<API><TOPLIST TYPE=\"info\" WINDOW_NAME=\"" + SecurityElement.Escape(name) + "\">");
                if (null != sort)
                    info.Append("<SORT_BY FIELD=\"" + SecurityElement.Escape(sort) + "\"/>");
                info.Append("<COLUMNS>");
                foreach (var column in columns)
                    info.Append("<" + TopListTable.WireName(column.Item1) + " CODE=\"" + SecurityElement.Escape(column.Item2) +
                        "\" DESCRIPTION=\"" + SecurityElement.Escape(column.Item2) + "\"/>");
                request.Reply(info.Append("</COLUMNS></TOPLIST></API>").ToString());
            }
            Func<string> data = () =>
            {
                IEnumerable<MarketRow> rows;
                if (null != request["single_symbol"])
                    rows = Market.Rows.Where(row => row == Market.Find(request["single_symbol"]));
                else
                {
                    rows = Market.Rows.Where(row => null == where || !TopListTable.IsFalse(TopListTable.Evaluate(row, where)));
                    if (null != sort)
                        rows = rows.OrderByDescending(row => TopListTable.Number(TopListTable.Evaluate(row, sort), double.MinValue));
                    rows = rows.Take(request.Int("result_count", 100));
                }
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var text = new StringBuilder("<API><TOPLIST TYPE=\"data\" START_TIME=\"" + (now - now % 60) + "\" END_TIME=\"" + now + "\">");
                foreach (MarketRow row in rows)
                {
                    text.Append("<R");
                    foreach (var column in columns)
                        text.Append(" " + TopListTable.WireName(column.Item1) + "=\"" + SecurityElement.Escape(TopListTable.Evaluate(row, column.Item2)) + "\"");
                    text.Append("/>");
                }
                return text.Append("</TOPLIST></API>").ToString();
            };
            request.Reply(data());
            if (request["streaming"] != "1")
                return;
            object running = new object();
            state.Queries[name] = running;
            Repeat(TopListPeriod, () => !request.Client.Closed && state.Queries.TryGetValue(name, out object current) && current == running, () => request.Reply(data()));
        }

        [Command("ms_top_list_stop")]
        private void MsTopListStop(Request request)
        {
            request.Client.State<TopListState>("top_list").Queries.TryRemove(request["name"] ?? "", out _);
        }
    }

    /// <summary>Rows, columns and formulas of the top lists, over the market table.</summary>
    public static class TopListTable
    {
        private static readonly string[][] Operators =
        {
            new[] { "||", "or" }, new[] { "&&", "and" }, new[] { "<", "<=", ">", ">=", "=", "!=" }, new[] { "+", "-" }, new[] { "*", "/" }
        };

        /// <summary>
        /// A formula over the row: fields ([Price] or price, any case), numbers, + - * /,
        /// comparisons (1 or 0), &amp;&amp; || (and, or) and parentheses. A lone field is its text;
        /// a formula that can't be computed is empty.
        /// </summary>
        public static string Evaluate(MarketRow row, string formula)
        {
            List<string> tokens = Regex.Matches(formula ?? "", @"\[[^\]]*\]|[A-Za-z_]\w*|\d*\.?\d+|[<>!=]=|&&|\|\||\S")
                .Cast<Match>().Select(match => match.Value).ToList();
            if (tokens.Count == 1 && null != Field(row, tokens[0]))
                return Field(row, tokens[0]);
            int position = 0;
            double value = Operation(row, tokens, ref position, 0);
            return position == tokens.Count && !double.IsNaN(value) && !double.IsInfinity(value) ? MarketRow.Text(value) : "";
        }

        /// <summary>The operations of one precedence level and the levels above it, from tokens[position] on.</summary>
        private static double Operation(MarketRow row, List<string> tokens, ref int position, int level)
        {
            if (level == Operators.Length)
                return Operand(row, tokens, ref position);
            double left = Operation(row, tokens, ref position, level + 1);
            while (position < tokens.Count && Operators[level].Contains(tokens[position].ToLowerInvariant()))
            {
                string operation = tokens[position++].ToLowerInvariant();
                double right = Operation(row, tokens, ref position, level + 1);
                if (double.IsNaN(left) || double.IsNaN(right))
                    left = double.NaN;
                else
                    switch (operation)
                    {
                        case "||": case "or": left = left != 0 || right != 0 ? 1 : 0; break;
                        case "&&": case "and": left = left != 0 && right != 0 ? 1 : 0; break;
                        case "<": left = left < right ? 1 : 0; break;
                        case "<=": left = left <= right ? 1 : 0; break;
                        case ">": left = left > right ? 1 : 0; break;
                        case ">=": left = left >= right ? 1 : 0; break;
                        case "=": left = left == right ? 1 : 0; break;
                        case "!=": left = left != right ? 1 : 0; break;
                        case "+": left += right; break;
                        case "-": left -= right; break;
                        case "*": left *= right; break;
                        default: left /= right; break;
                    }
            }
            return left;
        }

        /// <summary>A number, a numeric field, a negated operand or a formula in parentheses; NaN for anything else.</summary>
        private static double Operand(MarketRow row, List<string> tokens, ref int position)
        {
            string token = position < tokens.Count ? tokens[position++] : "";
            if (token == "-")
                return -Operand(row, tokens, ref position);
            if (token != "(")
                return Number(Field(row, token) ?? token, double.NaN);
            double value = Operation(row, tokens, ref position, 0);
            return position < tokens.Count && tokens[position++] == ")" ? value : double.NaN;
        }

        /// <summary>The column that a token names ([Price] or price, any case), or null.</summary>
        private static string Field(MarketRow row, string token)
        {
            return row.Get(token.Length > 2 && token[0] == '[' && token[token.Length - 1] == ']' ? token.Substring(1, token.Length - 2) : token);
        }

        public static bool IsFalse(string value)
        {
            return value == "" || Number(value, 1) == 0;
        }

        public static double Number(string text, double ifBad)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : ifBad;
        }

        public static long Number(string text, long ifBad)
        {
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : ifBad;
        }

        /// <summary>A wire name as an XML name (unchanged when it already is one).</summary>
        public static string WireName(string name)
        {
            return XmlConvert.EncodeLocalName(name);
        }

        /// <summary>The rows of a window's config: its Min/Max filters and exchanges, sorted and cut.</summary>
        public static List<MarketRow> Select(MarketTable market, NameValueCollection settings)
        {
            IEnumerable<MarketRow> rows = market.Rows;
            foreach (string key in settings.AllKeys.Where(key => null != key && key.Length > 3))
            {
                string code = key.Substring(3);
                double limit = Number(settings[key], double.NaN);
                if (key.StartsWith("Min") && !double.IsNaN(limit))
                    rows = rows.Where(row => Number(row.Get(code), double.NaN) >= limit).ToList();
                else if (key.StartsWith("Max") && !double.IsNaN(limit))
                    rows = rows.Where(row => Number(row.Get(code), double.NaN) <= limit).ToList();
            }
            var exchanges = Catalogue.Exchanges.Keys.Where(exchange => settings[exchange] == "on").ToList();
            if (exchanges.Count > 0)
                rows = rows.Where(row => exchanges.Contains(row.Exchange));
            string sort = settings["sort"] ?? "";
            if (sort.Length > 3 && (sort.StartsWith("Max") || sort.StartsWith("Min")))
            {
                Func<MarketRow, double> key = row => Number(row.Get(sort.Substring(3)), double.NaN);
                rows = sort.StartsWith("Max") ? rows.OrderByDescending(key) : rows.OrderBy(key);
            }
            return rows.Take((int)Number(settings["count"], 100L)).ToList();
        }

        /// <summary>A column's description: the catalogue's filter description, else the code.</summary>
        public static string ColumnXml(MarketTable market, string code)
        {
            CatalogueFilter filter = Catalogue.Filters.FirstOrDefault(f => f.Code == code);
            string sample = market.Rows.Count > 0 ? market.Rows[0].Get(code) : null;
            bool numeric = double.TryParse(sample, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            return "<" + WireName("c_" + code) + " CODE=\"" + SecurityElement.Escape(code) + "\" DESCRIPTION=\"" +
                SecurityElement.Escape(null == filter ? code : filter.Description) + "\"" +
                (numeric ? " FORMAT=\"" + (code == "Vol" ? "0" : "2") + "\"" : "") +
                (null == filter ? "" : " UNITS=\"" + SecurityElement.Escape(filter.Units) + "\"") + "/>";
        }
    }
}
