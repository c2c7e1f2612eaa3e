// Part of the stand-in for the service's server (see StandInServer.cs): company profiles, insider trades and news.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using Newtonsoft.Json;

namespace StandIn
{
    /// <summary>
    /// get_profile, get_company_ref_data, get_insiders and news_service_command/get_news; on the
    /// HTTP side the news web API and, as a proxy target, the news RSS feed.
    /// </summary>
    public partial class StandInServer
    {
        /// <summary>Per symbol: shares outstanding and one ex-dividend date (paid quarterly), if any.</summary>
        private static readonly Dictionary<string, Tuple<long, DateTime?>> CompanyFacts = new Dictionary<string, Tuple<long, DateTime?>>
        {
            { "AAPL", Tuple.Create(15400000000L, (DateTime?)new DateTime(2024, 2, 9)) },
            { "MSFT", Tuple.Create(7430000000L, (DateTime?)new DateTime(2024, 2, 14)) },
            { "IBM", Tuple.Create(917000000L, (DateTime?)new DateTime(2024, 2, 8)) },
            { "XOM", Tuple.Create(3970000000L, (DateTime?)new DateTime(2024, 2, 13)) },
            { "SPY", Tuple.Create(925000000L, (DateTime?)new DateTime(2024, 3, 15)) },
            { "SHOP", Tuple.Create(1290000000L, (DateTime?)null) },
        };

        /// <summary>The reference fields served, by internal name, the symbol first.</summary>
        private static readonly string[] RefDataFields = { "symbol", "company_name", "exchange", "country", "shares_outstanding", "market_cap", "ex_dividend_date" };

        private class InsiderRow
        {
            public string Symbol, Date, FilerName, Relationship;
            public int RelationshipType, TransactionType, OwnershipType, FormType;
            public double? PriceFrom, PriceTo;
            public long Shares, TotalSharesOwned;
        }

        /// <summary>A few insider filings per symbol (none for the ETF), with the server's type codes.</summary>
        private static readonly List<InsiderRow> Insiders = new List<InsiderRow>
        {
            new InsiderRow { Symbol = "AAPL", Date = "2024-04-01", FilerName = "Cook Timothy", Relationship = "Chief Executive Officer", RelationshipType = 19, TransactionType = 9, OwnershipType = 0, FormType = 4, PriceFrom = 170.03, PriceTo = 171.48, Shares = 196410, TotalSharesOwned = 3280180 },
            new InsiderRow { Symbol = "AAPL", Date = "2024-03-15", FilerName = "Levinson Arthur", Relationship = "Director", RelationshipType = 12, TransactionType = 2, OwnershipType = 1, FormType = 4, PriceFrom = 172.62, PriceTo = 172.62, Shares = 50000, TotalSharesOwned = 4186903 },
            new InsiderRow { Symbol = "AAPL", Date = "2024-02-02", FilerName = "Kondo Chris", Relationship = "Principal Accounting Officer", RelationshipType = 19, TransactionType = 12, OwnershipType = 0, FormType = 5, Shares = 8000, TotalSharesOwned = 31291 },
            new InsiderRow { Symbol = "AAPL", Date = "2024-01-10", FilerName = "Family Trust", Relationship = "Trust", RelationshipType = 160, TransactionType = 7, OwnershipType = 1, FormType = 3, Shares = 1200, TotalSharesOwned = 1200 },
            new InsiderRow { Symbol = "MSFT", Date = "2024-03-08", FilerName = "Smith Bradford", Relationship = "President", RelationshipType = 19, TransactionType = 2, OwnershipType = 0, FormType = 4, PriceFrom = 404.50, PriceTo = 406.00, Shares = 20000, TotalSharesOwned = 531000 },
            new InsiderRow { Symbol = "IBM", Date = "2024-02-20", FilerName = "Krishna Arvind", Relationship = "Chairman and CEO", RelationshipType = 12, TransactionType = 11, OwnershipType = 0, FormType = 4, PriceFrom = 183.44, PriceTo = 183.44, Shares = 412, TotalSharesOwned = 188000 },
            new InsiderRow { Symbol = "XOM", Date = "2024-02-05", FilerName = "Woods Darren", Relationship = "Chief Executive Officer", RelationshipType = 19, TransactionType = 8, OwnershipType = 0, FormType = 4, PriceFrom = 103.10, PriceTo = 103.10, Shares = 5000, TotalSharesOwned = 942000 },
            new InsiderRow { Symbol = "SHOP", Date = "2024-02-26", FilerName = "Holding Partners", Relationship = "10% Owner", RelationshipType = 1, TransactionType = 1, OwnershipType = 1, FormType = 4, PriceFrom = 76.20, PriceTo = 78.90, Shares = 250000, TotalSharesOwned = 131000000 },
        };

        /// <summary>
        /// The news items of every symbol, from its row of the market table: hours before now,
        /// headline ({0} name, {1} symbol, {2} "rise"/"fall", {3} percent), source. The third
        /// repeats the first's headline from another source.
        /// </summary>
        private static readonly Tuple<int, string, string>[] NewsTemplates =
        {
            Tuple.Create(6, "{1}: what analysts are watching this week", "Daily Ledger"),
            Tuple.Create(2, "{0} ({1}) shares {2} {3}% in active trading", "Market Wire"),
            Tuple.Create(29, "{0} reports quarterly results", "GlobeNewswire"),
            Tuple.Create(11, "{0} ({1}) shares {2} {3}% in active trading", "Street Journal"),
        };

        private class NewsItem
        {
            public string Title, Link, ItemId;
            public DateTime PubDate, Date;
            public string Description, Symbol, NewsSource;
        }

        [Command("get_profile")]
        private void GetProfile(Request request)
        {
            MarketRow row = Market.Find(request["symbol"]);
            if (null == row)
            {
                request.Reply("<API/>");
                return;
            }
            Catalogue.Exchanges.TryGetValue(row.Exchange, out string exchange);
            string summary = row.Name + " trades on the " + (exchange ?? row.Exchange) + " under the symbol " + row.Symbol + ".";
            request.Reply("<API><PROFILE SYMBOL=\"" + SecurityElement.Escape(row.Symbol) + "\" COUNTRY=\"" + SecurityElement.Escape(row.Country) +
                "\" WEBSITE=\"" + SecurityElement.Escape(row.Website) + "\">" + SecurityElement.Escape(summary) + "</PROFILE></API>");
        }

        /// <summary>
        /// CSV: a header of internal names, then one row per known symbol of "within". Only the
        /// symbol and the named field when "name" is sent.
        /// </summary>
        [Command("get_company_ref_data")]
        private void GetCompanyRefData(Request request)
        {
            if (!DateTime.TryParse(request["asOf"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime asOf))
                asOf = DateTime.Now;
            string name = request["name"];
            string[] fields = null == name ? RefDataFields : RefDataFields.Where(field => field == "symbol" || field == name).ToArray();
            var csv = new StringBuilder();
            csv.Append(string.Join(",", fields)).Append("\r\n");
            var done = new HashSet<string>();
            foreach (string symbol in (request["within"] ?? "").Split(';'))
            {
                MarketRow row = Market.Find(symbol);
                if (null == row || !done.Add(row.Symbol))
                    continue;
                csv.Append(string.Join(",", fields.Select(field => CsvField(RefDataValue(row, field, asOf.Date))))).Append("\r\n");
            }
            request.Reply(csv.ToString());
        }

        private static string RefDataValue(MarketRow row, string field, DateTime asOf)
        {
            CompanyFacts.TryGetValue(row.Symbol, out Tuple<long, DateTime?> facts);
            switch (field)
            {
                case "symbol": return row.Symbol;
                case "company_name": return row.Name;
                case "exchange": return row.Exchange;
                case "country": return row.Country;
                case "shares_outstanding": return facts?.Item1.ToString(CultureInfo.InvariantCulture) ?? "";
                case "market_cap": return null == facts ? "" : Math.Round(facts.Item1 * row.Price).ToString(CultureInfo.InvariantCulture);
                case "ex_dividend_date":
                    DateTime? date = LastExDividend(facts?.Item2, asOf);
                    return date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
                default: return "";
            }
        }

        /// <summary>The last quarterly ex-dividend date on or before asOf, or null.</summary>
        private static DateTime? LastExDividend(DateTime? first, DateTime asOf)
        {
            if (null == first)
                return null;
            int quarters = ((asOf.Year - first.Value.Year) * 12 + asOf.Month - first.Value.Month) / 3 + 1;
            DateTime date = first.Value.AddMonths(3 * quarters);
            while (date > asOf)
                date = first.Value.AddMonths(3 * --quarters);
            return date;
        }

        private static string CsvField(string value)
        {
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        [Command("get_insiders")]
        private void GetInsiders(Request request)
        {
            MarketRow row = Market.Find(request["symbol"]);
            var xml = new StringBuilder("<API><ROWS>");
            foreach (InsiderRow insider in Insiders.Where(insider => insider.Symbol == row?.Symbol))
            {
                xml.Append("<R SYMBOL=\"" + insider.Symbol + "\" DATE=\"" + insider.Date + "\" FILER_NAME=\"" + SecurityElement.Escape(insider.FilerName) +
                    "\" RELATIONSHIP=\"" + SecurityElement.Escape(insider.Relationship) + "\" RELATIONSHIP_TYPE=\"" + insider.RelationshipType +
                    "\" TRANSACTION_TYPE=\"" + insider.TransactionType + "\" OWNERSHIP_TYPE=\"" + insider.OwnershipType + "\" FORM_TYPE=\"" + insider.FormType + "\"");
                if (null != insider.PriceFrom)
                    xml.Append(" PRICE_FROM=\"" + MarketRow.Text(insider.PriceFrom.Value) + "\" PRICE_TO=\"" + MarketRow.Text(insider.PriceTo.Value) + "\"");
                xml.Append(" SHARES=\"" + insider.Shares + "\" TOTAL_SHARES_OWNED=\"" + insider.TotalSharesOwned + "\"/>");
            }
            request.Reply(xml.Append("</ROWS></API>").ToString());
        }

        /// <summary>The news of the symbol's row in template order (not sorted); none for null.</summary>
        private static List<NewsItem> NewsFor(MarketRow row, bool removeDuplicateHeadline)
        {
            var items = new List<NewsItem>();
            if (null == row)
                return items;
            DateTime now = DateTime.UtcNow;
            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Utc);
            var headlines = new HashSet<string>();
            for (int i = 0; i < NewsTemplates.Length; i++)
            {
                Tuple<int, string, string> template = NewsTemplates[i];
                string title = string.Format(CultureInfo.InvariantCulture, template.Item2, row.Name, row.Symbol,
                    row.Change >= 0 ? "rise" : "fall", Math.Abs(row.ChangePercent));
                if (!headlines.Add(title) && removeDuplicateHeadline)
                    continue;
                DateTime published = now.AddHours(-template.Item1);
                items.Add(new NewsItem
                {
                    Title = title,
                    Link = row.Website + "/news/" + (i + 1),
                    ItemId = row.Symbol + "-" + (i + 1),
                    PubDate = published,
                    Date = published,
                    Description = title + ". " + row.Name + " is listed on " + row.Exchange + ".",
                    Symbol = row.Symbol,
                    NewsSource = template.Item3
                });
            }
            return items;
        }

        private static object NewsModel(MarketRow row, List<NewsItem> items)
        {
            return new { IsETP = null != row && row.Name.Contains(" ETF "), Items = items };
        }

        [Command("news_service_command/get_news")]
        private void GetNews(Request request)
        {
            MarketRow row = Market.Find(request["symbol"]);
            var items = NewsFor(row, request["remove_duplicate_headline"] == "1");
            request.Reply(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Data = NewsModel(row, items), Message = "" })));
        }

        /// <summary>
        /// The news web API (GET ?companyName=..&amp;symbol=..), and the RSS feed of
        /// news.google.com/news?q=..&amp;output=rss when the stand-in is used as the HTTP proxy.
        /// </summary>
        [Http]
        private HttpReply NewsHttp(HttpRequest request)
        {
            if (request.Method != "GET" || request.Url.AbsolutePath != "/news")
                return null;
            if (request.Query.TryGetValue("output", out string output) && output == "rss")
                return NewsRss(request);
            if (!request.Query.ContainsKey("symbol") && !request.Query.ContainsKey("companyName"))
                return null;
            request.Query.TryGetValue("symbol", out string symbol);
            request.Query.TryGetValue("companyName", out string companyName);
            MarketRow row = Market.Find(symbol) ?? Market.Rows.FirstOrDefault(r => string.Equals(r.Name, companyName, StringComparison.OrdinalIgnoreCase));
            return new HttpReply
            {
                ContentType = "application/json; charset=utf-8",
                Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(NewsModel(row, NewsFor(row, false))))
            };
        }

        /// <summary>q is "EXCHANGE:SYMBOL"|"company name" or "company name" (quoted).</summary>
        private HttpReply NewsRss(HttpRequest request)
        {
            if (request.Url.Host != "news.google.com")
                return null;
            request.Query.TryGetValue("q", out string query);
            MarketRow row = null;
            foreach (string term in (query ?? "").Split('|').Select(term => term.Trim().Trim('"')))
            {
                int colon = term.IndexOf(':');
                row = row ?? (colon >= 0 ? Market.Find(term.Substring(colon + 1))
                    : Market.Rows.FirstOrDefault(r => string.Equals(r.Name, term, StringComparison.OrdinalIgnoreCase)));
            }
            var rss = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><rss version=\"2.0\"><channel><title>" +
                SecurityElement.Escape(query ?? "") + " - News</title><link>" + SecurityElement.Escape(request.Url.AbsoluteUri) + "</link><description>News</description>");
            foreach (NewsItem item in NewsFor(row, false))
            {
                rss.Append("<item><title>" + SecurityElement.Escape(item.Title + " - " + item.NewsSource) + "</title><link>" + SecurityElement.Escape(item.Link) +
                    "</link><guid isPermaLink=\"false\">" + SecurityElement.Escape(item.ItemId) + "</guid><pubDate>" +
                    item.PubDate.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " GMT</pubDate><description>" +
                    SecurityElement.Escape(item.Description) + "</description></item>");
            }
            return new HttpReply
            {
                ContentType = "application/rss+xml; charset=utf-8",
                Body = Encoding.UTF8.GetBytes(rss.Append("</channel></rss>").ToString())
            };
        }
    }
}
