/*
 * Exposes a top list's symbols as the list value of a data node. The factory checks its arguments
 * and packs them into a static list, from which the constructor builds a TopListRequest that asks
 * for the symbol column and sends it through the first connection master. Each row batch whose
 * token still matches the current one replaces the node's value with the symbols in row order. On
 * disconnect the same request is resent under a new token, and CleanUp cancels the request and
 * clears the token so late callbacks are dropped.
 */
using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Expose a Top List as a list of symbols.
    /// </summary>
    public class TopListSymbolListDataNode : DataNode, TopListRequest.Listener
    {
        /// <summary>
        /// Token of the live request; null after CleanUp, and callbacks with any other token are
        /// ignored.
        /// </summary>
        private TopListRequest.Token _token;
        private readonly object _mutex = new object();
        private TopListSymbolListDataNode(object args)
        {
            var staticArgs = (StaticList)args;
            var sortFormula = (string)staticArgs[0];
            var whereFormula = (string)staticArgs[1];
            var count = (int)staticArgs[2];
            var outsideMarketHours = (bool)staticArgs[3];
            var streaming = (bool)staticArgs[4];
            var request = new TopListRequest();
            request.SortFormula = sortFormula;
            request.WhereFormula = whereFormula;
            request.ResultCount = count;
            request.OutsideMarketHours = outsideMarketHours;
            request.Streaming = streaming;
            request.AddExtraColumn(CommonAlertFields.SYMBOL_INTERNAL);
            // Assigned under the lock so a callback arriving during Send sees a consistent token
            // check.
            lock (_mutex)
            {
                _token = request.Send(ConnectionMaster.First.SendManager, this, null);
            }
        }

        public static DataNode.Factory GetFactory(string sortFormula, string whereFormula = "1", int count = 100, bool outsideMarketHours = true, bool streaming = true)
        {
            if (null == sortFormula) throw new ArgumentNullException("sortFormula");
            if (null == whereFormula) throw new ArgumentNullException("whereFormula");
            // At least one row must be requested; any count of 1 or more is accepted.
            if (count < 1) throw new ArgumentOutOfRangeException("count");
            return new DataNode.FactoryWithHash(
                (args) => new TopListSymbolListDataNode(args),
                typeof(TopListSymbolListDataNode),
                DataNode.StaticList.Create(
                    sortFormula,
                    whereFormula,
                    count,
                    outsideMarketHours,
                    streaming
                )
            );
        }

        protected override void CleanUp()
        {
            base.CleanUp();
            lock (_mutex)
            {
                if (null != _token)
                {
                    _token.Cancel();
                }
                _token = null;
            }
        }

        void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
        {
            lock (_mutex)
            {
                // A token from a cancelled or replaced request is ignored, so no duplicate resend
                // happens.
                if (_token != token) return;
                _token = token.GetRequest().Send(ConnectionMaster.First.SendManager, this, null);
            }
        }

        void TopListRequest.Listener.OnMetaData(TopListRequest.Token token)
        {
            // This is called zero or one time.  We don't care about it.
        }

        void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
        {
            lock (_mutex)
            {
                // Only the token check is locked; building and publishing the list runs outside
                // the lock.
                if (_token != token) return;
            }
            var symbols = new List<string>(rows.Count);
            foreach (var row in rows)
            {
                // A row without a symbol contributes an empty string, keeping list positions
                // aligned with the rows.
                symbols.Add(CommonAlertFields.GetSymbol(row, ""));
            }
            SetListValue(symbols);
        }
    }
}
