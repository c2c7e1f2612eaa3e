/*
 * Checks the journal, performance, AI and long-term AI feeds, each taken from a manager reached
 * through Instance(), against the shared test server. The Updates and Accounts helpers attach
 * handlers to an IJournalData and collect what arrives; Accounts also requests the account list
 * and blocks until it comes. Each streaming test subscribes, waits for data, and checks its shape
 * against the requested month or the server's market rows. It then unsubscribes and confirms the
 * count of updates stops growing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using CyleNia.ZenbeLio;
using Xunit;

namespace ZenbeLio.Tests
{
    /// <summary>J18 trade journal and performance, J19 AI feeds (the singletons on the fixture's master).</summary>
    [Collection("Server")]
    public class FeedTests
    {
        private readonly ServerFixture _fixture;

        public FeedTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Keeps the event's arguments, without the epoch, so assertions can query them after they
        /// arrive.
        /// </summary>
        private class JournalUpdate
        {
            public XmlNode Node;
            public string Account;
            public string WindowId;
            public string Type;
        }

        /// <summary>
        /// The handler is attached before any subscription so no early update is lost; a concurrent
        /// queue is used because updates can arrive on another thread.
        /// </summary>
        private static ConcurrentQueue<JournalUpdate> Updates(IJournalData data)
        {
            var updates = new ConcurrentQueue<JournalUpdate>();
            data.JournalUpdateReceived += (sender, node, epoch, account, windowId, type) =>
                updates.Enqueue(new JournalUpdate { Node = node, Account = account, WindowId = windowId, Type = type });
            return updates;
        }

        /// <summary>
        /// The lambda assigns the captured local, which is read only after WaitFor sees it
        /// non-null; every delivery also records its window id.
        /// </summary>
        private static List<string> Accounts(IJournalData data, ConcurrentQueue<string> windowIds)
        {
            List<string> accounts = null;
            data.JournalAccountsReceived += (list, windowId) =>
            {
                windowIds.Enqueue(windowId);
                accounts = list.ToList();
            };
            data.RequestAccounts();
            Assert.True(ServerFixture.WaitFor(() => accounts != null));
            return accounts;
        }

        [Fact]
        public void JournalListsAccountsAndStreamsTheMonthUntilUnsubscribed()
        {
            IJournalData journal = JournalDataManager.Instance().GetJournalData("");
            var windowIds = new ConcurrentQueue<string>();
            List<string> accounts = Accounts(journal, windowIds);
            // The server lists the paper account before the live one.
            Assert.Equal(new[] { "tester-paper", "tester-live" }, accounts);
            // Journal window ids begin with "JO", and that same id must appear on every streamed
            // update.
            Assert.StartsWith("JO", windowIds.First());
            ConcurrentQueue<JournalUpdate> updates = Updates(journal);
            // One month back from today; the "update" node's month attribute must be that month's
            // number, for example "3" when the month is March.
            DateTime month = DateTime.Today.AddMonths(-1);
            journal.SubscribeToUpdates(accounts[0], month);
            var types = new[] { "update", "status", "monthly_stats", "intraday" };
            Assert.True(ServerFixture.WaitFor(() => types.All(type => updates.Any(update => update.Type == type))));
            Assert.All(updates, update => Assert.Equal(accounts[0], update.Account));
            Assert.All(updates, update => Assert.Equal(windowIds.First(), update.WindowId));
            XmlNode trades = updates.First(update => update.Type == "update").Node;
            Assert.Equal(month.Month.ToString(), trades.Attributes["month"].Value);
            // The count attribute must equal the number of child trade nodes, and there must be at
            // least one.
            Assert.Equal(trades.Attributes["count"].Value, trades.ChildNodes.Count.ToString());
            Assert.True(trades.ChildNodes.Count > 0);

            journal.UnsubscribeToUpdates();
            // The first pause lets in-flight updates land; the count taken then must not grow
            // during the next second and a half.
            Thread.Sleep(300);
            int count = updates.Count;
            Thread.Sleep(1500);
            Assert.Equal(count, updates.Count);
        }

        [Fact]
        public void JournalResubscribingReplacesTheEarlierMonth()
        {
            IJournalData journal = JournalDataManager.Instance().GetJournalData("");
            ConcurrentQueue<JournalUpdate> updates = Updates(journal);
            // Subscribing again without unsubscribing switches from two months back to one month
            // back.
            journal.SubscribeToUpdates("tester-live", DateTime.Today.AddMonths(-2));
            Assert.True(ServerFixture.WaitFor(() => updates.Any(update => update.Type == "update")));
            journal.SubscribeToUpdates("tester-live", DateTime.Today.AddMonths(-1));
            string month = DateTime.Today.AddMonths(-1).Month.ToString();
            Assert.True(ServerFixture.WaitFor(() => updates.Any(update => update.Type == "update" && update.Node.Attributes["month"].Value == month)));
            // Once the newer month has been seen, the queue is emptied so anything collected
            // afterward comes only from the replacement subscription.
            while (updates.TryDequeue(out JournalUpdate unused))
            {
            }
            Thread.Sleep(1500);
            // Intraday updates are exempt from the month check but must still arrive after the
            // switch.
            Assert.All(updates.Where(update => update.Type != "intraday"), update => Assert.Equal(month, update.Node.Attributes["month"].Value));
            Assert.Contains(updates, update => update.Type == "intraday");
            journal.UnsubscribeToUpdates();
        }

        [Fact]
        public void PerformanceListsAccountsAndStreamsPerformance()
        {
            IJournalData performance = PerformanceDataManager.Instance().GetPerformanceData("");
            List<string> accounts = Accounts(performance, new ConcurrentQueue<string>());
            ConcurrentQueue<JournalUpdate> updates = Updates(performance);
            // The second account, which the assertions expect to be "tester-live"; performance
            // window ids begin with "PO".
            performance.SubscribeToUpdates(accounts[1], DateTime.Today);
            Assert.True(ServerFixture.WaitFor(() => updates.Count > 0));
            JournalUpdate first = updates.First();
            Assert.Equal("performance", first.Type);
            Assert.Equal("tester-live", first.Account);
            Assert.StartsWith("PO", first.WindowId);
            // One child per month of the year so far, for example 3 children when today is in
            // March.
            Assert.Equal(DateTime.Today.Month, first.Node.ChildNodes.Count);
            performance.UnsubscribeToUpdates();
            Thread.Sleep(300);
            int count = updates.Count;
            // A longer quiet period is used here before checking that nothing more arrived.
            Thread.Sleep(2500);
            Assert.Equal(count, updates.Count);
        }

        [Fact]
        public void AiFeedGivesSegmentsUpdatesStrategiesAndRefreshAndReplaysLocally()
        {
            IAiData ai = AiDataManager.Instance().GetAiData("");
            List<AiSegment> segments = null;
            ai.AiSegmentsReceived += list => segments = list.ToList();
            ai.RequestSegments();
            Assert.True(ServerFixture.WaitFor(() => segments != null));
            Assert.Contains(segments, segment => segment.Code == "NASDAQ" && segment.Name == "Nasdaq");

            var updates = new ConcurrentQueue<Tuple<string, string, string>>();
            int refreshes = 0, historic = 0;
            string strategies = null;
            // Each record keeps the csv, the segment the event names, and the sender's
            // CurrentSegment at that moment, so the two can be compared.
            ai.AiUpdateReceived += (sender, csv, epoch, segment, windowId) => updates.Enqueue(Tuple.Create(csv, segment, sender.CurrentSegment()));
            ai.AiRefreshReceived += () => Interlocked.Increment(ref refreshes);
            ai.AiUpdateIfHistoric += () => Interlocked.Increment(ref historic);
            ai.AiStrategiesReceived += (sender, xml, segment, windowId) => strategies = xml;
            // Before any subscription there is nothing to replay, so no update is raised.
            ai.ResendLastUpdate();
            Assert.Empty(updates);

            ai.SubscribeToUpdates("NASDAQ");
            // The test waits for a refresh, and the first update must already be queued by then.
            Assert.True(ServerFixture.WaitFor(() => refreshes > 0));
            Tuple<string, string, string> update = updates.First();
            Assert.Equal("NASDAQ", update.Item2);
            Assert.Equal("NASDAQ", update.Item3);
            // The first line is a header, so data lines equal the server's NASDAQ rows; for
            // example, 5 such rows give 6 lines.
            string[] lines = update.Item1.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(_fixture.Server.Market.Rows.Count(row => row.Exchange == "NASDAQ"), lines.Length - 1);

            ai.RequestStrategies("NASDAQ");
            Assert.True(ServerFixture.WaitFor(() => strategies != null));
            var document = new XmlDocument();
            document.LoadXml(strategies);
            // The strategies XML holds one child element per data row of the csv.
            Assert.Equal(lines.Length - 1, document.DocumentElement.ChildNodes.Count);

            ai.UnsubscribeToUpdates();
            Thread.Sleep(800);
            int count = updates.Count;
            // With the feed unsubscribed, the resend replays the previous csv locally, adding
            // exactly one identical update; ReloadIfHistorical raises AiUpdateIfHistoric once, and
            // nothing else arrives in the following second.
            ai.ResendLastUpdate();
            ai.ReloadIfHistorical();
            Assert.Equal(count + 1, updates.Count);
            Assert.Equal(updates.Reverse().Skip(1).First().Item1, updates.Last().Item1);
            Assert.Equal(1, historic);
            Thread.Sleep(1000);
            Assert.Equal(count + 1, updates.Count);
        }

        [Fact]
        public void AiLongTermStreamsCsvUnderTheCallersCommand()
        {
            IAiLongTermData longTerm = AiLongTermManager.Instance().GetAiLongTermData("ai_long_term_command");
            var updates = new ConcurrentQueue<Tuple<string, string>>();
            longTerm.AiLongTermUpdateReceived += (sender, csv, windowId) => updates.Enqueue(Tuple.Create(csv, windowId));
            longTerm.SubscribeToUpdates();
            // Waiting for two updates shows the feed keeps streaming rather than sending once.
            Assert.True(ServerFixture.WaitFor(() => updates.Count >= 2));
            Tuple<string, string> first = updates.First();
            Assert.StartsWith("AI", first.Item2);
            // One header line plus one line per market row across all exchanges, unlike the
            // per-segment AI feed.
            Assert.Equal(_fixture.Server.Market.Rows.Count + 1, first.Item1.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length);
            longTerm.UnsubscribeToUpdates();
            Thread.Sleep(300);
            int count = updates.Count;
            Thread.Sleep(1500);
            Assert.Equal(count, updates.Count);
        }
    }
}
