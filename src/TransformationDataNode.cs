/*
 * A data node that watches one input node and publishes the result of passing that input's value
 * through a delegate. GetFactory packs the delegate and the input factory into a StaticList, and
 * the constructor reads them back by position. The constructor links to the input with Update as
 * the callback, then calls Update once so the node has a value before any change arrives.
 */
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.XML;
using CyleNia.MiscSupport;
using static CyleNia.ZenbeLio.DataNode;

namespace CyleNia.ZenbeLio
{
    [XmlSerializerInit("*")]
    public class TransformationDataNode : DataNode
    {
        private DataNode _child = null;
        private readonly Transformation _transformation;
        public delegate object Transformation(object input);

        public static object StringToInt(object input)
        {
            // Returns a boxed long, not an int, or null when the input is not a string or does not
            // parse.
            if (input is string text)
                if (ServerFormats.TryParse(text, out long value))
                    return value;
            return null;
        }

        public static object StringToDouble(object input)
        {
            if (input is string text)
                if (ServerFormats.TryParse(text, out double value))
                    return value;
            return null;
        }

        public static object StringToTime(object input)
        {
            if (input is string text)
                return ServerFormats.DecodeServerTime(text);
            return null;
        }

        private static void XmlSerializerInit()
        {
            XmlSerializer.AddKnownObject(new Transformation(StringToInt), nameof(StringToInt));
            XmlSerializer.AddKnownObject(new Transformation(StringToDouble), nameof(StringToDouble));
            XmlSerializer.AddKnownObject(new Transformation(StringToTime), nameof(StringToTime));
            FactoryWithHash.RegisterStandardDecoder(typeof(TransformationDataNode));
        }

        private TransformationDataNode(object args)
        {
            var argsList = (StaticList)args;
            // These indexes must match the order used in StaticList.Create in GetFactory.
            _transformation = (Transformation)argsList[0];
            var input = (Factory)argsList[1];
            AddAutoLink(input.Find(out _child, Update));
            Update();
        }

        private void Update()
        {
            try
            {
                // An exception from the transformation is caught and the value becomes null.
                Value = _transformation(_child.Value);
            }
            catch
            {
                Value = null;
            }
        }
        public static Factory GetFactory(Transformation transformation, Factory input)
        {
            return new FactoryWithHash(
            args =>
            {
                return new TransformationDataNode(args);
            },
            typeof(TransformationDataNode), StaticList.Create(transformation, input));
        }

    }
}
