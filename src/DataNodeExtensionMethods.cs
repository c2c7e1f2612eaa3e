using System.Collections.Generic;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// A set of rarely used methods related to DataNode.
    /// </summary>
    public static class DataNodeExtensionMethods
    {
        /// <summary>
        /// Create a new factory like the original, only changing the symbol.
        /// </summary>
        /// <param name="original">The original.  This object will not be changed.</param>
        /// <param name="symbol">The new group of symbols we will monitor.</param>
        /// <returns>The new factory.</returns>
        public static DataNode.Factory SetSymbol(this DataNode.Factory original, string symbol)
        {
            // Only the symbol placeholder is replaced; every other part of the factory is copied
            // unchanged.
            return (DataNode.Factory)original.ReplaceWith(new Dictionary<string,object>
            { { DataNode.PlaceHolder.SYMBOL.Key, symbol } });
        }

        /// <summary>
        /// The same as Factory.ReplaceWith, only that this version returns a Factory.
        /// </summary>
        /// <param name="original"></param>
        /// <param name="replacements"></param>
        /// <returns></returns>
        public static DataNode.Factory ReplaceWithF(this DataNode.Factory original,
            Dictionary<string, object> replacements)
        {
            // The cast throws if ReplaceWith ever returns something that is not a Factory.
            return (DataNode.Factory)original.ReplaceWith(replacements);
        }

        /// <summary>
        /// Take your original factory (which should produce a value that is a string) and return
        /// a new factory (whose results should be a double).  Javascript will sometimes quote
        /// a double so here we are undoing that.
        /// </summary>
        /// <remarks>
        /// This method and StringToInt both just get forwarded to TransformationDataNode.
        /// </remarks>
        public static DataNode.Factory StringToDouble(this DataNode.Factory original)
        {
            // Produces a node whose value is a double, or null when the source is not a parsable
            // string.
            return TransformationDataNode.GetFactory(TransformationDataNode.StringToDouble, original);
        }

        /// <summary>
        /// Identical to StringToDouble, only for integers.
        /// </summary>
        /// <param name="original"></param>
        /// <returns></returns>
        public static DataNode.Factory StringToInt(this DataNode.Factory original)
        {
            // The result is boxed as a long, not an int, so callers testing "is int" will not
            // match.
            return TransformationDataNode.GetFactory(TransformationDataNode.StringToInt, original);
        }
    }
}
