using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyleNia.ZenbeLio.Model
{
    /// <summary>A CSV reply: the column names in order, and one dictionary per row keyed by them.</summary>
    public class ParsedCsv
    {
        public List<string> Columns { get; } = new List<string>();
        public List<Dictionary<string, string>> Rows { get; } = new List<Dictionary<string, string>>();

        /// <summary>An unnamed column is not added.</summary>
        public void AddColumn(string name)
        {
            if (!string.IsNullOrEmpty(name))
                Columns.Add(name);
        }

        public void AddRow(Dictionary<string, string> values)
        {
            Rows.Add(values);
        }

        /// <summary>
        /// The columns whose internal name ends in "_date" are found under their formatted name,
        /// and their server dates (yyyy-MM-dd) become short dates of the current culture.
        /// </summary>
        public void FormatDatesBaseOnInternalNames(IList<ColumnInformation> columns)
        {
            foreach (ColumnInformation column in columns)
            {
                if (!column.InternalName.EndsWith("_date", StringComparison.Ordinal))
                    continue;
                foreach (Dictionary<string, string> row in Rows)
                {
                    if (row.TryGetValue(column.FormattedName, out string text) &&
                        DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                        row[column.FormattedName] = date.ToShortDateString();
                }
            }
        }
    }
}
