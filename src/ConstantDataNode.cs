using System;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio;

namespace CyleNia.ZenbeLio
{
    [XmlSerializerInit(null)]
    public class ConstantDataNode : DataNode
    {
        /// <summary>
        /// The factory arguments are the constant itself, so the node never changes after
        /// construction.
        /// </summary>
        private ConstantDataNode(object args)
        {
            Value = args;
        }

        /// <summary>
        /// Create a new factory that will create a new ConstantDataNode when requested.
        /// </summary>
        /// <param name="value">The value that will be supplied by any newly created ConstantDataNode</param>
        /// <returns>A new object that can create a ConstantDataNode, unlinked.</returns>
        public static Factory GetFactory(object value)
        {
            return new FactoryWithHash(
            args =>
            {
                return new ConstantDataNode(args);
            },
            typeof(ConstantDataNode), value);
        }

        /// <summary>
        /// Given the result of ConstantDataNode.GetFactory(something), pull out the something.
        /// Note that ConstantDataNode.GetFactory(something) and
        /// ConstantDataNode.GetFactory(ConstantDataNode.GetFactory(stinhg)) both return
        /// something so that the export and appearance must be the same as if it were not possible
        /// for someone to do such a silly thing.  (Silly programers say silly things.)
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="constantValue"></param>
        /// <returns>true iff "constantValue" is now the variable that was passed into the 
        /// original call to ConstantDataNode.GetFactory.</returns>
        public static bool TryDeconstruct(object factory, out object constantValue)
        {
            // Anything that is not a FactoryWithHash built for ConstantDataNode is rejected, and
            // constantValue is set to null on every failure path.
            if (!(factory is FactoryWithHash))
            {
                constantValue = null;
                return false;
            }
            FactoryWithHash factoryWithHash = (FactoryWithHash)factory;
            if (!typeof(ConstantDataNode).Equals(factoryWithHash.MetaData))
            {
                constantValue = null;
                return false;
            }
            // Returns the object passed to GetFactory, which may itself be null; a true result
            // with a null value is therefore possible. A constant factory passed to GetFactory is
            // unwrapped to its own constant.
            constantValue = factoryWithHash.Arguments;
            if (TryDeconstruct(constantValue, out object innerValue))
                constantValue = innerValue;
            return true;
        }

        /// <summary>
        /// The same as TryDeconstruct(object,out object).
        /// But this version will return default(T) when the factory doesn't match
        /// or the argument does not match.
        /// That simplifies the user code when there are exactly two possibilities.
        /// You can use "if(Factory.TryDeconstruct<int>(factory) is int x) {...}".
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="factory"></param>
        /// <returns>If the parameter was a constant factory return its typed value, else default(T).</returns>
        public static T TryDeconstruct<T>(object factory)
        {
            if (!TryDeconstruct(factory, out object rawValue))
                return default(T);
            // A null constant fails the "is T" test, so it comes back as default(T), the same as a
            // non-constant factory.
            if (!(rawValue is T))
                return default(T);
            return (T)rawValue;
        }
    }
}
