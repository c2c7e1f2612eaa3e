// Part of the stand-in for the service's server (see StandInServer.cs): its catalogue of alerts, filters and exchanges.
using System.Collections.Generic;

namespace StandIn
{
    public class CatalogueAlert
    {
        public string Code;
        /// <summary>"+" bullish, "-" bearish, "" neutral.</summary>
        public string Direction;
        public string Description;
        public string QualityName;
        public string QualityFormat;
        /// <summary>The code of the alert that mirrors this one.</summary>
        public string Flip;
        public string Keywords;
        /// <summary>The folder of the config window's strategies and the search category.</summary>
        public string Category;
    }

    public class CatalogueFilter
    {
        /// <summary>The market table column that the filter reads (MinX / MaxX filter X).</summary>
        public string Code;
        public string Description;
        public string Units;
        /// <summary>The code of the filter that mirrors this one.</summary>
        public string Flip;
        /// <summary>How values move to the partner: "-" negated, "%" around 100, "." 1 - x, "/" 1 / x, "+" as they are.</summary>
        public string FlipType;
        public string Keywords;
        /// <summary>The folder of the config window's strategies and the search category.</summary>
        public string Category;
    }

    /// <summary>A column that can be shown but not filtered on.</summary>
    public class CatalogueField
    {
        /// <summary>The market table column.</summary>
        public string Code;
        public string Description;
    }

    /// <summary>
    /// The stand-in's small catalogue of alerts, filters and exchanges over the market table's
    /// columns, for the config window, general info and the alert feeds.
    /// </summary>
    public static class Catalogue
    {
        public static readonly List<CatalogueAlert> Alerts = new List<CatalogueAlert>
        {
            new CatalogueAlert { Code = "NHP", Direction = "+", Description = "New high", QualityName = "Days", QualityFormat = "0", Flip = "NLP", Keywords = "high price", Category = "Highs and lows" },
            new CatalogueAlert { Code = "NLP", Direction = "-", Description = "New low", QualityName = "Days", QualityFormat = "0", Flip = "NHP", Keywords = "low price", Category = "Highs and lows" },
            new CatalogueAlert { Code = "GUP", Direction = "+", Description = "Gap up", QualityName = "Gap ($)", QualityFormat = "2", Flip = "GDN", Keywords = "gap open", Category = "Gaps" },
            new CatalogueAlert { Code = "GDN", Direction = "-", Description = "Gap down", QualityName = "Gap ($)", QualityFormat = "2", Flip = "GUP", Keywords = "gap open", Category = "Gaps" },
            new CatalogueAlert { Code = "HV", Direction = "", Description = "High volume", QualityName = "Ratio", QualityFormat = "1", Flip = null, Keywords = "volume", Category = "Volume" },
        };

        public static readonly List<CatalogueFilter> Filters = new List<CatalogueFilter>
        {
            new CatalogueFilter { Code = "Price", Description = "Price", Units = "$", Flip = null, Keywords = "price", Category = "Price" },
            new CatalogueFilter { Code = "FCD", Description = "Change from the close", Units = "$", Flip = "FCD", FlipType = "-", Keywords = "change price", Category = "Price" },
            new CatalogueFilter { Code = "FCP", Description = "Change from the close", Units = "%", Flip = "FCP", FlipType = "-", Keywords = "change percent", Category = "Price" },
            new CatalogueFilter { Code = "Vol", Description = "Volume today", Units = "Shares", Flip = null, Keywords = "volume", Category = "Volume" },
        };

        public static readonly List<CatalogueField> DisplayOnlyFields = new List<CatalogueField>
        {
            new CatalogueField { Code = "D_Name", Description = "Company name" },
            new CatalogueField { Code = "D_Exch", Description = "Exchange" },
        };

        /// <summary>Exchange codes as the market table names them, with their descriptions.</summary>
        public static readonly Dictionary<string, string> Exchanges = new Dictionary<string, string>
        {
            { "NASDAQ", "Nasdaq" },
            { "NYSE", "New York Stock Exchange" },
            { "ARCA", "NYSE Arca" },
            { "TSX", "Toronto Stock Exchange" },
        };
    }
}
