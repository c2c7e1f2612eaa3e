using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// This controls the color of an individual table cell.
    /// It has colors as a function of the value.
    /// It also has optional colors for below and above each point.
    /// </summary>
    public class GradientInfo
    {
        /// <summary>
        /// A color, possibly different at the point and possibly different if 
        /// the value is less (below) or greater (above) the point.
        /// </summary>
        public struct ColorForPoint
        {
            public Color Below;
            public Color At;
            public Color Above;
            public override bool Equals(object obj)
            {
                return obj is ColorForPoint && Equals((ColorForPoint)obj);
            }

            public bool Equals(ColorForPoint other)
            {
                return Below.ToArgb() == other.Below.ToArgb()
                    && At.ToArgb() == other.At.ToArgb()
                    && Above.ToArgb() == other.Above.ToArgb();
            }

            public override int GetHashCode()
            {
                // The shifts spread the three colors so that swapping Below and Above usually
                // changes the hash.
                return Below.ToArgb() ^ (At.ToArgb() << 3) ^ (Above.ToArgb() << 6);
            }
        }

        /// <summary>
        /// From value to colors, sorted by value.
        /// </summary>
        public SortedList<double, ColorForPoint> Map { get; set; }

        #region Name-values, for use in loading and saving
        /// <summary>
        /// XML value for a single value in the map.
        /// </summary>
        private const string VALUE = "VALUE";

        /// <summary>
        /// XML color for below the value (A single value in the map), only used when different from the mid.
        /// </summary>
        private const string BELOW = "BELOW";

        /// <summary>
        /// XML color for mid (A single value in the map.)
        /// </summary>
        private const string AT = "AT";

        /// <summary>
        /// XML color for above the value (A single value in the map), only used when different from the mid.
        /// </summary>
        private const string ABOVE = "ABOVE";
        #endregion

        /// <summary>
        /// Create an empty object.
        /// </summary>
        public GradientInfo()
        {
            // The map is sorted by value, which GetColor depends on for index 0 being the lowest
            // key and the last index being the highest.
            Map = new SortedList<double, ColorForPoint>();
        }

        /// <summary>
        /// A cut-off for the unweighted RMS brightness.
        /// </summary>
        private const int RMS_CUTOFF = 288;

        /// <summary>
        /// Weight applied to the green component in the adjusted brightness.
        /// </summary>
        private const double GREEN_ADJ = 1.2686567164179106;

        /// <summary>
        /// Weight applied to the red component in the adjusted brightness.
        /// </summary>
        private const double RED_ADJ = 1.1697247706422018;

        /// <summary>
        /// The default cut-off for the adjusted brightness.
        /// </summary>
        private const int RMSA_CUTOFF = 269;

        /// <summary>
        /// Add a single point to the map.  If the value already exists in the map, it
        /// will be replace.
        /// </summary>
        public void Add(double value, ColorForPoint colors)
        {
            // This replaces the existing entry because SortedList.Add throws on a duplicate key.
            if (Map.ContainsKey(value))
            {
                Map.Remove(value);
            }

            Map.Add(value, colors);
        }

        /// <summary>
        /// Add a single point to the map.  The color for a value below, at, or above will
        /// match.
        /// </summary>
        public void Add(double value, Color color)
        {
            ColorForPoint tmp;
            tmp.Above = color;
            tmp.At = color;
            tmp.Below = color;
            Add(value, tmp);
        }

        /// <summary>
        /// Add a single point to the map.  Set each color independently.
        /// </summary>
        public void Add(double value, Color Below, Color At, Color Above)
        {
            ColorForPoint tmp;
            tmp.Above = Above;
            tmp.At = At;
            tmp.Below = Below;
            Add(value, tmp);
        }

        public void Remove(double value)
        {
            Map.Remove(value);
        }

        /// <summary>
        /// Load the points from XML, as written by Save.
        /// </summary>
        public GradientInfo(XmlNode source) : this()
        {
            foreach (XmlElement aRow in XmlHelper.Enum(source))
            {
                double value = XmlHelper.Property(aRow, VALUE, double.NaN);
                // Rows with no VALUE, or with no valid AT color, are skipped silently. A missing
                // BELOW or ABOVE defaults to AT, which mirrors how Save omits them.
                if (false == double.IsNaN(value))
                {
                    Color at = XmlHelper.Property(aRow, AT, XmlHelper.InvalidColor);
                    if (at != XmlHelper.InvalidColor)
                    {
                        ColorForPoint tmp;
                        tmp.At = at;
                        tmp.Above = XmlHelper.Property(aRow, ABOVE, at);
                        tmp.Below = XmlHelper.Property(aRow, BELOW, at);
                        Add(value, tmp);
                    }
                }
            }
        }

        public void Save(XmlNode node)
        {
            foreach (KeyValuePair<double, ColorForPoint> kvp in Map)
            {
                XmlNode row = XmlHelper.NewNode(node, "ROW");
                XmlHelper.SetProperty(row, VALUE, kvp.Key);
                XmlHelper.SetProperty(row, AT, kvp.Value.At);
                // Below and Above are written only when they differ from At, which keeps the saved
                // XML small.
                if (kvp.Value.Below != kvp.Value.At)
                {
                    XmlHelper.SetProperty(row, BELOW, kvp.Value.Below);
                }
                if (kvp.Value.Above != kvp.Value.At)
                {
                    XmlHelper.SetProperty(row, ABOVE, kvp.Value.Above);
                }
            }
        }
        public void SaveAs(XmlNode parent, string name)
        {
            // Nothing is written for an empty gradient, so loading it back yields an empty
            // GradientInfo.
            if (!Empty())
            {
                Save(XmlHelper.NewNode(parent, name));
            }
        }
        /// <summary>
        /// Mix one color component.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="aWeight">
        /// 1.0 - a is 100% of the result.
        /// 0.0 - b is 100% of the result.
        /// 0.5 - both are mixed evenly in the result.
        /// </param>
        /// <returns></returns>
        private static byte Between(int a, int b, double aWeight)
        {
            // Masking keeps only one channel's byte after the caller's shift.
            a &= 0xff;
            b &= 0xff;
            // The cast truncates, so for example 255 * 0.5 + 0 * 0.5 = 127.5 gives 127.
            return (byte)(a * aWeight + b * (1.0 - aWeight));
        }

        /// <summary>
        /// A color between the first two parameters.
        /// </summary>
        /// <param name="a">
        /// The first color.
        /// </param>
        /// <param name="b">
        /// The second color.
        /// </param>
        /// <param name="aWeight">
        /// How much weight should we put on a vs. b.
        /// 1.0 - a is 100% of the result.
        /// 0.0 - b is 100% of the result.
        /// 0.5 - both colors are mixed evenly in the result.
        /// </param>
        /// <returns>
        /// A color between the first two parameters.
        /// </returns>
        private static Color Between(Color a, Color b, double aWeight)
        {
            int argbA = a.ToArgb();
            int argbB = b.ToArgb();
            // Alpha is not passed, so the result is always fully opaque.
            return Color.FromArgb(Between(argbA >> 16, argbB >> 16, aWeight),
                Between(argbA >> 8, argbB >> 8, aWeight),
                Between(argbA, argbB, aWeight));
        }

        public bool Empty()
        {
            return 0 == Map.Count;
        }

        /// <summary>
        /// Given a number, return a color.
        /// </summary>
        /// <param name="value">
        /// The number to color.
        /// </param>
        /// <returns>
        /// A color which matches the rules we were given.
        /// </returns>
        public Color GetColor(double value)
        {
            if (Empty())
            {
                // Callers must check Empty() first.
                throw new ArgumentException("No color data.");
            }
            // Below the lowest point the result is that point's Below color. Above the highest
            // point it is the last point's Above color.
            if (value < Map.Keys[0])
            {
                return Map.Values[0].Below;
            }
            int indexOfValue = Map.IndexOfKey(value);
            if (-1 < indexOfValue)
            {
                return Map.Values[indexOfValue].At;
            }
            bool first = true;
            KeyValuePair<double, ColorForPoint> lowerPair = new KeyValuePair<double, ColorForPoint>();
            foreach (KeyValuePair<double, ColorForPoint> point in Map)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    if (value < point.Key)
                    {
                        // The weight is the fraction of the gap remaining up to the upper key. For
                        // points 0 and 10 and a value of 2.5, the weight is 0.75, so the result is
                        // 75% of the lower point's Above color.
                        return Between(lowerPair.Value.Above, point.Value.Below, (point.Key - value) / (point.Key - lowerPair.Key));
                    }
                }
                lowerPair = point;
            }
            return Map.Values[Map.Count - 1].Above;
        }

        /// <summary>
        /// Follows Wikipedia here: https://en.wikipedia.org/wiki/Root_mean_square
        /// This just looks at the distance from black.
        /// </summary>
        /// <param name="color">
        /// Some color.
        /// </param>
        /// <returns>
        /// A rough measurement of the color's brightness.
        /// </returns>
        private static double RMSBrightness(Color color)
        {
            int value = color.ToArgb();
            int red = (value >> 16) & 0xff;
            int green = (value >> 8) & 0xff;
            int blue = (value >> 0) & 0xff;
            return Math.Sqrt(red * red + green * green + blue * blue);
        }

        /// <summary>
        /// Like RMSBrightness, but with extra weight on red and green.
        /// </summary>
        /// <param name="color">
        /// Some color.
        /// </param>
        /// <returns>
        /// A measurement of the color's brightness.
        /// </returns>
        private static double RMSABrightness(Color color)
        {
            int value = color.ToArgb();
            int red = (value >> 16) & 0xff;
            int green = (value >> 8) & 0xff;
            int blue = (value >> 0) & 0xff;
            // With these weights, pure red scores about 298 and pure green about 323, while pure
            // blue scores 255.
            return Math.Sqrt(red * red * RED_ADJ * RED_ADJ + green * green * GREEN_ADJ * GREEN_ADJ + blue * blue);
        }

        /// <summary>
        /// Return white or black to use as a contrasting text color for a string on a given color.
        /// </summary>
        /// <param name="value">
        /// Some color.
        /// </param>
        /// <returns>
        /// White or black depending on what should contrast well against value.
        /// </returns>
        public static Color AltColor(Color value)
        {
            // IsDark returns true for high brightness. That means a bright background gets black
            // text and a dim one gets white text.
            if (!IsDark(value))
            {
                return Color.White;
            }
            return Color.Black;
        }

        public static bool IsDark(Color color, int? cutoff = null)
        {
            if (cutoff == null)
            {
                cutoff = RMSA_CUTOFF;
            }
            // Only brightness strictly greater than the cutoff counts as true, so a color exactly
            // at the cutoff returns false.
            return RMSABrightness(color) > cutoff.Value;
        }

        /// <summary>
        /// To implement copy-on-write.
        /// </summary>
        /// <returns>
        /// A deep copy of this object.
        /// </returns>
        public GradientInfo DeepCopy()
        {
            GradientInfo ans = new GradientInfo();
            foreach (KeyValuePair<double, ColorForPoint> kvp in Map)
            {
                // ColorForPoint is a struct, so each copied entry is independent of the source.
                ans.Add(kvp.Key, kvp.Value);
            }
            return ans;
        }

        #region Equality checks
        public bool Equals(GradientInfo other)
        {
            if ((object)other == null) return false;
            if (this.Map.Count != other.Map.Count)
            {
                return false;
            }
            for (int i = 0; i < this.Map.Count; i++)
            {
                // Both maps are sorted, so comparing by index is the same as comparing by key.
                if (this.Map.Keys[i] != other.Map.Keys[i])
                {
                    return false;
                }
                if (!this.Map.Values[i].Equals(other.Map.Values[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as GradientInfo);
        }

        public static bool operator ==(GradientInfo a, GradientInfo b)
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

        public static bool operator !=(GradientInfo a, GradientInfo b)
        {
            return !(a == b);
        }

        /// <summary>
        /// The hash code for a GradientInfo happens to be the count, plus all of the points,
        /// times 11.
        /// </summary>
        /// <returns>
        /// Some 32 bit int.
        /// </returns>
        public override int GetHashCode()
        {
            // The order is fixed because the map is sorted, so equal gradients produce equal
            // hashes.
            int answer = Map.Count;
            foreach (KeyValuePair<double, ColorForPoint> kvp in Map)
            {
                answer += kvp.Key.GetHashCode();
                answer -= kvp.Value.GetHashCode();
                answer *= 11;
            }
            return answer;
        }
        #endregion
    }
}
