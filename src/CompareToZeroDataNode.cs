using System;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio;

namespace CyleNia.ZenbeLio
{
    [XmlSerializerInit(null)]
    public class CompareToZeroDataNode : DataNode, IFormatProvider
    {
        private readonly object _greater;
        private readonly object _equal;
        private readonly object _less;
        private readonly object _ifNull;
        private DataNode _value = null;

        /// <summary>
        /// Arguments arrive as a five-element StaticList in the order value, greater, equal, less,
        /// ifNull, matching GetFactory.
        /// </summary>
        private CompareToZeroDataNode(object args)
        {
            var argsList = (StaticList)args;
            var value = (Factory)argsList[0];
            _greater = argsList[1];
            _equal = argsList[2];
            _less = argsList[3];
            _ifNull = argsList[4];
            // Subscribes to the watched node first and then computes once, so the node has a value
            // before any change arrives.
            AddAutoLink(value.Find(out _value, Update));
            Update();
        }

        private void Update()
        {
            // Null and non-convertible values, such as arbitrary objects, both fall to ifNull.
            if (!(_value.Value is IConvertible))
            {
                Value = _ifNull;
                return;
            }
            try
            {
                // This node serves as its own format provider and returns null, so culture
                // formatting falls back to the current default. A string like "abc" throws, and
                // the catch turns that into ifNull.
                double compareTo = ((IConvertible)_value.Value).ToDouble(this);
                // NaN is neither greater than nor equal to zero, so it falls through to "less".
                // For example 0.0 gives equal, -0.0 also gives equal, and 5 gives greater.
                if (compareTo > 0) Value = _greater;
                else if (compareTo == 0) Value = _equal;
                else Value = _less;
            }
            catch
            {
                Value = _ifNull;
            }
        }

        /// <summary>
        /// Compare the value to zero, and return another value based on the results.
        /// </summary>
        /// <param name="value">The data we are comparing to zero.</param>
        /// <param name="greater">Return this value when "value" is greater than zero.</param>
        /// <param name="equal">Return this value when "value" is equal to zero.</param>
        /// <param name="less">Return this value when "value" is less than zero.</param>
        /// <param name="ifNull">If "value" is null, return this value.</param>
        /// <returns>A factory for the data we produce.</returns>
        public static Factory GetFactory(Factory value, object greater, object equal, object less, object ifNull = null)
        {
            // ifNull defaults to null, so without it non-numeric input makes the node's value
            // null.
            return new FactoryWithHash(
            arg =>
            {
                return new CompareToZeroDataNode(arg);
            },
            typeof(CompareToZeroDataNode), StaticList.Create(value, greater, equal, less, ifNull));
        }

        /// <summary>
        /// Given the result of CompareToZeroDataNode.GetFactory(...), take it apart.
        /// Note that CompareToZeroDataNode.GetFactory(...) and
        /// CompareToZeroDataNode.GetFactory(CompareToZeroDataNode.GetFactory(...)) both return
        /// something so that the export and appearance must be the same as if it were not possible
        /// for someone to do such a silly thing.  (Silly programers say silly things.)
        /// </summary>
        /// <param name="factory">The result of an earlier call to GetFactory.</param>
        /// <param name="value">Pull out the "value" parameter to GetFactory from an earlier call to GetFactory.</param>
        /// <param name="greater">Pull out the "greater" parameter to GetFactory from an earlier call to GetFactory.</param>
        /// <param name="equal">Pull out the "equal" parameter to GetFactory from an earlier call to GetFactory.</param>
        /// <param name="less">Pull out the "less" parameter to GetFactory from an earlier call to GetFactory.</param>
        /// <param name="ifNull">Pull out the "ifNull" parameter to GetFactory from an earlier call to GetFactory.</param>
        /// <returns>true iff the factory is the result of a call to GetFactory and we are able to get the
        /// parameters from the factory.</returns>
        public static bool TryDeconstruct(object factory, out Factory value, out object greater, out object equal, out object less, out object ifNull)
        {
            // All outputs are cleared first so that every false return leaves them null.
            value = null;
            greater = null;
            equal = null;
            less = null;
            ifNull = null;
            try
            {
                if (!(factory is FactoryWithHash))
                {
                    return false;
                }
                FactoryWithHash factoryWithHash = (FactoryWithHash)factory;
                if (!typeof(CompareToZeroDataNode).Equals(factoryWithHash.MetaData))
                {
                    return false;
                }
                // Extract can throw if the argument list has an unexpected shape; the catch
                // reports that as false instead of failing.
                StaticList.Extract(factoryWithHash.Arguments, out value, out greater, out equal, out less, out ifNull);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check to see if a factory is an instance of CompareToZeroDataNode.
        /// The only time you might need this if you have the only references is when you
        /// need to avoid a really silly nesting like:
        /// CompareToZeroDataNode.GetFactory(CompareToZeroDataNode.GetFactory(...), ...)
        /// </summary>
        /// <param name="factory"></param>
        /// <returns>true if "factory" is the result of a call to CompareToZeroDataNode.GetFactory</returns>
        public static bool TryDeconstruct(object factory)
        {
            // The four object outputs share one throwaway variable, since only the success flag
            // matters here.
            Factory value;
            object dummy;
            return TryDeconstruct(factory, out value, out dummy, out dummy, out dummy, out dummy);
        }

        object IFormatProvider.GetFormat(Type formatType)
        {
            return null;
        }
    }
}
