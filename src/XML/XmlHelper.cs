using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;

namespace CyleNia.XML
{
    /// <summary>
    /// Reads and writes the XML that the server sends and that the library saves. Properties are
    /// attributes; numbers use the invariant culture. Every reader accepts a null node.
    /// </summary>
    public static class XmlHelper
    {
        public static readonly Color InvalidColor = Color.Empty;

        /// <summary>The message as a document, or null for a null body or text that is not XML.</summary>
        public static XmlDocument Get(byte[] body)
        {
            if (null == body)
                return null;
            try
            {
                var document = new XmlDocument();
                using (var stream = new System.IO.MemoryStream(body))
                    document.Load(stream);
                return document;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        /// <summary>The child elements of the node; none for a null node.</summary>
        public static IEnumerable<XmlElement> Enum(XmlNode node)
        {
            if (null == node)
                return new XmlElement[0];
            return node.ChildNodes.OfType<XmlElement>().ToList();
        }

        /// <summary>The n-th child element. A document's 0 is its root element.</summary>
        public static XmlElement Node(XmlNode node, int index = 0)
        {
            return Enum(node).Skip(index).FirstOrDefault();
        }

        /// <summary>The first child element with this name.</summary>
        public static XmlElement Node(XmlNode node, string name)
        {
            return Enum(node).FirstOrDefault(child => child.Name == name);
        }

        /// <summary>The first node of the list, or null for an empty list.</summary>
        public static XmlNode Select(List<XmlNode> nodes)
        {
            return nodes?.FirstOrDefault(node => null != node);
        }

        public static XmlElement NewNode(XmlNode parent, string name)
        {
            var document = parent as XmlDocument ?? parent.OwnerDocument;
            var result = document.CreateElement(name);
            parent.AppendChild(result);
            return result;
        }

        public static string SafeName(XmlNode node, string defaultValue)
        {
            return null == node ? defaultValue : node.Name;
        }

        public static string Text(XmlNode node, string defaultValue = "")
        {
            return null == node ? defaultValue : node.InnerText;
        }

        /// <summary>The attribute's text, or null when the node or the attribute is missing.</summary>
        public static string Property(XmlNode node, string name)
        {
            return node?.Attributes?[name]?.Value;
        }

        public static string Property(XmlNode node, string name, string defaultValue)
        {
            return Property(node, name) ?? defaultValue;
        }

        public static int Property(XmlNode node, string name, int defaultValue)
        {
            return PropertyInt32(node, name) ?? defaultValue;
        }

        public static double Property(XmlNode node, string name, double defaultValue)
        {
            return PropertyDouble(node, name) ?? defaultValue;
        }

        public static bool Property(XmlNode node, string name, bool defaultValue)
        {
            string value = Property(node, name);
            if (null == value)
                return defaultValue;
            value = value.Trim();
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public static Color Property(XmlNode node, string name, Color defaultValue)
        {
            return PropertyColor(node, name) ?? defaultValue;
        }

        /// <summary>The attribute for the current UI language (NAME_de), else the plain one.</summary>
        public static string PropertyForCulture(XmlNode node, string name, string defaultValue)
        {
            string language = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            return Property(node, name + "_" + language) ?? Property(node, name, defaultValue);
        }

        public static long? PropertyInt(XmlNode node, string name)
        {
            return long.TryParse(Property(node, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : (long?)null;
        }

        public static int? PropertyInt32(XmlNode node, string name)
        {
            return int.TryParse(Property(node, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : (int?)null;
        }

        public static double? PropertyDouble(XmlNode node, string name)
        {
            return double.TryParse(Property(node, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : (double?)null;
        }

        /// <summary>Colors are stored as their ARGB value.</summary>
        public static Color? PropertyColor(XmlNode node, string name)
        {
            return int.TryParse(Property(node, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int argb) ? Color.FromArgb(argb) : (Color?)null;
        }

        public static T PropertyEnum<T>(XmlNode node, string name, T defaultValue) where T : struct
        {
            return System.Enum.TryParse(Property(node, name), out T value) ? value : defaultValue;
        }

        public static void SetProperty(XmlNode node, string name, string value)
        {
            if (null == value)
                ((XmlElement)node).RemoveAttribute(name);
            else
                ((XmlElement)node).SetAttribute(name, value);
        }

        public static void SetProperty(XmlNode node, string name, int value)
        {
            SetProperty(node, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void SetProperty(XmlNode node, string name, long value)
        {
            SetProperty(node, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void SetProperty(XmlNode node, string name, double value)
        {
            SetProperty(node, name, value.ToString("R", CultureInfo.InvariantCulture));
        }

        public static void SetProperty(XmlNode node, string name, bool value)
        {
            SetProperty(node, name, value ? "1" : "0");
        }

        public static void SetProperty(XmlNode node, string name, Color value)
        {
            SetProperty(node, name, value.ToArgb());
        }

        public static void SetProperty<T>(XmlNode node, string name, T? value) where T : struct
        {
            SetProperty(node, name, value.HasValue ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) : null);
        }

        public static void SetProperty<T>(XmlNode node, string name, T value) where T : struct, System.Enum
        {
            SetProperty(node, name, value.ToString());
        }
    }

    /// <summary>
    /// The extension forms of XmlHelper's readers (settings.Node("X"), item.Property("X", "")).
    /// They live apart from XmlHelper so that files importing XmlHelper with "using static" keep
    /// calling the plain forms.
    /// </summary>
    public static class XmlHelperExtensions
    {
        public static XmlElement Node(this XmlNode node, string name) => XmlHelper.Node(node, name);
        public static string Property(this XmlNode node, string name, string defaultValue) => XmlHelper.Property(node, name, defaultValue);
        public static int Property(this XmlNode node, string name, int defaultValue) => XmlHelper.Property(node, name, defaultValue);
        public static bool Property(this XmlNode node, string name, bool defaultValue) => XmlHelper.Property(node, name, defaultValue);
    }
}
