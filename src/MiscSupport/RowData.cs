using System.Collections.Generic;

namespace CyleNia.MiscSupport
{
    /// <summary>
    /// One row from the server: the values as they came over the wire, keyed by field name.
    /// </summary>
    public class RowData
    {
        public Dictionary<object, string> Data = new Dictionary<object, string>();

        public object GetAsObject(object key)
        {
            Data.TryGetValue(key, out string value);
            return value;
        }

        /// <summary>Null when the key is absent.</summary>
        public string GetAsString(object key, string ifNotFound = null)
        {
            Data.TryGetValue(key, out string value);
            return value ?? ifNotFound;
        }

        public double GetAsDouble(object key, double ifNotFound)
        {
            return ServerFormats.TryParse(GetAsString(key), out double value) ? value : ifNotFound;
        }
    }
}
