using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// A description of a data column ready to be displayed in the UI.
    /// This separates the XML parsing code from the UI rendering code.
    /// </summary>
    public class ColumnInfo : IDisplayColumn
    {
        /// <summary>
        /// The name of the column on the wire.
        /// </summary>
        public string WireName { get; set; }

        /// <summary>
        /// An alternative name for the column used in internal data lookup.
        /// </summary>
        public string InternalCode { get; set; }

        /// <summary>
        /// True if the XML marked this column with a text header.
        /// </summary>
        public bool TextHeader { get; set; }

        /// <summary>
        /// A human readable description.
        /// </summary>
        public string Description
        {
            get
            {
                // The empty string stands for "not looked up yet", so a blank DESCRIPTION in the
                // XML triggers the lookup again on every read. A DisplayName set from custom
                // settings takes precedence over the XML.
                if (_description == "")
                {
                    _description = FindField("DESCRIPTION");
                }
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        /// <summary>
        /// A description, a field in the header of the XmlNode.
        /// </summary>
        private string _description = "";

        /// <summary>
        /// The units for this column, something like %, sec., $, whatever.
        /// </summary>
        public string Units
        {
            get
            {
                // This is not cached, so every call searches the XML again. It returns "" when
                // there is no XML or no UNITS field.
                return FindField("UNITS");
            }
        }

        /// <summary>
        /// How do we format the value for display?
        /// 
        /// 0 - 9: a number with that many decimal places.
        /// p: a number, used in profit and loss columns.
        /// Anything else is not numeric.
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Return true if this data column is used for numeric data.
        /// </summary>
        public bool IsNumeric()
        {
            // A null or empty Format is treated as non-numeric. Multi-character codes such as "10"
            // are also non-numeric, so only 0 to 9 decimal places are possible.
            switch (this.Format)
            {
                case "0":
                case "1":
                case "2":
                case "3":
                case "4":
                case "5":
                case "6":
                case "7":
                case "8":
                case "9":
                case "p":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The graphics used to render this cell.
        /// Notice that this is different than the Format code.  Multiple graphics could use the same format.
        /// </summary>
        public string Graphics { get; set; }

        /// <summary>
        /// The ideal width of this column if we have room.
        /// </summary>
        public int PreferredWidth { get; set; }

        /// <summary>
        /// True means the cell may wrap its content.
        /// </summary>
        public bool WrapMode { get; set; }

        /// <summary>
        /// A hint about how the column should be sized, if the XML supplied one.
        /// </summary>
        public string SizeHint { get; set; }

        /// <summary>
        /// True (default) means this data column will be displayed by default; false means it's hidden.
        /// </summary>
        public bool DefaultVisible { get { return _defaultVisible; } set { _defaultVisible = value; } }
        private bool _defaultVisible = true;

        public Func<string, Color> CustomBackgroundColor { get; set; }

        public GradientInfo GradientInfo { get; set; }
        public double? MinForColor { get; set; }
        public double? MidForColor { get; set; }
        public double? MaxForColor { get; set; }

        /// <summary>
        ///  If true, and if we have no data, use the "empty color" as the background.
        ///  Otherwise don't use the background color at all.
        /// </summary>
        public bool UseEmptyColor { get { return _useEmptyColor; } set { _useEmptyColor = value; } }
        private bool _useEmptyColor = true;

        /// <summary>
        /// True if this column receives real-time updates.  Default: false.
        /// </summary>
        public bool RealTimeUpdates { get { return _realTimeUpdates; } set { _realTimeUpdates = value; } }
        private bool _realTimeUpdates = false;

        public bool HideProfitDigits { get { return _hideProfitDigits; } set { _hideProfitDigits = value; } }
        private bool _hideProfitDigits = false;

        public int MinimumWidth { get; set; }

        public bool FillMode { get; set; }

        public int MaximumWidth { get; set; }

        /// <summary>
        /// The XML for a single column.
        /// </summary>
        private XmlNode _xml;

        /// <summary>
        /// Look up a single field in the XmlNode associated with this data column.
        /// </summary>
        /// <param name="xmlName">
        /// The name of a field in the XmlNode.
        /// </param>
        /// <returns>
        /// The proper value for this field, or the empty string if there is none.
        /// </returns>
        private string FindField(string xmlName)
        {
            // This yields "" when _xml is null, which is the case for objects built with the
            // parameterless constructor.
            return XmlHelper.PropertyForCulture(_xml, xmlName, "");
        }

        /// <summary>
        /// Parameter-less constructor.
        /// </summary>
        public ColumnInfo()
        { }

        /// <summary>
        /// Create the object.  Populate all public fields.
        /// Convert from the XML to the labels that we really use.
        /// </summary>
        /// <param name="columnXml">
        /// The original source.
        /// </param>
        /// <param name="formType">
        /// Used to look up custom settings for this column.
        /// </param>
        public ColumnInfo(List<XmlNode> columnXml, string formType) : this(XmlHelper.Select(columnXml), formType)
        { }

        /// <summary>
        /// Create the object.  Populate all public fields.
        /// Convert from the XML to the labels that we really use.
        /// </summary>
        /// <param name="columnXml">
        /// The original source.
        /// </param>
        /// <param name="formType">
        /// Used to look up custom settings for this column.
        /// </param>
        public ColumnInfo(XmlNode columnXml, string formType)
        {
            this.WireName = XmlHelper.SafeName(columnXml, "");
            this.InternalCode = XmlHelper.Property(columnXml, "CODE", "");
            // Only the exact string "1" counts as true. Values like "true" or "yes" give false.
            this.TextHeader = XmlHelper.Property(columnXml, "TEXT_HEADER", "") == "1";
            this.Format = XmlHelper.Property(columnXml, "FORMAT", "");
            this.Graphics = XmlHelper.Property(columnXml, "GRAPHICS", "");
            this.DefaultVisible = XmlHelper.Property(columnXml, "DEFAULT_VISIBLE", true);
            this.RealTimeUpdates = XmlHelper.Property(columnXml, "REAL_TIME_UPDATES", false);
            // "-1" marks an absent SIZE_HINT, so a real hint of "-1" cannot be stored and SizeHint
            // stays null.
            string sizeHint = XmlHelper.Property(columnXml, "SIZE_HINT", "-1");
            if ("-1" != sizeHint)
            {
                this.SizeHint = sizeHint;
            }
            // PositiveInfinity marks a missing value here and in the next two lookups, so an
            // explicit infinite bound in the XML is treated as absent.
            double minForColor = XmlHelper.Property(columnXml, "MIN_FOR_COLOR", double.PositiveInfinity);
            if (double.PositiveInfinity != minForColor)
            {
                this.MinForColor = minForColor;
            }
            double midForColor = XmlHelper.Property(columnXml, "MID_FOR_COLOR", double.PositiveInfinity);
            if (double.PositiveInfinity != midForColor)
            {
                this.MidForColor = midForColor;
            }
            double maxForColor = XmlHelper.Property(columnXml, "MAX_FOR_COLOR", double.PositiveInfinity);
            if (double.PositiveInfinity != maxForColor)
            {
                this.MaxForColor = maxForColor;
            }

            // A gradient is built only when all three bounds are given. Values below min are red,
            // mid is black, and values above max are green, blended between. If two bounds are
            // equal, the later Add replaces the earlier color at that key.
            if (this.MinForColor.HasValue && this.MinForColor.Value != double.PositiveInfinity
                && this.MidForColor.HasValue && this.MidForColor.Value != double.PositiveInfinity
                && this.MaxForColor.HasValue && this.MaxForColor.Value != double.PositiveInfinity)
            {
                this.GradientInfo = new GradientInfo();
                this.GradientInfo.Add(this.MinForColor.Value, System.Drawing.Color.Red);
                this.GradientInfo.Add(this.MidForColor.Value, System.Drawing.Color.Black);
                this.GradientInfo.Add(this.MaxForColor.Value, System.Drawing.Color.Green);
            }

            // _xml has to be set before anything reads Description or Units, because those are
            // looked up lazily from this node.
            this._xml = columnXml;

            // The defaults depend on InternalCode, so they can only be computed after InternalCode
            // has been read.
            this.PreferredWidth = GetPreferredWidth();
            this.WrapMode = GetPreferredWrapMode();

            // MINIMUMWIDTH falls back to the preferred width computed from the code, so this has
            // to run after GetPreferredWidth.
            this.MinimumWidth = XmlHelper.Property(columnXml, "MINIMUMWIDTH", this.PreferredWidth);

            // Custom settings run last so that they override the XML and the built-in defaults.
            // Widths of zero or less and null strings keep the earlier values.
            var customSettings = GlobalDataSettings.GetDataGridColumnSetting(formType, this.InternalCode);
            if (customSettings != null)
            {
                if (customSettings.PreferredWidth > 0)
                    this.PreferredWidth = customSettings.PreferredWidth;

                if (customSettings.MinimumWidth > 0)
                    this.MinimumWidth = customSettings.MinimumWidth;

                if (customSettings.Format != null)
                    this.Format = customSettings.Format;

                if (customSettings.DisplayName != null)
                    this.Description = customSettings.DisplayName;

                // FillMode and MaximumWidth are copied without any check, so a setting of 0 or
                // false also overrides.
                this.FillMode = customSettings.FillMode;
                this.MaximumWidth = customSettings.MaximumWidth;
            }
        }

        /// <summary>
        /// Text-heavy columns get 175 pixels, and any unlisted code gets 40.
        /// </summary>
        private int GetPreferredWidth()
        {
            switch (this.InternalCode)
            {
                case "D_Desc": return 175;
                case "D_Sector": return 175;
                case "D_SubSector": return 175;
                case "D_IndGrp": return 175;
                case "D_Industry": return 175;
                case "D_SubIndustry": return 175;
                case "D_Name": return 175;
                case "D_Exch": return 105;
                case "D_Type": return 41;
                case "D_Time": return 80;
                case "D_Symbol": return 71;
                case "D_Quality": return 50;
                default: return 40;
            }
        }

        private bool GetPreferredWrapMode()
        {
            switch (this.InternalCode)
            {
                case "D_Desc": return true;
                case "D_Sector": return true;
                case "D_SubSector": return true;
                case "D_IndGrp": return true;
                case "D_Industry": return true;
                case "D_SubIndustry": return true;
                case "D_Name": return true;
                case "D_Exch": return true;
                case "Notes": return true;
                case "CompanyName": return true;
                case "D_Type": return false;
                case "D_Time": return false;
                case "D_Symbol": return false;
                case "D_Quality": return false;
                default: return false;
            }
        }

        /// <summary>
        /// Append a debug friendly description to result.
        /// </summary>
        /// <param name="result">
        /// Where do we want the message to go?  May not be null.  
        /// </param>
        public void DebugString(StringBuilder result)
        {
            result.Append("Column(WireName=\"");
            result.Append(this.WireName);
            result.Append("\", InternalCode=\"");
            result.Append(this.InternalCode);
            result.Append("\", Description=\"");
            result.Append(this.Description);
            result.Append("\", Units=\"");
            result.Append(this.Units);
            result.Append("\", Format=\"");
            result.Append(this.Format);
            result.Append("\")");
        }

        /// <summary>
        /// Debug friendly version of this object.
        /// </summary>
        /// <returns>
        /// Debug friendly version of this object.
        /// </returns>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            DebugString(stringBuilder);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Turn this ColumnInfo into something the user can read.
        /// If the "units" key was defined, we will use that to create a nice, human readable string.
        /// Otherwise, we'll return the value from "description"
        /// </summary>
        public string LongDescription()
        {
            if ("" == Units)
            {
                return Description;
            }
            else
            {
                return Description + " (" + Units + ")";
            }
        }

        public static bool Equal(IList<ColumnInfo> a, IList<ColumnInfo> b)
        {
            if (a == b)
            {
                return true;
            }
            if ((null == a) || (null == b))
            {
                return false;
            }
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                // This uses the overloaded ==, so lists match when their elements are equal in
                // value, not only when they are the same instances.
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        #region Equality checks
        public bool Equals(ColumnInfo other)
        {
            if ((object)other == null) return false;
            // This compares only identity and display fields. Widths, visibility, gradient and
            // colors are ignored. It reads Description and Units, which may perform XML lookups.
            return this.WireName == other.WireName
                && this.InternalCode == other.InternalCode
                && this.Description == other.Description
                && this.Format == other.Format
                && this.Graphics == other.Graphics
                && this.Units == other.Units;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as ColumnInfo);
        }

        public static bool operator ==(ColumnInfo a, ColumnInfo b)
        {
            if ((object)a == (object)b)
            {
                return true;
            }
            if ((object)a == null)
            {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(ColumnInfo a, ColumnInfo b)
        {
            return !(a == b);
        }

        /// <summary>
        /// The hash code is the hash code of the internal code.
        /// </summary>
        public override int GetHashCode()
        {
            // This is consistent with Equals because equal objects share the same InternalCode. It
            // throws if InternalCode is null, which it is on objects from the parameterless
            // constructor.
            return this.InternalCode.GetHashCode();
        }
        #endregion  
    }
}
