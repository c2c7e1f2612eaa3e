using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;

namespace CyleNia.ZenbeLio
{
    public static class CommonAlertFields
    {
        public static string GetFilterWireName(string internalCode)
        {
            if (null == internalCode)
            {
                return null;
            }
            return "c_" + internalCode;
        }

        /// <summary>
        /// Each wire name is the internal code with "c_" in front. For example "Price" becomes
        /// "c_Price".
        /// </summary>
        private static readonly Object ALERT_TYPE = GetFilterWireName("D_Type");
        public static readonly Object PRICE = GetFilterWireName("Price");
        public static readonly String DESCRIPTION = GetFilterWireName("D_Desc");
        public static readonly String ALT_DESCRIPTION = "ALT_DESCRIPTION";
        public static readonly String SYMBOL_INTERNAL = "D_Symbol";
        public static readonly String SYMBOL = GetFilterWireName(SYMBOL_INTERNAL);
        public static readonly String EXCHANGE = GetFilterWireName("D_Exch");
        public static readonly String COMPANY_NAME = GetFilterWireName("D_Name");
        /// <summary>
        /// The first suffix in list order that appears after the start of the name cuts it off. For
        /// example "Foo Inc - Class A" becomes "Foo Inc".
        /// </summary>
        private static List<String> companyNameFilterList = new List<string>() { " - American Depositary Shares", " - American Depository Shares", " - Common shares", " - Class " };
        private static readonly String TIME = GetFilterWireName("D_Time");
        private static readonly String QUALITY = GetFilterWireName("D_Quality");
        public static readonly String HISTORICAL = "HISTORICAL";

        /// <summary>
        /// Tries the prefixed wire name first, then the plain upper case name.
        /// </summary>
        public static String GetAlertType(this RowData row, String ifNotFound = "")
        {
            String tmp;
            tmp = row.GetAsString(ALERT_TYPE);
            if (null != tmp)
                return tmp;
            tmp = row.GetAsString("TYPE");
            if (null != tmp)
                return tmp;
            return ifNotFound;
        }

        public static double GetPrice(this RowData row, double ifNotFound = 0)
        {
            return row.GetAsDouble(PRICE, ifNotFound);
        }

        /// <summary>
        /// The order matters: the prefixed name wins over any of the plain spellings.
        /// </summary>
        public static String GetSymbol(this RowData row, String ifNotFound = "")
        {
            String tmp;

            //When looking up any data value in a row, we should try all
            //of the reasonable combinations.  You can have upper or
            //lower case.  You can have GetFilterWireName(s) or just plain s.

            tmp = row.GetAsString(SYMBOL);
            if (null != tmp)
                return tmp;

            tmp = row.GetAsString("SYMBOL");
            if (null != tmp)
                return tmp;

            tmp = row.GetAsString("symbol");
            if (null != tmp)
                return tmp;

            tmp = row.GetAsString("Symbol");
            if (null != tmp)
                return tmp;

            return ifNotFound;
        }

        public static String GetExchange(this RowData row, String ifNotFound = "")
        {
            String tmp;

            tmp = row.GetAsString(EXCHANGE);
            if (null != tmp)
                return tmp;

            tmp = row.GetAsString("EXCHANGE");
            if (null != tmp)
                return tmp;

            return ifNotFound;
        }

        public static String GetCompanyName(this RowData row, String ifNotFound = "")
        {
            String tmp;

            // #bvp00013714 - Getting the correct company name for any stock
            string companyNameWithDescription = row.GetAsString(COMPANY_NAME, ifNotFound);
            // A null or empty name is returned as it is, which is ifNotFound when the field is
            // absent.
            if (!String.IsNullOrEmpty(companyNameWithDescription))
                foreach (string suffixFilter in companyNameFilterList)
                {
                    var suffixFilterPosition = companyNameWithDescription.IndexOf(suffixFilter);
                    // A match at position 0 is skipped, so a name made only of the suffix is not
                    // trimmed to empty.
                    if (suffixFilterPosition > 0)
                    {
                        tmp = companyNameWithDescription.Substring(0, suffixFilterPosition);
                        return tmp;
                    }
                }

            return companyNameWithDescription;
        }

        /// <summary>
        /// The time of the last data update.
        /// Note the trade date, which is the calendar date for the market session, is let.  It is not part
        /// of this call!
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public static DateTime? GetTime(this RowData row)
        {
            String tmp;
            tmp = row.GetAsString(TIME);
            if (null == tmp)
            {
                tmp = row.GetAsString("TIME");
            }
            // tmp may still be null here when neither TIME field is present.
            return ServerFormats.DecodeServerTime(tmp);
        }

        /// <summary>
        /// The time of the last data update.
        /// Note the trade date, which is the calendar date for the market session, is let.  It is not part
        /// of this call!
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public static DateTime GetTime(this RowData row, DateTime ifNotFound)
        {
            var tmp = row.GetTime();
            if (null != tmp)
            {
                return tmp.Value;
            }

            return ifNotFound;
        }

        /// <summary>
        /// The time of the last data update.
        /// Note this is a Unix time_t, seconds since January 1, 1970.
        /// Note the trade date, which is the calendar date for the market session, is let.  It is not part
        /// of this call!
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public static long GetTimeT(this RowData row)
        {
            return GetTime(row).ToTimeT();
        }

        public static String GetQualityString(this RowData row, String ifNotFound = "")
        {
            string tmp = row.GetAsString(QUALITY);
            if (null != tmp)
                return tmp;
            tmp = row.GetAsString("QUALITY");
            if (null != tmp)
                return tmp;
            return ifNotFound;
        }

        public static double? GetQuality(this RowData row)
        {
            // A missing quality field gives "", which goes to ServerFormats.TryParse.
            var s = GetQualityString(row);
            double d;
            bool didParse = ServerFormats.TryParse(s, out d);
            return didParse ? (double?)d : null;
        }

        public static double GetQuality(this RowData row, double ifNotFound)
        {
            var tmp = row.GetQuality();
            if (null != tmp)
                return tmp.Value;
            return ifNotFound;
        }
    }
}
