using System;
using LumenWorks.Framework.IO.Csv;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Extensions.Interfaces;
using CyleNia.ZenbeLio.Interfaces;
using System.IO;
using System.Collections.Generic;
using CyleNia.ZenbeLio.Model;
using System.Linq.Expressions;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Get company profile data from the server. 
    /// 
    /// This is information such as Employee count, Fiscal year end, Market cap.
    /// </summary>
    public partial class CompanyProfileManager
    {
        private const string COMMAND = "command";
        private const string GET_COMPANY_REF_DATA = "get_company_ref_data";
        private const string COMMAND_NAME = "name";
        private const string ASOF = "asOf";
        private const int NO_TTL = -1;

        private readonly ISendManager _sendManager;
        private IList<ColumnInformation> _cachedColumnInformation;

        public CompanyProfileManager(ISendManager sendManager)
        {
            _sendManager = sendManager;
            // The column list is read once here, and every lookup below uses this copy.
            _cachedColumnInformation = ColumnInformation.GetAll();
        }

        /// <summary>
        /// Get the Dividend History for a list of symbols
        /// </summary>
        public ParsedCsv RequestNow(IList<string> symbols, string fieldName, DateTime? date = null)
        {
            return RequestNow(symbols, fieldName, PRIORITY.NORMAL, date);
        }

        /// <summary>
        /// Get company profile information for a list of symbols. 
        /// 
        /// This is information such as Employee count, Fiscal year end, Market cap.
        /// </summary>
        public ParsedCsv RequestNow(IList<string> symbols, string fieldName, PRIORITY priority, DateTime? date = null)
        {
            var searchForInternalColumnName = ColumnInformation.FindFirstMatchOf(fieldName, _cachedColumnInformation);
            // Only a match better than PartialMatch is sent. Otherwise no name is added, and the
            // request is not limited to one field.
            string internalColumnName = searchForInternalColumnName.Match == ProximityStatus.None || searchForInternalColumnName.Match == ProximityStatus.PartialMatch ? null : searchForInternalColumnName.Column.InternalName;
            return MakeCsvRequest(new DictionaryWithHeader()
            {
                KeysHeaderName = ColumnInformation.SYMBOL.FormattedName,
                ColumnHeaderName = ColumnInformation.FORMATTED_NAME.FormattedName,
            }, symbols, internalColumnName, priority, date);
        }

		/// <summary>
        /// Get company profile information for a list of symbols. 
        /// 
        /// This is information such as Employee count, Fiscal year end, Market cap.
        /// </summary>
        public ParsedCsv RequestNow(DictionaryWithHeader dictionary, IList<string> symbols, string fieldName, DateTime? date = null)
        {
            return RequestNow(dictionary, symbols, fieldName, PRIORITY.NORMAL, date);
        }

        /// <summary>
        /// Get company profile information for a list of symbols. 
        /// 
        /// This is information such as Employee count, Fiscal year end, Market cap.
        /// </summary>
        public ParsedCsv RequestNow(DictionaryWithHeader dictionary, IList<string> symbols, string fieldName, PRIORITY priority, DateTime? date = null)
        {
            var searchForInternalColumnName = ColumnInformation.FindFirstMatchOf(fieldName, _cachedColumnInformation);
            string internalColumnName = searchForInternalColumnName.Match == ProximityStatus.None || searchForInternalColumnName.Match == ProximityStatus.PartialMatch ? null : searchForInternalColumnName.Column.InternalName;
            return MakeCsvRequest(dictionary, symbols, internalColumnName, priority, date);
        }

        /// <summary>
        /// Hide the IP address bookkeeping. 
        /// 
        /// Hide the rather messy command structure.
        /// 
        /// Get all the company profile information we have for this symbol. 
        /// </summary>
        private ParsedCsv MakeCsvRequest(DictionaryWithHeader dictionary, IList<string> symbols, string internalColumnName, PRIORITY priority, DateTime? date = null)
        {
            TalkWithServer.Message request = null;
            var messageParts = new List<object>();
            messageParts.Add(COMMAND);
            messageParts.Add(GET_COMPANY_REF_DATA);
            messageParts.Add(ASOF);
            // Dates are sent in the round-trip "O" format. Without a date, the request uses the
            // local current time.
            messageParts.Add(date?.ToString("O") ?? DateTime.Now.ToString("O"));

            if (internalColumnName != null)
            {
                messageParts.Add(COMMAND_NAME);
                messageParts.Add(internalColumnName);
            }

            request = TalkWithServer.CreateMessage(messageParts.ToArray());

            int count = 0;
            foreach (string symbol in symbols)
            {
                count++;
                // At most 250 symbols are sent, and the rest are ignored. For example, 300 symbols
                // sends only the first 250.
                if (count > 250)
                    break;
                // Each symbol becomes its own "within" statement, ended by ";".
                request.AppendValue("within", symbol);
                request.AppendStatement(";");
            }

            ParsedCsv answer = null;
            bool isCompleted = false;
            _sendManager.SendMessage(request, (byte[] body, object unused) =>
            {
                // A null body leaves answer null, and the method returns null.
                if (body != null)
                {
                    var reader = new ICsvReaderFactory().GetReader(new StreamReader(new MemoryStream(body)), true, priority == PRIORITY.HIGH);
                    answer = ParseCsv(dictionary, reader);
                }

                isCompleted = true;

            }, false, null, null);

            // This blocks the calling thread, polling every 3 ms, until the response callback has
            // run. There is no timeout.
            while(!isCompleted)
            {
                System.Threading.Thread.Sleep(3);
            }

            return answer;
        }

        private ParsedCsv ParseCsv(DictionaryWithHeader dictionary, CsvReader reader)
        {
            var answer = new ParsedCsv();

            try
            {
                // The first column always carries the dictionary's header and holds the value
                // mapped from each row's symbol.
                answer.AddColumn(dictionary.ColumnHeaderName);

                foreach (string columnName in reader.GetFieldHeaders())
                {
                    // Server headers with an exact known column are renamed to the formatted name.
                    // Unknown headers keep their server name.
                    answer.AddColumn(ColumnInformation.FindByExactColumn(columnName, _cachedColumnInformation)?.FormattedName ?? columnName);
                }

                while (reader.ReadNextRecord())
                {
                    var values = new Dictionary<string, string>();
                    values.Add(dictionary.ColumnHeaderName, dictionary.GetValueBy(reader[ColumnInformation.SYMBOL.InternalName]));

                    // The loop copies every field in each record.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Any exception, such as a duplicate key in values, stops parsing, and
                        // the method returns null.
                        values.Add(ColumnInformation.FindByExactColumn(reader.GetFieldHeaders()[i], _cachedColumnInformation)?.FormattedName ?? reader.GetFieldHeaders()[i], reader[i]);
                    }

                    answer.AddRow(values);
                }

                // Dates are formatted only when every record was read without an exception.
                answer.FormatDatesBaseOnInternalNames(_cachedColumnInformation);
            }
            catch
            {
                answer = null;
            }

            return answer;
        }
    }
}
