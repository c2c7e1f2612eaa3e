/*
 * Checks value encodings without any server: XmlSerializer round trips through freshly parsed XML,
 * ColumnInfo choosing culture-specific attributes, and TransformationDataNode parsing time and
 * number text. This class is outside the "Server" collection and uses no fixture. The culture test
 * changes the thread's UI culture and restores it in finally so other tests keep theirs.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using Xunit;

namespace ZenbeLio.Tests
{
    /// <summary>The encodings that every job rests on: saved values, column XML, server text.</summary>
    public class FormatTests
    {
        /// <summary>
        /// Reparsing OuterXml into a new document makes decoding work from the text alone, not from
        /// the nodes Encode built.
        /// </summary>
        private static object RoundTrip(object value)
        {
            var document = new XmlDocument();
            var body = document.CreateElement("VALUE");
            document.AppendChild(body);
            XmlSerializer.Encode(value, body);
            return XmlSerializer.Decode((XmlElement)new XmlDocument { InnerXml = document.OuterXml }.DocumentElement);
        }

        [Fact]
        public void XmlSerializerRoundTripsEachValueType()
        {
            // Assert.Equal on boxed values also compares types, so 42 must come back as an int and
            // 12345678901 as a long.
            Assert.Equal(12345678901L, RoundTrip(12345678901L));
            Assert.Equal(42, RoundTrip(42));
            Assert.Equal(-0.125, RoundTrip(-0.125));
            Assert.Equal("a \"quoted\" <text>", RoundTrip("a \"quoted\" <text>"));
            // Colors are compared by their ARGB value.
            Assert.Equal(Color.CornflowerBlue.ToArgb(), ((Color)RoundTrip(Color.CornflowerBlue)).ToArgb());
            Assert.Null(RoundTrip(null));
            var list = (DataNode.StaticList)RoundTrip(new DataNode.StaticList(new object[] { 1L, "x", 2.5 }));
            Assert.Equal(new object[] { 1L, "x", 2.5 }, list.GetItems());
            var factory = TransformationDataNode.GetFactory(TransformationDataNode.StringToDouble, ConstantDataNode.GetFactory("1.5"));
            // A factory must come back equal to the original, so factories compare by value.
            Assert.Equal(factory, RoundTrip(factory));
            // A value of a type the serializer does not handle raises ArgumentException.
            Assert.Throws<ArgumentException>(() => RoundTrip(new object()));
        }

        [Fact]
        public void ColumnInfoReadsDefaultsAndFallsBackFromCulture()
        {
            var column = new XmlDocument { InnerXml = "<c_Price CODE=\"Price\" DESCRIPTION=\"Price\" DESCRIPTION_de=\"Preis\" FORMAT=\"2\" UNITS=\"$\"/>" }.DocumentElement;
            var saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // Under de-DE, DESCRIPTION_de is chosen; UNITS has no German form, so "$" comes
                // back unchanged.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                var german = new ColumnInfo(column, "TEST_FORM");
                Assert.Equal("Preis", german.Description);
                Assert.Equal("$", german.Units);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                // fr-FR has no DESCRIPTION_fr attribute, so the plain DESCRIPTION is used.
                Assert.Equal("Price", new ColumnInfo(column, "TEST_FORM").Description);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = saved;
            }
        }

        [Fact]
        public void TransformationsParseGoodEmptyAndBadText()
        {
            // StringToTime agrees with ServerFormats.FromTimeT for the same count of seconds;
            // empty text, non-numeric text and a long that is not a string all give null.
            Assert.Equal(ServerFormats.FromTimeT(1700000000), TransformationDataNode.StringToTime("1700000000"));
            Assert.Equal(new DateTime(2023, 11, 14, 17, 13, 20), TransformationDataNode.StringToTime("1700000000"));
            Assert.Null(TransformationDataNode.StringToTime(""));
            Assert.Null(TransformationDataNode.StringToTime("soon"));
            Assert.Null(TransformationDataNode.StringToTime(17L));
            Assert.Equal(1234.5, TransformationDataNode.StringToDouble("1234.5"));
            Assert.Null(TransformationDataNode.StringToDouble(""));
            // Text with a decimal comma gives null rather than any number.
            Assert.Null(TransformationDataNode.StringToDouble("1,5"));
        }
    }
}
