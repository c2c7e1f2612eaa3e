using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.XML;
using Exchange = CyleNia.ZenbeLio.Configuration.Exchange;
using Filter = CyleNia.ZenbeLio.Configuration.Filter;
using SymbolList = CyleNia.ZenbeLio.Configuration.SymbolList;
using IDisplayColumn = CyleNia.ZenbeLio.Configuration.IDisplayColumn;
using CyleNia.ZenbeLio.Configuration;
using System.Web;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// Small extension methods used by the configuration code.
    /// </summary>
    public static class OldCodeHelper
    {

        /// <summary>
        /// take an IList subsept from an IList
        /// </summary>
        public static T[] ToArray<T>(this IList<T> asIList)
        {
            T[] answer = new T[asIList.Count];
            asIList.CopyTo(answer, 0);
            return answer;
        }

        /// <summary>
        /// take an IHashSet subsept from an IHashSet
        /// </summary>
        public static T[] ToArray<T>(this HashSet<T> asHashSet)
        {
            T[] answer = new T[asHashSet.Count];
            asHashSet.CopyTo(answer, 0);
            return answer;
        }

        /// <summary>
        /// take an IHashSet coantains
        /// </summary>
        public static bool Contains<T>(this HashSet<T> HashSet, Object Key) where T : class
        {
            // A key that isn't a T becomes null and is looked up as null.
            return HashSet.Contains(Key as T);
        }

    }
}

namespace CyleNia.ZenbeLio.Configuration
{

    /// <summary>
    /// This is a sort od collection of all the settings for a certain strategy. It contains all the information
    /// needed to make a config string, plus a little information abut things that happend at different points
    /// in the history of the strategy.
    /// In traditional gallery this coresponds to an element in "configStrings".
    /// </summary>
    public class PrepairedStrategy
    {

        #region "Fields"

        /// <summary>
        /// The name that the user gave this scan.
        /// It's called a GUI name because it's intended to be user visible.
        /// We might need to change this that these are always user visible.
        /// </summary>
        public string Name = "";

        /// <summary>
        /// The name of the window in which to display the results.
        /// </summary>
        public string WindowName = "";

        /// <summary>
        /// Filters (Columns) that might not be reported anywhere else.
        /// We use a dictionary to map from the filter to the value.
        /// If the value isn't there then it shouldn't be part of the config string.
        /// </summary>
        public Dictionary<Filter, string> MinFilters = new Dictionary<Filter, string>();

        /// <summary>
        /// Filters (Columns) that might not be reported anywhere else.
        /// We use a dictionary to map from the filter to the value.
        /// If the value isn't there then it shouldn't be part of the config string.
        /// </summary>
        public Dictionary<Filter, string> MaxFilters = new Dictionary<Filter, string>();

        /// <summary>
        /// Which stock markets to use.
        /// In the config string if there is a value in this collection then
        /// there should be "&EXCHANGE_CODE=on" in the config string.
        /// </summary>
        public HashSet<Exchange> Exchanges = new HashSet<Exchange>();

        /// <summary>
        /// This field just characterizes what it means to have multiple rows
        /// in the following SymbolLists field.
        /// This has no affect on whether this block appears
        /// in the control string as far as I know.
        /// One of
        /// * The default.
        /// * All rows in SymbolLists must be present in the results.
        /// * None of the rows in SymbolLists can be present in
        /// the results. (And I don't see these, never did on Silver.).  
        /// * Similar to the above, only show this symbol in the scan.
        /// </summary>
        public SymbolListDisposition SymbolListDisposition;

        /// <summary>
        /// Which SymbolLists are involved in the scan.
        /// There will be an "&LIST_NAME=on" for each element in this when
        /// we make a config string.
        /// This should be empty if SingleSymbol is non-empty.
        /// Based on what I've seen lists should only either be in or out here,
        /// not both at the same time.
        /// </summary>
        public HashSet<SymbolList> SymbolLists = new HashSet<SymbolList>();

        /// <summary>
        /// If this is set to a symbol than ignore the other settings, only return one row with this symbol in it.
        /// </summary>
        public string SingleSymbol = "";

        /// <summary>
        /// Describes which columns to use and what order to send them in
        /// when making a config string.
        /// </summary>
        public List<IDisplayColumn> Columns = new List<IDisplayColumn>();

        /// <summary>
        /// This is the config string that TI Pro sent to me originally.
        /// This is used for pre-defined strategies only.
        /// </summary>
        public string OriginalConfigString = "";

        /// <summary>
        /// How old this strategy is.
        /// A strategy might not exist if configurations haven't been analized by the server.
        /// </summary>
        public int? Age;

        public string Description = "";

        public string Icon = "";

        #endregion

        #region "Constructors"

        /// <summary>
        /// Copy another object.
        /// </summary>
        protected PrepairedStrategy(PrepairedStrategy from)
        {
            Name = from.Name;
            WindowName = from.WindowName;
            MinFilters = new Dictionary<Filter, string>(from.MinFilters);
            MaxFilters = new Dictionary<Filter, string>(from.MaxFilters);
            Exchanges = new HashSet<Exchange>(from.Exchanges);
            SymbolListDisposition = from.SymbolListDisposition;
            SymbolLists = new HashSet<SymbolList>(from.SymbolLists);
            SingleSymbol = from.SingleSymbol;
            Columns = new List<IDisplayColumn>(from.Columns);
            OriginalConfigString = from.OriginalConfigString;
            Description = from.Description;
            Icon = from.Icon;
            Age = from.Age;

        }

        /// <summary>
        /// Don't expect much from an empty PrepareStrategy.  
        /// </summary>
        public PrepairedStrategy()
        {
        }

        #endregion

        #region "Queries"

        /// <summary>
        /// The reverse of having the server decode a configuration string for you.
        /// In this case you are sending us the settings and we convert that to the proper config string.
        /// </summary>
        public string MakeConfigString()
        {
            StringBuilder answer = new StringBuilder("form=1");
            MakeConfigString(answer);
            return answer.ToString();
        }

        /// <summary>
        /// This is just the columns and it's @useful for /GetWindowColumns if you
        /// already know the window configuration.  
        /// </summary>
        public string GetColumnConfig()
        {
            StringBuilder answer = new StringBuilder();
            GetColumnConfig(answer);
            return answer.ToString();
        }

        #endregion

        /// <summary>
        /// A trailing empty showN is always added after the real columns; two columns give
        /// "&amp;show0=A&amp;show1=B&amp;show2=".
        /// </summary>
        private void GetColumnConfig(StringBuilder result)
        {
            int i = 0;
            foreach (IDisplayColumn column in Columns)
            {
                result.Append("&show");
                result.Append(i);
                ++i;
                result.Append('=');
                result.Append(column.InternalCode);
            }
            result.Append("&show");
            result.Append(i);
            ++i;
            result.Append('=');
        }
        /// <summary>
        /// The parts are added in a fixed order: min filters, max filters, exchanges, symbol list
        /// mode and lists, window name, columns, and last col_ver=1.
        /// </summary>
        protected virtual void MakeConfigString(StringBuilder result)
        {
            // An empty value means that filter is left out of the string.
            foreach (KeyValuePair<Filter, string> pair in MinFilters)
                if (pair.Value != "")
                {
                    result.Append('&');
                    result.Append(pair.Key.MinCode);
                    result.Append('=');
                    result.Append(pair.Value);
                }
            foreach (KeyValuePair<Filter, string> pair in MaxFilters)
                if (pair.Value != "")
                {
                    result.Append('&');
                    result.Append(pair.Key.MaxCode);
                    result.Append('=');
                    result.Append(pair.Value);
                }
            foreach (Exchange exchange in Exchanges)
            {
                result.Append('&');
                result.Append(exchange.InternalCode);
                result.Append("=on");
            }
            // The All mode writes no EntireUniverse value and no lists; OnlyThese writes the lists
            // without any EntireUniverse value.
            bool saveSymbolLists = false;
            switch (SymbolListDisposition)
            {
                case SymbolListDisposition.All:
                    saveSymbolLists = false;
                    break;
                case SymbolListDisposition.OnlyThese:
                    saveSymbolLists = true;
                    break;
                case SymbolListDisposition.ExcludeThese:
                    result.Append("&EntireUniverse=2");
                    saveSymbolLists = true;
                    break;
                case SymbolListDisposition.SingleSymbol:
                    result.Append("&EntireUniverse=3");
                    saveSymbolLists = false;
                    result.Append("&SingleSymbol=");
                    // The symbol is URL-encoded, but filter values and internal codes are added as
                    // they are.
                    result.Append(Quote(SingleSymbol));
                    break;
            }
            if (saveSymbolLists)
            {
                foreach (SymbolList symbolList in SymbolLists)
                {
                    result.Append('&');
                    result.Append(symbolList.InternalCode);
                    result.Append("=on");
                }
            }
            if (WindowName != "")
            {
                result.Append("&WN=");
                result.Append(Quote(WindowName));
            }
            GetColumnConfig(result);
            result.Append("&col_ver=1");
        }
        /// <summary>
        /// Turns a Csharp string into one that can be sent over the wire as part of an HTTP request.
        /// </summary>
        private string Quote(string original)
        {
            return HttpUtility.UrlEncode(original);
        }

        /// <summary>
        /// This is designed to convert an XML node into a PrepairedStrategy.
        /// This lets us send a config string to the server and then convert the 
        /// commands we get back into PrepairedStrategy objects.
        /// </summary>
        protected PrepairedStrategy(XmlNode xmlNode, ConfigurationWindowManager configurationWindowManager)
        {
            Name = XmlHelper.Property(xmlNode, "NAME", "");
            OriginalConfigString = XmlHelper.Property(xmlNode, "SETTINGS", "");
            Icon = XmlHelper.Property(xmlNode, "ICON", "");
            Description = XmlHelper.Property(xmlNode, "DESCRIPTION", "");
            XmlNode configNode = XmlHelper.Node(xmlNode, "CONFIG");
            WindowName = XmlHelper.Property(configNode, "WINDOW_NAME", "");
            foreach (XmlNode windowSpecific in XmlHelper.Enum(XmlHelper.Node(configNode, "WINDOW_SPECIFIC_FILTERS")))
            {
                // A tag name may name either the min or the max side of a filter; tags the manager
                // doesn't know are skipped.
                configurationWindowManager.FindFilter(windowSpecific.LocalName, out Filter filter, out bool isMaxValue);
                if (filter != null)
                {
                    string filterValue = XmlHelper.Property(windowSpecific, "VALUE", "");
                    if (isMaxValue)
                    {
                        // Add throws if the XML repeats the same filter on the same side.
                        MaxFilters.Add(filter, filterValue);
                    }
                    else
                    {
                        MinFilters.Add(filter, filterValue);
                    }
                }
            }
            foreach (XmlNode exchangeNode in XmlHelper.Enum(XmlHelper.Node(configNode, "EXCHANGES")))
            {
                Exchange exchange = configurationWindowManager.FindExchange(exchangeNode.LocalName);
                if (exchange != null)
                {
                    Exchanges.Add(exchange);
                }
            }
            XmlNode symbols = XmlHelper.Node(configNode, "SYMBOL_LISTS");
            bool addSymbolList = false;
            switch (XmlHelper.Property(symbols, "MODE", ""))
            {
                case "single":
                    SingleSymbol = XmlHelper.Property(symbols, "SYMBOL", "");
                    // Single mode with an empty symbol falls back to All.
                    if (SingleSymbol == "")
                    {
                        SymbolListDisposition = SymbolListDisposition.All;
                    }
                    else
                    {
                        SymbolListDisposition = SymbolListDisposition.SingleSymbol;
                    }
                    break;
                case "only":
                    SymbolListDisposition = SymbolListDisposition.OnlyThese;
                    addSymbolList = true;
                    break;
                case "exclude":
                    SymbolListDisposition = SymbolListDisposition.ExcludeThese;
                    addSymbolList = true;
                    break;
                default:
                    SymbolListDisposition = SymbolListDisposition.All;
                    break;
            }
            if (addSymbolList)
            {
                // The list children are taken straight from the node, and names that can't be
                // resolved are dropped.
                foreach (XmlNode symbolListNode in symbols)
                {
                    SymbolList symbolList = configurationWindowManager.FindSymbolList(symbolListNode.LocalName);
                    if (symbolList != null)
                    {
                        SymbolLists.Add(symbolList);
                    }
                }
            }
            var columnConfigNode = XmlHelper.Node(configNode, "COLUMNS");
            // The cookie is read but not stored.
            var clientCookie = XmlHelper.Property(XmlHelper.Node(configNode, "CLIENT_COOKIE"), "VALUE", "");
            foreach (XmlNode column in XmlHelper.Enum(columnConfigNode))
            {
                var baseColumnName = XmlHelper.Property(column, "BASE", "");
                // A column is first looked up as a filter, then as a display-only field; if
                // neither matches it is dropped.
                IDisplayColumn filter = configurationWindowManager.FindFilter(baseColumnName);
                if (filter != null)
                {
                    Columns.Add(filter);
                }
                else
                {
                    IDisplayColumn displayOnlyField = configurationWindowManager.FindDisplayOnlyField(baseColumnName);
                    if (displayOnlyField != null)
                    {
                        Columns.Add(displayOnlyField);
                    }
                }
            }
            // A missing AGE reads as -1, and any negative age is stored as null.
            Age = XmlHelper.Property(xmlNode, "AGE", -1);
            if (Age < 0)
            {
                Age = null;
            }
        }
    }

    /// <summary>
    /// This is meant to be a complete description of an alert.
    /// Everything needed to make the config string should be here.
    /// It's a PreparedStrategy plus some extra information that is specific to alerts.
    /// </summary>
    public class AlertStrategy : PrepairedStrategy
    {

        #region "Fields"

        /// <summary>
        /// The alerts that are in use.
        /// Each alert comes with a name that is used in the config string and something
        /// the user uses to identify the alert.
        /// We allow multiple alerts in the same strategy.
        /// </summary>
        public HashSet<Alert> Alerts = new HashSet<Alert>();

        /// <summary>
        /// How far you want the alerts to go.
        /// This maps from the alert to a string such as excellent or all.
        /// </summary>
        public Dictionary<Alert, string> AlertQuality = new Dictionary<Alert, string>();

        #endregion

        #region "Constructors"

        /// <summary>
        /// Make one that is empty.
        /// </summary>
        public AlertStrategy()
            : base()
        {
        }

        /// <summary>
        /// Copy an existing object.
        /// If the object is a AlertStrategy then we copy all the fields,  
        /// Otherwise we just use the parent class.
        /// </summary>
        public AlertStrategy(PrepairedStrategy from)
            : base(from)
        {
            // Other source types copy only the base fields and start with empty alert sets.
            if (from is AlertStrategy fromAlertStrategy)
            {
                Alerts = new HashSet<Alert>(fromAlertStrategy.Alerts);
                AlertQuality = new Dictionary<Alert, string>(fromAlertStrategy.AlertQuality);
            }
        }

        /// <summary>
        /// Convert an Xml data structure into an PrepairedStrategy.
        /// We combined this into our one-alert-at-a-time code.  
        /// </summary>
        internal AlertStrategy(XmlNode xmlNode, ConfigurationWindowManager configurationWindowManager)
            : base(xmlNode, configurationWindowManager)
        {
            foreach (XmlNode item in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(xmlNode, "CONFIG"), "ALERT_TYPES")))
            {
                Alert alert = configurationWindowManager.FindAlert(item.LocalName);
                if (null != alert)
                {
                    Alerts.Add(alert);
                    // An alert with no QUALITY attribute stays in Alerts with no quality entry.
                    string alertQualityString = XmlHelper.Property(item, "QUALITY", null);
                    if (null != alertQualityString)
                        AlertQuality.Add(alert, alertQualityString);
                }
            }
        }
        #endregion
        /// <summary>
        /// Add to the "answer" the part of the config string that this class is responsible for.
        /// </summary>
        protected override void MakeConfigString(StringBuilder result)
        {
            // The alert parts come before the base part, so each "&Sh_" comes after "form=1" and
            // before the filters.
            foreach (Alert alert in Alerts)
            {
                result.Append("&Sh_");
                result.Append(alert.InternalCode);
                result.Append("=on");
                string alertQualityString;
                // An empty quality is treated as unset and no Q value is written.
                if (AlertQuality.TryGetValue(alert, out alertQualityString) && alertQualityString != "")
                {
                    result.Append("&Q");
                    result.Append(alert.InternalCode);
                    result.Append('=');
                    result.Append(alertQualityString);
                }
            }
            base.MakeConfigString(result);
        }
    }

}
