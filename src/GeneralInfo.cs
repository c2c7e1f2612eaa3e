using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ServerConnection;
using CyleNia.XML;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    public class GeneralInfo
    {
        public event GeneralInfoReceived Received;

        /// <summary>
        /// The reply comes back asynchronously through Response; a failed request arrives there
        /// with a null body.
        /// </summary>
        public void RequestNow(ISendManager sendManager)
        {
            sendManager.SendMessage(
                TalkWithServer.CreateMessage("command", "general_info"),
                Response, false, null, null);
        }

        /// <summary>
        /// Shared fields are replaced whole rather than edited in place, and volatile makes the new
        /// references visible to reader threads.
        /// </summary>
        private volatile int _oddsmakerDays = ODDSMAKER_DAYS_DEFAULT;

        private volatile Dictionary<string, AlertColorType> _colors = new Dictionary<string, AlertColorType>();

        private volatile Dictionary<string, XmlNode> _alertInfo = new Dictionary<string, XmlNode>();

        private volatile Dictionary<string, XmlNode> _exchangeInfo = new Dictionary<string, XmlNode>();

        /// <summary>
        /// The last the we received a good response from the server.
        /// </summary>
        private DateTime? _lastGoodResponseTime;

        public bool DataReady { get; private set; }

        public bool LastResponseGood { get; private set; }

        /// <summary>
        /// Before any good response the age is the largest possible TimeSpan, so any freshness
        /// check treats the data as stale.
        /// </summary>
        public TimeSpan LastGoodResponseAge { get {
                if (_lastGoodResponseTime == null)
                    return new TimeSpan(long.MaxValue);
                return DateTime.Now - (DateTime)_lastGoodResponseTime; } }

        private int _debugCountBad,_debugCountGood;

        private void Response(byte[] body, object clientId)
        {
            // A failed request keeps all previously loaded data and only marks the last response
            // as bad.
            if (null == body)
            {
                _debugCountBad++;
                LastResponseGood = false;
            }
            else
            {
                _debugCountGood++;
                var doc = XmlHelper.Get(body);
                var results = XmlHelper.Node(XmlHelper.Node(doc, 0), "ALERT_TYPES");
                var alertColors = new Dictionary<string, AlertColorType>();
                var alertInfo = new Dictionary<string, XmlNode>();
                var alertsInOrder = new List<string>();
                // Alerts missing a name are stored under "". A DIRECTION of "+" means bullish, "-"
                // means bearish, and anything else, including missing, means neutral.
                foreach ((string alertInternalName, AlertColorType color, XmlNode xmlNode) in
                    from alert in XmlHelper.Enum(results)
                    let alertInternalName = XmlHelper.SafeName(alert, "")
                    select (alertInternalName, XmlHelper.Property(alert, "DIRECTION", "") switch {
                        "+" => AlertColorType.Bullish,
                        "-" => AlertColorType.Bearish,
                        _ => AlertColorType.Neutral,
                    }, alert))
                {
                    // A duplicate name overwrites the earlier entry in the dictionaries but is
                    // still added to the ordered list a second time.
                    alertColors[alertInternalName] = color;
                    alertInfo[alertInternalName] = xmlNode;
                    alertsInOrder.Add(alertInternalName);
                }

                // The new collections are built fully before they are swapped in, so readers see
                // either the old set or the new set and never a mix.
                _colors = alertColors;
                _alertInfo = alertInfo;
                _alertsInOrder = alertsInOrder.AsReadOnly();

                var exchanges = XmlHelper.Node(XmlHelper.Node(doc, 0), "EXCHANGES");
                var exchangeInfo = new Dictionary<string, XmlNode>();
                foreach ((string code, XmlNode exchange) in
                    from exchange in XmlHelper.Enum(exchanges)
                    let code = XmlHelper.Property(exchange, "CODE", "")
                    select(code, exchange))
                {
                    // If two exchanges share a code, the last one in the response wins.
                    exchangeInfo[code] = exchange;
                }
                _exchangeInfo = exchangeInfo;
                var oddsMakerInfo = XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(doc, 0), "OM_DAY_COUNT"), "COUNT");
                int oldestAlert = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(doc, 0), "HISTORY"), "OLDEST_ALERT", 0);
                // A zero or missing OLDEST_ALERT keeps the previous date, which stays null if no
                // earlier response supplied one.
                if (oldestAlert > 0)
                    _oldestAlert = ServerFormats.FromTimeT(oldestAlert);
                // A missing DAYS value resets the count to the default of 30.
                _oddsmakerDays = XmlHelper.Property(oddsMakerInfo, "DAYS", ODDSMAKER_DAYS_DEFAULT);
                // These flags are set only after all data is in place, so a reader that sees
                // DataReady can also read the new data.
                DataReady = true;
                LastResponseGood = true;
                _lastGoodResponseTime = DateTime.Now;
                // The handler is copied to a local before the null check so the check and the call
                // use the same delegate. Each subscriber's exceptions are swallowed so a faulty
                // subscriber cannot break response handling or the later subscribers.
                var receivedHandlers = Received;
                if (null != receivedHandlers)
                {
                    foreach (GeneralInfoReceived handler in receivedHandlers.GetInvocationList())
                    {
                        try
                        {
                            handler(this);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Call this to determine the color of an alert.  Alerts may be bullish, bearish, or neutral.
        /// </summary>
        /// <param name="internalCode">The internal name for this alert.</param>
        /// <returns>Bullish, bearish, neutral, or unknown.</returns>
        public AlertColorType GetAlertColor(string internalCode)
        {
            // The field is read once into a local so both lookups use the same snapshot even if a
            // response swaps it midway.
            Dictionary<string, AlertColorType> colors = _colors;
            if (null == colors) return AlertColorType.Unknown;
            if (!colors.ContainsKey(internalCode))
                return AlertColorType.Unknown;
            return colors[internalCode];
        }

        /// <summary>
        /// Get the name of an alert.
        /// </summary>
        /// <param name="internalCode">The alert type.</param>
        /// <returns>The name of the alert.  This will never be null.</returns>
        /// <remarks>
        /// For now, I'm going to read the alert settings that we get from general inf
        /// at the start of every run.
        /// I might want to refresh that data later.
        /// I might want to read a message that developers can use to refresh this data manually.
        /// </remarks>
        public string GetAlertName(string internalCode)
        {
            var info = _alertInfo;
            // Unknown codes and missing descriptions both return "", so the result is never null.
            if (null == info) return "";
            if (!info.ContainsKey(internalCode)) return "";
            return XmlHelper.PropertyForCulture(info[internalCode], "DESCRIPTION", "");
        }

        /// <summary>
        /// Get the name of the filter for a given alert.
        /// </summary>
        /// <param name="internalCode">The alert type.</param>
        /// <returns>The name of the filter, which might be an empty string or null.</returns>
        public string GetAlertFilter(string internalCode)
        {
            var info = _alertInfo;
            if (null == info) return "";
            if (!info.ContainsKey(internalCode)) return "";
            return XmlHelper.PropertyForCulture(info[internalCode], "QUALITY_NAME", "");
        }

        /// <summary>
        /// Get the format line for this alert type.
        /// </summary>
        /// <param name="internalCode">The alert type.</param>
        /// <returns>The new code.</returns>
        public string GetQualtyFormat(string internalCode)
        {
            var info = _alertInfo;
            if (null == info) return "";
            if (!info.ContainsKey(internalCode)) return "";
            return XmlHelper.PropertyForCulture(info[internalCode], "QUALITY_FORMAT", "");
        }

        private volatile IList<string> _alertsInOrder;

        public IList<string> GetAlertsInOrder()
        {
            // Returns null until the first good response; after that it is a read-only snapshot.
            return _alertsInOrder;
        }

        /// <summary>
        /// Get the name of an exchange.
        /// </summary>
        /// <param name="internalCode">The exchange code.</param>
        /// <param name="defaultValue">If there is no name for this exchange, return this.
        /// This may not be null.</param>
        /// <returns>The name of the exchange.  This should never be null.</returns>
        public string GetExchangeName(string internalCode, string defaultValue = null)
        {
            // By default the code itself is the fallback name, so an unknown exchange displays as
            // its code.
            if (null == defaultValue) defaultValue = internalCode;
            var info = _exchangeInfo;
            if (null == info) return defaultValue;
            if (!info.ContainsKey(internalCode)) return defaultValue;
            return XmlHelper.PropertyForCulture(info[internalCode], "DESCRIPTION", defaultValue);
        }

        /// <summary>
        /// Get the optimal, short, name of an exchange.
        /// </summary>
        /// <param name="internalCode">The exchange code.</param>
        /// <param name="defaultValue">If there is no name for this exchange, return this.
        /// This may not be null.</param>
        /// <returns>The name of the exchange.  This should never be null.</returns>
        /// <remarks>
        /// Why does this code exist?  I made this option so that people can easily change 
        /// SMALL -> Small Caps or NASDAQ -> Nasdaq, while still having a fall back that is
        /// more or less right for any future exchanges that we add, while also giving this
        /// distrubtion a lot more control over what "PinkSheets" looks like when it hits
        /// the user's screen.  There are some places on our screens where "unknown" codes are
        /// acceptable (real time quote and charting) where we might not know that code those then
        /// we will use the internal code, i.e. OTC.  In other places (especially the user defined
        /// columns) we don't want a new exchange to create new problems, so we will use the long 
        /// description of the exchange.
        /// </remarks>
        public string GetShortExchangeName(string internalCode, string defaultValue = null)
        {
            if (null == defaultValue) defaultValue = internalCode;
            Dictionary<string, XmlNode> info = _exchangeInfo;
            if (null == info) return defaultValue;
            if (!info.ContainsKey(internalCode)) return defaultValue;
            // These fixed short names apply only to codes the server listed. An unlisted code
            // returns the default before this switch is reached.
            switch (internalCode)
            {
                case "NYSE":
                case "ARCA":
                case "AMEX":
                case "PINK":
                    return internalCode;
                case "SMAL":
                    return "SMALL";
                case "CAT":
                    return "TSX";
                case "OQB":
                    return "OTCQB";
                case "OQX":
                    return "OTCQX";
                default:
                    return XmlHelper.PropertyForCulture(info[internalCode], "DESCRIPTION", defaultValue);
            }
        }

        private const int ODDSMAKER_DAYS_DEFAULT = 30;

        public int GetOddsMakerDays()
        {
            return _oddsmakerDays;
        }

        private DateTime? _oldestAlert = null;

        public DateTime? GetOldestAlert()
        {
            return _oldestAlert;
        }
    }
}
