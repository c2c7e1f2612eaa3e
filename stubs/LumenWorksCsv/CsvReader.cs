// Replacement for LumenWorks.Framework.IO.Csv.CsvReader (the LumenWorksCsvReader package is not
// served here). Only the members the library calls; the parsing is handed on to CsvHelper.
using System;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDisposable
    {
        private readonly CsvParser _parser;
        private readonly bool _hasHeaders;
        private string[] _headers;
        private string[] _record;

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            _hasHeaders = hasHeaders;
            // Malformed quoting is let through here (BadDataFound is null), where LumenWorks by
            // default throws a MalformedCsvException.
            _parser = new CsvParser(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { BadDataFound = null });
        }

        /// <summary>The header row, or an empty array when the reader has no headers.</summary>
        public string[] GetFieldHeaders()
        {
            EnsureHeaders();
            return _headers ?? new string[0];
        }

        private void EnsureHeaders()
        {
            if (_hasHeaders && _headers == null)
                _headers = _parser.Read() ? _parser.Record : new string[0];
        }

        public bool ReadNextRecord()
        {
            EnsureHeaders();
            _record = _parser.Read() ? _parser.Record : null;
            return _record != null;
        }

        public int FieldCount
        {
            get
            {
                EnsureHeaders();
                return _headers != null ? _headers.Length : (_record != null ? _record.Length : 0);
            }
        }

        public string this[int field]
        {
            // An index past the end of the record gives an empty string in this stub, where
            // LumenWorks throws.
            get { return field < _record.Length ? _record[field] : ""; }
        }

        public string this[string field]
        {
            get
            {
                int index = Array.IndexOf(GetFieldHeaders(), field);
                if (index < 0)
                    throw new ArgumentException("Unknown field: " + field);
                return this[index];
            }
        }

        public void Dispose()
        {
            _parser.Dispose();
        }
    }
}
