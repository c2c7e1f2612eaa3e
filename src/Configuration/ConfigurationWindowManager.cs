/*
 * Asks the server for the alert or top-list configuration, turns the XML answer into lookup
 * tables, and mirrors strategies from it. LoadFromServer stores the request settings,
 * LoadFromServerImpl sends the request, and Response parses the answer. Response rebuilds the
 * alerts, filters, display-only fields, exchanges, symbol lists, category lists, search index and
 * strategy tree, then runs the caller's callback. After that, the Find methods look items up by
 * internal code and Search matches keyword prefixes. The Flip methods use each item's FLIP
 * attribute to build the opposite version of an alert or top-list strategy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using static CyleNia.ZenbeLio.Configuration.ConfigurationWindowManager;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// Each instance handles one load at a time. LoadFromServer overwrites the shared fields that
    /// LoadFromServerImpl and Response read, including the connection, type, language and callback.
    /// </summary>
    public class ConfigurationWindowManager
    {
        /// <summary>
        /// Called with the manager itself once a server answer has been parsed.
        /// </summary>
        public delegate void OnLoaded(ConfigurationWindowManager configurationWindowManager);

        /// <summary>
        /// Kept after the first send so that a retry after a lost connection goes out on the same
        /// connection master.
        /// </summary>
        IConnectionMaster _connectionMaster;
        public ConfigurationType ConfigurationType { get; private set; }
        /// <summary>
        /// May be null, in which case a successful load only sets Loaded.
        /// </summary>
        OnLoaded _onLoaded;

        /// <summary>
        /// Load the data from the server.
        /// </summary>
        /// <param name="connectionMaster">This class will use the connection to request data from the server.</param>
        /// <param name="configurationType">Request strategies that work with breakout audio, TopLists, etc.</param>
        /// <param name="onLoaded">When the load completes, call this function.</param>
        /// <param name="currentSettings">An encoding of the current user settings.</param>
        public void LoadFromServer(IConnectionMaster connectionMaster, ConfigurationType configurationType, OnLoaded onLoaded = null, string currentSettings = null, string language = null, bool skipStrategies = false)
        {
            lock (this)
            {
                _loadRequested = true;
            }
            _connectionMaster = connectionMaster;
            ConfigurationType = configurationType;
            _onLoaded = onLoaded;
            CurrentSettingsString = currentSettings;
            // With no language given, the UI culture of the calling thread supplies the two-letter
            // code, for example "en".
            if (language == null)
            {
                Language = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            }
            else
            {
                Language = language;
            }
            _skipStrategies = skipStrategies;
            // All fields are assigned before this call because the message built here reads them.
            LoadFromServerImpl();
        }

        private bool _loadRequested = false;
        private bool _skipStrategies = false;
        public bool Loaded { get; private set; }

        /// <summary>
        /// Volatile because Abandon may run on a different thread from Response. Nothing in this
        /// class clears it, so after Abandon every later answer is parsed but ignored.
        /// </summary>
        volatile bool _abandoned;
        public void Abandon()
        {
            _abandoned = true;
        }

        private void LoadFromServerImpl()
        {
            Dictionary<string, byte[]> message;
            // Alerts windows send edit_config_new with the settings under "config" and extra flags
            // such as skip_strategies. Every other type sends edit_top_list_config with the
            // settings under "settings" and without those flags.
            if (ConfigurationType == ConfigurationType.Alerts)
            {
                message = TalkWithServer.CreateMessage(new object[]
                {
                    "command", "edit_config_new",
                    "config", CurrentSettingsString,
                    "disabled_supported", "1",
                    "paired_filters", "1",
                    "symbol_list_folders", "1",
                    "allow_negative_list_ids", ALLOW_NEGATIVE_LIST_IDS,
                    "language", Language,
                    "skip_strategies", _skipStrategies ? "1" : "0"
                });
            }
            else
            {
                message = TalkWithServer.CreateMessage(new object[]
                {
                    "command", "edit_top_list_config",
                    "settings", CurrentSettingsString,
                    "symbol_list_folders", "1",
                    "allow_negative_list_ids", ALLOW_NEGATIVE_LIST_IDS,
                   "language", Language
                });
            }
            // Response is the callback for the answer, and it can call this method again to retry.
            _connectionMaster.SendManager.SendMessage(message, Response, false, null, null);
        }

        /// <summary>
        /// Runs when the server answers. A lost connection leads to a retry; an answer that fails
        /// to parse is logged and not asked for again.
        /// </summary>
        private void Response(byte[] body, object userState)
        {
            bool success = false;
            // Stays "no XML" when the body parses to no document, so that case is logged with this
            // text.
            string error = "no XML";
            try
            {
                XmlDocument xmlDocument = XmlHelper.Get(body);
                if (xmlDocument != null)
                {
                    // One set collects categories from alerts, filters and display-only fields for
                    // Categories; the other two collect them from alerts only and from filters
                    // only.
                    var categories = new HashSet<string>();
                    var categoriesAlerts = new HashSet<string>();
                    var categoriesFilters = new HashSet<string>();
                    // Search targets and the flip dictionaries are rebuilt on each load.
                    _searchTargets = new Dictionary<object, string[]>();


                    // Parse the alerts.
                    {
                        // Clearing first keeps a reload from mixing in entries from the previous
                        // answer. A repeated InternalCode makes Dictionary.Add throw; the catch
                        // keeps the exception message and the load counts as failed.
                        _alertsById.Clear();
                        _alertFlip.Clear();
                        var list = new List<Alert>();
                        foreach (XmlElement xmlAlert in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(xmlDocument, 0), "CONFIG"), "ALERT_TYPES")))
                        {
                            var newAlert = new Alert(xmlAlert);
                            list.Add(newAlert);
                            _alertsById.Add(newAlert.InternalCode, newAlert);
                            // An alert's FLIP text is the internal code of its mirror alert, which
                            // Flip(AlertStrategy) looks up in _alertsById.
                            var flip = XmlHelper.Property(xmlAlert, "FLIP", (string)null);
                            if (flip != null)
                            {
                                _alertFlip.Add(newAlert, flip);
                            }
                            var keywords = XmlHelper.Property(xmlAlert, "KEYWORDS", (string)null);
                            // Description, filter description and KEYWORDS are split into
                            // upper-case word prefixes that Search matches against.
                            var searchStrings = BreakSearchStrings(newAlert.Description, newAlert.FilterDescription, keywords);
                            AddCategories(searchStrings, categories);
                            AddCategories(searchStrings, categoriesAlerts);
                            _searchTargets[newAlert] = searchStrings;
                        }
                        AlertsInOrder = list.AsReadOnly();
                    }
                    // Parse the filters
                    {
                        _filtersById.Clear();
                        _filterFlip.Clear();
                        var list = new List<Filter>();
                        foreach (XmlElement xmlFilter in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(xmlDocument, 0), "CONFIG"), "WINDOW_SPECIFIC_FILTERS")))
                        {
                            var newFilter = new Filter(xmlFilter);
                            list.Add(newFilter);
                            _filtersById.Add(newFilter.InternalCode, newFilter);
                            // A filter's FLIP text starts with one type character followed by the
                            // partner's internal code; DecodeFlipFilter reads it.
                            var flip = XmlHelper.Property(xmlFilter, "FLIP", (string)null);
                            if (flip != null)
                            {
                                _filterFlip.Add(newFilter, flip);
                            }
                            var keywords = XmlHelper.Property(xmlFilter, "KEYWORDS", (string)null);
                                // Filters are indexed by their units rather than a filter
                                // description, so typing a unit such as "%" finds them.
                                var searchStrings = BreakSearchStrings(newFilter.Description, newFilter.Units, keywords);
                            AddCategories(searchStrings, categories);
                            AddCategories(searchStrings, categoriesFilters);
                            _searchTargets[newFilter] = searchStrings;
                        }
                        // Cleared here so that the display-only block below fills an empty table.
                        _displayOnlyFieldsById.Clear();
                        FiltersInOrder = list.AsReadOnly();
                    }
                    // Parse the new-style "display only" non-sortable filters.
                    {
                        var list = new List<DisplayOnlyField>();
                        // Display-only fields only add to the combined category list; they get no
                        // entry in _searchTargets, so Search never returns them.
                        foreach (XmlElement xmlFilter in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(xmlDocument, 0), "CONFIG"), "DISPLAY_ONLY_FIELDS")))
                        {
                            var newDisplayOnlyField = new DisplayOnlyField(xmlFilter);
                            list.Add(newDisplayOnlyField);
                            _displayOnlyFieldsById.Add(newDisplayOnlyField.InternalCode, newDisplayOnlyField);
                            var keywords = XmlHelper.Property(xmlFilter, "KEYWORDS", (string)null);
                            AddCategories(
                                BreakSearchStrings(newDisplayOnlyField.Description, keywords),
                                categories);
                        }
                        DisplayOnlyFieldsInOrder = list.AsReadOnly();
                    }

                    // The two fixed categories are removed so they can be placed at the front of
                    // Categories after sorting, and so they never appear in the alert-only or
                    // filter-only lists.
                    categories.Remove("«ALERT»");
                    categories.Remove("«FILTER»");
                    Categories = categories.ToArray();

                    categoriesAlerts.Remove("«ALERT»");
                    categoriesAlerts.Remove("«FILTER»");
                    CategoriesAlerts = categoriesAlerts.ToArray();

                    categoriesFilters.Remove("«ALERT»");
                    categoriesFilters.Remove("«FILTER»");
                    CategoriesFilters = categoriesFilters.ToArray();

                    // Sort the categories.
                    Array.Sort(Categories);
                    // Place the two top categories in front of all of the regular ones.
                    var temp = new string[Categories.Length + 2];
                    // For example, sorted ["«GAP»", "«VOLUME»"] becomes ["«ALERT»", "«FILTER»",
                    // "«GAP»", "«VOLUME»"].
                    temp[0] = "«ALERT»";
                    temp[1] = "«FILTER»";
                    Array.Copy(Categories, 0, temp, 2, Categories.Length);
                    // No need to sort these, they use brackets to sort first.
                    Categories = temp;

                    // Sort the categories
                    Array.Sort(CategoriesAlerts);
                    // Sort the categories
                    Array.Sort(CategoriesFilters);

                    // Parse the exchanges.
                    {
                        _exchangesById.Clear();
                        var list = new List<Exchange>();
                        foreach (XmlElement xmlExchanges in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(xmlDocument, 0), "CONFIG"), "EXCHANGES")))
                        {
                            var newExchange = new Exchange(xmlExchanges);
                            list.Add(newExchange);
                            _exchangesById.Add(newExchange.InternalCode, newExchange);
                        }
                        ExchangesInOrder = list.AsReadOnly();
                    }

                    // Parse the symbol lists.
                    {
                        _symbolListsById.Clear();
                        var list = new List<SymbolList>();
                        foreach (XmlElement xmlSymbolList in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(xmlDocument, 0), "CONFIG"), "SYMBOL_LISTS")))
                        {
                            var newSymbolList = new SymbolList(xmlSymbolList);
                            list.Add(newSymbolList);
                            _symbolListsById.Add(newSymbolList.InternalCode, newSymbolList);
                        }
                        // The List itself is kept rather than a read-only copy, because
                        // AddSymbolList inserts into it later.
                        _symbolListsInOrder = list;
                    }

                    // Parse the strategies.
                    CurrentSettings = null;
                    // CurrentSettings was just reset so that GetStrategyNode can set it from a
                    // STRATEGY marked CURRENT. GetStrategyNode returns null when handed null.
                    StrategyTree = GetStrategyNode(XmlHelper.Node(XmlHelper.Node(xmlDocument, 0), "STRATEGIES"));

                    // Done!
                    success = true;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            // This check comes after parsing, so an abandoned manager still replaces its tables
            // but runs no callback, retry or log.
            if (_abandoned) return;
            if (success)
            {
                // Success!  The GUI is populated.
                Loaded = true;
                if (_onLoaded != null)
                {
                    // The callback runs on whichever thread delivered the answer to Response.
                    _onLoaded(this);
                }
            }
            else if (null == body)
            {
                // A lost connection sends the same request again; it goes out once a new
                // connection is up.
                LoadFromServerImpl();
            }
            else
            {
                // An answer that cannot be parsed would come back the same, so it is not asked
                // for again.
                CyleNia.Logging.TILogger.Warning("ConfigurationWindowManager could not read the server's answer: " + error);
            }
        }

        /// <summary>
        /// Builds the strategy tree recursively. FOLDER and STRATEGIES nodes become FolderNodes,
        /// whose constructor calls back into this method for each child. STRATEGY nodes become
        /// leaves. Any other node, such as text or comments, gives null and is dropped by the
        /// folder.
        /// </summary>
        private StrategyNode GetStrategyNode(System.Xml.XmlNode xml)
        {
            if (xml == null) return null;
            if ((xml.LocalName == "FOLDER") || (xml.LocalName == "STRATEGIES"))
            {
                return new FolderNode(xml, this);
            }
            else if (xml.LocalName == "STRATEGY")
            {
                PrepairedStrategy prepairedStrategy;
                // The strategy class follows the window type: TopList builds TopListStrategy, and
                // any other type builds AlertStrategy.
                if (ConfigurationType == ConfigurationType.TopList)
                {
                    prepairedStrategy = new TopListStrategy(xml, this);
                }
                else
                {
                    prepairedStrategy = new AlertStrategy(xml, this);
                }
                var ret = new PrepairedStrategyNode(prepairedStrategy);
                // Only the exact value "1" counts; a missing attribute falls back to "".
                if (XmlHelper.Property(xml, "USER_MUST_MODIFY", "") == "1")
                {
                    ret.UserMustModify = true;
                }
                if (XmlHelper.Property(xml, "CURRENT", "") == "1")
                {
                    // If several strategies are marked CURRENT, the one visited last in document
                    // order is kept.
                    CurrentSettings = prepairedStrategy;
                }
                return ret;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The settings text passed to LoadFromServer and sent unchanged to the server.
        /// </summary>
        public string CurrentSettingsString { get; private set; }
        /// <summary>
        /// This is a string like "en", "fr", etc.
        /// </summary>
        public string Language { get; private set; }

        /// <summary>
        /// A hierarchical collection of all of the strategies and folders that the user can use.
        /// </summary>
        public StrategyNode StrategyTree { get; private set; }

        /// <summary>
        /// All of the alerts that the user can choose from.
        /// </summary>
        public IList<Alert> AlertsInOrder { get; private set; }
        Dictionary<String, Alert> _alertsById = new Dictionary<string, Alert>();
        /// <summary>
        /// Only alerts that had a FLIP attribute appear here; an alert missing from this table
        /// keeps itself when flipped.
        /// </summary>
        Dictionary<Alert, string> _alertFlip = new Dictionary<Alert, string>();

        public Alert FindAlert(string internalCode)
        {
            // An unknown code leaves ret at its default null. A null code makes the Dictionary
            // throw ArgumentNullException.
            _alertsById.TryGetValue(internalCode, out Alert ret);
            return ret;
        }

        /// <summary>
        /// All of the filters that the user can choose from.
        /// </summary>
        public IList<Filter> FiltersInOrder { get; private set; }
        Dictionary<String, Filter> _filtersById = new Dictionary<string, Filter>();
        Dictionary<Filter, string> _filterFlip = new Dictionary<Filter, string>();

        public Filter FindFilter(string internalCode)
        {
            _filtersById.TryGetValue(internalCode, out Filter ret);
            return ret;
        }

        /// <summary>
        /// Splits a column code made of a "Max" or "Min" prefix and a filter code. "MaxPrice" gives
        /// max = true and FindFilter("Price"). "MinPrice" gives max = false. Any other prefix
        /// returns a null filter and max = false.
        /// </summary>
        public void FindFilter(string longInternalCode, out Filter filter, out bool max)
        {
            filter = null;
            max = false;
            if (longInternalCode.StartsWith("Max"))
            {
                max = true;
            }
            else if (!longInternalCode.StartsWith("Min"))
            {
                return;
            }
            filter = FindFilter(longInternalCode.Substring(3));
        }

        /// <summary>
        /// Users are not allowed to sort or search by these, but they can see them.
        /// </summary>
        public IList<DisplayOnlyField> DisplayOnlyFieldsInOrder { get; private set; }
        Dictionary<String, DisplayOnlyField> _displayOnlyFieldsById = new Dictionary<string, DisplayOnlyField>();

        public DisplayOnlyField FindDisplayOnlyField(string internalCode)
        {
            _displayOnlyFieldsById.TryGetValue(internalCode, out DisplayOnlyField ret);
            return ret;
        }

        public IList<Exchange> ExchangesInOrder { get; private set; }
        Dictionary<String, Exchange> _exchangesById = new Dictionary<string, Exchange>();
        public Exchange FindExchange(string internalCode)
        {
            _exchangesById.TryGetValue(internalCode, out Exchange ret);
            return ret;
        }

        private List<SymbolList> _symbolListsInOrder;
        /// <summary>
        /// Each call wraps the live list in a new read-only view, so later AddSymbolList inserts
        /// show through it.
        /// </summary>
        public IList<SymbolList> SymbolListsInOrder { get { return _symbolListsInOrder.AsReadOnly(); } }
        private Dictionary<String, SymbolList> _symbolListsById = new Dictionary<string, SymbolList>();
        /// <summary>
        /// Sent as allow_negative_list_ids in both request kinds.
        /// </summary>
        private const bool ALLOW_NEGATIVE_LIST_IDS = true;

        public SymbolList FindSymbolList(string internalCode)
        {
            _symbolListsById.TryGetValue(internalCode, out SymbolList ret);
            return ret;
        }

        /// <summary>
        /// Counts the leading run of lists whose code starts with "SL_0_" and inserts right after
        /// it. For example, [SL_0_a, SL_0_b, SL_3_x] gives i = 2, so the new list lands between
        /// SL_0_b and SL_3_x.
        /// </summary>
        public void AddSymbolList(SymbolList list)
        {
            // We want the user's symbol lists to appear in the order that they created them.
            // We want the built in symbol lists to appear after the user's list.
            int i = 0;
            foreach(var symbolList in SymbolListsInOrder)
            {
                if (symbolList.InternalCode.Substring(0, 5) != "SL_0_")
                {
                    break;
                }
                i++;
            }
            // The dictionary is updated before the list, so a duplicate code throws here and
            // leaves the ordered list unchanged.
            _symbolListsById.Add(list.InternalCode, list);
            _symbolListsInOrder.Insert(i, list);
        }

        public PrepairedStrategy CurrentSettings { get; private set; }

        /// <summary>
        /// Copies the strategy, lets the shared Flip handle the name, filters and columns, and then
        /// rebuilds the alert list in the same order. Each alert is swapped for its FLIP partner
        /// when that partner's code is loaded, and its quality moves to whichever alert ends up in
        /// the result. If two alerts map to the same result alert, the later one's quality wins.
        /// </summary>
        public AlertStrategy Flip(AlertStrategy original)
        {
            var result = new AlertStrategy(original);
            Flip(original, result);
            result.Alerts.Clear();
            result.AlertQuality.Clear();
            foreach (var originalAlert in original.Alerts)
            {
                var resultAlert = originalAlert;
                if (_alertFlip.ContainsKey(originalAlert))
                {
                    var alertFlip = _alertFlip[originalAlert];
                    if (_alertsById.ContainsKey(alertFlip))
                    {
                        resultAlert = _alertsById[alertFlip];
                    }
                }
                result.Alerts.Add(resultAlert);
                if (original.AlertQuality.ContainsKey(originalAlert))
                {
                    result.AlertQuality[resultAlert] = original.AlertQuality[originalAlert];
                }
            }
            return result;
        }

        /// <summary>
        /// SortBy moves to its partner filter. The sort direction is kept for Plus or no flip and
        /// reversed for Minus, Percent, Decimal and Ratio. For example, sorting biggest-on-top by a
        /// filter whose FLIP is "-X" becomes sorting by X with the smallest on top.
        /// </summary>
        public TopListStrategy Flip(TopListStrategy original)
        {
            var result = new TopListStrategy(original);
            Flip(original, result);
            if (null != original.SortBy)
            {
                DecodeFlipFilter(original.SortBy, out FlipType flipType, out result.SortBy);
                if ((FlipType.Plus == flipType) || (FlipType.None == flipType))
                {
                    result.BiggestOnTop = original.BiggestOnTop;
                }
                else
                {
                    result.BiggestOnTop = !original.BiggestOnTop;
                }
            }
            return result;
        }

        private enum FlipType
        {
            Minus,
            Percent,
            Decimal,
            Ratio,
            Plus,
            None,
        }
        /// <summary>
        /// Splits FLIP text into its type and partner. For example, "%Foo" gives Percent and the
        /// filter coded "Foo". With no FLIP text, the type is None and the partner is the filter
        /// itself. If the code after the type character is not loaded, the partner also stays the
        /// filter itself while the type is kept.
        /// </summary>
        private void DecodeFlipFilter(Filter filter, out FlipType flipType, out Filter partner)
        {
            string flip = "";
            if (_filterFlip.ContainsKey(filter))
            {
                flip = _filterFlip[filter];
            }
            char flipTypeCharacter = '\0';
            string flipInternalCode = "";
            // An empty FLIP leaves the type character at '\0', which the default branch below maps
            // to None.
            if (flip.Length > 0)
            {
                flipTypeCharacter = flip[0];
                flipInternalCode = flip.Substring(1);
            }
            switch (flipTypeCharacter)
            {
                case '-': flipType = FlipType.Minus; break;
                case '%': flipType = FlipType.Percent; break;
                case '.': flipType = FlipType.Decimal; break;
                case '/': flipType = FlipType.Ratio; break;
                case '+': flipType = FlipType.Plus; break;
                default: flipType = FlipType.None; break;
            }
            partner = filter;
            if (_filtersById.ContainsKey(flipInternalCode))
            {
                partner = _filtersById[flipInternalCode];
            }
        }

        /// <summary>
        /// Adds "Flipped: " to the window name or removes it, so flipping twice restores the name,
        /// for example "Gappers" to "Flipped: Gappers" and back. For each loaded filter, it then
        /// fills that filter's limits from its partner's original limits. Min and max trade places
        /// because each flip reverses order.
        /// </summary>
        private void Flip(PrepairedStrategy original, PrepairedStrategy result)
        {
            if (original.WindowName.StartsWith("Flipped: "))
            {
                result.WindowName = original.WindowName.Substring("Flipped: ".Length);
            }
            else
            {
                result.WindowName = "Flipped: " + original.WindowName;
            }
            result.MinFilters.Clear();
            result.MaxFilters.Clear();

            foreach (var originalFilter in FiltersInOrder)
            {
                DecodeFlipFilter(originalFilter, out FlipType flipType, out Filter partner);
                // With no flip the filter reads its own limits. A Plus flip reads its partner's
                // limits and copies them unchanged through the default branch below.
                if (FlipType.None == flipType)
                {
                    partner = originalFilter;
                }
                string originalMinValue = "";
                if (original.MinFilters.ContainsKey(partner))
                {
                    originalMinValue = original.MinFilters[partner];
                }
                string originalMaxValue = "";
                if (original.MaxFilters.ContainsKey(partner))
                {
                    originalMaxValue = original.MaxFilters[partner];
                }

                string resultMinValue, resultMaxValue;
                // Worked cases: Minus with partner min -2, max 5 gives min -5, max 2. Percent with
                // min 30, max 70 gives min 30, max 70. Ratio with min 2, max 4 gives min 0.25, max
                // 0.5.
                switch (flipType)
                {
                    case FlipType.Minus:
                        resultMinValue = ComputeMinusFlip(originalMaxValue);
                        resultMaxValue = ComputeMinusFlip(originalMinValue);
                        break;
                    case FlipType.Percent:
                        resultMinValue = ComputePercentFlip(originalMaxValue);
                        resultMaxValue = ComputePercentFlip(originalMinValue);
                        break;
                    case FlipType.Decimal:
                        resultMinValue = ComputeDecimalFlip(originalMaxValue);
                        resultMaxValue = ComputeDecimalFlip(originalMinValue);
                        break;
                    case FlipType.Ratio:
                        resultMinValue = ComputeReciprocalFlip(originalMaxValue);
                        resultMaxValue = ComputeReciprocalFlip(originalMinValue);
                        break;
                    default:
                        resultMinValue = originalMinValue;
                        resultMaxValue = originalMaxValue;
                        break;
                }

                // A bound that was missing or could not be converted comes back as "" and is left
                // out, so the flipped strategy has no limit there.
                if (resultMinValue != "")
                {
                    result.MinFilters[originalFilter] = resultMinValue;
                }
                if (resultMaxValue != "")
                {
                    result.MaxFilters[originalFilter] = resultMaxValue;
                }
            }

            // Filter columns are replaced by their partners in the same position, and other
            // columns are carried over unchanged.
            result.Columns = new List<IDisplayColumn>();
            foreach (var originalColumn in original.Columns)
            {
                if (originalColumn is Filter originalFilter)
                {
                    DecodeFlipFilter(originalFilter, out FlipType flipType, out Filter partner);
                    result.Columns.Add(partner);
                }
                else
                {
                    result.Columns.Add(originalColumn);
                }
            }
        }

        /// <summary>
        /// Tries an integer first and then a double, and negates the value. For example, "3" gives
        /// the formatted double -3. Text that parses as neither gives "".
        /// </summary>
        private static string ComputeMinusFlip(string partnerValue)
        {
            if (ServerFormats.TryParse(partnerValue, out int partnerIntValue))
            {
                return ServerFormats.ToString((double)-partnerIntValue);
            }
            if (ServerFormats.TryParse(partnerValue, out double partnerDecimalValue))
            {
                return ServerFormats.ToString(-partnerDecimalValue);
            }
            return "";
        }

        /// <summary>
        /// Mirrors around 100. For example, 30 gives 70 and 12.5 gives 87.5. Text that parses as
        /// neither number gives "".
        /// </summary>
        private static string ComputePercentFlip(string partnerValue)
        {
            if (ServerFormats.TryParse(partnerValue, out int partnerIntValue))
            {
                return ServerFormats.ToString((double)(100 - partnerIntValue));
            }
            if (ServerFormats.TryParse(partnerValue, out double partnerDecimalValue))
            {
                return ServerFormats.ToString(100 - partnerDecimalValue);
            }
            return "";
        }

        /// <summary>
        /// Only 0 and decimals strictly between 0 and 1 can be flipped, so 0.25 becomes 0.75 and 0
        /// becomes 1. Any other integer, including 1, gives "".
        /// </summary>
        private static string ComputeDecimalFlip(string partnerValue)
        {
            if (ServerFormats.TryParse(partnerValue, out int partnerIntValue))
            {
                if (partnerIntValue == 0)
                {
                    return "1";
                }
            }
            else if (ServerFormats.TryParse(partnerValue, out double partnerDecimalValue))
            {
                if (partnerDecimalValue == 0)
                {
                    return "1";
                }
                if ((partnerDecimalValue > 0) && (partnerDecimalValue < 1))
                {
                    return ServerFormats.ToString(1 - partnerDecimalValue);
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the reciprocal, so 4 gives 0.25. Values at or below 0.00001, including zero and
        /// negatives, give "", which keeps the division away from zero.
        /// </summary>
        private static string ComputeReciprocalFlip(string partnerValue)
        {
            const double EPSILON = 0.00001;
            if (ServerFormats.TryParse(partnerValue, out double partnerDecimalValue) && (partnerDecimalValue > EPSILON))
            {
                return ServerFormats.ToString(1 / partnerDecimalValue);
            }
            return "";
        }

        /// <summary>
        /// True only when every pattern is a prefix of at least one keyword. With no patterns at
        /// all the loop never runs, so every item matches.
        /// </summary>
        private static bool Match(string[] possibleMatches, string[] patterns)
        {
            foreach (string pattern in patterns)
            {
                if (!Match(possibleMatches, pattern))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A prefix test, so the pattern "GAP" matches the keyword "GAPPING". Both sides were
        /// upper-cased when they were split.
        /// </summary>
        private static bool Match(string[] possibleMatches, string pattern)
        {
            foreach (string possibleMatch in possibleMatches)
            {
                if (possibleMatch.StartsWith(pattern))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Upper-cases the pending word, adds it to the set, and empties the builder for the next
        /// word. A word that starts and ends with a dot becomes a category: ".my.category." turns
        /// into "«MY CATEGORY»", with a no-break space where the inner dot was. The outer dots are
        /// first turned into spaces and then overwritten by the guillemets.
        /// </summary>
        private static void AddInProgress(StringBuilder inProgress, HashSet<string> pieces)
        {
            if (inProgress.Length == 0)
            {
                return;
            }
            // Length greater than one keeps a lone "." from being treated as both the opening and
            // closing dot.
            bool doubleCurly = inProgress.Length > 1 && inProgress[0] == '.' && inProgress[inProgress.Length - 1] == '.';
            for (int i = 0; i < inProgress.Length; i++)
            {
                if (doubleCurly && inProgress[i] == '.')
                {
                    inProgress[i] = NO_BREAK_SPACE;
                }
                else
                {
                    inProgress[i] = char.ToUpper(inProgress[i]);
                }
            }
            if (doubleCurly)
            {
                inProgress[0] = '«';
                inProgress[inProgress.Length - 1] = '»';
            }
            pieces.Add(inProgress.ToString());
            inProgress.Length = 0;
        }

        private const char NO_BREAK_SPACE = '\xA0';
        /// <summary>
        /// Letters, digits, dots, guillemets and no-break spaces build a word. "$", "%", "/" and
        /// "€" end the word and are also added as one-character pieces, and every other character
        /// only ends the word. For example, "Up 5% .big.gap." gives "UP", "5", "%" and "«BIG GAP»".
        /// </summary>
        private static void BreakSearchString(string allTogether, HashSet<string> pieces)
        {
            StringBuilder inProgress = new StringBuilder();
            foreach(char c in allTogether)
            {
                bool endsWord;
                if (char.IsLetterOrDigit(c) || c == '.' || c == '«' || c == '»' || c == NO_BREAK_SPACE)
                {
                    endsWord = false;
                    inProgress.Append(c);
                }
                else if (c == '$' || c == '%' || c == '/' || c == '€')
                {
                    endsWord = true;
                    pieces.Add(char.ToString(c)); // make a copy of c as a string
                }
                else
                {
                    endsWord = true;
                }
                if (endsWord)
                {
                    AddInProgress(inProgress, pieces);
                }
            }
            // Flushes the final word, which no separator closed.
            AddInProgress(inProgress, pieces);
        }

        /// <summary>
        /// Null inputs are skipped, and the shared set removes repeated pieces across all the
        /// strings.
        /// </summary>
        private static string[] BreakSearchStrings(params string[] strings)
        {
            var ret = new HashSet<string>();
            foreach(var s in strings)
            {
                if (s != null)
                {
                    BreakSearchString(s, ret);
                }
            }
            return ret.ToArray();
        }

        private static void AddCategories(string[] keywords, HashSet<string> categories)
        {
            foreach(var keyword in keywords)
            {
                // Extract any keyword that is like «My Category Name».
                if (keyword[0] == '«' && keyword[keyword.Length-1] == '»')
                {
                    categories.Add(keyword);
                }
            }
        }

        /// <summary>
        /// «ALERT» and «FILTER» come first, followed by the other categories in sorted order. The
        /// alert-only and filter-only lists below are sorted and never contain those two.
        /// </summary>
        public string[] Categories { get; private set; }
        public string[] CategoriesAlerts { get; private set; }
        public string[] CategoriesFilters { get; private set; }

        /// <summary>
        /// Maps each Alert and Filter object to its keyword pieces. It is null until the first
        /// answer is parsed and is replaced on every parse.
        /// </summary>
        Dictionary<object, string[]> _searchTargets;

        public HashSet<object> Search(params string[] searchFor)
        {
            // The query is split and upper-cased the same way as the stored keywords, so "gap up"
            // becomes the patterns "GAP" and "UP".
            var patterns = BreakSearchStrings(searchFor);
            var ret = new HashSet<object>();
            try
            {
                foreach (var item in _searchTargets)
                {
                    if (Match(item.Value, patterns))
                    {
                        ret.Add(item.Key);
                    }
                }
            }
            catch (NullReferenceException)
            {
                // If a new alert is added before our data is updated, then we can reference this null value.  Just ignore and move on.
            }
            return ret;
        }

        /// <summary>
        /// A leaf of the strategy tree. Its name, description and icon come from the wrapped
        /// strategy, and it has no children. The AlertStrategy and TopListStrategy accessors use
        /// "as", so each is null unless the wrapped object is of that class.
        /// </summary>
        private class PrepairedStrategyNode : StrategyNode
        {
            public PrepairedStrategy _prepairedStrategy;

            public bool IsFolder()
            {
                return false;
            }

            public string Name { get { return _prepairedStrategy.Name; } }
            public string Description { get { return _prepairedStrategy.Description; } }
            public string Icon { get { return _prepairedStrategy.Icon; } }
            public PrepairedStrategy PrepairedStrategy { get { return _prepairedStrategy; } }
            public AlertStrategy AlertStrategy { get { return _prepairedStrategy as AlertStrategy; } }
            public TopListStrategy TopListStrategy { get { return _prepairedStrategy as TopListStrategy; } }
            public IEnumerable<StrategyNode> Children { get { return null; } }

            public PrepairedStrategyNode(PrepairedStrategy prepairedStrategy)
            {
                _prepairedStrategy = prepairedStrategy;
            }

            /// <summary>
            /// GetStrategyNode sets this from the USER_MUST_MODIFY attribute.
            /// </summary>
            public bool UserMustModify { get; set; }
        }

        /// <summary>
        /// A branch of the strategy tree with a fixed "folder" icon, no strategy and UserMustModify
        /// always false. Its children are built when it is constructed.
        /// </summary>
        private class FolderNode : StrategyNode
        {
            public bool IsFolder()
            {
                return true;
            }

            public string Name { get; set; }
            public string Description { get; set; }
            public string Icon { get { return "folder"; } }
            public PrepairedStrategy PrepairedStrategy { get { return null; } }
            public AlertStrategy AlertStrategy { get { return null; } }
            public TopListStrategy TopListStrategy { get { return null; } }
            public IEnumerable<StrategyNode> Children { get; set; }

            public FolderNode(System.Xml.XmlNode xml, ConfigurationWindowManager configurationWindowManager)
            {
                Name = XmlHelper.Property(xml, "NAME", "");
                Description = XmlHelper.Property(xml, "DESCRIPTION", "");
                var children = new List<StrategyNode>();
                // ChildNodes also holds text and comment nodes; GetStrategyNode returns null for
                // those, and they are skipped.
                foreach (System.Xml.XmlNode childXml in xml.ChildNodes)
                {
                    var child = configurationWindowManager.GetStrategyNode(childXml);
                    if (child != null)
                    {
                        children.Add(child);
                    }
                }
                Children = children;
            }

            public bool UserMustModify { get { return false; } }
        }
    }
}
