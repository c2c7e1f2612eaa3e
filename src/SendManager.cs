/*
 * Queues outgoing server messages until a connection exists and the login's account status is
 * Good, then hands the whole queue to that connection in order. The life cycle's connection event
 * stores the current TalkWithServer and its timer event retries the flush. SendMessage asks the
 * life cycle to wake up soon when a message lands in an empty queue. Requests with a cancel token
 * are also indexed by that token so CancelMessage can pull them out before sending, and all queue
 * state is guarded by _mutex.
 */
using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    public class SendManager : Interfaces.ISendManager
    {

        public Action<string> IsTheGuiAliveAction { get; set; }

        private readonly object _mutex = new object();
        /// <summary>
        /// Stays DateTime.MinValue until the first connection event, which sets it 750 ms past
        /// MinValue; SendMessage compares it with MinValue to tell whether any connection has been
        /// seen.
        /// </summary>
        private DateTime _restartTime;

        private LinkedList<Request> _allRequests = new LinkedList<Request>();
        /// <summary>
        /// Holds only requests still waiting, so a queued request is removed without a list search;
        /// Dictionary.Add throws if the same token is queued twice.
        /// </summary>
        private Dictionary<TalkWithServer.CancelToken, LinkedListNode<Request>> _requestsWithCancel = new Dictionary<TalkWithServer.CancelToken, LinkedListNode<Request>>();
        private readonly ConnectionLifeCycle _connectionLifeCycle;
        private TalkWithServer _connection;
        private readonly Interfaces.ILoginManager _loginManager;

        private class Request
        {
            public readonly Dictionary<string, byte[]> Message;
            public readonly TalkWithServer.Response Response;
            public readonly bool Streaming;
            public readonly object ClientId;
            public readonly TalkWithServer.CancelToken CancelToken;

            public Request(Dictionary<string, byte[]> message, TalkWithServer.Response response, bool streaming,
                           object clientId, TalkWithServer.CancelToken cancelToken)
            {
                Message = message;
                Response = response;
                Streaming = streaming;
                ClientId = clientId;
                CancelToken = cancelToken;
            }
        }

        internal SendManager(ConnectionLifeCycle connectionLifeCycle, Interfaces.ILoginManager loginManager)
        {
            _connectionLifeCycle = connectionLifeCycle;
            _loginManager = loginManager;
            connectionLifeCycle.OnConnection += _connectionLifeCycle_OnConnection;
            connectionLifeCycle.OnTimer += _connectionLifeCycle_OnTimer;
        }

        private void _connectionLifeCycle_OnTimer(ConnectionLifeCycle sender)
        {
            if (_loginManager.AccountStatus != AccountStatus.Good)
                return;
            SendFromQueue(_connection);
        }

        private void SendFromQueue(TalkWithServer connection)
        {
            if (connection == null)
                return;
            if (connection.GetStatus() == TalkWithServer.Status.BAD)
                return;
            // HTTP connections, compared case-insensitively, may be written to while still
            // CONNECTING; other types wait for a later timer tick.
            if (TIUserSession.ConnectionType.ToLower() != "httpconnection" && connection.GetStatus() == TalkWithServer.Status.CONNECTING)
                return;
            LinkedList<Request> toSend = null;
            lock (_mutex)
            {
                if (_allRequests.Count > 0)
                {
                    // The list is swapped for a fresh one under the lock and sent outside it, so
                    // SendMessage can keep queuing meanwhile; the token index is cleared because
                    // these requests can no longer be removed here.
                    toSend = _allRequests;
                    _allRequests = new LinkedList<Request>();
                    _requestsWithCancel.Clear();
                }
            }
            if (toSend == null)
                return;
            foreach (Request request in toSend)
            {
                connection.SendMessage(request.Message, request.Response, request.Streaming, request.ClientId, request.CancelToken);
            }
        }

        private void _connectionLifeCycle_OnConnection(ConnectionLifeCycle sender, TalkWithServer serverConnection)
        {
            _restartTime = DateTime.MinValue.AddMilliseconds(750);
            _connection = serverConnection;
            // As on the timer, nothing is flushed before the account is Good.
            if (_loginManager.AccountStatus == AccountStatus.Good)
                SendFromQueue(serverConnection);
        }

        public bool isDemo()
        {
            return _loginManager.IsDemo;
        }

        /**
         * This can not be called until after we have connected to the server.  Currently, that is
         * a little tricky to enforce.  That's why we queue up messages, instead of posting to the
         * server.
         */
        public void SendMessage(Dictionary<string, byte[]> message,
                                TalkWithServer.Response response = null,
                                bool streaming = false,
                                object clientId = null,
                                TalkWithServer.CancelToken cancelToken = null)
        {
            bool first;
            lock (_mutex)
            {
                // Only the change from empty to non-empty wakes the life cycle; later messages
                // ride on the same pending flush.
                first = _allRequests.Count == 0;
                LinkedListNode<Request> node = new LinkedListNode<Request>(new Request(message, response, streaming, clientId, cancelToken));
                _allRequests.AddLast(node);
                if (cancelToken != null)
                {
                    _requestsWithCancel.Add(cancelToken, node);
                }
            }
            if (first)
            {
                // Wakes when the current connection is not BAD, or when no connection has been
                // seen yet because _restartTime is still MinValue; after a connection event with a
                // BAD connection, the message waits for the timer.
                if ((_connection != null && _connection.GetStatus() != TalkWithServer.Status.BAD) ||
                    DateTime.MinValue >= _restartTime)
                {
                    _connectionLifeCycle.WakeUpSoon();
                }
            }
        }

        public void CancelMessage(TalkWithServer.CancelToken cancelToken)
        {
            lock (_mutex)
            {
                // A missing token means the request was already flushed or never queued with it;
                // the token is cancelled below either way.
                if (_requestsWithCancel.TryGetValue(cancelToken, out var node))
                {
                    _requestsWithCancel.Remove(cancelToken);
                    _allRequests.Remove(node);
                }
            }
            cancelToken.Cancel();
        }
    }
}
