// Part of the stand-in for the service's server (see StandInServer.cs): config strings, the config window and histograms.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;

namespace StandIn
{
    /// <summary>
    /// A config string ("form=1&amp;Sh_NHP=on&amp;MinPrice=10&amp;NASDAQ=on ...") decoded from its
    /// own pairs, as far as the Catalogue knows its codes.
    /// </summary>
    public class ConfigSettings
    {
        public string WindowName, Sort, Count, History, OutsideMarketHours;
        /// <summary>(MinX or MaxX, value) in the order of the string.</summary>
        public readonly List<KeyValuePair<string, string>> Filters = new List<KeyValuePair<string, string>>();
        public readonly List<string> Exchanges = new List<string>();
        /// <summary>"all", "only", "exclude" or "single".</summary>
        public string Mode = "all";
        public string Symbol = "";
        public readonly List<string> SymbolLists = new List<string>();
        public readonly List<string> Columns = new List<string>();
        /// <summary>(alert code, quality or null).</summary>
        public readonly List<KeyValuePair<string, string>> Alerts = new List<KeyValuePair<string, string>>();

        public static ConfigSettings Decode(string config)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            foreach (string part in (config ?? "").Split('&').Where(part => part != ""))
            {
                int equals = part.IndexOf('=');
                string key = HttpUtility.UrlDecode(equals < 0 ? part : part.Substring(0, equals));
                string value = equals < 0 ? "" : HttpUtility.UrlDecode(part.Substring(equals + 1));
                pairs.Add(new KeyValuePair<string, string>(key, value));
            }
            Func<string, string> get = key => pairs.Where(pair => pair.Key == key).Select(pair => pair.Value).LastOrDefault();
            var settings = new ConfigSettings
            {
                WindowName = get("WN"),
                Sort = get("sort"),
                Count = get("count"),
                History = get("hist") == "1" ? get("exact_time") : null,
                OutsideMarketHours = get("omh")
            };
            var filterCodes = new HashSet<string>(Catalogue.Filters.Select(filter => filter.Code));
            foreach (var pair in pairs)
            {
                string key = pair.Key;
                if (key.StartsWith("Sh_") && pair.Value == "on" && Catalogue.Alerts.Any(alert => alert.Code == key.Substring(3)))
                    settings.Alerts.Add(new KeyValuePair<string, string>(key.Substring(3), get("Q" + key.Substring(3))));
                else if ((key.StartsWith("Min") || key.StartsWith("Max")) && filterCodes.Contains(key.Substring(3)) && pair.Value != "")
                    settings.Filters.Add(pair);
                else if (Catalogue.Exchanges.ContainsKey(key) && pair.Value == "on")
                    settings.Exchanges.Add(key);
                else if (key.StartsWith("SL_") && key.All(System.Xml.XmlConvert.IsNCNameChar) && pair.Value == "on")
                    settings.SymbolLists.Add(key);
                else if (key.StartsWith("show") && pair.Value != "")
                    settings.Columns.Add(pair.Value);
            }
            switch (get("EntireUniverse"))
            {
                case "2":
                    settings.Mode = "exclude";
                    break;
                case "3":
                    settings.Mode = "single";
                    settings.Symbol = get("SingleSymbol") ?? "";
                    settings.SymbolLists.Clear();
                    break;
                default:
                    settings.Mode = settings.SymbolLists.Count > 0 ? "only" : "all";
                    break;
            }
            return settings;
        }

        /// <summary>The strategy's CONFIG element, as the config window reads it.</summary>
        public string ToXml()
        {
            var xml = new StringBuilder("<CONFIG");
            Attribute(xml, "WINDOW_NAME", WindowName);
            Attribute(xml, "SORT", Sort);
            Attribute(xml, "COUNT", Count);
            Attribute(xml, "HISTORY", History);
            Attribute(xml, "OUTSIDE_MARKET_HOURS", OutsideMarketHours);
            xml.Append("><WINDOW_SPECIFIC_FILTERS>");
            foreach (var filter in Filters)
                xml.Append("<" + filter.Key + " VALUE=\"" + SecurityElement.Escape(filter.Value) + "\"/>");
            xml.Append("</WINDOW_SPECIFIC_FILTERS><EXCHANGES>");
            foreach (string exchange in Exchanges)
                xml.Append("<" + exchange + "/>");
            xml.Append("</EXCHANGES><SYMBOL_LISTS MODE=\"" + Mode + "\"");
            Attribute(xml, "SYMBOL", Mode == "single" ? Symbol : null);
            xml.Append(">");
            foreach (string list in SymbolLists)
                xml.Append("<" + list + "/>");
            xml.Append("</SYMBOL_LISTS><COLUMNS>");
            foreach (string column in Columns)
                xml.Append("<C BASE=\"" + SecurityElement.Escape(column) + "\"/>");
            xml.Append("</COLUMNS><ALERT_TYPES>");
            foreach (var alert in Alerts)
            {
                xml.Append("<" + alert.Key);
                Attribute(xml, "QUALITY", alert.Value);
                xml.Append("/>");
            }
            return xml.Append("</ALERT_TYPES></CONFIG>").ToString();
        }

        /// <summary>True when the row passes the filters, exchanges and symbol lists.</summary>
        public bool Admits(MarketRow row, SymbolListStore lists)
        {
            if (!AdmitsByFilters(row))
                return false;
            if (Mode == "single")
                return StoredList.Normal(Symbol) == row.Symbol;
            if (Mode == "all")
                return true;
            bool listed;
            lock (lists)
                listed = SymbolLists.Any(code => lists.Lists.TryGetValue(ListId(code), out StoredList list) && list.Contains(row.Symbol));
            return Mode == "only" ? listed : !listed;
        }

        /// <summary>True when the row passes the Min/Max filters and the exchanges.</summary>
        public bool AdmitsByFilters(MarketRow row)
        {
            foreach (var filter in Filters)
            {
                if (!double.TryParse(filter.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double limit))
                    continue;
                if (!double.TryParse(row.Get(filter.Key.Substring(3)), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    return false;
                if (filter.Key.StartsWith("Min") ? value < limit : value > limit)
                    return false;
            }
            return Exchanges.Count == 0 || Exchanges.Contains(row.Exchange);
        }

        /// <summary>The id of an account's own list code SL_0_id; int.MinValue for any other code.</summary>
        public static int ListId(string code)
        {
            return code.StartsWith("SL_0_") && int.TryParse(code.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? id : int.MinValue;
        }

        public static void Attribute(StringBuilder xml, string name, string value)
        {
            if (null != value)
                xml.Append(" " + name + "=\"" + SecurityElement.Escape(value) + "\"");
        }
    }

    /// <summary>
    /// The config window (edit_config_new, edit_top_list_config) and the histogram of a filter
    /// (symbol_count_request), from the Catalogue, the market table and the account's lists.
    /// </summary>
    public partial class StandInServer
    {
        [Command("edit_config_new")]
        private void EditConfig(Request request)
        {
            request.Reply(ConfigReply(request, request["config"], false, request["skip_strategies"] == "1"));
        }

        [Command("edit_top_list_config")]
        private void EditTopListConfig(Request request)
        {
            request.Reply(ConfigReply(request, request["settings"], true, false));
        }

        private static string ConfigReply(Request request, string current, bool topList, bool skipStrategies)
        {
            var xml = new StringBuilder("<API><CONFIG><ALERT_TYPES>");
            foreach (CatalogueAlert alert in Catalogue.Alerts)
            {
                xml.Append("<" + alert.Code);
                ConfigSettings.Attribute(xml, "DESCRIPTION", alert.Description);
                ConfigSettings.Attribute(xml, "QUALITY_NAME", alert.QualityName);
                ConfigSettings.Attribute(xml, "FLIP", alert.Flip);
                ConfigSettings.Attribute(xml, "KEYWORDS", Keywords(alert.Keywords, "alert", alert.Category));
                xml.Append("/>");
            }
            xml.Append("</ALERT_TYPES><WINDOW_SPECIFIC_FILTERS>");
            foreach (CatalogueFilter filter in Catalogue.Filters)
            {
                xml.Append("<Min" + filter.Code + " BASE=\"" + filter.Code + "\"");
                ConfigSettings.Attribute(xml, "DESCRIPTION", filter.Description);
                ConfigSettings.Attribute(xml, "UNITS", filter.Units);
                ConfigSettings.Attribute(xml, "FLIP", null == filter.Flip ? null : filter.FlipType + filter.Flip);
                ConfigSettings.Attribute(xml, "KEYWORDS", Keywords(filter.Keywords, "filter", filter.Category));
                xml.Append("/>");
            }
            xml.Append("</WINDOW_SPECIFIC_FILTERS><DISPLAY_ONLY_FIELDS>");
            foreach (CatalogueField field in Catalogue.DisplayOnlyFields)
                xml.Append("<" + field.Code + " BASE=\"" + field.Code + "\" DESCRIPTION=\"" + SecurityElement.Escape(field.Description) + "\"/>");
            xml.Append("</DISPLAY_ONLY_FIELDS><EXCHANGES>");
            foreach (var exchange in Catalogue.Exchanges)
                xml.Append("<" + exchange.Key + " DESCRIPTION=\"" + SecurityElement.Escape(exchange.Value) + "\"/>");
            xml.Append("</EXCHANGES><SYMBOL_LISTS>");
            bool folders = request["symbol_list_folders"] == "1", negative = request["allow_negative_list_ids"] == "1";
            var store = ListsOf(request.Client.Account);
            lock (store)
                foreach (var list in store.Lists.Where(pair => negative || pair.Key >= 0))
                {
                    // With folders the name is the whole "Folder | Name" path, else its last part.
                    string name = folders ? list.Value.Name : list.Value.Name.Split('|').Last().Trim();
                    xml.Append("<SL_0_" + list.Key + " NAME=\"" + SecurityElement.Escape(name) + "\"/>");
                }
            xml.Append("</SYMBOL_LISTS></CONFIG><STRATEGIES>");
            if (!skipStrategies)
                AppendStrategyFolders(xml, topList);
            if (!string.IsNullOrEmpty(current))
                AppendStrategy(xml, "Current settings", current, true);
            return xml.Append("</STRATEGIES></API>").ToString();
        }

        /// <summary>
        /// One folder per category: for alerts a strategy per alert; for top lists the highest and
        /// the lowest of each filter.
        /// </summary>
        private static void AppendStrategyFolders(StringBuilder xml, bool topList)
        {
            string columns = string.Concat(Catalogue.Filters.Select((filter, i) => "&show" + i + "=" + filter.Code)) +
                "&show" + Catalogue.Filters.Count + "=&col_ver=1";
            if (topList)
                foreach (var category in Catalogue.Filters.GroupBy(filter => filter.Category))
                {
                    xml.Append("<FOLDER NAME=\"" + SecurityElement.Escape(category.Key) + "\">");
                    foreach (CatalogueFilter filter in category)
                        foreach (string side in new[] { "Max", "Min" })
                        {
                            string name = (side == "Max" ? "Highest " : "Lowest ") + filter.Description.ToLowerInvariant() + " (" + filter.Units + ")";
                            AppendStrategy(xml, name, "form=1&sort=" + side + filter.Code + "&count=100&WN=" + HttpUtility.UrlEncode(name) + columns, false);
                        }
                    xml.Append("</FOLDER>");
                }
            else
                foreach (var category in Catalogue.Alerts.GroupBy(alert => alert.Category))
                {
                    xml.Append("<FOLDER NAME=\"" + SecurityElement.Escape(category.Key) + "\">");
                    foreach (CatalogueAlert alert in category)
                        AppendStrategy(xml, alert.Description, "form=1&Sh_" + alert.Code + "=on&WN=" + HttpUtility.UrlEncode(alert.Description) + columns, false);
                    xml.Append("</FOLDER>");
                }
        }

        private static void AppendStrategy(StringBuilder xml, string name, string settings, bool current)
        {
            xml.Append("<STRATEGY NAME=\"" + SecurityElement.Escape(name) + "\" SETTINGS=\"" + SecurityElement.Escape(settings) + "\"" +
                (current ? " CURRENT=\"1\"" : "") + ">" + ConfigSettings.Decode(settings).ToXml() + "</STRATEGY>");
        }

        /// <summary>The search words, with the «ALERT» or «FILTER» marker and the category (dotted words).</summary>
        private static string Keywords(string words, string marker, string category)
        {
            return words + " ." + marker + ". ." + category.Replace(' ', '.') + ".";
        }

        /// <summary>For each column of the config (show0 ...), its values over the symbols the config admits.</summary>
        [Command("symbol_count_request")]
        private void SymbolCount(Request request)
        {
            ConfigSettings settings = ConfigSettings.Decode(request["long_form"]);
            var store = ListsOf(request.Client.Account);
            var rows = Market.Rows.Where(row => settings.Admits(row, store)).ToList();
            var xml = new StringBuilder("<API><FILTERS>");
            foreach (string code in settings.Columns.Distinct())
            {
                var values = new List<double>();
                foreach (MarketRow row in rows)
                    if (double.TryParse(row.Get(code), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                        values.Add(value);
                if (values.Count == 0 && !Catalogue.Filters.Any(filter => filter.Code == code))
                    continue;
                xml.Append("<F CODE=\"" + SecurityElement.Escape(code) + "\" TOTAL=\"" + values.Count + "\">");
                foreach (double value in values.Distinct().OrderBy(value => value))
                    xml.Append("<S VALUE=\"" + MarketRow.Text(value) + "\" LESS=\"" + values.Count(v => v < value) +
                        "\" NOT_MORE=\"" + values.Count(v => v <= value) + "\"/>");
                xml.Append("</F>");
            }
            request.Reply(xml.Append("</FILTERS></API>").ToString());
        }
    }
}
