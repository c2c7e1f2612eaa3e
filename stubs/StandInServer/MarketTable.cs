// Part of the stand-in for the service's server (see StandInServer.cs): its market-data table (market.csv).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace StandIn
{
    /// <summary>One symbol of the stand-in's market table.</summary>
    public class MarketRow
    {
        public string Symbol;
        public string Exchange;
        public string Name;
        public double Price;
        public double PrevClose;
        public long Volume;
        public string Country;
        public string Website;

        public double Change
        {
            get { return Math.Round(Price - PrevClose, 2); }
        }

        public double ChangePercent
        {
            get { return Math.Round(100.0 * (Price - PrevClose) / PrevClose, 2); }
        }

        /// <summary>
        /// A column by its code in any case (D_Symbol, D_Name, D_Exch, Price, Vol, FCD, FCP ...), as
        /// text; null for a code the table doesn't have.
        /// </summary>
        public string Get(string code)
        {
            switch ((code ?? "").ToUpperInvariant())
            {
                case "D_SYMBOL": case "SYMBOL": return Symbol;
                case "D_NAME": case "NAME": return Name;
                case "D_EXCH": case "EXCHANGE": return Exchange;
                case "PRICE": case "LAST": return Text(Price);
                case "PREVCLOSE": case "CLOSE": return Text(PrevClose);
                case "VOL": case "VOLUME": return Volume.ToString(CultureInfo.InvariantCulture);
                case "FCD": case "CHANGE": return Text(Change);
                case "FCP": case "CHANGEPERCENT": return Text(ChangePercent);
                case "COUNTRY": return Country;
                case "WEBSITE": return Website;
                default: return null;
            }
        }

        public static string Text(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The small market-data table that ships with the stand-in (market.csv).</summary>
    public class MarketTable
    {
        public readonly List<MarketRow> Rows = new List<MarketRow>();

        public static MarketTable Load(string path)
        {
            var table = new MarketTable();
            foreach (string line in File.ReadAllLines(path).Skip(1).Where(line => line.Trim() != ""))
            {
                string[] f = line.Split(',');
                table.Rows.Add(new MarketRow
                {
                    Symbol = f[0], Exchange = f[1], Name = f[2],
                    Price = double.Parse(f[3], CultureInfo.InvariantCulture),
                    PrevClose = double.Parse(f[4], CultureInfo.InvariantCulture),
                    Volume = long.Parse(f[5], CultureInfo.InvariantCulture),
                    Country = f[6], Website = f[7]
                });
            }
            return table;
        }

        /// <summary>The row of the symbol (any case, spaces trimmed), or null.</summary>
        public MarketRow Find(string symbol)
        {
            symbol = (symbol ?? "").Trim().ToUpperInvariant();
            return Rows.FirstOrDefault(row => row.Symbol == symbol);
        }
    }
}
