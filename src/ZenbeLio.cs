using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Newtonsoft.Json;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// This class is used to describe what should be used in a MoneyMachine as a trading rule
    /// </summary>
    public class MoneyMachineTradingRule
    {
        public string RuleName { get; set; }
        public string RuleTitle { get; set; }
        public string FilterCode { get; set; }
        public string Config { get; set; }
        public int EntrySymbolPositions { get; set; }
        public int MaxSymbolPositions { get; set; }
        public int ManualExitReentryTimeoutMinutes { get; set; }

        public bool UseTradeWave { get; set; }
        public string TradeWaveTimeFrame { get; set; }
        public bool TradeWaveCloseAboveTop { get; set; }
        public bool TradeWaveCloseAboveBottom { get; set; }
        public int TradeWaveExcludeDistanceAboveTopPercent { get; set; }
        public decimal TradeWaveExcludeDistanceBetweenBands { get; set; }
        public bool TradeWaveCloseBelowTop { get; set; }
        public bool TradeWaveCloseBelowBottom { get; set; }
        
        public int TradeWaveReentryTimeoutMinutes { get; set; }
        public int PriceDropBufferPercent { get; set; }

        public decimal PriceDropMinimumDollars { get; set; }
        public int ForcedPriceDropBufferPercent { get; set; }
        public decimal ForcedPriceDropMinimumDollars { get; set; }
        public int ForcedExitReentryTimeoutMinutes { get; set; }
        
        public int RankAdjustmentMinutes { get; set; }
        public int RankAdjustmentPositions { get; set; }

        public bool ProtectiveStopReverse { get; set; }
        public int ProtectiveStopReverseTimes { get; set; }
        public int TrailingStopPriceIncreaseActivationPercent { get; set; }
        public int TrailingStopInitialPercent { get; set; }
        public int TrailingStopPriceIncreaseAdjustPercent { get; set; }
        public decimal TrailingStopTightenPercent { get; set; }

        public int TrailingStopMinimumPercent { get; set; }
        public bool TrailingStopReverse { get; set; }
        public int TrailingStopReverseTimes { get; set; }
        public int TrailingStopSymbolPositions { get; set; }

        public int TrailingStopPullbackPercent { get; set; }

        public int ReentryAboveExitPricePercent { get; set; }
        
        public bool ReentryExceedsMaxPositions { get; set; }
        public bool UsePriceAlertsForEntry { get; set; }
        public bool UseAlertsForEntry { get; set; }
        public bool UseRaceForEntry { get; set; }
        public bool UseRaceForExit { get; set; }
        public bool RaceDefault { get; set; }
        public string CloudLink { get; set; }
        
        public bool AutoAddManualPositions { get; set; }
    }

    public class MoneyMachineProfile
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Broker { get; set; }
        public string UserAccountId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsDefault { get; set; }
        public object Settings { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
    }

    public class MoneyMachineProfilesRoot
    {
        public List<MoneyMachineProfile> Profiles { get; set; }
    }

    public class MoneyMachineProfileRoot
    {
        public MoneyMachineProfile Profile { get; set; }
    }

    /// <summary>
    /// GoogleNews returns a list of news items from Google News for Symbols. 
    /// </summary>   
    public class GoogleNews
    {
        public enum Exchange
        {
            NONE,
            NYSE,
            NASD,
            OTC
        }

        public event NewsReceived NewsReceivedEvent;

        List<string> _excludedSources = new List<string>();
        public List<string> ExcludedNewsSources
        {
            set { _excludedSources = value; }
        }

        /// <summary>
        /// Substring match, so an excluded entry also excludes any source whose name contains it; a
        /// null source name throws.
        /// </summary>
        private bool IsSourceExcluded(string newsSource)
        {
            foreach (var source in _excludedSources)
            {
                if (newsSource.Contains(source))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// this function returns a list of the lastest news of a particular company
        /// It will GET from the Google RSS feed and find the jresults containing the company name
        /// these are company news
        /// </summary>
        /// <param name="coName"></param>
        /// <param name="exchange"></param>
        /// <param name="symbol"></param>
        /// <returns></returns>
        public async void GetNewsAsync(string coName, Exchange exchange, string symbol)
        {
            // async void: exceptions from the awaited work cannot reach the caller, and the event
            // is raised on whatever context resumes the await.
            var newsItems = await Task.Run(() => GetNewsContent(coName, exchange, symbol));
            var NewsHandler = NewsReceivedEvent;
            if (NewsHandler != null)
            {
                try
                {
                    NewsManager.NewsItemsResponseModel response = new NewsManager.NewsItemsResponseModel()
                    {
                        Items = newsItems
                    };

                    // Subscriber exceptions are swallowed so one failing handler does not surface
                    // from the async void method.
                    NewsHandler(response);

                }
                catch (Exception)
                {
                }
            }
        }
        private List<NewsManager.NewsItem> GetNewsContent(string coName, Exchange exchange, string symbol)
        {
            string sExchange = "";
            switch (exchange)
            {
                case Exchange.NYSE:
                    sExchange = "NYSE:";
                    break;
                case Exchange.NASD:
                    sExchange = "NASDAQ:";
                    break;
                case Exchange.OTC:
                    sExchange = "OTCMKTS:";
                    break;
                default:
                    break;
            }

            List<NewsManager.NewsItem> result = new List<NewsManager.NewsItem>();

            var req = "http://news.google.com/news?q=\"";
            if (sExchange != "")
            {
                // With an exchange, the query asks for either the quoted "EXCHANGE:SYMBOL" or the
                // quoted company name, joined by "|".
                req += sExchange + Uri.EscapeDataString(symbol) + "\"|\"";
            }
            req += Uri.EscapeDataString(coName) + "\"&output=rss";

            var Request = (HttpWebRequest)WebRequest.Create(req);
            Request.Method = "GET";

            try
            {
                using (var Response = (HttpWebResponse)Request.GetResponse())
                if (Response.StatusCode == HttpStatusCode.OK)
                {
                    Stream ReceiveStream = Response.GetResponseStream();
                    StreamReader sr;
                    if (Response.CharacterSet == "")
                    {
                        sr = new StreamReader(ReceiveStream);
                    }
                    else
                    {
                        sr = new StreamReader(ReceiveStream, Encoding.GetEncoding(Response.CharacterSet));
                    }
                    var xml = sr.ReadToEnd();

                    DataSet ds = new DataSet();
                    StringReader xmlrdr = new StringReader(xml);
                    ds.ReadXml(XmlReader.Create(xmlrdr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));


                    // The RSS DataSet is expected to hold more than three tables (rss, channel,
                    // item and others); with fewer, no items are read and an empty list is
                    // returned.
                    if (ds.Tables.Count > 3)
                    {
                        // Indexing Tables["item"] returns null when the feed has no item table,
                        // which throws and is swallowed by the catch below.
                        foreach (DataRow item in ds.Tables["item"].Rows)
                        {
                            // Characters 5 to 24 of an RFC 822 pubDate hold "dd MMM yyyy
                            // HH:mm:ss", skipping the "ddd, " weekday prefix; for "Tue, 08 Jun
                            // 2010 14:30:00 GMT" this yields "08 Jun 2010 14:30:00". A pubDate
                            // shorter than 25 characters makes Substring throw, which the outer
                            // catch turns into a partial result.
                            string tempDateStr = item["pubDate"].ToString().Substring(5, 20);
                            if (tempDateStr.Length == 20)
                            {
                                NewsManager.NewsItem newsItem = new NewsManager.NewsItem();

                                List<string> headerAndSource = GetHeaderAndNewsSource(item["title"].ToString());
                                newsItem.Title = headerAndSource[0];

                                if (IsSymbolInTitle(headerAndSource[0], symbol, sExchange, coName, headerAndSource[1]))
                                {
                                    newsItem.NewsSource = headerAndSource[1];
                                    newsItem.Link = (item["link"]).ToString();
                                    newsItem.ItemId = (item["item_id"]).ToString();
                                    // Appending " -0" lets the "z" specifier read the parsed time
                                    // as UTC offset zero, so PubDate is converted to local time
                                    // rather than left unspecified.
                                    newsItem.PubDate = DateTime.ParseExact(tempDateStr + " -0",
                                        "dd MMM yyyy HH:mm:ss z", System.Globalization.CultureInfo.InvariantCulture);
                                    newsItem.Description = (item["description"]).ToString();
                                    newsItem.Symbol = symbol;

                                    result.Add(newsItem);
                                }
                            }
                        }
                    }

                }
                // The parameters are named (y, x) and compared as x against y, so the sort is
                // newest first.
                result.Sort(delegate (NewsManager.NewsItem y, NewsManager.NewsItem x)
                {
                    if (x.PubDate > y.PubDate)
                        return 1;
                    if (x.PubDate < y.PubDate)
                        return -1;
                    return 0;
                });

            }
            catch (Exception ex)
            {
                // Every failure (network, XML, date parsing) is discarded; the caller gets
                // whatever items were collected before the failure, possibly none.
                ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// The Title string has to contain symbol and "-" must contain company name (because Google tends to be too generous in listing not explicitly requested items).
        /// At least, try. 
        /// </summary>
        /// <param name="titleString"></param>
        /// <param name="symbol"></param>
        /// <param name="exchange"></param>
        /// <param name="companyName"></param>
        /// <returns></returns>
        private bool IsSymbolInTitle(string titleString, string symbol, string exchange, string companyName, string newsSource)
        {
            string symbolUp = symbol.ToUpper();
            string titleUp = titleString.Replace(",", "").Replace(".", "").ToUpper();

            if (IsSourceExcluded(newsSource))
                return false;

            if (exchange != "")
            {
                // The second test uses the original-case symbol, so it can only match where the
                // first uppercase test would already have matched unless symbol was passed in
                // lowercase.
                if (titleUp.Contains(symbolUp) || titleUp.Contains(exchange + symbol))
                {
                    return true;
                }
            }

            //if no exchange, check by word
            if (exchange == "")
            {
                // Without an exchange the symbol must be a whole word of the title, so a short
                // symbol does not match inside longer words.
                string[] words = titleUp.Split(' ');
                foreach (string word in words)
                {
                    if (word == symbolUp)
                    {
                        return true;
                    }
                }

                // companyName is compared unchanged against the uppercased title, so it only
                // matches if the caller passes it in upper case without commas or periods.
                if (titleUp.Contains(":" + symbolUp) || titleUp.Contains(companyName))
                {
                    return true;
                }
            }

            //last check - see if first word of the company name match
            string[] coNameWords = companyName.Split(' ');
            // Only multi-word company names fall back to their first word; a single-word name
            // never reaches this check.
            if (coNameWords.Length > 1)
            {
                if (titleUp.Contains(coNameWords[0]))
                {
                    return true;
                }
            }
            // Items from this source are kept even if none of the title checks matched.
            if (newsSource == "GlobeNewswire")
            {
                return true;
            }
            return false;
         }


        private List<string> GetHeaderAndNewsSource(string source)
        {
            List<string> result = new List<string>(); 
            // Titles end with " - Source"; the last hyphen is used so hyphens inside the headline
            // stay in the header.
            int splitPos = source.LastIndexOf('-');
            if (splitPos != -1)
            {
                result.Add( source.Substring(0, splitPos).Trim());
                result.Add(source.Substring(splitPos + 1).Trim());
                return result;
            }
            // Always returns two entries, so callers can index [0] and [1] without a length check;
            // the source is empty when no hyphen exists.
            result.Add(source);
            result.Add("");
            return result;
        }

    }

    /// <summary>
    /// A HistogramRequestBuilder is used to request histogram data from the server
    /// for a single filter
    /// </summary>
    public class HistogramRequestBuilder : HistogramRequest
    {
        private readonly ConfigurationWindowManager _configurationWindowManager;
        /// <summary>
        /// Instance of Filter object that is being exported as a histogram
        /// </summary>
        public Filter Filter;

        /// <summary>
        /// Strategy instance used by the exported filter. Instance is stored in order to preserve
        /// values of the exported filter that have not been changed. 
        /// </summary>
        public TopListStrategy BaseStrategy;
        public HistogramRequestBuilder(ConfigurationWindowManager configurationWindowManager, ISendManager sendManager) : base(sendManager)
        {
            _configurationWindowManager = configurationWindowManager;
        }
        /// <summary>
        /// internal code used in building configuration string
        /// </summary>
        public string FilterString
        {
            get
            {
                if (null == Filter)
                {
                    return null;
                }
                return Filter.InternalCode;
            }
            set
            {
                // The stored Filter is whatever FindFilter returns for the code, so the getter may
                // later return null.
                Filter = _configurationWindowManager.FindFilter(value);
            }
        }

        protected override string GetFilterString()
        {
            return FilterString;
        }

        /// <summary>
        /// Builds a strategy whose only column is the exported filter, so the server returns the
        /// distribution for that filter alone.
        /// </summary>
        protected override string GetConfigString()
        {
            TopListStrategy temp;
            if (BaseStrategy == null)
            {
                temp = new TopListStrategy();
            }
            else
            {
                // The copy keeps BaseStrategy's other settings; removing this filter's min and max
                // limits means the histogram is not narrowed by the filter being measured.
                temp = new TopListStrategy(BaseStrategy);
                temp.Columns.Clear();
                temp.MinFilters.Remove(Filter);
                temp.MaxFilters.Remove(Filter);
            }
            // Filter is added even when null, since FilterString's setter can store a null lookup
            // result.
            temp.Columns.Add(Filter);
            return temp.MakeConfigString();
        }
    }

    public class HistogramRequestFixed : HistogramRequest
    {
        private readonly string _configString;
        private readonly string _filterString;

        protected override string GetConfigString()
        {
            return _configString;
        }

        protected override string GetFilterString()
	    {
            return _filterString;
        }

        public HistogramRequestFixed(string configString, string filterString, SendManager sendManager) : base(sendManager)
        {
            _configString = configString;
            _filterString = filterString;
        }
    }

    public abstract class HistogramRequest
    {
        private readonly ISendManager _sendManager;

        public HistogramRequest(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }

        public List<HistogramSelection> Result { get; private set; }
        public int TotalCount { get; private set; }

        public event Action<HistogramRequest> ResponseFromServer;


        /// <summary>
        /// internal code of the filter or other field that the server should uses to evaluate the histogram
        /// </summary>
        /// <returns></returns>
        protected abstract string GetFilterString();
        /// <summary>
        /// configuration string identifying the formula or other long form configuration string that the 
        /// server will use to define ordering for the distribution list the server will create
        /// </summary>
        /// <returns></returns>
        protected abstract string GetConfigString();

        public void SendRequest()
        {
            Dictionary<string, byte[]> sendList = TalkWithServer.CreateMessage(
                "command", "symbol_count_request",
                "long_form", GetConfigString());

            _sendManager.SendMessage(sendList, Response, false, null, null);
        }

        private void Response(byte[] body, object unused)
        {
            // TotalCount and Result are reset on every response; a null body leaves Result null,
            // while a body with no matching filter section leaves an empty list.
            TotalCount = 0;
            if (null == body)
            {
                Result = null;
            }
            else
            {
                XmlNode msg = XmlHelper.Node(XmlHelper.Get(body), 0);
                Result = new List<HistogramSelection>();
                string filter = GetFilterString();
                foreach (XmlNode filterSection in XmlHelper.Enum(XmlHelper.Node(msg, "FILTERS")))
                {
                    string code = XmlHelper.Property(filterSection, "CODE", "");
                    // Only the section whose CODE equals this request's filter string is read; the
                    // loop stops at the first match.
                    if (code == filter)
                    {
                        TotalCount = XmlHelper.Property(filterSection, "TOTAL", 0);
                        foreach (XmlNode selection in XmlHelper.Enum(filterSection))
                        {
                            HistogramSelection result = new HistogramSelection();
                            result.value = XmlHelper.Property(selection, "VALUE", 0.0);
                            result.cumulativeLessCount = XmlHelper.Property(selection, "LESS", 0);
                            // When NOT_MORE is absent it defaults to LESS, meaning no rows fall
                            // exactly on this value.
                            result.cumulativeMoreCount = XmlHelper.Property(selection, "NOT_MORE", result.cumulativeLessCount);
                            Result.Add(result);
                        }
                        break;
                    }
                }

            }
            // The event is raised for every response, including failures, so listeners must check
            // Result for null.
            var handler = ResponseFromServer;
            if (handler != null)
                handler(this);
        }
    }
    public class CommandHeartBeat : IDisposable
    {
        public const int DefaultIntervalSeconds = 60;

        private readonly ISendManager _sendManager;
        private readonly Timer _timer;
        private readonly HashSet<string> _subscriptionIds = new HashSet<string>();
        private readonly object _gate = new object();

        public event Action<string> HeartBeatSent;
        public event Action<string> HeartBeatAcknowledged;
        public event Action<string> SubscriptionLost;

        public CommandHeartBeat(ISendManager sendManager, int intervalSeconds = DefaultIntervalSeconds)
        {
            _sendManager = sendManager ?? throw new ArgumentNullException("sendManager");
            // Interval is clamped to at least one second, so zero or negative input gives a 1000
            // ms timer instead of an exception.
            _timer = new Timer(Math.Max(1, intervalSeconds) * 1000) { AutoReset = true };
            _timer.Elapsed += (s, e) => BeatAll();
        }

        public void Add(string subscriptionId)
        {
            if (string.IsNullOrEmpty(subscriptionId)) return;
            lock (_gate)
            {
                _subscriptionIds.Add(subscriptionId);
                // The timer starts with the first id and keeps running while any id remains.
                if (!_timer.Enabled) _timer.Start();
            }
        }

        public void Remove(string subscriptionId)
        {
            if (string.IsNullOrEmpty(subscriptionId)) return;
            lock (_gate)
            {
                _subscriptionIds.Remove(subscriptionId);
                // Stopping on an empty set keeps the timer from firing with nothing to send.
                if (_subscriptionIds.Count == 0) _timer.Stop();
            }
        }

        public void SendHeartBeat(string subscriptionId)
        {
            if (string.IsNullOrEmpty(subscriptionId)) return;

            var message = TalkWithServer.CreateMessage(
                "command", "alerts_service_command",
                "subcommand", "stream_heartbeat",
                "subscription_id", subscriptionId);

            _sendManager.SendMessage(message,
                (body, clientId) => Response(subscriptionId, body),
                false, null, null);

            // HeartBeatSent fires after the send call, whether or not the server later
            // acknowledges.
            Raise(HeartBeatSent, subscriptionId);
        }

        private void BeatAll()
        {
            // Ids are copied under the lock and sent outside it, so Add or Remove from a response
            // handler during a send cannot alter the collection being enumerated.
            string[] ids;
            lock (_gate)
            {
                ids = new string[_subscriptionIds.Count];
                _subscriptionIds.CopyTo(ids);
            }
            foreach (var id in ids) SendHeartBeat(id);
        }

        private void Response(string subscriptionId, byte[] body)
        {
            if (body == null) return;
            var payload = TalkWithServer.BytesToStr(body);

            // The reply is matched by substring without parsing; any reply containing "not found"
            // is treated as a dead subscription.
            if (payload.IndexOf("stream_heartbeat_success", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Raise(HeartBeatAcknowledged, subscriptionId);
            }
            else if (payload.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The id is removed before SubscriptionLost fires, so a listener that resubscribes
                // adds a fresh id to a set no longer holding the old one.
                Remove(subscriptionId);
                Raise(SubscriptionLost, subscriptionId);
            }
        }

        private static void Raise(Action<string> callback, string subscriptionId)
        {
            if (callback == null) return;
            // Listener exceptions are swallowed so they cannot stop the timer thread or later
            // heartbeats.
            try { callback(subscriptionId); }
            catch { }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _subscriptionIds.Clear();
                _timer.Stop();
            }
            // Dispose is called outside the lock after the timer is stopped; an Elapsed already
            // running may still send once.
            _timer.Dispose();
        }
    }
    public class Holiday
    {
        public Holiday()
        {
            
        }

        public DateTime Day { get; set; }
        public bool Closed { get; set; }
        public bool HalfDay { get; set; }
        public HolidayCountry Country { get; set; }

        public override string ToString()
        {
            var ret = Day.ToString("yyyy-MM-dd") +" "+Country;
            if (HalfDay) ret += " Half Day";
            if (Closed) ret += " Market Holiday";
            return ret;
        }
    }

    public class HolidayManager
    {
        private IConnectionMaster _connectionMaster;
        private static HolidayManager _instance;
         /// <summary>
        /// Provides the current manager
        /// </summary>
        /// <returns></returns>
        public static HolidayManager Instance()
        {
            // Lazy creation without a lock; two threads calling first at the same time could each
            // build an instance.
            if (_instance == null) 
                _instance = new HolidayManager();
            return _instance;
        }
        
        /// <summary>
        /// cancelToken is added to the chain of requests for holidays from
        /// the server, the most recent request cancels any earlier
        /// requests that may have not been processed yet.
        /// </summary>
        private TalkWithServer.CancelToken _holidaysCancelToken;
        private Dictionary<string, Dictionary<HolidayCountry, Holiday>> _holidays = new Dictionary<string, Dictionary<HolidayCountry, Holiday>>();

        public event HolidaysReceivedHandler HolidaysReceived;

        /// <summary>
        /// The storage format expressed to the client is save time format
        /// </summary>
        private readonly string _dateStorageFormat = "yyyy-MM-dd";
        
        private HolidayManager()
        {
            _connectionMaster = ConnectionMaster.First;
        }

        public void RequestHolidays()
        {
            //Cancel any earlier holidays request
            if (_holidaysCancelToken != null)
            {
                _holidaysCancelToken.Cancel();
                _holidaysCancelToken = null;
            }

            var sendList = TalkWithServer.CreateMessage(
               "command", GetFlexCommand(),
               "subcommand", "get_holidays");
            _holidaysCancelToken = new TalkWithServer.CancelToken();
            _connectionMaster.SendManager.SendMessage(sendList, HolidaysResponse, false, null, _holidaysCancelToken);
        }

        public void AddHoliday(Holiday holiday)
        {
            // Holidays are keyed by calendar date text ("2010-06-18") and then by country, so the
            // time part of Day is ignored.
            var key = holiday.Day.ToString(_dateStorageFormat);
            var qualifyHolidayByCountry = new Dictionary<HolidayCountry, Holiday>();
            if (_holidays.ContainsKey(key))
            {
                qualifyHolidayByCountry = _holidays[key];
            }
            // Dictionary.Add throws if the same date and country arrive twice.
            qualifyHolidayByCountry.Add(holiday.Country, holiday);
            _holidays[key] = qualifyHolidayByCountry;

            if (Holidays == null)
            {
                Holidays = new List<Holiday>();
            }
            Holidays.Add(holiday);
        }

        /// <summary>
        /// Each downloaded Holiday is evalulated and stored for future references if the response results in releveant holidays
        /// </summary>
        /// <param name="body"></param>
        /// <param name="clientId"></param>
        private void HolidaysResponse(byte[] body, object clientId)
        {
            if (body == null)
                RequestHolidays(); //try again
            else
            {
                //Message:
                //TYPE	HOLIDAYS
                //COUNT	5
                //DAY1	1276819200	COUNTRY1	1	CLOSED1	0	HALF_DAY1	1
    
                var msg = XmlHelper.Node(XmlHelper.Get(body), 0);
                string type = XmlHelper.Property(msg, "type", "");
                if (type == "holidays" )
                {
                    int count = XmlHelper.Property(msg, "COUNT", 0);
                    // Each successful reply replaces all stored holidays rather than merging with
                    // them.
                    _holidays.Clear();
                    Holidays = new List<Holiday>();
                    for (int i = 1; i <= count; i++)
                    {
                        int day = XmlHelper.Property(msg, "DAY" + i, 0);
                        string country = XmlHelper.Property(msg, "COUNTRY" + i, "");
                        // Missing CLOSED or HALF_DAY fields default to 1, so an absent field
                        // counts as true.
                        bool closed = XmlHelper.Property(msg, "CLOSED" + i, 1) == 1;
                        bool halfday = XmlHelper.Property(msg, "HALF_DAY" + i, 1) == 1; 
                        var time = ServerFormats.FromTimeT(day);
                        if (time != null)
                        {

                            Holiday h = new Holiday();
                            h.Day = time.Value.Date;
                            HolidayCountry holidayCountry = HolidayCountry.US;
                            // If the country text does not parse, TryParse sets the out value to
                            // the enum default, not the US value assigned above.
                            Enum.TryParse(country, out holidayCountry);
                            h.Country = holidayCountry;
                            h.Closed = closed;
                            h.HalfDay = halfday;
                            AddHoliday(h);
                        }
                    }
                    // Handlers run on the thread delivering the server response.
                    if (HolidaysReceived != null)
                    {
                        HolidaysReceived(Holidays);
                    }
                }
            }
        }
        
        public List<Holiday> Holidays { get; set; }

        /// <summary>
        /// Locates the holiday country for an exchange code
        /// </summary>
        /// <param name="exchangeCode"></param>
        /// <returns></returns>
        public HolidayCountry GetHolidayCountry(string exchangeCode)
        {
            // Only these two exchange codes map to Canada; every other code, including null, maps
            // to US.
            if (exchangeCode == "CAT" || exchangeCode == "CAV")
            {
                return HolidayCountry.Canada;
            }
            return HolidayCountry.US;
        }

        /// <summary>
        /// Provides the command used to request the holidays
        /// </summary>
        /// <returns></returns>
        private string GetFlexCommand()
        {
            return "holidays_command";
        }
        /// <summary>
        /// Overload method, to simplify calls to evaluate if a holiday is not a full day market closed day
        /// Must have confirmed Holidays exist for a referenceDate, and the default country is US for comparison to the private query.
        /// </summary>
        /// <returns></returns>
        public bool IsHalfDay(DateTime? referenceDate = null)
        {
            // A null date means the current server time.
            if (referenceDate == null) referenceDate = ServerFormats.Now;
            var country = HolidayCountry.US;
            return IsHalfDay(country, referenceDate.Value);
        }
        /// <summary>
        /// Overload method, to simplify calls to evaluate if a holiday is not a full day market closed day
        /// Must have confirmed Holidays exist for today, using exchangeCode to locate a country, return true if holiday is no a full day closed
        /// </summary>
        /// <param name="exchangeCode"></param>
        /// <returns></returns>
        public bool IsHalfDay(string exchangeCode)
        {
            var country = GetHolidayCountry(exchangeCode);
            return IsHalfDay(country, ServerFormats.Now);
        }
       
        /// <summary>
        /// Overload method, to simplify calls to evaluate if a holiday is not a full day market closed day
        /// Must have confirmed Holidays, the exchangeCode locates a country, and referenceDate specifies the date to evaluate
        /// </summary>
        /// <param name="exchangeCode"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public bool IsHalfDay(string exchangeCode, DateTime date)
        {
            var country = GetHolidayCountry(exchangeCode);
            return IsHalfDay(country, date);
        }
        /// <summary>
        /// Query for Half Day knowing the HolidayCountry
        /// </summary>
        /// <param name="country"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public bool IsHalfDay(HolidayCountry country, DateTime date)
        {
            var key = date.ToString(_dateStorageFormat);
            // False when no holiday is stored for that date and country, including before any
            // reply has arrived.
            return _holidays.ContainsKey(key) && _holidays[key].ContainsKey(country) && _holidays[key][country].HalfDay;
        }
      /// <summary>
        /// Overload method, to simplify calls to evaluate if a holiday is a full day market closed day
        /// Must have confirmed Holidays exist for a referenceDate, and the default country is US for comparison to the private query.
        /// </summary>
        /// <returns></returns>
        public bool IsMarketClosed(DateTime? referenceDate = null)
        {
            if (referenceDate == null) referenceDate = ServerFormats.Now;
            var country = HolidayCountry.US;
            return IsMarketClosed(country, referenceDate.Value);
        }
        /// <summary>
        /// Overload method, to simplify calls to evaluate if a holiday is a full day market closed day
        /// Must have confirmed Holidays exist for today, using exchangeCode to locate a country, return true if holiday is full day market closed
        /// </summary>
        /// <param name="exchangeCode"></param>
        /// <returns></returns>
        public bool IsMarketClosed(string exchangeCode)
        {
            var country = GetHolidayCountry(exchangeCode);
            return IsMarketClosed(country, ServerFormats.Now);
        }
       
        /// <summary>
        /// Overload method, to simplify calls to evaluate if a holiday is a full day market closed day
        /// Must have confirmed Holidays, the exchangeCode locates a country, and referenceDate specifies the date to evaluate
        /// </summary>
        /// <param name="exchangeCode"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public bool IsMarketClosed(string exchangeCode, DateTime date)
        {
            var country = GetHolidayCountry(exchangeCode);
            return IsMarketClosed(country, date);
        }

        public bool IsMarketClosed(HolidayCountry country, DateTime date)
        {
            var key = date.ToString(_dateStorageFormat);
            // False when nothing is stored for that date and country, so an unloaded list reports
            // the market open.
            return _holidays.ContainsKey(key) && _holidays[key].ContainsKey(country) && _holidays[key][country].Closed;
        }
    }
    /// <summary>
    /// Snapshot of market-wide bullish/bearish/new-high/new-low percentages
    /// over server-defined time windows (session / last_15m / last_5m).
    /// </summary>
    public class MarketSnapshotFeedManager : IDisposable
    {
        private readonly ISendManager _sendManager;
        private readonly CommandHeartBeat _heartBeat;
        /// <summary>
        /// Incremented at the start of every subscribe and unsubscribe.
        /// </summary>
        private int _requestGeneration;
        private TalkWithServer.CancelToken _cancelToken;
        private string _subscriptionId;
        private readonly object _gate = new object();

        public event MarketSnapshotReceived SnapshotReceived;

        /// <summary>
        /// Exposes the shared CommandHeartBeat so the client's renewal path can Remove the id it lost.
        /// </summary>
        public CommandHeartBeat HeartBeat { get { return _heartBeat; } }

        public MarketSnapshotFeedManager(IConnectionMaster connectionMaster)
        {
            _sendManager = connectionMaster.SendManager;
            _heartBeat = connectionMaster.HeartBeat;
            _heartBeat.SubscriptionLost += OnSubscriptionLost;
        }
        public void Subscribe()
        {
            // Stamp this request as current and open a cancellation handle under a single lock
            int requestGeneration;
            TalkWithServer.CancelToken token;
            lock (_gate)
            {
                // A pending or active subscription holds a token, so repeated Subscribe calls do
                // nothing until Unsubscribe or a lost subscription clears it.
                if (_cancelToken != null)
                    return;
                requestGeneration = ++_requestGeneration;
                _cancelToken = new TalkWithServer.CancelToken();
                token = _cancelToken;
            }
            var subscribeRequest = TalkWithServer.CreateMessage(
                "command", "alerts_service_command",
                "subcommand", "market_snapshot_subscribe");
            _sendManager.SendMessage(subscribeRequest,
                (body, clientId) => Response(requestGeneration, body),
                    true, null, token);
        }
        public void Unsubscribe()
        {
            string subscriptionId;
            TalkWithServer.CancelToken token;
            lock (_gate)
            {
                // Bumping the generation first makes replies already in flight for the old request
                // be ignored.
                _requestGeneration++;
                subscriptionId = _subscriptionId;
                token = _cancelToken;
                _subscriptionId = null;
                _cancelToken = null;
            }
            // An unsubscribe is sent only once the server has confirmed an id; before that,
            // cancelling the token is the only cleanup.
            if (subscriptionId != null)
            {
                _heartBeat.Remove(subscriptionId);
                _sendManager.SendMessage(TalkWithServer.CreateMessage(
                    "command", "alerts_service_command",
                    "subcommand", "market_snapshot_unsubscribe",
                    "subscription_id", subscriptionId),
                    null, false, null, null);
            }
            if (token != null)
                _sendManager.CancelMessage(token);
        }

        private void Response(int requestGeneration, byte[] body)
        {
            if (body == null)
                return;
            MarketSnapshotEnvelope message;
            try
            {
                // Malformed JSON is ignored rather than ending the stream.
                message = JsonConvert.DeserializeObject<MarketSnapshotEnvelope>(
                    TalkWithServer.BytesToStr(body));
            }
            catch
            {
                return;
            }
            if (message == null)
                return;
            switch (message.SubCommand)
            {
                case "market_snapshot_subscribe_success":
                    lock (_gate)
                    {
                        // A success arriving after Unsubscribe or a resubscribe is dropped, so a
                        // stale id never reaches the heartbeat.
                        if (requestGeneration != _requestGeneration)
                            return;
                        _subscriptionId = message.SubscriptionId;
                        _heartBeat.Add(_subscriptionId);
                    }
                    break;
                case "market_snapshot_data":
                    // Read without the lock; a data message racing a generation change may be
                    // delivered or dropped.
                    if (requestGeneration == Volatile.Read(ref _requestGeneration))
                        OnSnapshotReceived(message.Data);
                    break;
            }
        }

        private void OnSubscriptionLost(string subscriptionId)
        {
            TalkWithServer.CancelToken token;
            lock (_gate)
            {
                // Only the loss of the current id triggers a resubscribe; lost ids from other
                // feeds sharing the heartbeat are ignored.
                if (subscriptionId != _subscriptionId)
                    return;
                _requestGeneration++;
                _subscriptionId = null;
                token = _cancelToken;
                _cancelToken = null;
            }
            if (token != null)
                _sendManager.CancelMessage(token);
            // Subscribe succeeds here because the token was cleared above.
            Subscribe();
        }

        private void OnSnapshotReceived(MarketSnapshotPayload payload)
        {
            if (payload == null)
                return;
            var handler = SnapshotReceived;
            if (handler != null)
            {
                try { handler(payload); }
                catch { }
            }
        }

        public void Dispose()
        {
            Unsubscribe();
            // The handler is detached after Unsubscribe so a loss reported during disposal can
            // still resubscribe; a late loss after this is not seen.
            _heartBeat.SubscriptionLost -= OnSubscriptionLost;
        }
    }
    #region Market Snapshot Models

    public class MarketSnapshotEnvelope
    {
        public string SubCommand { get; set; }
        /// <summary>Present on market_snapshot_subscribe_success only.</summary>
        public string SubscriptionId { get; set; }
        public int? HeartbeatSeconds { get; set; }
        public int? KeepaliveSeconds { get; set; }
        /// <summary>Present on market_snapshot_data only.</summary>
        public MarketSnapshotPayload Data { get; set; }
        public DateTime Timestamp { get; set; }
    }
    public class MarketSnapshotPayload
    {
        public string Type { get; set; }
        public bool HasData { get; set; }
        public DateTime AsOf { get; set; }
        public string MarketState { get; set; }
        public MarketSnapshotWindows Data { get; set; }
    }
    public class MarketSnapshotWindows
    {
        public MarketSnapshotWindow Session { get; set; }
        public MarketSnapshotWindow Last15m { get; set; }
        public MarketSnapshotWindow Last5m { get; set; }
    }

    public class MarketSnapshotWindow
    {
        public double? BullishPercent { get; set; }
        public double? BearishPercent { get; set; }
        public double? NewHighs { get; set; }
        public double? NewLows { get; set; }
    }
    #endregion
}
