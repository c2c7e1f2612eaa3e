/*
 * Fetches insider transactions for one symbol and delivers them through the InsidersReceived
 * event. RequestNow sends a get_insiders command through the send manager and returns at once. The
 * reply handler parses each child of the ROWS node into an InsiderTrade, turns coded integers into
 * enums with the Get...Type helpers, and raises the event with the whole list. A null reply body
 * raises nothing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public class InsidersManager
    {
        private ISendManager _sendManager;

        /// <summary>
        /// Raised once per reply with a non-null body, on the thread that runs the reply handler;
        /// the list may be empty.
        /// </summary>
        public event InsidersReceived InsidersReceived;

        public InsidersManager(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }

        /// <summary>
        /// Each call sends its own request; the event carries only the list, so listeners read
        /// Symbol from each trade.
        /// </summary>
        public void RequestNow(string symbol)
        {
            _sendManager.SendMessage(TalkWithServer.CreateMessage("command", "get_insiders", "symbol", symbol), (byte[] body, object clientId) => 
            {
                // A null body ends the handler without raising the event, so listeners get no
                // signal for that request.
                if (body == null)
                {
                    return;
                }
                XmlDocument document = XmlHelper.Get(body);
                XmlNode root = XmlHelper.Node(XmlHelper.Node(document, 0), "ROWS");
                List<InsiderTrade> answer = new List<InsiderTrade>();
                foreach (XmlNode row in XmlHelper.Enum(root))
                {
                    var insiderTrade = new InsiderTrade();
                    // A missing or unparsable DATE leaves dateTime at DateTime.MinValue instead of
                    // failing the row.
                    DateTime.TryParse(XmlHelper.Property(row, "DATE", string.Empty), out var dateTime);
                    insiderTrade.Symbol = XmlHelper.Property(row, "SYMBOL", string.Empty);
                    insiderTrade.Date = dateTime;
                    insiderTrade.FilerName = XmlHelper.Property(row, "FILER_NAME", string.Empty);
                    insiderTrade.Relationship = XmlHelper.Property(row, "RELATIONSHIP", string.Empty);
                    // Coded fields go through the mappers below; a missing or unrecognised code
                    // becomes Unknown.
                    insiderTrade.RelationshipType = GetRelationshipType(XmlHelper.PropertyInt32(row, "RELATIONSHIP_TYPE"));
                    insiderTrade.TransactionType = GetTransactionType(XmlHelper.PropertyInt32(row, "TRANSACTION_TYPE"));
                    insiderTrade.OwnershipType = GetOwnershipType(XmlHelper.PropertyInt32(row, "OWNERSHIP_TYPE"));
                    insiderTrade.FormType = GetFormType(XmlHelper.PropertyInt32(row, "FORM_TYPE"));
                    insiderTrade.PriceFrom = XmlHelper.PropertyDouble(row, "PRICE_FROM");
                    insiderTrade.PriceTo = XmlHelper.PropertyDouble(row, "PRICE_TO");
                    insiderTrade.Shares = XmlHelper.PropertyInt32(row, "SHARES");
                    insiderTrade.TotalSharesOwned = XmlHelper.PropertyInt32(row, "TOTAL_SHARES_OWNED");
                    answer.Add(insiderTrade);
                }

                var singleListener = InsidersReceived;
                if (null != singleListener)
                {
                    // Listener exceptions are swallowed inside the reply handler.
                    try
                    {
                        singleListener(answer);
                    }
                    catch
                    {
                    }
                }
            }, false, null, null);
        }

        private InsiderTrade.InsiderTransactionType GetTransactionType(int? id)
        {
            if (id != null)
            {
                // Only the listed codes map to a named value: 8 gives AutomaticBuy, while 5 gives
                // Unknown.
                switch (id)
                {
                    case 1: // Buy
                        return InsiderTrade.InsiderTransactionType.Buy;
                    case  2: // Sell
                        return InsiderTrade.InsiderTransactionType.Sell;
                    case 3:
                        return InsiderTrade.InsiderTransactionType.AcquisitionNonOpenMarket;
                    case 4:
                        return InsiderTrade.InsiderTransactionType.DispositionNonOpenMarket;
                    case 8:
                        return InsiderTrade.InsiderTransactionType.AutomaticBuy;
                    case 9:
                        return InsiderTrade.InsiderTransactionType.AutomaticSell;
                    case 11:
                        return InsiderTrade.InsiderTransactionType.DividendReinvestment;
                    case 12:
                        return InsiderTrade.InsiderTransactionType.OptionExecute;
                    default:
                        return InsiderTrade.InsiderTransactionType.Unknown;
                }
            }
            else
            {
                return InsiderTrade.InsiderTransactionType.Unknown;
            }
        }

        private InsiderTrade.InsiderRelationshipType GetRelationshipType(int? id)
        {
            if (id != null)
            {
                // The mapped codes are sparse: only 1, 12, 19 and 160 have names, so 2 gives
                // Unknown.
                switch (id)
                {
                    case 1:
                        return InsiderTrade.InsiderRelationshipType.BeneficialOwner10Percent;
                    case 12:
                        return InsiderTrade.InsiderRelationshipType.Director;
                    case 19:
                        return InsiderTrade.InsiderRelationshipType.Officer;
                    case 160:
                        return InsiderTrade.InsiderRelationshipType.Other;
                    default:
                        return InsiderTrade.InsiderRelationshipType.Unknown;
                }
            }
            else
            {
                return InsiderTrade.InsiderRelationshipType.Unknown;
            }
        }

        private InsiderTrade.InsiderOwnershipType GetOwnershipType(int? id)
        {
            if (id != null)
            {
                switch (id)
                {
                    // Unlike the other mappers, 0 maps to a named value, Direct; only null or a
                    // code other than 0 and 1 gives Unknown.
                    case 0:
                        return InsiderTrade.InsiderOwnershipType.Direct;
                    case 1:
                        return InsiderTrade.InsiderOwnershipType.Indirect;
                    default:
                        return InsiderTrade.InsiderOwnershipType.Unknown;
                }
            }
            else
            {
                return InsiderTrade.InsiderOwnershipType.Unknown;
            }
        }

        private InsiderTrade.InsiderFormType GetFormType(int? id)
        {
            if (id != null)
            {
                switch (id)
                {
                    // Codes 3, 4 and 5 map to Form3, Form4 and Form4Option; any other code, such
                    // as 2, gives Unknown.
                    case 3:
                        return InsiderTrade.InsiderFormType.Form3;
                    case 4:
                        return InsiderTrade.InsiderFormType.Form4;
                    case 5:
                        return InsiderTrade.InsiderFormType.Form4Option;
                    default:
                        return InsiderTrade.InsiderFormType.Unknown;
                }
            }
            else
            {
                return InsiderTrade.InsiderFormType.Unknown;
            }
        }
    }
}
