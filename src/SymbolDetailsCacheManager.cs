/*
 * Caches company name and exchange per symbol, each fetched once by a non-streaming top list
 * request for that single symbol. The first request for a symbol creates an Item, which sends its
 * request at once; later requests get the same Item. Callbacks added before the reply are queued
 * and run once when row data arrives; after that the queue is null and new callbacks run
 * immediately on the caller's thread. The _items dictionary doubles as the lock object for every
 * Item.
 */
using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    public class SymbolDetailsCacheManager : ISymbolDetailsCacheManager
    {
        private readonly Dictionary<string, Item> _items = new Dictionary<string, Item>();
        private readonly ISendManager _sendManager;

        public SymbolDetailsCacheManager(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }

        /// <summary>
        /// Returns at once; CompanyName and Exchange stay null until the reply has been processed.
        /// </summary>
        public Info Request(string symbol)
        {
            return RequestInternal(symbol);
        }

        private Item RequestInternal(string symbol)
        {
            Item value;
            lock (_items)
            {
                if (!_items.TryGetValue(symbol, out value))
                {
                    // The Item's constructor sends the server request while the _items lock is
                    // still held.
                    value = new Item(symbol, _items, _sendManager);
                    _items.Add(symbol, value);
                }
            }
            return value;
        }

        public void Request(string symbol, Action<Info> callback)
        {
            RequestInternal(symbol).addListener(callback);
        }

        private class Item : Info, TopListRequest.Listener
        {
            public Item(string symbol, object mutex, ISendManager sendManager)
            {
                Symbol = symbol;
                _mutex = mutex;
                _sendManager = sendManager;
                RequestFromServer();
            }

            private readonly object _mutex;
            private readonly ISendManager _sendManager;
            /// <summary>
            /// Set to null once row data has arrived, which tells addListener to call listeners
            /// directly.
            /// </summary>
            private List<Action<Info>> _listeners = new List<Action<Info>>();

            public string Symbol { get; private set; }
            public string CompanyName { get; set; }
            public string Exchange { get; set; }

            /// <summary>
            /// Clearing listener inside the lock marks it as queued; only when the queue is already
            /// gone is it called, outside the lock.
            /// </summary>
            public void addListener(Action<Info> listener)
            {
                lock (_mutex)
                {
                    if (_listeners != null)
                    {
                        _listeners.Add(listener);
                        listener = null;
                    }
                }
                if (listener != null)
                {
                    listener(this);
                }
            }

            private void RequestFromServer()
            {
                var request = new TopListRequest
                {
                    SingleSymbol = Symbol,
                    Streaming = false,
                    UseDatabase = false
                };
                request.AddExtraColumn("D_Name");
                request.AddExtraColumn("D_Exch");
                request.Send(_sendManager, this, null);
            }

            /// <summary>
            /// Resends the same request so queued listeners are still served after a reconnect.
            /// </summary>
            void TopListRequest.Listener.OnDisconnect(TopListRequest.Token requestToken)
            {
                requestToken.GetRequest().Send(_sendManager, this, null);
            }

            void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token requestToken)
            {
                // Only exactly one row fills the fields; zero or several rows still release the
                // listeners, with the fields left unchanged.
                if (rows.Count == 1)
                {
                    RowData rowData = rows[0];
                    CompanyName = CommonAlertFields.GetCompanyName(rowData, null);
                    Exchange = CommonAlertFields.GetExchange(rowData, null);
                }

                List<Action<Info>> toInvoke = null;
                lock (_mutex)
                {
                    // Taking the list and nulling it under the lock ensures each queued listener
                    // runs exactly once.
                    toInvoke = _listeners;
                    _listeners = null;
                }

                if (toInvoke != null)
                {
                    foreach (var action in toInvoke)
                    {
                        try
                        {
                            action(this);
                        }
                        catch (Exception)
                        {
                            // Empty catch block because who knows what some random code out in the universe is going to do...
                        }
                    }
                }
            }

            void TopListRequest.Listener.OnMetaData(TopListRequest.Token requestToken)
            {
                // Nothing to do here.
            }
        }

        public interface Info
        {
            string Symbol { get; }
            string CompanyName { get; }
            string Exchange { get; }
        }
    }
}
