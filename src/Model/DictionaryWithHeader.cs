using System.Collections.Generic;

namespace CyleNia.ZenbeLio.Model
{
    /// <summary>
    /// Values keyed by symbol, with the header names of the key column and the value column.
    /// </summary>
    public class DictionaryWithHeader : Dictionary<string, string>
    {
        public string KeysHeaderName { get; set; }
        public string ColumnHeaderName { get; set; }

        /// <summary>The value for the key, or the key itself when there is none.</summary>
        public string GetValueBy(string key)
        {
            return TryGetValue(key, out string value) ? value : key;
        }
    }
}
