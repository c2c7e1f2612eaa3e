using System.IO;
using LumenWorks.Framework.IO.Csv;

namespace CyleNia.ZenbeLio.Extensions.Interfaces
{
    /// <summary>Makes the CSV reader for a reply (the CsvReader replacement in stubs/).</summary>
    public class ICsvReaderFactory
    {
        /// <summary>
        /// The replacement reader has one mode, so a high-priority request reads the same way.
        /// </summary>
        public CsvReader GetReader(TextReader reader, bool hasHeaders, bool highPriority)
        {
            return new CsvReader(reader, hasHeaders);
        }
    }
}
