using System;
using CyleNia.MiscSupport;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Implement a single string value as a DataNode.
    /// </summary>
    [XmlSerializerInit(null)]
    public class TopListStringDataNode : DataNode
    {
        /// <summary>
        /// Kept so CleanUp can cancel the subscription when the node is released.
        /// </summary>
        private StockDataManager.Token _dataRequest;
        private readonly string _key;

        /// <summary>
        /// Arguments come from the StaticList built in GetFactoryBase: the formula, then the symbol
        /// to read it for.
        /// </summary>
        private TopListStringDataNode(object arguments)
        {
            var args = (StaticList)arguments;
            var formula = (string)args[0];
            var symbol = (string)args[1];
            var manager = StockDataManager.Find();
            // The row data holds the value under this derived key, not under the formula text.
            _key = StockDataManager.MakeRowDataKey(formula);
            _dataRequest = manager.Subscribe(NewData, null, symbol, new string[] { formula });
        }

        protected override void CleanUp()
        {
            _dataRequest.Cancel();
        }

        private void NewData(StockDataManager.Response response)
        {
            Value = response.RowData.GetAsObject(_key);
        }

        /// <summary>
        /// FactoryWithHash is keyed on the type and argument list, so identical formula and symbol
        /// pairs can share one node.
        /// </summary>
        private static Factory GetFactoryBase(object formula, object symbol)
        {
            return new FactoryWithHash((arguments) => new TopListStringDataNode(arguments), typeof(TopListStringDataNode), StaticList.Create(formula, symbol));
        }

        /// <summary>
        /// Get a factory for a string value that depends on a symbol.
        /// </summary>
        /// <param name="formula">
        /// The formula to apply.
        /// </param>
        /// <param name="symbol">
        /// The symbol to apply it to.
        /// </param>
        /// <returns>
        /// A DataNode.Factory that will create DataNode objects that have a string value.
        /// </returns>
        public static Factory GetFactory(string formula, string symbol)
        {
            return GetFactoryBase(formula, symbol);
        }

        /// <summary>
        /// Get a factory for a string value that depends on a symbol.
        /// </summary>
        /// <param name="formula">
        /// The formula to apply.
        /// </param>
        /// <param name="symbol">
        /// Which symbol?  This lets you swap in a different symbol from a different context.  The default is the context that this string value, into which this will get stored.
        /// </param>
        /// <returns>
        /// A DataNode.Factory that will create DataNode objects that have a string value.
        /// </returns>
        public static Factory GetFactory(string formula, PlaceHolder symbol)
        {
            return GetFactoryBase(formula, symbol);
        }

        /// <summary>
        /// Get a factory for a string value that depends on a symbol. This will swap the symbol in from the context where you use it.  The easiest way to use this is to add it in a window that already has a symbol, like a chart.
        /// </summary>
        /// <param name="formula">
        /// The formula to apply.
        /// </param>
        /// <returns>
        /// A DataNode.Factory that will create DataNode objects that have a string value.
        /// </returns>
        public static Factory GetFactory(string formula)
        {
            // Leaves the symbol as a placeholder to be filled in from the context where the
            // factory is used.
            return GetFactory(formula, PlaceHolder.SYMBOL);
        }
    }
}
