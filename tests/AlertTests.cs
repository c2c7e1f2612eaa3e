/*
 * Exercises streaming alert windows, paged alert history, category subscriptions and the no-repeat
 * feed against the shared server fixture. Each test attaches handlers that push into concurrent
 * queues or bump counters with Interlocked, because the events fire on connection threads rather
 * than the test thread. It then starts the request, polls with ServerFixture.WaitFor until enough
 * has arrived, stops it, and asserts on what was collected. The Server collection lets these tests
 * share one fixture with the other classes in it, and xUnit runs the classes of one collection one
 * after another.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using Xunit;

namespace ZenbeLio.Tests
{
    /// <summary>
    /// J4 streaming alert window, J5 alert history, J6 category alerts, J7 no-repeat feed. The
    /// stand-in sends a round of alerts (one per table symbol) every five seconds, after four
    /// rounds an hour apart before its first alert request.
    /// </summary>
    [Collection("Server")]
    public class AlertTests
    {
        /// <summary>
        /// The fixture shared by the whole collection: Master is its logged-in connection and
        /// Server is the server it talks to, whose market table the assertions compare against.
        /// </summary>
        private readonly ServerFixture _fixture;

        /// <summary>
        /// xUnit builds a fresh instance for each test but passes the same fixture, so only the
        /// fixture's state carries from one test to the next.
        /// </summary>
        public AlertTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>Only the rounds an hour apart: history that ends half an hour ago.</summary>
        private static HistoryRequest EarlierSession(string config, int? maxCount = null)
        {
            // maxCount passes straight into MaxCount; the paging tests set it to 3 and to 0 to see
            // a short page and the clamp.
            return new HistoryRequest { Config = config, EndTime = ServerFormats.Now.AddMinutes(-30), MaxCount = maxCount };
        }

        /// <summary>
        /// Flattens the batches in queue order, so the row order follows arrival order, which the
        /// newest-first check in the paging test relies on.
        /// </summary>
        private static List<RowData> Rows(ConcurrentQueue<List<RowData>> batches)
        {
            return batches.SelectMany(batch => batch).ToList();
        }

        [Fact]
        public void StreamingWindowSendsConfigThenRowsUntilStopped()
        {
            // The config ends in an empty show1= entry, and the assertion further down shows that
            // Config comes back without it, while the +-encoded WN value becomes the window name
            // with a space.
            var window = _fixture.Master.StreamingAlertsManager.GetAlerts(
                "form=1&EntireUniverse=3&SingleSymbol=AAPL&WN=My+window&show0=Price&show1=", true);
            int configs = 0;
            var batches = new ConcurrentQueue<List<RowData>>();
            // Interlocked keeps the count exact even if the handler runs on another thread while
            // the test reads it.
            window.StreamingAlertsConfig += source => Interlocked.Increment(ref configs);
            window.StreamingAlertsData += (data, source) => batches.Enqueue(data);
            window.Start();
            Assert.True(ServerFixture.WaitFor(() => batches.Count > 0));
            window.Stop();
            // One config event for one Start, even though several data batches may arrive before
            // Stop.
            Assert.Equal(1, configs);
            Assert.Equal("form=1&EntireUniverse=3&SingleSymbol=AAPL&WN=My+window&show0=Price", window.Config);
            Assert.Equal("My window", window.WindowName);
            // The wire name of a column is the internal code with a c_ prefix, and Single fails if
            // the window lists Price twice.
            var price = window.Columns.Single(column => column.WireName == "c_Price");
            Assert.Equal("Price", price.InternalCode);
            Assert.True(price.IsNumeric());
            Assert.Contains(window.Columns, column => column.WireName == (string)CommonAlertFields.SYMBOL);
            RowData row = Rows(batches).First();
            Assert.Equal("AAPL", row.GetSymbol());
            Assert.Equal(_fixture.Server.Market.Find("AAPL").Price, row.GetPrice());
            // Keeps the row's time within a minute of now, so the row is a live alert and not one
            // of the rounds an hour apart.
            Assert.InRange((row.GetTime().Value - ServerFormats.Now).TotalMinutes, -1, 1);
            Assert.NotEqual("", row.GetAlertType());
            // Waiting longer than one five-second round with no new batch shows that Stop really
            // ended the subscription.
            int seen = batches.Count;
            Thread.Sleep(6000);
            Assert.Equal(seen, batches.Count);
        }

        [Fact]
        public void RowsGoOnlyToTheirOwnWindow()
        {
            var manager = _fixture.Master.StreamingAlertsManager;
            // An empty config admits every symbol, and the last assertion checks that the distinct
            // symbols seen equal the market table's symbols.
            var everything = manager.GetAlerts("");
            var ibm = manager.GetAlerts("form=1&EntireUniverse=3&SingleSymbol=IBM");
            var all = new ConcurrentQueue<List<RowData>>();
            var mine = new ConcurrentQueue<List<RowData>>();
            everything.StreamingAlertsData += (data, source) => all.Enqueue(data);
            ibm.StreamingAlertsData += (data, source) => mine.Enqueue(data);
            everything.Start();
            ibm.Start();
            // Waiting for two batches on each window means each has seen more than one round, so a
            // misrouted row would likely have shown up. The 20 is WaitFor's limit for this wait.
            Assert.True(ServerFixture.WaitFor(() => mine.Count >= 2 && all.Count >= 2, 20));
            everything.Stop();
            ibm.Stop();
            Assert.All(Rows(mine), row => Assert.Equal("IBM", row.GetSymbol()));
            Assert.Equal(_fixture.Server.Market.Rows.Select(row => row.Symbol).OrderBy(s => s),
                Rows(all).Select(row => row.GetSymbol()).Distinct().OrderBy(s => s));
        }

        [Fact]
        public void WindowGetsOnlyTheAlertTypesAndSymbolsItsConfigAdmits()
        {
            // The alert type, the minimum price and the exchange must all hold, and in the
            // fixture's market only one symbol with that one alert type passes all three.
            var window = _fixture.Master.StreamingAlertsManager.GetAlerts("form=1&Sh_HV=on&MinPrice=150&NYSE=on");
            var batches = new ConcurrentQueue<List<RowData>>();
            window.StreamingAlertsData += (data, source) => batches.Enqueue(data);
            window.Start();
            Assert.True(ServerFixture.WaitFor(() => batches.Count > 0));
            window.Stop();
            Assert.NotEmpty(Rows(batches));
            Assert.All(Rows(batches), row => Assert.Equal(("IBM", "HV"), (row.GetSymbol(), row.GetAlertType())));
        }

        [Fact]
        public void WindowResumesAfterDroppedLinkWithoutRepeatingRows()
        {
            // A second connection, disposed by the using block, so the window under test belongs
            // to its own master. DropClients still cuts every client, the shared Master too.
            using (var master = _fixture.Connect(ServerFixture.User, ServerFixture.Password))
            {
                var window = master.StreamingAlertsManager.GetAlerts("form=1&EntireUniverse=3&SingleSymbol=XOM");
                int configs = 0;
                var times = new ConcurrentQueue<long>();
                window.StreamingAlertsConfig += source => Interlocked.Increment(ref configs);
                // Each row's time_t is kept, so repeated rows after the reconnect show up as
                // duplicate times.
                window.StreamingAlertsData += (data, source) => { foreach (var row in data) times.Enqueue(row.GetTimeT()); };
                window.Start();
                Assert.True(ServerFixture.WaitFor(() => times.Count > 0));
                _fixture.Server.DropClients();
                // Taken just after the drop; a row more than five seconds later can only come from
                // a round the resumed window received.
                long dropped = ServerFormats.Now.ToTimeT();
                Assert.True(ServerFixture.WaitFor(() => times.Count(time => time > dropped + 5) > 0, 30));
                window.Stop();
                // Still one config event: resuming after the drop does not announce the window
                // again.
                Assert.Equal(1, configs);
                // The window has one symbol and gets one row per round, so every time should be
                // distinct unless a row was sent twice.
                Assert.Equal(times.Count, times.Distinct().Count());
            }
            // DropClients also cut the fixture's Master, and a ping reply shows it has
            // reconnected, so the tests that follow still have a working link.
            byte[] pong = null;
            _fixture.Master.SendManager.SendMessage(TalkWithServer.CreateMessage("command", "ping"), (body, id) => pong = body);
            Assert.True(ServerFixture.WaitFor(() => pong != null, 30));
        }

        [Fact]
        public void HistoryPagesFromMoreAvailableToDone()
        {
            // A max count of 3 over the four earlier rounds for this one symbol gives one page of
            // 3 and then a page of 1.
            var history = _fixture.Master.HistoryManager.GetHistory(EarlierSession("form=1&EntireUniverse=3&SingleSymbol=MSFT", 3));
            var pages = new ConcurrentQueue<List<RowData>>();
            var states = new ConcurrentQueue<HistoryDisposition>();
            history.HistoryData += (data, source) => pages.Enqueue(data);
            history.HistoryStatus += source => states.Enqueue(source.HistoryDisposition);
            Assert.True(history.CanStart());
            history.Start();
            // MoreAvailable after the first page is what lets CanStart stay true and a second
            // Start fetch the rest.
            Assert.True(ServerFixture.WaitFor(() => history.HistoryDisposition == HistoryDisposition.MoreAvailable));
            Assert.True(history.CanStart());
            history.Start();
            Assert.True(ServerFixture.WaitFor(() => history.HistoryDisposition == HistoryDisposition.Done));
            // The harmless mistake: asking for more from a window that is Done.
            Assert.False(history.CanStart());
            // Start reports its state after sending, so a fast reply may be reported first.
            Assert.Contains(HistoryDisposition.MoreAvailable, states);
            Assert.Equal(HistoryDisposition.Done, states.Last());
            // The page sizes 3 then 1 add up to the four earlier rounds.
            Assert.Equal(new[] { 3, 1 }, pages.Select(page => page.Count));
            var times = Rows(pages).Select(row => row.GetTime().Value).ToList();
            // Rows run newest first, both within a page and across the two pages.
            Assert.Equal(times.OrderByDescending(time => time), times);
            Assert.All(Rows(pages), row => Assert.Equal("MSFT", row.GetSymbol()));
            Assert.Contains(history.Columns, column => column.WireName == "c_D_Time");
        }

        [Fact]
        public void HistoryClampsMaxCountToOneAndStopEndsPaging()
        {
            // A max count of 0 is raised to 1, so the first page holds a single row and still
            // reports MoreAvailable.
            var history = _fixture.Master.HistoryManager.GetHistory(EarlierSession("form=1&EntireUniverse=3&SingleSymbol=XOM", 0));
            var pages = new ConcurrentQueue<List<RowData>>();
            history.HistoryData += (data, source) => pages.Enqueue(data);
            history.Start();
            Assert.True(ServerFixture.WaitFor(() => history.HistoryDisposition == HistoryDisposition.MoreAvailable));
            // Stopping while more is available moves the disposition to Done, which then blocks
            // any further Start.
            history.Stop();
            Assert.Single(pages.Single());
            Assert.Equal(HistoryDisposition.Done, history.HistoryDisposition);
            Assert.False(history.CanStart());
        }

        [Fact]
        public void CategoryGetsTableAlertsUntilUnsubscribed()
        {
            var manager = _fixture.Master.TraditionalAlertsManager;
            var messages = new ConcurrentQueue<Tuple<string, string>>();
            TraditionalAlertsManager.OnResponse callback = (category, message) => messages.Enqueue(Tuple.Create(category, message));
            // The same callback instance is passed to Unsubscribe later; a different delegate
            // would leave this one subscribed.
            manager.Subscribe("GBI5", callback);
            // One message per table row is one full round for the category.
            Assert.True(ServerFixture.WaitFor(() => messages.Count >= _fixture.Server.Market.Rows.Count));
            manager.Unsubscribe("GBI5", callback);
            Assert.All(messages, message => Assert.Equal("GBI5", message.Item1));
            // Category messages are query strings, so ParseOneRow turns them into a RowData that
            // can be checked against the market table.
            RowData row = TraditionalAlertsManager.ParseOneRow(messages.First().Item2);
            var table = _fixture.Server.Market.Find(row.GetSymbol());
            Assert.Equal(table.Name, row.GetAsString("name"));
            Assert.Equal(table.Price, row.GetAsDouble("price", 0));
            Assert.NotNull(row.GetTime());
            int seen = messages.Count;
            // Six seconds covers more than one round, so an unchanged count means Unsubscribe took
            // effect.
            Thread.Sleep(6000);
            Assert.Equal(seen, messages.Count);
        }

        [Fact]
        public void ParseOneRowSplitsOnFirstEqualsAndUnescapes()
        {
            // The pairs are symbol, name, formula, junk and =x. Splitting on the first '=' gives
            // formula the value a=b, and %26 and %20 become & and a space. junk has no '=', so it
            // yields no key. =x keeps an empty key, which makes four entries.
            RowData row = TraditionalAlertsManager.ParseOneRow("symbol=SPY&name=S%26P%20500&formula=a=b&junk&=x");
            Assert.Equal("SPY", row.GetSymbol());
            Assert.Equal("S&P 500", row.GetAsString("name"));
            Assert.Equal("a=b", row.GetAsString("formula"));
            Assert.Null(row.GetAsString("junk"));
            Assert.Equal(4, row.Data.Count);
        }

        [Fact]
        public void FakeDataReachesSubscribersWithoutTheServer()
        {
            var manager = _fixture.Master.TraditionalAlertsManager;
            var fakes = new ConcurrentQueue<string>();
            // The filter keeps only messages ending in &test=1, so real category traffic from the
            // server is ignored.
            TraditionalAlertsManager.OnResponse callback = (category, message) => { if (message.EndsWith("&test=1")) fakes.Enqueue(message); };
            string[] categories = { "tipro-GBI5", "tipro-GBI15", "tipro-GBI30", "tipro-RBI5", "tipro-RBI15", "tipro-RBI30" };
            foreach (string category in categories)
                manager.Subscribe(category, callback);
            // The finally block stops the fake data and removes all six subscriptions even if the
            // wait fails, so later tests get no fake rows.
            try
            {
                TIQUtilities.StartFakeData(_fixture.Master);
                Assert.True(ServerFixture.WaitFor(() => fakes.Count > 0, 30));
            }
            finally
            {
                TIQUtilities.StopFakeData();
                foreach (string category in categories)
                    manager.Unsubscribe(category, callback);
            }
            // The queue is non-empty here, because the wait above succeeded before the finally
            // ran.
            fakes.TryPeek(out string fake);
            RowData row = TraditionalAlertsManager.ParseOneRow(fake);
            // A symbol of four capital letters and a low no higher than the high are the shape the
            // fake rows are checked for.
            Assert.Matches("^[A-Z]{4}$", row.GetSymbol());
            Assert.True(row.GetAsDouble("low", 0) <= row.GetAsDouble("high", 0));
        }

        private static StreamingAlertsManagerNoRepeatSettings NoRepeat(string config, int interval, bool enabled = true)
        {
            // The history half of the settings uses the same config, ending half an hour ago, so
            // only the hourly rounds pass through the no-repeat check.
            return new StreamingAlertsManagerNoRepeatSettings
            {
                StreamingAlertConfig = config,
                StreamingAlertHistory = EarlierSession(config),
                NoRepeatEnabled = enabled,
                RepeatInterval = interval
            };
        }

        [Fact]
        public void NoRepeatFeedDropsRepeatsInsideTheInterval()
        {
            const string config = "form=1&EntireUniverse=3&SingleSymbol=AAPL";
            // With 90 as the interval, rows an hour apart count as repeats while rows two hours
            // apart do not.
            var feed = new AlertNoRepeatManager(_fixture.Master, NoRepeat(config, 90));
            var history = new ConcurrentQueue<List<RowData>>();
            var live = new ConcurrentQueue<List<RowData>>();
            var done = new ManualResetEventSlim();
            feed.HistoryData += (data, source) => history.Enqueue(data);
            feed.HistoryStatus += source => { if (source.HistoryDisposition == HistoryDisposition.Done) done.Set(); };
            feed.StreamingAlertsData += (data, source) => live.Enqueue(data);
            feed.StartStreamingAlertsHistory();
            // The history must reach Done before live streaming starts. The wait is limited to ten
            // seconds.
            Assert.True(done.Wait(10000));
            // A plain window on the same config counts the rounds that arrive alongside.
            var plain = _fixture.Master.StreamingAlertsManager.GetAlerts(config);
            int rounds = 0;
            plain.StreamingAlertsData += (data, source) => Interlocked.Increment(ref rounds);
            plain.Start();
            // The live feed starts after the plain window, so the rounds counted by the plain
            // window cover the feed's live period.
            feed.StartStreamingAlerts();
            Assert.True(ServerFixture.WaitFor(() => rounds >= 3, 30));
            plain.Stop();
            feed.UnsubscribedAll();
            // The rounds an hour apart: 1 and 3 hours ago pass, 2 and 4 hours ago are repeats.
            var hours = Rows(history).Select(row => Math.Round((ServerFormats.Now - row.GetTime().Value).TotalHours)).ToList();
            Assert.Equal(new[] { 1.0, 3.0 }, hours);
            // Three or more live rounds arrive but only one row passes. The first is an hour after
            // the last accepted history row, and each later one comes five seconds after an
            // accepted row.
            Assert.Single(Rows(live));
        }

        [Fact]
        public void NoRepeatIntervalZeroKeepsOnlyTheFirstAndDisabledKeepsAll()
        {
            const string config = "form=1&EntireUniverse=3&SingleSymbol=AAPL,XOM";
            // Both settings use interval 0: one with no-repeat on, one with it off.
            foreach (var settings in new[] { NoRepeat(config, 0), NoRepeat(config, 0, false) })
            {
                var feed = new AlertNoRepeatManager(_fixture.Master, settings);
                var rows = new ConcurrentQueue<List<RowData>>();
                var done = new ManualResetEventSlim();
                feed.HistoryData += (data, source) => rows.Enqueue(data);
                feed.HistoryStatus += source => { if (source.HistoryDisposition == HistoryDisposition.Done) done.Set(); };
                feed.StartStreamingAlertsHistory();
                Assert.True(done.Wait(10000));
                // Ends this feed's history subscription before the next pass builds a new feed on
                // the same config.
                feed.UnsubscribeHistory();
                // Two symbols and four hourly rounds each give 8 rows. With no-repeat on and
                // interval 0, only the first row per symbol survives, which leaves 2.
                Assert.Equal(settings.NoRepeatEnabled ? 2 : 8, Rows(rows).Count);
            }
        }

        [Fact]
        public void DemoLoginSkipsTheNoRepeatHistory()
        {
            // A fresh paid account, so the demo login reaches Good status in the wait below.
            _fixture.Server.AddAccount("DEMO", "demo-pw");
            _fixture.Server.MarkPaid("DEMO");
            using (var demo = _fixture.Connect("DEMO", "demo-pw"))
            {
                Assert.True(ServerFixture.WaitFor(() => demo.LoginManager.AccountStatus == AccountStatus.Good));
                Assert.True(demo.LoginManager.IsDemo);
                var feed = new AlertNoRepeatManager(demo, NoRepeat("form=1&EntireUniverse=3&SingleSymbol=SPY", 5));
                int historyEvents = 0;
                var live = new ConcurrentQueue<List<RowData>>();
                feed.HistoryStatus += source => Interlocked.Increment(ref historyEvents);
                feed.HistoryData += (data, source) => Interlocked.Increment(ref historyEvents);
                feed.StreamingAlertsData += (data, source) => live.Enqueue(data);
                // For this demo login, StartStreamingAlertsHistory raises no history event at all,
                // which the zero count at the end checks. Live alerts still flow.
                feed.StartStreamingAlertsHistory();
                feed.StartStreamingAlerts();
                Assert.True(ServerFixture.WaitFor(() => live.Count > 0));
                feed.UnsubscribeStreamingAlert();
                Assert.Equal(0, historyEvents);
                // Single expects exactly one row by the time the feed was unsubscribed.
                Assert.Equal("SPY", Rows(live).Single().GetSymbol());
            }
        }
    }
}
