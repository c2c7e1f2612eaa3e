/*
 * Exercises top lists, formula queries, symbol details, per-symbol subscriptions, DataNodes and
 * chart candles against the fixture server. Expected values are computed from the server's own
 * Market rows with LINQ and compared with what the client receives. CountReplies hooks the shared
 * master's Preview event to count replies to matching requests while an action runs. Paired with
 * SleepPastPeriod, it proves that cancelled or released requests stop streaming. DropClients
 * forces a reconnect to check which requests the client sends again, and PostingContext checks
 * that subscription callbacks come through the subscriber's synchronization context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using StandIn;
using Xunit;

namespace ZenbeLio.Tests
{
    /// <summary>
    /// J8 top list windows, J9 formula queries and symbol details, J10 live per-symbol values and
    /// their DataNodes, J11 chart candles, J12 the DataNode graph.
    /// </summary>
    [Collection("Server")]
    public class TopListTests
    {
        private readonly ServerFixture _fixture;

        public TopListTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Server-side row for a symbol, used as the expected value.
        /// </summary>
        private MarketRow Row(string symbol)
        {
            return _fixture.Server.Market.Find(symbol);
        }

        /// <summary>A GUI thread's context as far as Post goes: runs the work with itself as the current context.</summary>
        private class PostingContext : SynchronizationContext
        {
            /// <summary>
            /// Runs the work on a pool thread with this context set as current, so a callback can
            /// see which context it ran on. It resets to null afterwards so the pool thread does
            /// not keep it.
            /// </summary>
            public override void Post(SendOrPostCallback work, object state)
            {
                ThreadPool.QueueUserWorkItem(unused =>
                {
                    SetSynchronizationContext(this);
                    try
                    {
                        work(state);
                    }
                    finally
                    {
                        SetSynchronizationContext(null);
                    }
                });
            }
        }

        /// <summary>Counts the fixture master's replies to requests that match, while it runs.</summary>
        private int CountReplies(Func<Dictionary<string, byte[]>, bool> match, Action run)
        {
            // Replies arrive on connection threads while run sleeps on the test thread, hence
            // Interlocked.
            int count = 0;
            Preview preview = (source, args) =>
            {
                // Replies with no original request, or whose request does not match, are not
                // counted.
                if (null != args.originalRequest && match(args.originalRequest))
                    Interlocked.Increment(ref count);
            };
            _fixture.Master.ConnectionBase.Preview += preview;
            try
            {
                run();
            }
            finally
            {
                // Detached in finally so a throwing action cannot leave the handler on the shared
                // master for later tests.
                _fixture.Master.ConnectionBase.Preview -= preview;
            }
            return count;
        }

        private static bool Sent(Dictionary<string, byte[]> request, string key, string value)
        {
            // A missing key gives false; a present value is compared as UTF-8 text.
            return request.TryGetValue(key, out byte[] bytes) && Encoding.UTF8.GetString(bytes) == value;
        }

        /// <summary>Longer than the stand-in's streaming period, to show that nothing more comes.</summary>
        private static void SleepPastPeriod()
        {
            // One second beyond the server's TopListPeriod, so at least one more streamed reply
            // would have come if the request were still live.
            Thread.Sleep(StandInServer.TopListPeriod + TimeSpan.FromSeconds(1));
        }

        private class Listener : TopListRequest.Listener
        {
            public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<List<RowData>> Rows = new ConcurrentQueue<List<RowData>>();

            public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
            {
                // Tags each batch by whether both start and end times came with it.
                Events.Enqueue(null != start && null != end ? "rows" : "rows without times");
                Rows.Enqueue(rows);
            }

            public void OnMetaData(TopListRequest.Token token)
            {
                Events.Enqueue("meta");
            }

            public void OnDisconnect(TopListRequest.Token token)
            {
                Events.Enqueue("disconnect");
            }
        }

        [Fact]
        public void TopListWindowGetsInfoAndDataAndIsResentAfterReconnectUnlessDone()
        {
            // Three rows priced 100 or more, sorted by MaxPrice. show3 is empty, so only three
            // columns come back. WN's "+" decodes to a space in the window name.
            const string config = "form=1&MinPrice=100&sort=MaxPrice&count=3&WN=Big+prices&show0=D_Symbol&show1=Price&show2=FCP&show3=&col_ver=1";
            TopList live = _fixture.Master.TopListManager.GetTopList(config, false);
            // A historical list at a fixed time_t that is not streamed; its start time must equal
            // that time.
            TopList history = _fixture.Master.TopListManager.GetTopList("sort=MinVol&count=2&hist=1&exact_time=1700000000&show0=Vol", false);
            int statuses = 0, liveData = 0, historyData = 0;
            List<RowData> rows = null;
            DateTime? start = null, end = null;
            live.TopListStatus += sender => Interlocked.Increment(ref statuses);
            live.TopListData += (data, from, to, sender) =>
            {
                rows = data;
                start = from;
                end = to;
                Interlocked.Increment(ref liveData);
            };
            List<RowData> historyRows = null;
            DateTime? historyStart = null;
            history.TopListData += (data, from, to, sender) =>
            {
                historyRows = data;
                historyStart = from;
                Interlocked.Increment(ref historyData);
            };
            live.Start();
            history.Start();
            Assert.True(ServerFixture.WaitFor(() => liveData > 0 && historyData > 0));
            // One status event, for the first info, before the reconnect.
            Assert.Equal(1, statuses);
            TopListInfo info = live.TopListInfo;
            Assert.Equal(config, info.Config);
            Assert.Equal("Big prices", info.WindowName);
            Assert.Equal("MaxPrice", info.ServerSort);
            Assert.Equal(new[] { "c_D_Symbol", "c_Price", "c_FCP" }, info.Columns.Select(column => column.WireName));
            Assert.Equal("Change from the close", info.Columns[2].Description);
            // Expected top three: rows with price >= 100, highest first.
            var expected = _fixture.Server.Market.Rows.Where(row => row.Price >= 100).OrderByDescending(row => row.Price).Take(3).ToList();
            Assert.Equal(expected.Select(row => row.Symbol), rows.Select(row => row.GetAsString("c_D_Symbol")));
            Assert.Equal(expected[0].Price, rows[0].GetAsDouble("c_Price", 0));
            Assert.True(start <= end);
            Assert.Equal(ServerFormats.FromTimeT(1700000000), historyStart);
            Assert.Equal(_fixture.Server.Market.Rows.OrderBy(row => row.Volume).Take(2).Select(row => row.Symbol),
                historyRows.Select(row => row.GetAsString("c_D_Symbol")));

            // After the drop the live list is sent again, giving a second status and more data.
            // The historical list is not resent, so it stays at one data event.
            _fixture.Server.DropClients();
            int before = liveData;
            // Waits for at least two more batches; 30 seconds allows time to reconnect.
            Assert.True(ServerFixture.WaitFor(() => liveData > before + 1, 30));
            Assert.Equal(2, statuses);
            Assert.Equal(1, historyData);
            live.Stop();
            before = liveData;
            SleepPastPeriod();
            // At most one batch already in flight may still land after Stop.
            Assert.True(liveData <= before + 1);
        }

        [Fact]
        public void FormulaQueryGivesMetaDataThenRowsByWireNameUntilCancelled()
        {
            // The WHERE mixes bracketed [Price] with bare price.
            var request = new TopListRequest { SortFormula = "[Vol]", WhereFormula = "[Price] < 200 && price > 100", ResultCount = 2, Streaming = true };
            request.AddStandardRowDataColumns();
            // Calling twice adds nothing new: the standard columns appear once in the metadata.
            request.AddStandardRowDataColumns();
            // A plain column name returns its c_ wire name.
            Assert.Equal("c_Price", request.AddExtraColumn("Price"));
            request.AddExtraColumn("name", "[D_Name]");
            // Reusing an extra-column name with a different formula throws, naming the old and new
            // formula.
            var mistake = Assert.Throws<ArgumentException>(() => request.AddExtraColumn("name", "[D_Exch]"));
            Assert.Contains("'[D_Name]' to '[D_Exch]'", mistake.Message);
            var listener = new Listener();
            TopListRequest.Token token = request.Send(_fixture.Master.SendManager, listener, "mine");
            Assert.True(ServerFixture.WaitFor(() => listener.Rows.Count >= 2));
            // After cancelling, half a second lets in-flight rows land. Then no reply to the
            // sort_formula request may arrive over a full period, and the row count must not grow.
            token.Cancel();
            Thread.Sleep(500);
            int rowsAtCancel = listener.Rows.Count;
            Assert.Equal(0, CountReplies(sent => Sent(sent, "sort_formula", "[Vol]"), SleepPastPeriod));
            Assert.Equal(rowsAtCancel, listener.Rows.Count);
            // Metadata comes first, then rows that carry start and end times.
            Assert.Equal(new[] { "meta", "rows", "rows" }, listener.Events.Take(3));
            Assert.Equal("mine", token.GetClientInfo());
            // The three standard columns come first, then the extras in the order they were added.
            Assert.Equal(new[] { "c_D_Symbol", "c_D_Exch", "four_digits", "c_Price", "name" }, token.GetMetaData().Columns.Select(column => column.WireName));
            Assert.Equal("[Vol]", token.GetMetaData().ServerSort);
            listener.Rows.TryPeek(out List<RowData> rows);
            var expected = _fixture.Server.Market.Rows.Where(row => row.Price < 200 && row.Price > 100).OrderByDescending(row => row.Volume).Take(2).ToList();
            Assert.Equal(expected.Select(row => row.Symbol), rows.Select(row => row.GetSymbol()));
            Assert.Equal(expected[0].Name, rows[0].GetAsString("name"));
            Assert.Equal(expected[0].Exchange, rows[0].GetExchange());
            // The price arrives as text formatted with the invariant culture.
            Assert.Equal(expected[0].Price.ToString(System.Globalization.CultureInfo.InvariantCulture), rows[0].GetAsString("c_Price"));
            Assert.Equal("0", rows[0].GetAsString("four_digits"));
        }

        [Fact]
        public void SymbolDetailsGiveNameAndExchangeAndReleaseWaitersForAnUnknownSymbol()
        {
            var answers = new ConcurrentQueue<SymbolDetailsCacheManager.Info>();
            _fixture.Master.SymbolDetailsCacheManager.Request("XOM", info => answers.Enqueue(info));
            // The returned Info is filled in later; the wait below polls its CompanyName.
            SymbolDetailsCacheManager.Info details = _fixture.Master.SymbolDetailsCacheManager.Request("IBM");
            _fixture.Master.SymbolDetailsCacheManager.Request("NOSUCH", info => answers.Enqueue(info));
            Assert.True(ServerFixture.WaitFor(() => answers.Count == 2 && null != details.CompanyName));
            var xom = answers.Single(info => info.Symbol == "XOM");
            Assert.Equal(Row("XOM").Name, xom.CompanyName);
            Assert.Equal(Row("XOM").Exchange, xom.Exchange);
            Assert.Equal(Row("IBM").Name, details.CompanyName);
            Assert.Equal(Row("IBM").Exchange, details.Exchange);
            // An unknown symbol still calls back, with a null name, so waiters are not left
            // hanging.
            Assert.Null(answers.Single(info => info.Symbol == "NOSUCH").CompanyName);
            // A repeated request returns the cached Info object itself.
            Assert.Same(xom, _fixture.Master.SymbolDetailsCacheManager.Request("XOM"));
        }

        [Fact]
        public void SubscribeCallsBackWithRowDataKeysUntilCancelled()
        {
            // A single bracketed field maps to c_ plus the name. Any other formula gets "F_" plus
            // a 27-character hash, 29 characters in all, and different formulas get different
            // keys.
            Assert.Equal("c_Price", StockDataManager.MakeRowDataKey("[Price]"));
            string hashed = StockDataManager.MakeRowDataKey("[Price] * 2");
            Assert.StartsWith("F_", hashed);
            Assert.Equal(29, hashed.Length);
            Assert.NotEqual(hashed, StockDataManager.MakeRowDataKey("[a b]"));
            var first = new ConcurrentQueue<StockDataManager.Response>();
            var second = new ConcurrentQueue<StockDataManager.Response>();
            StockDataManager manager = StockDataManager.Find();
            // [Price] is listed twice; the response still carries one c_Price.
            StockDataManager.Token token = manager.Subscribe(first.Enqueue, "first", "AAPL", "[Price]", "[Price] * 2", "[Price]");
            Assert.True(ServerFixture.WaitFor(() => first.Count > 0));
            StockDataManager.Token other = manager.Subscribe(second.Enqueue, "second", "AAPL", "[FCP]");
            Assert.True(ServerFixture.WaitFor(() => second.Any(response => null != response.RowData.GetAsString("c_FCP"))));
            // Once the second subscriber asks for [FCP], the first subscriber's row data for the
            // same symbol includes c_FCP too.
            Assert.True(ServerFixture.WaitFor(() => first.Any(response => null != response.RowData.GetAsString("c_FCP"))));
            first.TryPeek(out StockDataManager.Response response1);
            Assert.Equal(Row("AAPL").Price, response1.RowData.GetAsDouble("c_Price", 0));
            // The hashed key holds the formula's value: twice the server price.
            Assert.Equal(Row("AAPL").Price * 2, response1.RowData.GetAsDouble(hashed, 0));
            Assert.Equal("first", response1.Token.ClientInfo);
            Assert.Equal(Row("AAPL").ChangePercent, second.Last().RowData.GetAsDouble("c_FCP", 0));
            // Callbacks run on the context of the thread that subscribed.
            var gui = new PostingContext();
            var contexts = new ConcurrentQueue<SynchronizationContext>();
            // Saves and restores the test thread's context so only the subscribe call runs under
            // the GUI context.
            SynchronizationContext before = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(gui);
            StockDataManager.Token onGui = manager.Subscribe(response => contexts.Enqueue(SynchronizationContext.Current), null, "IBM", "[Price]");
            SynchronizationContext.SetSynchronizationContext(before);
            Assert.True(ServerFixture.WaitFor(() => contexts.Count > 0));
            Assert.All(contexts, context => Assert.Same(gui, context));
            onGui.Cancel();
            token.Cancel();
            Thread.Sleep(500);
            // After cancelling the first token, its queue stays frozen while the second keeps
            // receiving at least two more responses.
            int firstCount = first.Count, secondCount = second.Count;
            Assert.True(ServerFixture.WaitFor(() => second.Count > secondCount + 1));
            Assert.Equal(firstCount, first.Count);
            other.Cancel();
            Thread.Sleep(500);
            // With both subscriptions on the symbol cancelled, no single_symbol request for it
            // gets any reply over a full period.
            Assert.Equal(0, CountReplies(sent => Sent(sent, "single_symbol", "AAPL"), SleepPastPeriod));
        }

        [Fact]
        public void DataNodeLeavesHoldValueAndSymbolListAndReleaseCancels()
        {
            int changes = 0;
            // The change callback runs when the node's value changes.
            DataNode.Link name = TopListStringDataNode.GetFactory("[D_Name]", "MSFT").Find(out DataNode nameNode, () => Interlocked.Increment(ref changes));
            // A list node holding the top three symbols by [FCP].
            DataNode.Link list = TopListSymbolListDataNode.GetFactory("[FCP]", "1", 3).Find(out DataNode listNode);
            Assert.True(ServerFixture.WaitFor(() => null != nameNode.Value && null != listNode.Value));
            Assert.Equal(Row("MSFT").Name, nameNode.Value);
            var expected = _fixture.Server.Market.Rows.OrderByDescending(row => row.ChangePercent).Take(3).Select(row => row.Symbol);
            Assert.Equal(expected, (IList<string>)listNode.Value);
            // The name request keeps streaming, yet changes stays 1 because the repeated value is
            // the same.
            Assert.True(CountReplies(sent => Sent(sent, "single_symbol", "MSFT"), SleepPastPeriod) > 0);
            Assert.Equal(1, changes);
            name.Release();
            list.Release();
            Thread.Sleep(1000);
            // Releasing both links stops their requests: no replies over a full period, and no
            // further change callbacks.
            Assert.Equal(0, CountReplies(sent => Sent(sent, "single_symbol", "MSFT") || Sent(sent, "sort_formula", "[FCP]"), SleepPastPeriod));
            Assert.Equal(1, changes);
            // A result count of 0 is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => TopListSymbolListDataNode.GetFactory("[FCP]", "1", 0));
        }

        [Fact]
        public void ChartCandlesAnswerPerSymbolWithThePrototypesColumns()
        {
            const string prototype = "intraday {{START {{current(\"start\")}}} {END {{current(\"end\")}}} {OPEN {{}}} {HIGH {{}}} {LOW {{}}} " +
                "{CLOSE {{}}} {VOLUME {{}}} {{EMA 8 CLOSE} {{}}} {{SMA 3 CLOSE} {{}}}} {row_count 3 pack 1 minutes_per_candle 5 start_offset 0 end_offset 0}";
            var responses = new ConcurrentQueue<SingleGridRequest.Response>();
            var request = new SingleGridRequest("AAPL", prototype, 3, 10, null, null, null, _fixture.Master.SendManager, null,
                responses.Enqueue, new List<string> { "MSFT", "NOPE" });
            Assert.Equal("AAPL MSFT NOPE", request.AllSymbolsMessageRequest);
            Assert.True(ServerFixture.WaitFor(() => responses.Count == 3));
            var aapl = responses.Single(response => response.Symbol == "AAPL");
            Assert.True(aapl.IsPrimarySymbol && aapl.IsValid);
            string[] lines = aapl.CsvData.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("START,END,OPEN,HIGH,LOW,CLOSE,VOLUME,EMA 8 CLOSE,SMA 3 CLOSE", lines[0]);
            Assert.Equal(4, lines.Length);
            var msft = responses.Single(response => response.Symbol == "MSFT");
            Assert.True(msft.IsComparisonSymbol && msft.IsValid);
            var unknown = responses.Single(response => response.Symbol == "NOPE");
            Assert.False(unknown.IsValid);
            Assert.Equal("", unknown.CsvData);
            // A dropped link sends the request again, still streaming, so every symbol answers again.
            _fixture.Server.DropClients();
            Assert.True(ServerFixture.WaitFor(() => responses.Count == 6, 30));
            request.Abort();
        }

        [Fact]
        public void DataNodeGraphFlowsAndPlaceholderFactoryRoundTrips()
        {
            string key = "push " + Guid.NewGuid();
            int signChanges = 0, listChanges = 0;
            // A GUID in the key keeps this push node from being shared with any other test.
            DataNode.Link pushLink = PushDataNode.Find(key, out PushDataNode push);
            // Chains the push node through StringToDouble into a zero comparison with the labels
            // up, flat, down and none.
            DataNode.Factory sign = CompareToZeroDataNode.GetFactory(PushDataNode.GetFactory(key).StringToDouble(), "up", "flat", "down", "none");
            DataNode.Link signLink = sign.Find(out DataNode signNode, () => Interlocked.Increment(ref signChanges));
            Assert.Equal("none", signNode.Value);
            push.SetValue("1.5");
            Assert.Equal("up", signNode.Value);
            push.SetValue("2");
            // 1.5 then 2 both read "up", so the callback ran once. It counts value changes only:
            // none→up, →down, →flat, →none gives 4.
            Assert.Equal(1, signChanges);
            push.SetValue("-0.25");
            Assert.Equal("down", signNode.Value);
            push.SetValue("0");
            Assert.Equal("flat", signNode.Value);
            push.SetValue("abc");
            Assert.Equal("none", signNode.Value);
            signLink.Release();
            push.SetValue("3");
            // After release, setting 3 no longer notifies, so the count stays 4.
            Assert.Equal(4, signChanges);

            pushLink.Release();

            DataNode.Link pushListLink = PushDataNode.Find(key + " list", out PushDataNode pushList);
            DataNode.Link listLink = ConcatinateListsDataNode.GetFactory(ConstantDataNode.GetFactory(new List<string> { "A" }), PushDataNode.GetFactory(key + " list"))
                .Find(out DataNode both, () => Interlocked.Increment(ref listChanges));
            pushList.SetListValue(new List<string> { "B", "C" });
            // The constant ["A"] followed by the pushed list.
            Assert.Equal(new object[] { "A", "B", "C" }, (IList<object>)both.Value);
            pushList.SetListValue(new List<string> { "B", "C" });
            // Pushing an equal list does not count as a change.
            Assert.Equal(1, listChanges);
            listLink.Release();
            pushListLink.Release();
            // Deconstructs through two levels of nested constant factories to get back 5.
            Assert.Equal(5, ConstantDataNode.TryDeconstruct<int>(ConstantDataNode.GetFactory(ConstantDataNode.GetFactory(5))));

            DataNode.Factory unfilled = TopListStringDataNode.GetFactory("[Price]");
            // Without a symbol the factory is incomplete, and Find throws InvalidCastException.
            Assert.False(unfilled.ReplacementsComplete());
            Assert.Throws<InvalidCastException>(() => unfilled.Find(out DataNode never));
            DataNode.Factory filled = unfilled.SetSymbol("IBM");
            Assert.True(filled.ReplacementsComplete());
            // SetSymbol gives a factory equal to one built with the symbol directly.
            Assert.Equal(TopListStringDataNode.GetFactory("[Price]", "IBM"), filled);
            var document = new XmlDocument();
            XmlElement body = document.CreateElement("FACTORY");
            document.AppendChild(body);
            XmlSerializer.Encode(unfilled, body);
            // Decodes from a reparsed copy of the text, so the round trip does not depend on the
            // original node.
            var decoded = (DataNode.Factory)XmlSerializer.Decode((XmlElement)new XmlDocument { InnerXml = document.OuterXml }.DocumentElement);
            Assert.Equal(unfilled, decoded);
            DataNode.Link priceLink = decoded.SetSymbol("IBM").Find(out DataNode price);
            Assert.True(ServerFixture.WaitFor(() => null != price.Value));
            // The node's value is text and converts back to the server price.
            Assert.Equal(Row("IBM").Price, TransformationDataNode.StringToDouble(price.Value));
            priceLink.Release();
        }
    }
}
