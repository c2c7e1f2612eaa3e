/*
 * Shares one streaming "listen_for_alerts" request among callbacks for named alert categories.
 * Subscribe and Unsubscribe keep one combined delegate per category under _mutex. They send
 * "add_alert_category" or "delete_alert_category" only when a category gains its first callback or
 * loses its last one while a stream is open. Response ignores replies from streams other than the
 * current one. On a null body it clears the stream and, if subscriptions remain, opens a new one
 * and re-adds every category.
 */
using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    public class TraditionalAlertsManager
    {
        private readonly ISendManager _sendManager;
        private readonly Dictionary<string, OnResponse> _subscriptions = new Dictionary<string, OnResponse>();
        private readonly object _mutex = new object();
        /// <summary>
        /// A new object is made for each stream and passed as its state, so Response can tell
        /// whether a reply belongs to the current stream.
        /// </summary>
        private object _connection = null;
        internal TraditionalAlertsManager(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }
        /// <summary>
        /// Opens a stream only when none is open and there is something to listen for;
        /// addInProgress lets Subscribe open it before its category is stored. Every stored
        /// category is then re-sent, which restores them after a reconnect. During Subscribe, the
        /// new category is not stored yet and is added by Subscribe's own send.
        /// </summary>
        private void CheckListenStatus(bool addInProgress)
        {
            lock (_mutex)
            {
                if (null != _connection)
                    return;
                if (0 == _subscriptions.Count && !addInProgress)
                    return;
                _connection = new object();
                _sendManager.SendMessage(TalkWithServer.CreateMessage(
                    "command", "listen_for_alerts"), Response, true, _connection, null);
                foreach (KeyValuePair<string, OnResponse> pair in _subscriptions)
                    _sendManager.SendMessage(TalkWithServer.CreateMessage(
                        "command", "add_alert_category",
                        "category", pair.Key), null, false, null, null);
            }
        }
        public void Subscribe(string category, OnResponse callback)
        {
            lock (_mutex)
            {
                // Called while _mutex is held; C# locks are re-entrant, so the nested lock in
                // CheckListenStatus does not block.
                CheckListenStatus(true);
                OnResponse callbacks;
                // A known category only gets the callback combined in and no message is sent. The
                // same callback added twice runs twice.
                if (_subscriptions.TryGetValue(category, out callbacks))
                    _subscriptions[category] = callbacks + callback;
                else
                {
                    _subscriptions[category] = callback;
                    if (null != _connection)
                    {
                        _sendManager.SendMessage(TalkWithServer.CreateMessage(
                            "command", "add_alert_category",
                            "category", category), null, false, null, null);
                    }
                }
            }
        }
        public void Unsubscribe(string category, OnResponse callback)
        {
            lock (_mutex)
            {
                OnResponse callbacks;
                if (_subscriptions.TryGetValue(category, out callbacks))
                {
                    // Removes the last matching occurrence; a callback that was never added leaves
                    // the delegate unchanged. The stream stays open even after the last category
                    // is removed.
                    callbacks -= callback;
                    if (null == callbacks)
                    {
                        _subscriptions.Remove(category);
                        if (null != _connection)
                        {
                            _sendManager.SendMessage(TalkWithServer.CreateMessage(
                                "command", "delete_alert_category",
                                "category", category), null, false, null, null);
                        }
                    }
                    else
                    {
                        _subscriptions[category] = callbacks;
                    }
                }
            }
        }
        private void Response(byte[] body, object connection)
        {
            // This check outside the lock drops replies from old streams cheaply; it is repeated
            // inside the lock because another thread may have replaced _connection in between.
            if (_connection != connection)
                return;
            if (null == body)
            {
                lock (_mutex)
                {
                    if (_connection != connection)
                        return;
                    // Clearing the connection first lets CheckListenStatus open a new stream; with
                    // no subscriptions left, none is opened until the next Subscribe.
                    _connection = null;
                    CheckListenStatus(false);
                }
            }
            else
            {
                string raw = TalkWithServer.BytesToStr(body);
                // Splits only at the first CRLF: "cat\r\nline1\r\nline2" gives category "cat" and
                // message "line1\r\nline2"; text without a CRLF gives message "".
                string[] rawPair = raw.Split(FIELD_SEPERATOR, 2, StringSplitOptions.None);
                string category = rawPair[0];
                string message = "";
                if (rawPair.Length > 1)
                    message = rawPair[1];
                SendMessage(category, message);
            }
        }
        private static readonly string[] FIELD_SEPERATOR = new string[] { "\r\n" };
        private static readonly char[] EQUALS = new char[] { '=' };
        public void SendMessage(string category, string message)
        {
            OnResponse onResponse;
            // The lookup happens under the lock but the call happens outside it, so a slow
            // callback does not hold up Subscribe or other replies. An unknown category is
            // ignored.
            lock (_mutex)
            {
                _subscriptions.TryGetValue(category, out onResponse);
            }
            if (null != onResponse)
            {
                try
                {
                    // If one callback in a combined delegate throws, the callbacks after it are
                    // not run; the exception itself is discarded.
                    onResponse(category, message);
                }
                catch
                {
                    // Swallow it!  
                }
            }
        }
        public delegate void OnResponse(string category, string message);
        /// <summary>
        /// Splits on '&amp;', then splits each piece at its first '=' and unescapes both halves.
        /// For example "a=1&amp;b=x%3Dy&amp;junk" gives a="1" and b="x=y", and "junk" is skipped.
        /// '+' is left as is.
        /// </summary>
        public static RowData ParseOneRow(String raw)
        {
            RowData element = new RowData();
            foreach (string pair in raw.Split('&'))
            {
                string[] nameValue = pair.Split(EQUALS, 2);
                if (nameValue.Length == 2)
                {
                    element.Data[Uri.UnescapeDataString(nameValue[0])]
                        = Uri.UnescapeDataString(nameValue[1]);
                }
            }
            return element;
        }
    }
}
