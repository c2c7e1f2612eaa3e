/*
 * Models configuration items (a top-list strategy, symbol lists, alerts, filters, display-only
 * fields and exchanges) that are built either directly in code or from XML nodes through the
 * XmlHelper Property helpers. TopListStrategy extends PrepairedStrategy: it reads its settings
 * from a CONFIG child node and writes them back out as query-string fragments, using a Filter's
 * MinCode or MaxCode for the sort key. SymbolList, Alert, Filter and Exchange compare and hash by
 * InternalCode alone, so instances loaded at different times still match. Filter and
 * DisplayOnlyField share the IDisplayColumn shape of InternalCode plus Description.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.XML;
using static CyleNia.XML.XmlHelper;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// Adds sorting, row count and a live-or-historical choice to the settings inherited from
    /// PrepairedStrategy.
    /// </summary>
    public class TopListStrategy : PrepairedStrategy
    {
        /// <summary>
        /// Picks which sort code is serialized: MaxCode when true, MinCode when false.
        /// </summary>
        public bool BiggestOnTop = true;
        public Filter SortBy;
        public bool History;
        /// <summary>
        /// Defaults to 100, the same fallback the XML constructor passes for COUNT.
        /// </summary>
        public int MaxRecords = 100;
        public bool OutsideMarketHours;
        public DateTime Time;

        public TopListStrategy()
        {
        }

        /// <summary>
        /// When from is a plain PrepairedStrategy, only the base state is copied and the fields
        /// here keep their initializer defaults, so BiggestOnTop stays true and MaxRecords stays
        /// 100.
        /// </summary>
        public TopListStrategy(PrepairedStrategy from)
            : base(from)
        {
            var tls = from as TopListStrategy;
            if (tls != null)
            {
                SortBy = tls.SortBy;
                BiggestOnTop = tls.BiggestOnTop;
                History = tls.History;
                Time = tls.Time;
                OutsideMarketHours = tls.OutsideMarketHours;
                MaxRecords = tls.MaxRecords;
            }
        }

        internal TopListStrategy(XmlNode xmlNode, ConfigurationWindowManager configurationWindowManager)
            : base(xmlNode, configurationWindowManager)
        {
            var xmlConfigNode = Node(xmlNode, "CONFIG");
            // FindFilter sets both SortBy and BiggestOnTop through out parameters, replacing the
            // initializer default of BiggestOnTop.
            configurationWindowManager.FindFilter(Property(xmlConfigNode, "SORT", ""), out SortBy, out BiggestOnTop);
            // HISTORY is a time_t value, and 0 (the fallback) or any negative value means live
            // data.
            var time = Property(xmlConfigNode, "HISTORY", 0);
            DateTime? histTime = null;
            if (time > 0)
                histTime = ServerFormats.FromTimeT(time);
            MaxRecords = Property(xmlConfigNode, "COUNT", 100);

            // Historical mode takes precedence, so OUTSIDE_MARKET_HOURS is read only for live
            // lists, matching the either-or branch in MakeConfigString.
            History = histTime != null;
            if (History)
                Time = histTime.Value;
            else
                OutsideMarketHours = Property(xmlConfigNode, "OUTSIDE_MARKET_HOURS", "") == "1";
        }

        /// <summary>
        /// Example: SortBy code "Price" with BiggestOnTop true, no history and OutsideMarketHours
        /// false appends "&amp;sort=MaxPrice", then "&amp;count=" with the formatted MaxRecords,
        /// and then the base class fragments.
        /// </summary>
        protected override void MakeConfigString(StringBuilder result)
        {
            // A null SortBy leaves out the sort parameter entirely.
            if (null != SortBy)
            {
                result.Append("&sort=");
                result.Append(BiggestOnTop ? SortBy.MaxCode : SortBy.MinCode);
            }

            if (History)
            {
                result.Append("&hist=1&exact_time=");
                result.Append(ServerFormats.ToTimeT(Time));
            }
            else if (OutsideMarketHours) result.Append("&omh=1");
            result.Append("&count=" + ServerFormats.ToString(MaxRecords));
            base.MakeConfigString(result);
        }
    }

    public class SymbolList
    {
        public readonly string InternalCode;
        public readonly string Description;

        /// <summary>
        /// Builds the code from owner and list id, e.g. name "Tech", listId 7 and the default owner
        /// 0 give "SL_0_7".
        /// </summary>
        public SymbolList(string name, int listId, int owner = 0)
        {
            InternalCode = "SL_" + owner + "_" + listId;
            Description = name;
        }

        internal SymbolList(XmlNode node)
        {
            // Lists loaded from XML take their code from the element's own name.
            InternalCode = node.LocalName;
            Description = Property(node, "NAME", "");
        }

        /// <summary>
        /// Description may encode a folder path, e.g. "Stocks | Tech" means list "Tech" in folder
        /// "Stocks".
        /// </summary>
        const char PATH_DELIMITER = '|';
        public string ListName
        {
            get
            {
                // The last segment, trimmed, is the list name, and a description with no delimiter
                // yields the whole trimmed description.
                var tokens = Description.Split(PATH_DELIMITER);
                return tokens[tokens.Length - 1].Trim();
            }
        }

        public List<string> FolderPath
        {
            get
            {
                var tokens = Description.Split(PATH_DELIMITER);
                var path = new List<string>();
                // Every segment except the last becomes a folder, so a description with no
                // delimiter gives an empty path.
                for (var i = 0; i < tokens.Length - 1; i++)
                    path.Add(tokens[i].Trim());
                return path;
            }
        }

        /// <summary>
        /// Equality looks only at InternalCode, so a renamed list still equals its earlier
        /// instance, and GetHashCode agrees with this.
        /// </summary>
        public bool Equals(SymbolList other)
        {
            if (other == null)
                return false;

            return InternalCode == other.InternalCode;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SymbolList);
        }

        public static bool operator ==(SymbolList a, SymbolList b)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(a, b))
                return true;

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
                return false;

            return a.Equals(b);
        }

        public static bool operator !=(SymbolList a, SymbolList b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            return InternalCode.GetHashCode();
        }

        public override string ToString()
        {
            return InternalCode + ":  '" + Description + "'";
        }
    }

    /// <summary>
    /// FilterDescription is null whenever the alert has no filter, and HasFilter relies on that.
    /// </summary>
    public class Alert
    {
        public readonly string InternalCode;
        public readonly string Description;
        public readonly string FilterDescription;

        public bool HasFilter()
        {
            return FilterDescription != null;
        }

        internal Alert(string internalCode, string description, string filterDescription)
        {
            InternalCode = internalCode;
            Description = description;
            // Only an empty string is turned into null here, and a null argument simply stays
            // null.
            if (filterDescription != "")
                FilterDescription = filterDescription;
        }

        internal Alert(XmlNode node)
        {
            InternalCode = node.LocalName;
            Description = Property(node, "DESCRIPTION", "");
            FilterDescription = Property(node, "QUALITY_NAME", "");
            // Normalizes the empty fallback to null so HasFilter works the same for both
            // constructors.
            if (FilterDescription == "") FilterDescription = null;
        }

        public bool Equals(Alert other)
        {
            if (other == null)
                return false;

            return InternalCode == other.InternalCode;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Alert);
        }

        public static bool operator ==(Alert a, Alert b)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(a, b))
                return true;

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
                return false;

            return a.Equals(b);
        }

        public static bool operator !=(Alert a, Alert b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            return InternalCode.GetHashCode();
        }

        /// <summary>
        /// Example output: "NH:  'New high' ('Price')" with a filter, or "NH:  'New high'" without
        /// one.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder(InternalCode);
            sb.Append(":  '");
            sb.Append(Description);
            if (HasFilter())
            {
                sb.Append("' ('");
                sb.Append(FilterDescription);
                sb.Append("')");
            }
            else sb.Append('\'');
            return sb.ToString();
        }
    }

    /// <summary>
    /// A filterable value whose minimum and maximum parameter codes come from its InternalCode.
    /// </summary>
    public class Filter : IDisplayColumn
    {
        public readonly string Units;
        public readonly string MinCode;
        public readonly string MaxCode;

        public string InternalCode { get; private set; }
        public string Description { get; private set; }

        public string LongDescription
        {
            // Empty or null Units gives just Description, otherwise e.g. "Volume (shares)".
            get { return Units == null || Units == "" ? Description : Description + " (" + Units + ")"; }
        }

        internal Filter(string internalCode, string description, string units)
        {
            Units = units;
            InternalCode = internalCode;
            Description = description;
            // For example, InternalCode "Vol" gives MinCode "MinVol" and MaxCode "MaxVol".
            MinCode = "Min" + InternalCode;
            MaxCode = "Max" + InternalCode;
        }

        internal Filter(XmlNode node)
        {
            // Unlike the other XML constructors, the code comes from the BASE property rather than
            // the element name.
            InternalCode = Property(node, "BASE", "");
            Description = Property(node, "DESCRIPTION", "");
            Units = Property(node, "UNITS", "");
            MinCode = "Min" + InternalCode;
            MaxCode = "Max" + InternalCode;
        }

        public bool Equals(Filter other)
        {
            if (other == null)
                return false;

            return InternalCode == other.InternalCode;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Filter);
        }

        public static bool operator ==(Filter a, Filter b)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(a, b))
                return true;

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
                return false;

            return a.Equals(b);
        }

        public static bool operator !=(Filter a, Filter b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            return InternalCode.GetHashCode();
        }

        public override string ToString()
        {
            var sb = new StringBuilder(InternalCode);
            sb.Append(":  '");
            sb.Append(Description);
            sb.Append("' ('");
            sb.Append(Units);
            sb.Append("')");
            return sb.ToString();
        }
    }

    /// <summary>
    /// A column that can only be shown, and it has no Equals override, so instances compare by
    /// reference.
    /// </summary>
    public class DisplayOnlyField : IDisplayColumn
    {
        public string InternalCode { get; private set; }

        public string Description { get; private set; }

        public DisplayOnlyField(string internalCode, string description)
        {
            InternalCode = internalCode;
            Description = description;
        }

        public DisplayOnlyField(XmlNode node)
        {
            InternalCode = Property(node, "BASE", "");
            // The description is read with PropertyForCulture, whereas Filter reads its
            // description with Property.
            Description = PropertyForCulture(node, "DESCRIPTION", "");
        }

        public override string ToString()
        {
            var sb = new StringBuilder(InternalCode);
            sb.Append(":  '");
            sb.Append(Description);
            sb.Append("'");
            return sb.ToString();
        }
    }

    public class Exchange
    {
        public readonly string InternalCode;
        public readonly string Description;
        public readonly bool Disabled;

        internal Exchange(string internalCode, string description, bool disabled)
        {
            InternalCode = internalCode;
            Description = description;
            Disabled = disabled;
        }

        internal Exchange(XmlNode node)
        {
            InternalCode = node.LocalName;
            Description = Property(node, "DESCRIPTION", "");
            // Disabled is true only when DISABLED is exactly "1".
            Disabled = Property(node, "DISABLED", "") == "1";
        }

        /// <summary>
        /// Disabled and Description play no part in equality, only InternalCode does.
        /// </summary>
        public bool Equals(Exchange other)
        {
            if (other == null)
                return false;

            return InternalCode == other.InternalCode;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Exchange);
        }

        public static bool operator ==(Exchange a, Exchange b)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(a, b))
                return true;

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
                return false;

            return a.Equals(b);
        }

        public static bool operator !=(Exchange a, Exchange b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            return InternalCode.GetHashCode();
        }

        public override string ToString()
        {
            var sb = new StringBuilder(InternalCode);
            sb.Append(":  '");
            sb.Append(Description);
            sb.Append('\'');
            // The suffix marks disabled exchanges, e.g. "X:  'Desc' DISABLED".
            if (Disabled)
                sb.Append(" DISABLED");
            return sb.ToString();
        }
    }
}
