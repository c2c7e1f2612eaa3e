using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Drawing;
// Requires a reference to System.Web
using System.Web;

namespace CyleNia.ZenbeLio {
    /// <summary>
    /// Turns values into XML TYPE/VALUE elements and back. Decoders are looked up by the TYPE
    /// string, encoders by the exact run-time type.
    /// </summary>
    public static class XmlSerializer {
        /// <summary>
        /// This was meant mostly for debugging.  If it tries to do something under the hood that is useful, 
        /// then we are breaking the rule of completly specifing things in the XML format, so the format
        /// becomese more stable.
        /// </summary>
        public interface Self
        {
            void Encode(XmlElement body);
        }
        /// <summary>
        /// Set at the end of the static constructor; nothing reads it.
        /// </summary>
        private static bool _frozen = false;

        static readonly Dictionary<object, string> _knownObjectsByValue = new Dictionary<object, string>();

        static readonly Dictionary<string, object> _knownObjectsByName = new Dictionary<string, object>();

        /// <summary>
        /// Add the given object to our list of known Known Objects.
        /// AFTER this is used, you can not call this anything again.
        /// </summary>
        /// <param name="o"></param>
        /// <param name="name"></param>
        public static void AddKnownObject(object o, string name)
        {
            // Both maps are written with no lock and no duplicate check, so a later call with the
            // same object or name silently replaces the earlier entry.
            _knownObjectsByValue[o] = name;
            _knownObjectsByName[name] = o;
        } // AddKnownObject
        public static void AddKnownObject(TransformationDataNode.Transformation t, string name)
        {
            AddKnownObject((object)t, name);
        } // AddKnownObject

        /// <summary>
        /// For all of the public static values in this enum, add the KnownObject name.  Convert from FullClassName.Enum.Label to com#public#DotNetName#Enum#Label .  
        /// The name defaults to be something consistent in all languages, so we won't let you choose otherwise.
        /// 
        /// AFTER this is used, you can not call this anything again.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="prefix"></param>
        public static void AddEnum(System.Type type, string prefix = null)
        {
            if (null == prefix)
                prefix = type.FullName.Replace('+', '.') + '.';
            foreach (object o in type.GetEnumValues())
                AddKnownObject(o, prefix + o.ToString());
        } // AddEnum

        /// <summary>
        /// This maps source objects to encoders.
        /// AFTER RegisterDecoders(), you can not call this anything again.
        /// However, when you own the name and the decoder, you'll probably also want to own
        /// the encoder, so that should be an easy rule to follow.
        /// Only internal code and DataNodeFactories should be calling this.  Everyone else
        /// should be using RegisterDecoder with the self knowledge that turns into its own big function.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="encoder"></param>
        public static void RegisterEncoder(System.Type type, Action<object, XmlElement> encoder) {
            // Encode checks Self before this table, so an encoder for a Self type would never be
            // used.
            if (typeof(Self).IsAssignableFrom(type))
            {
                throw new ArgumentException("Always uses the Self interface and ignores this.");
            }
            // Adding the same type twice throws.
            _allEncoders.Add(type, encoder);
        }

        static readonly Dictionary<System.Type, Action<object, XmlElement>> _allEncoders = new Dictionary<System.Type, Action<object, XmlElement>>() {
            {typeof(long), EncodeInt}, 
            {typeof(int), EncodeInt32}, 
            {typeof(double), EncodeDouble}, 
            {typeof(System.Drawing.Color), EncodeColor}, 
            {typeof(string), EncodeString} 
        };

        /// <summary>
        /// Encode an object and all of the children below it, if any.
        /// Inverse of Decode().
        /// </summary>
        /// <param name="toEncode">Encode this object.  </param>
        /// <param name="body">Place the results in this XmlElement.</param>
        public static void Encode(object toEncode, XmlElement body) {
            // Null is written as its own type, so it round-trips without a VALUE.
            if (null == toEncode) {
                XML.XmlHelper.SetProperty(body, TYPE, NULL_TYPE);
                return;
            }
            string knownObjectName;
            // Known objects are checked first, so a registered value, such as an enum label, is
            // written by name even if its type has a Self or table encoder.
            if (_knownObjectsByValue.TryGetValue(toEncode, out knownObjectName))
            {
                XML.XmlHelper.SetProperty(body, TYPE, OBJECT_TYPE);
                XML.XmlHelper.SetProperty(body, VALUE, knownObjectName);
                return;
            }
            if (toEncode is Self)
            {
                ((Self)toEncode).Encode(body);
                return;
            }
            Action<object, XmlElement> toCall;
            // Exact type match only; a subclass of a registered type is not found.
            if (_allEncoders.TryGetValue(toEncode.GetType(), out toCall)) {
                toCall(toEncode, body);
                return;
            }
            throw new ArgumentException("Can't encode items of type " + toEncode?.GetType() + ", object=" + toEncode);
        } // encode

        private static void EncodeInt(object toEncode, XmlElement body) {
            // Long values are written under "int" and 32-bit ints under "int32", so a long
            // survives a round trip as a long.
            XML.XmlHelper.SetProperty(body, VALUE, (long)toEncode);
            XML.XmlHelper.SetProperty(body, TYPE, INT_TYPE);
        }
        private static void EncodeInt32(object toEncode, XmlElement body) {
            XML.XmlHelper.SetProperty(body, VALUE, (int)toEncode);
            XML.XmlHelper.SetProperty(body, TYPE, INT32_TYPE);
        }

        private static void EncodeDouble(object toEncode, XmlElement body) {
            XML.XmlHelper.SetProperty(body, VALUE, (double)toEncode);
            XML.XmlHelper.SetProperty(body, TYPE, DOUBLE_TYPE);
        }

        private static void EncodeColor(object toEncode, XmlElement body) {
            Color color = (Color)toEncode;
            XML.XmlHelper.SetProperty(body, VALUE, color);
            XML.XmlHelper.SetProperty(body, TYPE, COLOR_TYPE);
            // The color name is written only for reading the XML; decoding ignores it.
            XML.XmlHelper.SetProperty(body, "debug", color.Name);
        }
        private static void EncodeString(object toEncode, XmlElement body)
        {
            string s = (string)toEncode;
            XML.XmlHelper.SetProperty(body, VALUE, s);
            XML.XmlHelper.SetProperty(body, TYPE, STRING_TYPE);
        }

        public const string TYPE = "TYPE";
        public const string VALUE = "VALUE";

        private const string INT_TYPE = "int";
        private const string INT32_TYPE = "int32";
        private const string DOUBLE_TYPE = "double";
        private const string COLOR_TYPE = "color";
        private const string STRING_TYPE = "string";
        private const string NULL_TYPE = "null";
        private const string OBJECT_TYPE = "object";

        static readonly Type[] EMPTY_LIST = new Type[0];

        /// <summary>
        /// This decodes parts of the tree using information found in the XML format.
        /// It usses the "TYPE=X" (LookupDecoder(string) specifically) to find the right XML decoder, and calls that XML generator with the XmlElement as it's source.
        /// It uses this in conjunity with the attribute system to set this up, in a way that ultimately means everyone gets what they need, without having to worry about the highly 
        /// intractible static class initalize. We will call the static functions, instead of waiting for them as needed. That should avoid the delay in needing a class initalization
        /// to deserialize a value... That should have solved the previous problems as well...
        /// </summary>
        static XmlSerializer()
        {
            // Determine which classes need their methods to be initalized. 

            // Only assemblies that define or reference the attribute are scanned, and those in the
            // global assembly cache are skipped.
            string definedIn = typeof(XmlSerializerInitAttribute).Assembly.GetName().Name;

            // Only assemblies already loaded when this class is first used are scanned; types
            // loaded later are never registered.
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.GlobalAssemblyCache &&
                    (assembly.GetName().Name == definedIn || assembly.GetReferencedAssemblies().Any(name => definedIn == name.Name))) // check if the assembly calls us
                {
                    foreach (Type type in assembly.GetTypes()) 
                    {
                        // get types in project that are marked with XmlSerializerInit
                        object[] attributes = type.GetCustomAttributes(typeof(XmlSerializerInitAttribute), false);
                        // With no method name the type gets the standard GetFactory decoder;
                        // otherwise its private static no-argument method is called.
                        if (1 <= attributes.Length)
                        {
                            XmlSerializerInitAttribute attribute = (XmlSerializerInitAttribute)attributes[0];
                            if (null == attribute.MethodName)
                                DataNode.FactoryWithHash.RegisterStandardDecoder(type);
                            else
                            {
                                var method = type.GetMethod(attribute.MethodName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, Type.EmptyTypes, null);
                                // A marked type without that method stops the whole type
                                // initializer, after which every use of XmlSerializer throws.
                                if (null == method || !method.IsStatic)
                                    throw new Exception("Could not find method private static void " + type.FullName + "." + attribute.MethodName + "()");
                                 method.Invoke(type, EMPTY_LIST);
                            }
                        }
                    }
                }
            }

            _frozen = true;
        }

        public static object Decode(System.Xml.XmlElement top)
        {
            // A missing TYPE becomes "not specified", which has no decoder, so it fails with an
            // unknown-type error.
            string type = XML.XmlHelper.Property(top, TYPE, "not specified");
            Func<XmlElement, object> decoder;
            _allDecoders.TryGetValue(type, out decoder);
            if (null == decoder)
                    throw new ArgumentException("Unknown object type:  " + type);
            return decoder(top);
        } // decode

        public static void RegisterDecoder(string name, Func<XmlElement, object> decoder)
        {
            // Registering the same name twice throws, including a name that clashes with the
            // built-in types below.
            _allDecoders.Add(name, decoder);
        }

        /// <summary>
        /// Built-in decoders matching the encoders above; "object" resolves names added through
        /// AddKnownObject.
        /// </summary>
        private static readonly Dictionary<string, Func<XmlElement, object>> _allDecoders = new Dictionary<string, Func<XmlElement, object>>(){
            {INT_TYPE, DecodeInt}, 
            {INT32_TYPE, DecodeInt32}, 
            {DOUBLE_TYPE, DecodeDouble}, 
            {NULL_TYPE, a=>null}, 
            {COLOR_TYPE, DecodeColor}, 
            {STRING_TYPE, DecodeString},
            {OBJECT_TYPE, DecodeObject}
            };

        private static object DecodeInt(XmlElement top)
        {
            long? value = XML.XmlHelper.PropertyInt(top, VALUE);
            if(!value.HasValue)
                throw new ArgumentException("Unable to find VALUE for int.");
            return value.Value;
        }
        private static object DecodeInt32(XmlElement top)
        {
            int? value = XML.XmlHelper.PropertyInt32(top, VALUE);
            if (!value.HasValue)
                throw new ArgumentException("Unable to find VALUE for int.");
            return value.Value;
        }

        private static object DecodeDouble(XmlElement top)
        {
            double? value = XML.XmlHelper.PropertyDouble(top, VALUE);
            if (!value.HasValue)
                throw new ArgumentException("Unable to find VALUE for double.");
            return value.Value;
        }

        private static object DecodeColor(XmlElement top)
        {
            Color? value = XML.XmlHelper.PropertyColor(top, VALUE);
            if (!value.HasValue)
                throw new ArgumentException("Unable to find VALUE for color.");
            return value.Value;
        }

        private static object DecodeString(XmlElement top)
        {
            string value = XML.XmlHelper.Property(top, VALUE, null);
            if (null == value)
                throw new ArgumentException("Unable to find VALUE for string");
            return value;
        }

        private static object DecodeObject(XmlElement top) {
            string value = XML.XmlHelper.Property(top, VALUE, null);
            if (null == value)
                throw new ArgumentException("Unable to find VALUE for object");
            object ret;
            // Names are matched exactly; a name that was never added is an error.
            if (!_knownObjectsByName.TryGetValue(value, out ret))
                throw new ArgumentException("Unable to find object of type VALUE");
                return ret;
        }

        public static string DebugGetKnownTypes()
        {
            StringBuilder ret = new StringBuilder();
            foreach (KeyValuePair<System.Type, Action<object, XmlElement>> kvp in _allEncoders)
            {
                ret.Append(kvp.Key.Name);
                ret.Append("\r\n");
            }
            return ret.ToString();
        }
        public static string DebugGetKnownTypeStrings()
        {
            StringBuilder ret = new StringBuilder();
            foreach (KeyValuePair<string, Func<XmlElement,object>> kvp in _allDecoders)
            {
                ret.Append(kvp.Key);
                ret.Append("\r\n");
            }
            return ret.ToString();
        }
        public static string DebugGetKnownObjects()
        {
            StringBuilder ret = new StringBuilder();
            foreach (KeyValuePair<string, object> kvp in _knownObjectsByName)
            {
                ret.Append(kvp.Key);
                ret.Append(" <==> ");
                ret.Append(kvp.Value);
                ret.Append("\r\n");
            }
            return ret.ToString();
        }
    } // XmlSerializer
} // CyleNia.ZenbeLio
