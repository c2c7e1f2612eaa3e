// Part of the stand-in for the service's server (see StandInServer.cs): streaming alert windows, alert history and category alerts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace StandIn
{
    /// <summary>
    /// The alert feeds: streaming alert windows (ms_alert_listen, ms_alert_start, ms_alert_stop),
    /// alert history (history_listen, set_config_info, remove_config_info) and category alerts
    /// (listen_for_alerts, add_alert_category, delete_alert_category).
    ///
    /// All three read one alert log: a round of alerts (one per table symbol) every five seconds
    /// while anyone asks, after four rounds an hour apart that stand for the earlier session. The
    /// alert type of each row comes from the catalogue, by the symbol's direction.
    /// </summary>
    public partial class StandInServer
    {
        private static readonly TimeSpan AlertRoundPeriod = TimeSpan.FromSeconds(5);
        private const int AlertLogLimit = 2000;
        private static readonly DateTime AlertEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly string[] AlertFieldCodes = { "D_Time", "D_Symbol", "D_Type", "D_Desc", "D_Quality" };
        private static readonly string[] DefaultAlertColumns = { "D_Name", "D_Exch", "Price", "Vol" };
        private static readonly Dictionary<string, string> AlertFieldNames = new Dictionary<string, string>
        {
            { "D_Time", "Time" }, { "D_Symbol", "Symbol" }, { "D_Type", "Alert" }, { "D_Desc", "Description" },
            { "D_Quality", "Quality" }, { "D_Name", "Company Name" }, { "D_Exch", "Exchange" }
        };

        private class LoggedAlert
        {
            public long Id;
            public long TimeT;
            public MarketRow Row;
            public CatalogueAlert Alert;
            public string Quality;
        }

        private readonly List<LoggedAlert> _alertLog = new List<LoggedAlert>();
        private long _nextAlertId = 1;
        private int _alertRound;
        private DateTime _nextAlertRound = DateTime.MinValue;

        /// <summary>A window's config as the stand-in reads it.</summary>
        private class AlertConfig
        {
            public string ShortForm;
            public string WindowName;
            public List<string> Columns = new List<string>();
            /// <summary>Null admits every symbol.</summary>
            public HashSet<string> Symbols;
            /// <summary>The alert types, filters and exchanges; null admits every alert.</summary>
            public ConfigSettings Settings;

            public bool Admits(LoggedAlert alert)
            {
                return (null == Symbols || Symbols.Contains(alert.Row.Symbol)) && (null == Settings ||
                    (Settings.Alerts.Count == 0 || Settings.Alerts.Any(type => type.Key == alert.Alert.Code)) && Settings.AdmitsByFilters(alert.Row));
            }
        }

        private class AlertWindow
        {
            public string Id;
            public AlertConfig Config;
            /// <summary>Still owed the latest alert of each symbol it admits.</summary>
            public bool Fresh;
        }

        /// <summary>One connection's ms_alert_listen request and its open windows.</summary>
        private class AlertStream
        {
            public Request Listen;
            public long Cursor;
            /// <summary>Listening again after next_id: the windows resent then have their rows.</summary>
            public bool Resumed;
            public readonly Dictionary<string, AlertWindow> Windows = new Dictionary<string, AlertWindow>();
        }

        private class HistoryChannel
        {
            public Request Listen;
            public readonly HashSet<string> Windows = new HashSet<string>();
        }

        private class CategoryFeed
        {
            public Request Listen;
            public long Cursor;
            public readonly HashSet<string> Categories = new HashSet<string>();
        }

        [Command("ms_alert_listen")]
        private void AlertListen(Request request)
        {
            var stream = request.Client.State<AlertStream>("alerts");
            lock (stream)
            {
                stream.Listen = request;
                long next = NextAlertId();
                // next_id resumes after the last alert this client saw, when the log still has it.
                stream.Resumed = long.TryParse(request["next_id"], out long resume) && resume > 0 && resume <= next;
                stream.Cursor = stream.Resumed ? resume : next;
            }
            Repeat(AlertRoundPeriod, () => !request.Client.Closed && stream.Listen == request, () => SendAlertFrame(stream));
        }

        [Command("ms_alert_start")]
        private void AlertStart(Request request)
        {
            string id = request["strategy_id"] ?? "";
            AlertConfig config = ParseAlertConfig(request["long_form"]);
            request.Reply("<API><STATUS SHORT_FORM=\"" + SecurityElement.Escape(config.ShortForm) + "\" WINDOW_NAME=\"" +
                SecurityElement.Escape(config.WindowName) + "\"><CLIENT_COOKIE VALUE=\"" + SecurityElement.Escape(id) + "\"/>" +
                ColumnsXml(config) + "</STATUS></API>");
            var stream = request.Client.State<AlertStream>("alerts");
            lock (stream)
                stream.Windows[id] = new AlertWindow { Id = id, Config = config, Fresh = !stream.Resumed };
            SendAlertFrame(stream);
        }

        [Command("ms_alert_stop")]
        private void AlertStop(Request request)
        {
            var stream = request.Client.State<AlertStream>("alerts");
            lock (stream)
                stream.Windows.Remove(request["strategy_id"] ?? "");
        }

        /// <summary>
        /// One frame on the listen request: the new alerts for each open window (and the latest
        /// alert of each admitted symbol for a window just opened), then the restart point. An
        /// empty frame still goes out, so the client hears from us while windows are open.
        /// </summary>
        private void SendAlertFrame(AlertStream stream)
        {
            lock (stream)
            {
                if (null == stream.Listen)
                    return;
                List<LoggedAlert> log = AlertLogNow();
                long next = log.Count > 0 ? log[log.Count - 1].Id + 1 : NextAlertId();
                List<LoggedAlert> fresh = log.Where(alert => alert.Id >= stream.Cursor).ToList();
                if (stream.Windows.Count == 0)
                {
                    stream.Cursor = next;
                    return;
                }
                var frame = new StringBuilder("<API><DATA>");
                foreach (AlertWindow window in stream.Windows.Values)
                {
                    var rows = new List<LoggedAlert>();
                    if (window.Fresh)
                        rows.AddRange(LatestPerSymbol(log.Where(alert => alert.Id < stream.Cursor), window.Config));
                    rows.AddRange(fresh.Where(window.Config.Admits));
                    window.Fresh = false;
                    if (rows.Count == 0)
                        continue;
                    frame.Append("<W ID=\"").Append(SecurityElement.Escape(window.Id)).Append("\">");
                    foreach (LoggedAlert alert in rows)
                        frame.Append(RowXml("R", alert, window.Config));
                    frame.Append("</W>");
                }
                frame.Append("</DATA><RESTART NEXT_ID=\"").Append(next).Append("\"/></API>");
                stream.Cursor = next;
                stream.Listen.Reply(frame.ToString());
            }
        }

        [Command("history_listen")]
        private void HistoryListen(Request request)
        {
            var channel = request.Client.State<HistoryChannel>("history");
            lock (channel)
                channel.Listen = request;
        }

        /// <summary>
        /// The window's status, then one page of its history on the listen request: newest first,
        /// at most long_history_max_count rows from long_history_start_id (or the end time)
        /// back to the start time. RESTART names the first row left out, empty when none is.
        /// </summary>
        [Command("set_config_info")]
        private void SetConfigInfo(Request request)
        {
            string id = request["window_id"] ?? "";
            AlertConfig config = ParseAlertConfig(request["long_form"]);
            var channel = request.Client.State<HistoryChannel>("history");
            lock (channel)
                channel.Windows.Add(id);
            request.Reply("<API><STATUS SHORT_FORM=\"" + SecurityElement.Escape(config.ShortForm) + "\" WINDOW_NAME=\"" +
                SecurityElement.Escape(config.WindowName) + "\">" + ColumnsXml(config) + "</STATUS></API>");
            long? startId = TimeT(request["long_history_start_id"]);
            long? startTime = TimeT(request["long_history_start_time"]);
            long? endTime = TimeT(request["long_history_end_time"]);
            int maxCount = request.Int("long_history_max_count", 1000);
            List<LoggedAlert> matches = AlertLogNow().Where(alert => config.Admits(alert) &&
                    (null == startId || alert.Id <= startId) &&
                    (null == startTime || alert.TimeT >= startTime) &&
                    (null == endTime || alert.TimeT <= endTime))
                .Reverse().ToList();
            List<LoggedAlert> page = matches.Take(Math.Max(0, maxCount)).ToList();
            string restart = matches.Count > page.Count ? matches[page.Count].Id.ToString(CultureInfo.InvariantCulture) : "";
            var alerts = new StringBuilder("<API><M WINDOW=\"" + SecurityElement.Escape(id) + "\" TYPE=\"alerts\" RESTART=\"" + restart + "\">");
            foreach (LoggedAlert alert in page)
                alerts.Append(RowXml("R", alert, config));
            alerts.Append("</M></API>");
            lock (channel)
            {
                if (null == channel.Listen || !channel.Windows.Remove(id))
                    return;
                channel.Listen.Reply(alerts.ToString());
                channel.Listen.Reply("<API><M WINDOW=\"" + SecurityElement.Escape(id) + "\" TYPE=\"finished\"/></API>");
            }
        }

        [Command("remove_config_info")]
        private void RemoveConfigInfo(Request request)
        {
            var channel = request.Client.State<HistoryChannel>("history");
            lock (channel)
                channel.Windows.Remove(request["window_id"] ?? "");
        }

        [Command("listen_for_alerts")]
        private void ListenForAlerts(Request request)
        {
            var feed = request.Client.State<CategoryFeed>("categories");
            lock (feed)
            {
                feed.Listen = request;
                feed.Cursor = NextAlertId();
            }
            Repeat(AlertRoundPeriod, () => !request.Client.Closed && feed.Listen == request, () => PushCategories(feed, null));
        }

        /// <summary>A new category gets the latest alert of each symbol at once, then every new one.</summary>
        [Command("add_alert_category")]
        private void AddAlertCategory(Request request)
        {
            string category = request["category"];
            if (string.IsNullOrEmpty(category))
                return;
            var feed = request.Client.State<CategoryFeed>("categories");
            lock (feed)
            {
                if (feed.Categories.Add(category))
                    PushCategories(feed, category);
            }
        }

        [Command("delete_alert_category")]
        private void DeleteAlertCategory(Request request)
        {
            var feed = request.Client.State<CategoryFeed>("categories");
            lock (feed)
                feed.Categories.Remove(request["category"] ?? "");
        }

        /// <summary>
        /// Sends "category\r\nk=v&amp;k=v" for each new alert and subscribed category, or, for a
        /// category just added, for the latest alert of each symbol.
        /// </summary>
        private void PushCategories(CategoryFeed feed, string added)
        {
            lock (feed)
            {
                if (null == feed.Listen)
                    return;
                List<LoggedAlert> log = AlertLogNow();
                if (null != added)
                {
                    foreach (LoggedAlert alert in LatestPerSymbol(log.Where(a => a.Id < feed.Cursor), new AlertConfig()))
                        feed.Listen.Reply(added + "\r\n" + CategoryMessage(alert));
                    return;
                }
                foreach (LoggedAlert alert in log.Where(a => a.Id >= feed.Cursor))
                    foreach (string category in feed.Categories)
                        feed.Listen.Reply(category + "\r\n" + CategoryMessage(alert));
                if (log.Count > 0)
                    feed.Cursor = Math.Max(feed.Cursor, log[log.Count - 1].Id + 1);
            }
        }

        private static string CategoryMessage(LoggedAlert alert)
        {
            var pairs = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("symbol", alert.Row.Symbol),
                new KeyValuePair<string, string>("TIME", alert.TimeT.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("TYPE", alert.Alert.Code),
                new KeyValuePair<string, string>("DESCRIPTION", alert.Alert.Description),
                new KeyValuePair<string, string>("QUALITY", alert.Quality),
                new KeyValuePair<string, string>("price", alert.Row.Get("Price")),
                new KeyValuePair<string, string>("prev_close", alert.Row.Get("PrevClose")),
                new KeyValuePair<string, string>("tvol", alert.Row.Get("Vol")),
                new KeyValuePair<string, string>("name", alert.Row.Name),
            };
            return string.Join("&", pairs.Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value ?? "")));
        }

        /// <summary>
        /// The plainest reading of a config string ("form=1&amp;...&amp;SingleSymbol=AAPL&amp;WN=...&amp;show0=..."):
        /// the pairs with a value make the short form; SingleSymbol (one symbol, or several split
        /// by spaces or commas) limits the symbols; Sh_CODE=on, MinX/MaxX and exchanges limit the
        /// alerts as ConfigSettings reads them; WN names the window; showN adds columns after
        /// the alert's own.
        /// </summary>
        private AlertConfig ParseAlertConfig(string longForm)
        {
            var config = new AlertConfig();
            var kept = new List<string>();
            var values = new Dictionary<string, string>();
            var shown = new List<string>();
            foreach (string pair in (longForm ?? "").Split('&'))
            {
                string[] nameValue = pair.Split(new[] { '=' }, 2);
                if (nameValue.Length < 2 || nameValue[0] == "" || nameValue[1] == "")
                    continue;
                kept.Add(pair);
                string value = HttpUtility.UrlDecode(nameValue[1]);
                values[nameValue[0]] = value;
                if (Regex.IsMatch(nameValue[0], "^show[0-9]+$"))
                    shown.Add(value);
            }
            config.ShortForm = string.Join("&", kept);
            config.Settings = ConfigSettings.Decode(longForm);
            config.WindowName = values.TryGetValue("WN", out string name) ? name : "Alerts";
            if (values.TryGetValue("SingleSymbol", out string symbols))
                config.Symbols = new HashSet<string>(symbols.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(symbol => symbol.Trim().ToUpperInvariant()));
            config.Columns.AddRange(AlertFieldCodes);
            foreach (string code in shown.Count > 0 ? shown : DefaultAlertColumns.ToList())
                if (!config.Columns.Contains(code) && Regex.IsMatch(code, "^[A-Za-z_][A-Za-z0-9_]*$") && null != Market.Rows[0].Get(code))
                    config.Columns.Add(code);
            return config;
        }

        private static string ColumnsXml(AlertConfig config)
        {
            var columns = new StringBuilder("<COLUMNS>");
            foreach (string code in config.Columns)
            {
                CatalogueFilter filter = Catalogue.Filters.FirstOrDefault(f => f.Code == code);
                string description = AlertFieldNames.TryGetValue(code, out string known) ? known : null != filter ? filter.Description : code;
                string format = code == "Vol" ? "0" : null != filter || code == "PrevClose" ? "2" : "";
                columns.Append("<c_").Append(code).Append(" CODE=\"").Append(code).Append("\" DESCRIPTION=\"")
                    .Append(SecurityElement.Escape(description)).Append("\" FORMAT=\"").Append(format).Append('"');
                if (null != filter)
                    columns.Append(" UNITS=\"").Append(SecurityElement.Escape(filter.Units)).Append('"');
                columns.Append("/>");
            }
            return columns.Append("</COLUMNS>").ToString();
        }

        /// <summary>One alert as a row: one attribute per column, named by its wire name.</summary>
        private static string RowXml(string tag, LoggedAlert alert, AlertConfig config)
        {
            var row = new StringBuilder("<" + tag);
            foreach (string code in config.Columns)
            {
                string value;
                switch (code)
                {
                    case "D_Time": value = alert.TimeT.ToString(CultureInfo.InvariantCulture); break;
                    case "D_Type": value = alert.Alert.Code; break;
                    case "D_Desc": value = alert.Alert.Description; break;
                    case "D_Quality": value = alert.Quality; break;
                    default: value = alert.Row.Get(code); break;
                }
                if (null != value)
                    row.Append(" c_").Append(code).Append("=\"").Append(SecurityElement.Escape(value)).Append('"');
            }
            return row.Append("/>").ToString();
        }

        private static IEnumerable<LoggedAlert> LatestPerSymbol(IEnumerable<LoggedAlert> alerts, AlertConfig config)
        {
            return alerts.Where(config.Admits).GroupBy(alert => alert.Row.Symbol).Select(group => group.Last()).OrderBy(alert => alert.Id);
        }

        private static long? TimeT(string text)
        {
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : (long?)null;
        }

        /// <summary>The id the next alert will get, once the due rounds are in the log.</summary>
        private long NextAlertId()
        {
            lock (_alertLog)
            {
                AlertLogNow();
                return _nextAlertId;
            }
        }

        /// <summary>
        /// The log after adding the rounds that are due: on first use four rounds an hour apart
        /// before now, then one every five seconds (a long quiet spell restarts them at now).
        /// </summary>
        private List<LoggedAlert> AlertLogNow()
        {
            lock (_alertLog)
            {
                DateTime now = DateTime.UtcNow;
                if (DateTime.MinValue == _nextAlertRound)
                {
                    for (int hours = 4; hours > 0; hours--)
                        AddAlertRound(now.AddHours(-hours));
                    _nextAlertRound = now;
                }
                while (_nextAlertRound <= now)
                {
                    if (now - _nextAlertRound > TimeSpan.FromMinutes(1))
                        _nextAlertRound = now;
                    AddAlertRound(_nextAlertRound);
                    _nextAlertRound += AlertRoundPeriod;
                }
                if (_alertLog.Count > AlertLogLimit)
                    _alertLog.RemoveRange(0, _alertLog.Count - AlertLogLimit);
                return new List<LoggedAlert>(_alertLog);
            }
        }

        /// <summary>
        /// One alert per table symbol; the type turns through the catalogue's alerts of the
        /// symbol's direction (up or down from the close) and the neutral ones.
        /// </summary>
        private void AddAlertRound(DateTime time)
        {
            long timeT = (long)(time - AlertEpoch).TotalSeconds;
            for (int i = 0; i < Market.Rows.Count; i++)
            {
                MarketRow row = Market.Rows[i];
                string direction = row.Change >= 0 ? "+" : "-";
                List<CatalogueAlert> types = Catalogue.Alerts.Where(alert => alert.Direction == direction || alert.Direction == "").ToList();
                CatalogueAlert type = types[(_alertRound + i) % types.Count];
                string quality = type.QualityName == "Days" ? MarketRow.Text(Math.Ceiling(Math.Abs(row.ChangePercent)))
                    : type.QualityName == "Ratio" ? MarketRow.Text(Math.Round(row.Volume / 1e7, 1))
                    : MarketRow.Text(Math.Abs(row.Change));
                _alertLog.Add(new LoggedAlert { Id = _nextAlertId++, TimeT = timeT, Row = row, Alert = type, Quality = quality });
            }
            _alertRound++;
        }
    }
}
