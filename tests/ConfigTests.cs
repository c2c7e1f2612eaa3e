/*
 * Covers the configuration window manager, histogram requests and symbol lists. Load, Request,
 * ListOfLists and Send turn the callback-based calls into blocking ones: each counts or captures
 * the callback, waits with ServerFixture.WaitFor, and names the wait in its assertion message. A
 * symbol list must be saved through Request before Load, or the loaded config does not offer it.
 * Strategies built from the loaded objects produce config strings, which a second Load parses back
 * into CurrentSettings for round-trip checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using StandIn;
using Xunit;

namespace ZenbeLio.Tests
{
    /// <summary>J13 config window, J14 histogram of a filter, J15 symbol lists.</summary>
    [Collection("Server")]
    public class ConfigTests
    {
        /// <summary>
        /// The fixture shared by the collection: Master is its connection and Server holds the
        /// market table that the histogram values come from.
        /// </summary>
        private readonly ServerFixture _fixture;

        /// <summary>
        /// xUnit gives each test a fresh instance with the same shared fixture.
        /// </summary>
        public ConfigTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Expects the load callback exactly once. A current config string is parsed into
        /// CurrentSettings, and passing an existing manager reloads it in place.
        /// </summary>
        private ConfigurationWindowManager Load(ConfigurationType type, string current = null, ConfigurationWindowManager manager = null)
        {
            manager = manager ?? new ConfigurationWindowManager();
            int loaded = 0;
            manager.LoadFromServer(_fixture.Master, type, m => loaded++, current);
            Assert.True(ServerFixture.WaitFor(() => loaded == 1), "config loaded");
            return manager;
        }

        /// <summary>
        /// Returns the set the server hands back, so assertions compare against the server's copy
        /// of the list, not the local edits.
        /// </summary>
        private static HashSet<string> Request(ListManager.List list)
        {
            HashSet<string> symbols = null;
            list.RequestFromServer((l, s) => symbols = s);
            Assert.True(ServerFixture.WaitFor(() => symbols != null), "list returned");
            return symbols;
        }

        /// <summary>
        /// Fills in once the server answers with the full list of lists.
        /// </summary>
        private static List<ListManager.List> ListOfLists(ListManager listManager)
        {
            List<ListManager.List> lists = null;
            listManager.GetListOfLists(l => lists = l);
            Assert.True(ServerFixture.WaitFor(() => lists != null), "list of lists");
            return lists;
        }

        /// <summary>
        /// Hooks the response before sending, so a fast reply cannot be missed.
        /// </summary>
        private static HistogramRequest Send(HistogramRequest request)
        {
            int answered = 0;
            request.ResponseFromServer += r => answered++;
            request.SendRequest();
            Assert.True(ServerFixture.WaitFor(() => answered == 1), "histogram answered");
            return request;
        }

        [Fact]
        public void ConfigWindowLoadsWhatTheServerOffers()
        {
            var list = _fixture.Master.ListManager.Find(61);
            // The " | " in the name splits into a folder path and a list name: the loaded list
            // below is named Chips and sits in folder Tech.
            list.Name = "Tech | Chips";
            list.AddSymbol("AAPL");
            // Saving the list first makes it part of what the config load offers, as SL_0_61.
            Request(list);

            var manager = Load(ConfigurationType.Alerts);
            Assert.True(manager.Loaded);
            // Alerts, filters, display fields and exchanges all keep the order of the server's
            // Catalogue.
            Assert.Equal(Catalogue.Alerts.Select(a => a.Code), manager.AlertsInOrder.Select(a => a.InternalCode));
            Assert.Equal(Catalogue.Filters.Select(f => f.Code), manager.FiltersInOrder.Select(f => f.InternalCode));
            Assert.Equal(Catalogue.DisplayOnlyFields.Select(f => f.Code), manager.DisplayOnlyFieldsInOrder.Select(f => f.InternalCode));
            Assert.Equal(Catalogue.Exchanges.Keys, manager.ExchangesInOrder.Select(e => e.InternalCode));
            Assert.Equal("Days", manager.FindAlert("NHP").FilterDescription);
            Assert.Equal("Change from the close (%)", manager.FindFilter("FCP").LongDescription);
            // A Max prefix resolves to the plain Price filter with max set to true. The bare name
            // given the same way finds nothing, as checked at the end.
            manager.FindFilter("MaxPrice", out Filter price, out bool max);
            Assert.Equal(manager.FindFilter("Price"), price);
            Assert.True(max);
            Assert.Equal("New York Stock Exchange", manager.FindExchange("NYSE").Description);
            var chips = manager.FindSymbolList("SL_0_61");
            Assert.Equal("Chips", chips.ListName);
            Assert.Equal(new[] { "Tech" }, chips.FolderPath);
            // A list added locally can be looked up at once by the same SL_0_ form of code as the
            // server's lists.
            var added = new SymbolList("New list", 63);
            manager.AddSymbolList(added);
            Assert.Equal(added, manager.FindSymbolList("SL_0_63"));
            Assert.Equal(new[] { chips, added }, manager.SymbolListsInOrder.Where(l => l == chips || l == added));

            // Category names are wrapped in guillemets, and spaces inside them become non-breaking
            // spaces.
            Assert.Equal(new[] { "«ALERT»", "«FILTER»" }, manager.Categories.Take(2));
            Assert.Contains("«HIGHS\u00a0AND\u00a0LOWS»", manager.CategoriesAlerts);
            Assert.Contains("«PRICE»", manager.CategoriesFilters);
            // The search ignores case and returns alerts in catalogue order. The two terms below
            // narrow the result to one filter.
            Assert.Equal(new object[] { manager.FindAlert("GUP"), manager.FindAlert("GDN") }, manager.Search("gap").ToArray());
            Assert.Equal(new object[] { manager.FindFilter("FCP") }, manager.Search("CHANGE", "perc").ToArray());

            // Every top-level child of the strategy tree is a folder, and the first folder starts
            // with the New high strategy and its one alert.
            var folders = manager.StrategyTree.Children.ToList();
            Assert.All(folders, folder => Assert.True(folder.IsFolder()));
            var newHigh = folders[0].Children.First().AlertStrategy;
            Assert.Equal("New high", newHigh.Name);
            Assert.Equal(new[] { manager.FindAlert("NHP") }, newHigh.Alerts);
            // Null because no current config was passed to this load.
            Assert.Null(manager.CurrentSettings);

            // Mistakes the code checks for: unknown codes find nothing.
            Assert.Null(manager.FindFilter("Bogus"));
            manager.FindFilter("Price", out Filter noPrefix, out bool noMax);
            Assert.Null(noPrefix);
            Assert.False(noMax);
        }

        [Fact]
        public void ConfigStringsComeBackAsEqualCurrentSettings()
        {
            var list = _fixture.Master.ListManager.Find(64);
            // Saved before the load so SL_0_64 exists when the exclude list is set.
            list.Name = "Watch";
            Request(list);
            var manager = Load(ConfigurationType.Alerts);
            var alerts = new AlertStrategy { WindowName = "Gap & go" };
            alerts.Alerts.Add(manager.FindAlert("GUP"));
            alerts.AlertQuality[manager.FindAlert("GUP")] = "0.5";
            alerts.Alerts.Add(manager.FindAlert("HV"));
            alerts.MinFilters[manager.FindFilter("Price")] = "100";
            alerts.MaxFilters[manager.FindFilter("FCP")] = "5";
            alerts.Exchanges.Add(manager.FindExchange("NASDAQ"));
            alerts.SymbolListDisposition = SymbolListDisposition.ExcludeThese;
            alerts.SymbolLists.Add(manager.FindSymbolList("SL_0_64"));
            alerts.Columns.Add(manager.FindFilter("Price"));
            alerts.Columns.Add(manager.FindDisplayOnlyField("D_Name"));
            string config = alerts.MakeConfigString();
            // Columns go out as numbered show entries, closed by one empty entry.
            Assert.Equal("&show0=Price&show1=D_Name&show2=", alerts.GetColumnConfig());

            // A second load on the same manager, with the current settings.
            Load(ConfigurationType.Alerts, config, manager);
            var current = Assert.IsType<AlertStrategy>(manager.CurrentSettings);
            // The parsed settings rebuild the same string and also keep the original they were
            // parsed from.
            Assert.Equal(config, current.MakeConfigString());
            Assert.Equal(config, current.OriginalConfigString);
            Assert.Equal("0.5", current.AlertQuality[manager.FindAlert("GUP")]);
            Assert.Equal(SymbolListDisposition.ExcludeThese, current.SymbolListDisposition);

            var topList = Load(ConfigurationType.TopList);
            var movers = new TopListStrategy { WindowName = "Movers", SortBy = topList.FindFilter("FCP"), BiggestOnTop = false, MaxRecords = 25, OutsideMarketHours = true };
            movers.MinFilters[topList.FindFilter("Vol")] = "1000000";
            movers.SymbolListDisposition = SymbolListDisposition.SingleSymbol;
            movers.SingleSymbol = "BRK.B";
            movers.Columns.Add(topList.FindFilter("FCP"));
            // One strategy for a past time and one live single-symbol strategy cover both kinds of
            // top list strings.
            var past = new TopListStrategy { History = true, Time = new DateTime(2024, 3, 1, 10, 0, 0), SortBy = topList.FindFilter("Price") };
            foreach (var strategy in new[] { movers, past })
            {
                config = strategy.MakeConfigString();
                var back = Assert.IsType<TopListStrategy>(Load(ConfigurationType.TopList, config).CurrentSettings);
                Assert.Equal(config, back.MakeConfigString());
                // The History flag survives the round trip along with the string.
                Assert.Equal(strategy.History, back.History);
            }
        }

        [Fact]
        public void FlipMirrorsAlertsFiltersAndSort()
        {
            var manager = Load(ConfigurationType.Alerts);
            var alerts = new AlertStrategy { WindowName = "Up" };
            alerts.Alerts.Add(manager.FindAlert("GUP"));
            alerts.AlertQuality[manager.FindAlert("GUP")] = "0.5";
            alerts.Alerts.Add(manager.FindAlert("HV"));
            alerts.MinFilters[manager.FindFilter("FCP")] = "1";
            alerts.MaxFilters[manager.FindFilter("FCP")] = "5";
            alerts.MinFilters[manager.FindFilter("Price")] = "10";
            // Flip swaps the gap-up alert for gap-down and keeps its quality. The volume alert
            // stays as it is. The change filter's range 1 to 5 becomes -5 to -1, negated and
            // swapped. Price is left alone.
            var flipped = manager.Flip(alerts);
            Assert.Equal("Flipped: Up", flipped.WindowName);
            Assert.Equal(new[] { manager.FindAlert("GDN"), manager.FindAlert("HV") }, flipped.Alerts);
            Assert.Equal("0.5", flipped.AlertQuality[manager.FindAlert("GDN")]);
            Assert.Equal("-5", flipped.MinFilters[manager.FindFilter("FCP")]);
            Assert.Equal("-1", flipped.MaxFilters[manager.FindFilter("FCP")]);
            Assert.Equal("10", flipped.MinFilters[manager.FindFilter("Price")]);
            // Flipping twice takes the prefix off again and gives back the original name.
            Assert.Equal("Up", manager.Flip(flipped).WindowName);

            var topList = Load(ConfigurationType.TopList);
            var byChange = new TopListStrategy { SortBy = topList.FindFilter("FCP"), BiggestOnTop = true };
            var byPrice = new TopListStrategy { SortBy = topList.FindFilter("Price"), BiggestOnTop = true };
            // Sorting by change flips which end is on top. Sorting by price does not.
            Assert.False(topList.Flip(byChange).BiggestOnTop);
            Assert.True(topList.Flip(byPrice).BiggestOnTop);
        }

        [Fact]
        public void HistogramCountsTheFilterOverTheAdmittedSymbols()
        {
            var manager = Load(ConfigurationType.TopList);
            var baseStrategy = new TopListStrategy();
            baseStrategy.MinFilters[manager.FindFilter("Price")] = "100";
            // The measured filter's own limits are dropped from the request.
            baseStrategy.MinFilters[manager.FindFilter("FCP")] = "50";
            var builder = new HistogramRequestBuilder(manager, _fixture.Master.SendManager) { FilterString = "FCP", BaseStrategy = baseStrategy };
            Send(builder);
            // The expected values are the changes of every table row priced at 100 or more, sorted
            // ascending.
            var expected = _fixture.Server.Market.Rows.Where(row => row.Price >= 100).Select(row => row.ChangePercent).OrderBy(v => v).ToList();
            Assert.Equal(expected.Count, builder.TotalCount);
            Assert.Equal(expected, builder.Result.Select(s => s.value));
            // With n values the less counts run 0 to n-1 and the more counts 1 to n; for n = 3
            // that is 0,1,2 and 1,2,3.
            Assert.Equal(Enumerable.Range(0, expected.Count), builder.Result.Select(s => s.cumulativeLessCount));
            Assert.Equal(Enumerable.Range(1, expected.Count), builder.Result.Select(s => s.cumulativeMoreCount));

            // The fixed request takes a ready config string and a filter code. Its constructor
            // needs the concrete SendManager, hence the cast.
            var fixedRequest = new HistogramRequestFixed("form=1&NYSE=on&show0=Vol&show1=&col_ver=1", "Vol", (SendManager)_fixture.Master.SendManager);
            Send(fixedRequest);
            // The NYSE flag alone limits the rows, so the result is the sorted volumes of that
            // exchange's rows.
            var volumes = _fixture.Server.Market.Rows.Where(row => row.Exchange == "NYSE").Select(row => (double)row.Volume).OrderBy(v => v);
            Assert.Equal(volumes, fixedRequest.Result.Select(s => s.value));
            Assert.Equal(volumes.Count(), fixedRequest.TotalCount);

            // A filter code that the reply doesn't hold leaves an empty result.
            var other = Send(new HistogramRequestFixed("form=1&show0=Vol&show1=&col_ver=1", "Price", (SendManager)_fixture.Master.SendManager));
            Assert.Empty(other.Result);
            Assert.Equal(0, other.TotalCount);
        }

        /// <summary>
        /// Find(71) returns the same object every time. AddSymbol trims and uppercases, a repeated
        /// symbol is kept once, and DeleteSymbol removes the one added, which leaves two symbols.
        /// </summary>
        [Fact]
        public void SymbolListsAreSavedRenamedAndDeleted()
        {
            var listManager = _fixture.Master.ListManager;
            var list = listManager.Find(71);
            Assert.Same(list, listManager.Find(71));
            list.Name = "Tech | Chips";
            list.AddSymbol(" aapl ");
            list.AddSymbol("msft");
            list.AddSymbol("msft");
            list.AddSymbol("IBM");
            list.DeleteSymbol("IBM");
            Assert.Equal(new[] { "AAPL", "MSFT" }, Request(list).OrderBy(s => s));

            // A negative id is accepted like any other id.
            var other = listManager.Find(-72);
            other.Name = "Energy";
            other.SetAllSymbols(new HashSet<string> { "XOM", "shop" });
            Assert.Equal(new[] { "SHOP", "XOM" }, Request(other).OrderBy(s => s));
            // SetAllSymbols replaces the whole set, so the second call leaves only the new symbol.
            other.SetAllSymbols(new HashSet<string> { "SPY" });
            Assert.Equal(new[] { "SPY" }, Request(other));

            var lists = ListOfLists(listManager);
            Assert.Equal("Tech | Chips", lists.Single(l => l.Id == 71).Name);
            Assert.Equal("Energy", lists.Single(l => l.Id == -72).Name);

            // DeleteList removes the list from the server, and a fresh list of lists no longer
            // holds its id.
            list.DeleteList();
            Assert.DoesNotContain(ListOfLists(listManager), l => l.Id == 71);
        }

        [Fact]
        public void DeleteAllRemovesEveryList()
        {
            // A separate account, so the count of three below is not mixed with lists saved by
            // other tests on the fixture's account.
            _fixture.Server.AddAccount("lists", "pw");
            _fixture.Server.MarkPaid("lists");
            using (var master = new ConnectionMaster())
            {
                // A list edited before the connection exists goes out once it does.
                master.ListManager.Find(3).AddSymbol("ibm");
                // Setting the factory, user name and password is what lets this new master connect
                // and log in, and the status wait below checks the login.
                master.ConnectionBase.ConnectionFactory = new TcpConnectionFactory("127.0.0.1", _fixture.Server.Port);
                master.LoginManager.Username = "lists";
                master.LoginManager.Password = "pw";
                Assert.True(ServerFixture.WaitFor(() => master.LoginManager.AccountStatus == AccountStatus.Good));
                Assert.Equal(new[] { "IBM" }, Request(master.ListManager.Find(3)));
                foreach (int id in new[] { 1, 2 })
                {
                    var list = master.ListManager.Find(id);
                    list.Name = "List " + id.ToString(CultureInfo.InvariantCulture);
                    list.AddSymbol("AAPL");
                    Request(list);
                }
                // Lists 1, 2 and 3 are the only ones saved for this account.
                Assert.Equal(3, ListOfLists(master.ListManager).Count);
                master.ListManager.DeleteAll();
                Assert.Empty(ListOfLists(master.ListManager));
            }
        }
    }
}
