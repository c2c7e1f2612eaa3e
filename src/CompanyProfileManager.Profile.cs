using System.Linq;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// A brief description of a company, etf, or similar.
    /// </summary>
    public class CompanyProfileInfo
    {
        public CompanyProfileInfo(string symbol, string summary, string country, string website)
        {
            Symbol = symbol;
            Summary = summary;
            Country = country;
            Website = website;
        }
        /// <summary>
        /// The stock symbol that we were asking about.
        /// </summary>
        public string Symbol { get; }
        /// <summary>
        /// A human readable summary of the stock.
        /// May be empty.
        /// </summary>
        public string Summary { get; }
        /// <summary>
        /// The country HQ'd in.
        /// May be empty.
        /// </summary>
        public string Country { get; }
        /// <summary>
        /// The top level web site.
        /// May be empty.
        /// </summary>
        public string Website { get; }
    }

    /// <summary>
    /// Define a delegate for receiving the CompanyProfile.
    /// </summary>
    /// <param name="obj"></param>
    public delegate void CompanyProfileReceived(CompanyProfileInfo obj);

    /// <summary>
    /// Requests company profiles from the server and reports them to listeners.
    /// </summary>
    public partial class CompanyProfileManager
    {
        public event CompanyProfileReceived ProfileReceived;
        public void RequestNow(string symbol)
        {
            // Responses arrive through the Response callback and not as a return value.
            _sendManager.SendMessage(ServerConnection.TalkWithServer.CreateMessage("command", "get_profile", "symbol", symbol),
                Response, false, null, null);
        }
        private void Response(byte[] body, object clientId)
        {
            // A null body means there is no reply, and listeners are not notified.
            if (body == null)
            {
                return;
            }
            var parsedMessage = XML.XmlHelper.Get(body);

            // This is returned with an enclosing node, so skip through that.

            var parsedMessageBody = XML.XmlHelper.Node(parsedMessage, 0);

            var profileNode = XML.XmlHelper.Node(parsedMessageBody, "PROFILE");

            // Listeners are notified only when a PROFILE node is present, and a missing profile
            // produces no event. The symbol reported is the one in the reply, not the one
            // requested.
            if (profileNode != null)
            {
                string symbol = XML.XmlHelper.Property(profileNode, "SYMBOL", "");
                string summary = XML.XmlHelper.Text(profileNode, "");
                string country = XML.XmlHelper.Property(profileNode, "COUNTRY", "");
                string website = XML.XmlHelper.Property(profileNode, "WEBSITE", "");
                CompanyProfileInfo profile = new CompanyProfileInfo(symbol, summary, country, website);

                // Copying the event first keeps a concurrent unsubscribe from nulling it between
                // the check and the call.
                var temp = ProfileReceived;
                if (temp != null)
                {
                    // Exceptions from listeners are swallowed so that they cannot propagate back
                    // into the response callback. Once one listener throws, the listeners after it
                    // in the invocation list do not run.
                    try { temp(profile); }
                    catch { }
                }
            }
        }
    }
}
