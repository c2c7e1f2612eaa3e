/*
 * Fetches news for a symbol and company name by one of two routes fixed at construction: an HTTP
 * GET to a web endpoint, or a command sent through the send manager. Both routes end by raising
 * NewsReceived with a NewsItemsResponseModel, and an empty model stands in when nothing usable
 * comes back, so listeners never get null. The server route expects JSON wrapped in
 * NewsResponseModel, while the web route parses NewsItemsResponseModel directly.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CyleNia.Logging;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    public class NewsManager
    {
        private ISendManager _sendManager;
        private bool _useWebApi;
        private string _webApiEndpoint;

        /// <summary>
        /// query parameter name for the symbol on the web API
        /// </summary>
        private const string SYMBOL = "symbol";

        /// <summary>
        /// query parameter name for the company name on the web API
        /// </summary>
        private const string COMPANY_NAME = "companyName";

        /// <summary>
        /// Envelope for the server route's JSON, whose news sits under Data; the web route is
        /// parsed without this wrapper.
        /// </summary>
        public class NewsResponseModel
        {
            public NewsItemsResponseModel Data { get; set; }
            public string Message { get; set; }
        }

        public class NewsItemsResponseModel
        {
            public bool IsETP { get; set; }
            public List<NewsItem> Items { get; set; }
        }

        public class NewsItem
        {
            public string Title { get; set; }
            public string Link { get; set; }
            public string ItemId { get; set; }
            public DateTime PubDate { get; set; }
            public DateTime Date { get; set; }
            public string Description { get; set; }
            public string Symbol { get; set; }
            public string NewsSource { get; set; }
        }

        public NewsManager(ISendManager sendManager, bool useWebApi, string webApiEndpoint)
        {
            _sendManager = sendManager;
            _useWebApi = useWebApi;
            _webApiEndpoint = webApiEndpoint;
        }

        public event NewsReceived NewsReceived;

        public void RequestNews(string symbol, string companyName, Boolean removeDuplicateHeadline)
        {
            // fetch either from the web API or through the server connection
            if (_useWebApi)
            {
                // Runs on a thread-pool thread, so listeners on the web route are raised off the
                // caller's thread.
                Task.Run(async () =>
                {
                    NewsItemsResponseModel newsResponse = await GetNewsFromWebApi(companyName, symbol);

                    // Copying the event to a local keeps it from turning null between the check
                    // and the call if a listener unsubscribes meanwhile.
                    NewsReceived listeners = this.NewsReceived;
                    if (listeners != null)
                    {
                        try
                        {
                            listeners(newsResponse);
                        }
                        catch
                        {
                        }
                    }
                });
            }
            else
            {
                // removeDuplicateHeadline reaches the server only on this route.
                var message = TalkWithServer.CreateMessage(
                    "command", "news_service_command",
                    "subcommand", "get_news",
                    "symbol", symbol,
                    "company_name", companyName,
                    "remove_duplicate_headline", removeDuplicateHeadline);

                SendNewsRequest(message, symbol);
            }
        }

        private void SendNewsRequest(Dictionary<string, byte[]> message, string symbol)
        {
            _sendManager.SendMessage(message, (body, clientId) =>
            {
                // A null body logs a warning and resends the same message object through this
                // method again, so this repeats for every null body that comes back.
                if (body == null)
                {
                    TILogger.Warning($"[{symbol}] NewsManager Response got null body - retrying");
                    SendNewsRequest(message, symbol);
                    return;
                }

                Response(body, clientId);
            });
        }

        private void Response(byte[] body, object clientId)
        {
            string response = Encoding.UTF8.GetString(body);
            // If the JSON is empty or has no Data, the else branch raises a fresh model whose
            // Items is null and IsETP is false.
            NewsResponseModel responseData = JsonConvert.DeserializeObject<NewsResponseModel>(response);
            if (responseData != null && responseData.Data != null)
            {
                OnNewsReceived(responseData.Data);
            }
            else
            {
                OnNewsReceived(new NewsItemsResponseModel());
            }
        }

        private void OnNewsReceived(NewsItemsResponseModel newsResponse)
        {
            // Same local-copy pattern as the web route; exceptions thrown by any listener are
            // swallowed so they don't reach the send manager's callback.
            NewsReceived listeners = this.NewsReceived;
            if (listeners != null)
            {
                try
                {
                    listeners(newsResponse);
                }
                catch
                {
                }
            }
        }

        private async Task<NewsItemsResponseModel> GetNewsFromWebApi(string coName, string symbol)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    // For example, company "A&B" and symbol "XY" give
                    // endpoint?companyName=A%26B&symbol=XY&TI-Target-Group=DistributedServices;
                    // EscapeDataString keeps '&' in a value from splitting the query.
                    var newsUrl = _webApiEndpoint
                        + "?"
                        + COMPANY_NAME
                        + "=" + Uri.EscapeDataString(coName)
                        + $"&{SYMBOL}=" + Uri.EscapeDataString(symbol)
                        + "&TI-Target-Group=DistributedServices";

                    using (HttpRequestMessage httpRequest = new HttpRequestMessage(new HttpMethod("GET"), newsUrl))
                    {
                        HttpResponseMessage response = await httpClient.SendAsync(httpRequest);

                        string result = await response.Content.ReadAsStringAsync();

                        // A failed status, or a body that parses to null, falls through to the
                        // empty model at the end.
                        if (response.IsSuccessStatusCode)
                        {
                            NewsItemsResponseModel newsItemsModel = JsonConvert.DeserializeObject<NewsItemsResponseModel>(result);
                            if (newsItemsModel != null)
                            {
                                return newsItemsModel;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception here, including a null name or symbol passed to EscapeDataString,
                // is logged with the symbol and ends in the empty model.
                var message = exception.Message;
                TILogger.Warning($"[{symbol}] NewsManager web API request failed: {message}");
            }

            return new NewsItemsResponseModel();
        }
    }
}
