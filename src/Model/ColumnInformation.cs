using System;
using System.Collections.Generic;

namespace CyleNia.ZenbeLio.Model
{
    /// <summary>How closely a field name matched a column.</summary>
    public enum ProximityStatus
    {
        None,
        /// <summary>The name is only part of a column's formatted name.</summary>
        PartialMatch,
        /// <summary>The name is a column's internal or formatted name (any case).</summary>
        ExactMatch,
    }

    /// <summary>The column that a field name found, and how closely; Column is null for None.</summary>
    public class ColumnSearchResult
    {
        public ColumnInformation Column { get; set; }
        public ProximityStatus Match { get; set; }
    }

    /// <summary>
    /// One column of the company reference data: the server's internal name and the name shown
    /// to the user.
    /// </summary>
    public class ColumnInformation
    {
        public ColumnInformation(string internalName, string formattedName)
        {
            InternalName = internalName;
            FormattedName = formattedName;
        }

        public string InternalName { get; }
        public string FormattedName { get; }

        public static readonly ColumnInformation SYMBOL = new ColumnInformation("symbol", "Symbol");
        /// <summary>The column that a DictionaryWithHeader fills from each row's symbol.</summary>
        public static readonly ColumnInformation FORMATTED_NAME = new ColumnInformation("formatted_name", "Formatted Name");

        /// <summary>The catalogue of columns. Internal names ending in "_date" hold dates.</summary>
        public static IList<ColumnInformation> GetAll()
        {
            return new List<ColumnInformation>
            {
                SYMBOL,
                FORMATTED_NAME,
                new ColumnInformation("company_name", "Company Name"),
                new ColumnInformation("exchange", "Exchange"),
                new ColumnInformation("country", "Country"),
                new ColumnInformation("shares_outstanding", "Shares Outstanding"),
                new ColumnInformation("market_cap", "Market Cap"),
                new ColumnInformation("ex_dividend_date", "Ex-Dividend Date"),
            };
        }

        /// <summary>
        /// The first column whose internal or formatted name is the field name (any case), else
        /// the first whose formatted name contains it, else None.
        /// </summary>
        public static ColumnSearchResult FindFirstMatchOf(string fieldName, IList<ColumnInformation> columns)
        {
            if (!string.IsNullOrEmpty(fieldName))
            {
                foreach (ColumnInformation column in columns)
                {
                    if (string.Equals(column.InternalName, fieldName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(column.FormattedName, fieldName, StringComparison.OrdinalIgnoreCase))
                        return new ColumnSearchResult { Column = column, Match = ProximityStatus.ExactMatch };
                }
                foreach (ColumnInformation column in columns)
                {
                    if (column.FormattedName.IndexOf(fieldName, StringComparison.OrdinalIgnoreCase) >= 0)
                        return new ColumnSearchResult { Column = column, Match = ProximityStatus.PartialMatch };
                }
            }
            return new ColumnSearchResult { Match = ProximityStatus.None };
        }

        /// <summary>The column with exactly this internal name, or null.</summary>
        public static ColumnInformation FindByExactColumn(string columnName, IList<ColumnInformation> columns)
        {
            foreach (ColumnInformation column in columns)
            {
                if (column.InternalName == columnName)
                    return column;
            }
            return null;
        }
    }
}
