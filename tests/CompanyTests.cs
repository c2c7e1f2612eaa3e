/*
 * Checks company profiles, reference data in CSV form, insider trades and news, each against the
 * server fixture's data. Event-driven calls collect answers in concurrent queues and wait with
 * ServerFixture.WaitFor. The RequestNow overloads that take a symbol list return a ParsedCsv
 * directly, and their results are asserted at once. Listeners on managers owned by the shared
 * Master are removed in finally blocks so they do not linger into later tests. The news tests
 * build their own NewsManager, pick the server or the web path through constructor arguments, and
 * for the feed test route the default proxy to the fixture's HTTP port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Model;
using Xunit;

namespace ZenbeLio.Tests
{
    /// <summary>J20 company profile and reference data, J21 insider trades, J22 news.</summary>
    [Collection("Server")]
    public class CompanyTests
    {
        /// <summary>
        /// The fixture shared by the whole collection; Master is its connection and Server supplies
        /// the HTTP port.
        /// </summary>
        private readonly ServerFixture _fixture;

        /// <summary>
        /// xUnit passes the same fixture to every test instance of the collection.
        /// </summary>
        public CompanyTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The profile manager of the shared connection, so listeners attached through it must be
        /// detached after each test.
        /// </summary>
        private CompanyProfileManager Profiles
        {
            get { return _fixture.Master.CompanyProfileManager; }
        }

        [Fact]
        public void ProfileArrivesOnlyForAKnownSymbol()
        {
            var profiles = new ConcurrentQueue<CompanyProfileInfo>();
            CompanyProfileReceived listener = profile => profiles.Enqueue(profile);
            Profiles.ProfileReceived += listener;
            try
            {
                // The unknown symbol goes first, and Single below expects that it produced no
                // event. The lowercase request comes back with an uppercase symbol.
                Profiles.RequestNow("NOSUCH");
                Profiles.RequestNow("aapl");
                Assert.True(ServerFixture.WaitFor(() => profiles.Count > 0));
                var profile = profiles.Single();
                Assert.Equal("AAPL", profile.Symbol);
                Assert.Equal("US", profile.Country);
                Assert.Equal("https://www.apple.com", profile.Website);
                Assert.Contains("Apple Inc.", profile.Summary);
            }
            finally
            {
                Profiles.ProfileReceived -= listener;
            }
        }

        [Fact]
        public void RefDataGivesTheNamedFieldOrAllFields()
        {
            // The unknown symbol sits in the middle and is left out of the rows, so row 1 is the
            // third symbol.
            var symbols = new List<string> { "AAPL", "NOSUCH", "SHOP" };
            ParsedCsv names = Profiles.RequestNow(symbols, "Company Name");
            // Formatted Name and Symbol always lead, then the one field that was named.
            Assert.Equal(new[] { "Formatted Name", "Symbol", "Company Name" }, names.Columns);
            Assert.Equal(new[] { "AAPL", "SHOP" }, names.Rows.Select(row => row["Formatted Name"]));
            Assert.Equal("Apple Inc.", names.Rows[0]["Company Name"]);

            // The date field also takes a reference date. The value is compared through
            // ToShortDateString, so the expected text follows the current culture, and a symbol
            // with no date gives an empty cell.
            ParsedCsv dates = Profiles.RequestNow(symbols, "ex_dividend_date", PRIORITY.HIGH, new DateTime(2025, 1, 1));
            Assert.Equal(new DateTime(2024, 11, 9).ToShortDateString(), dates.Rows[0]["Ex-Dividend Date"]);
            Assert.Equal("", dates.Rows[1]["Ex-Dividend Date"]);

            // A partial match and no match both ask for every field.
            foreach (string field in new[] { "Cap", "no such field" })
            {
                // Neither a partial name nor an unknown name matches one field, so all eight
                // columns come back in a fixed order.
                ParsedCsv all = Profiles.RequestNow(symbols, field);
                Assert.Equal(new[] { "Formatted Name", "Symbol", "Company Name", "Exchange", "Country", "Shares Outstanding", "Market Cap", "Ex-Dividend Date" },
                    all.Columns);
                Assert.Equal("TSX", all.Rows[1]["Exchange"]);
            }
        }

        [Fact]
        public void DictionaryLabelsTheRowsAndOnly250SymbolsGoOut()
        {
            // The dictionary's column header replaces Formatted Name. A symbol without a label
            // shows the symbol itself.
            var labels = new DictionaryWithHeader { KeysHeaderName = "Symbol", ColumnHeaderName = "Label" };
            labels["AAPL"] = "Apple label";
            ParsedCsv labelled = Profiles.RequestNow(labels, new List<string> { "AAPL", "MSFT" }, "Market Cap");
            Assert.Equal(new[] { "Label", "Symbol", "Market Cap" }, labelled.Columns);
            Assert.Equal(new[] { "Apple label", "MSFT" }, labelled.Rows.Select(row => row["Label"]));

            // 251 symbols in all: only the first 250, all the same symbol, go out, so the last
            // symbol is missing and the repeats collapse to one row.
            var many = Enumerable.Repeat("MSFT", 250).Concat(new[] { "AAPL" }).ToList();
            ParsedCsv cut = Profiles.RequestNow(labels, many, "Symbol", PRIORITY.NORMAL);
            Assert.Equal(new[] { "MSFT" }, cut.Rows.Select(row => row["Symbol"]));
        }

        [Fact]
        public void InsiderTradesAreDecoded()
        {
            var answers = new ConcurrentQueue<List<InsiderTrade>>();
            InsidersReceived listener = trades => answers.Enqueue(trades);
            _fixture.Master.InsidersManager.InsidersReceived += listener;
            try
            {
                // The answers are read in request order: first the known symbol's trades, then an
                // empty list for the unknown one.
                _fixture.Master.InsidersManager.RequestNow("AAPL");
                _fixture.Master.InsidersManager.RequestNow("NOSUCH");
                Assert.True(ServerFixture.WaitFor(() => answers.Count == 2));
                List<InsiderTrade> trades = answers.First();
                Assert.Equal(4, trades.Count);
                InsiderTrade sale = trades[0];
                Assert.Equal(new DateTime(2024, 4, 1), sale.Date);
                Assert.Equal("Cook Timothy", sale.FilerName);
                Assert.Equal(InsiderTrade.InsiderRelationshipType.Officer, sale.RelationshipType);
                Assert.Equal(InsiderTrade.InsiderTransactionType.AutomaticSell, sale.TransactionType);
                Assert.Equal(InsiderTrade.InsiderOwnershipType.Direct, sale.OwnershipType);
                Assert.Equal(InsiderTrade.InsiderFormType.Form4, sale.FormType);
                Assert.Equal(170.03, sale.PriceFrom);
                Assert.Equal(196410, sale.Shares);
                // An option exercise has no price, so PriceFrom stays null rather than zero.
                InsiderTrade option = trades[2];
                Assert.Equal(InsiderTrade.InsiderTransactionType.OptionExecute, option.TransactionType);
                Assert.Equal(InsiderTrade.InsiderFormType.Form4Option, option.FormType);
                Assert.Null(option.PriceFrom);
                // Code 7 has no name; 160 is "Other".
                InsiderTrade other = trades[3];
                Assert.Equal(InsiderTrade.InsiderTransactionType.Unknown, other.TransactionType);
                Assert.Equal(InsiderTrade.InsiderRelationshipType.Other, other.RelationshipType);
                Assert.Equal(InsiderTrade.InsiderOwnershipType.Indirect, other.OwnershipType);
                Assert.Equal(InsiderTrade.InsiderFormType.Form3, other.FormType);
                Assert.Empty(answers.Last());
            }
            finally
            {
                _fixture.Master.InsidersManager.InsidersReceived -= listener;
            }
        }

        /// <summary>
        /// The handler is never removed, which is harmless because each NewsManager passed in is
        /// local to one test.
        /// </summary>
        private static ConcurrentQueue<NewsManager.NewsItemsResponseModel> Listen(NewsManager news)
        {
            var answers = new ConcurrentQueue<NewsManager.NewsItemsResponseModel>();
            news.NewsReceived += answer => answers.Enqueue(answer);
            return answers;
        }

        [Fact]
        public void NewsThroughTheServerDropsRepeatedHeadlinesOnRequest()
        {
            // false selects the path through the server connection, with no web address. The third
            // argument of RequestNews decides whether repeated headlines are dropped: 3 distinct
            // titles with it, 4 items without.
            var news = new NewsManager(_fixture.Master.SendManager, false, null);
            var answers = Listen(news);
            news.RequestNews("AAPL", "Apple Inc.", true);
            news.RequestNews("AAPL", "Apple Inc.", false);
            Assert.True(ServerFixture.WaitFor(() => answers.Count == 2));
            List<NewsManager.NewsItem> unique = answers.First().Items;
            Assert.Equal(3, unique.Count);
            Assert.Equal(3, unique.Select(item => item.Title).Distinct().Count());
            Assert.All(unique, item => Assert.Equal("AAPL", item.Symbol));
            Assert.Equal(4, answers.Last().Items.Count);
        }

        [Fact]
        public void NewsFromTheWebApiAndAFailedCallGivesNoItems()
        {
            // The web path posts to the fixture's HTTP port. The missing path fails, and that
            // failure shows up as a response whose Items is null, not an empty list.
            string endpoint = "http://127.0.0.1:" + _fixture.Server.HttpPort;
            var news = new NewsManager(_fixture.Master.SendManager, true, endpoint + "/news");
            var broken = new NewsManager(_fixture.Master.SendManager, true, endpoint + "/missing");
            var answers = Listen(news);
            var failures = Listen(broken);
            news.RequestNews("SPY", "SPDR S&P 500 ETF Trust", true);
            broken.RequestNews("SPY", "SPDR S&P 500 ETF Trust", true);
            Assert.True(ServerFixture.WaitFor(() => answers.Count == 1 && failures.Count == 1));
            answers.TryPeek(out var answer);
            Assert.True(answer.IsETP);
            Assert.Equal(4, answer.Items.Count);
            Assert.Contains(answer.Items, item => item.NewsSource == "GlobeNewswire");
            failures.TryPeek(out var failure);
            Assert.Null(failure.Items);
        }

        [Fact]
        public void GoogleNewsThroughTheProxyNewestFirstWithoutExcludedSources()
        {
            IWebProxy before = WebRequest.DefaultWebProxy;
            // Every WebRequest in the process now goes to the fixture's HTTP port, which answers
            // the news feed. The finally block restores the previous proxy for other tests.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", _fixture.Server.HttpPort);
            try
            {
                var google = new GoogleNews { ExcludedNewsSources = new List<string> { "Daily Ledger" } };
                var answers = new ConcurrentQueue<NewsManager.NewsItemsResponseModel>();
                google.NewsReceivedEvent += answer => answers.Enqueue(answer);
                // Each call closes its response, so a third call in the process still gets a connection.
                for (int call = 1; call <= 3; call++)
                {
                    google.GetNewsAsync("Apple Inc.", GoogleNews.Exchange.NASD, "AAPL");
                    // Waiting after each call before making the next keeps the calls one at a
                    // time, which the connection check needs.
                    Assert.True(ServerFixture.WaitFor(() => answers.Count == call));
                }
                answers.TryPeek(out var answer);
                List<NewsManager.NewsItem> items = answer.Items;
                // Three items remain after the excluded source is removed, sorted newest first, so
                // the oldest headline comes last.
                Assert.Equal(3, items.Count);
                Assert.Equal(items.OrderByDescending(item => item.PubDate), items);
                Assert.DoesNotContain(items, item => item.NewsSource == "Daily Ledger");
                Assert.Equal("Apple Inc. reports quarterly results", items.Last().Title);
                Assert.All(items, item => Assert.Equal("AAPL", item.Symbol));
            }
            finally
            {
                WebRequest.DefaultWebProxy = before;
            }
        }
    }
}
