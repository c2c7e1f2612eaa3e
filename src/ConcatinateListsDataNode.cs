using System.Collections.Generic;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio;
using System.Threading;
using static CyleNia.ZenbeLio.DataNode;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// This node watches several other nodes, gathers their current
    /// values and combines them into a new list.  
    /// Every element of each sublist will be added to the new
    /// list.  We will provide the values from the first sublist before we provide values from the second.
    /// </summary>
    public class ConcatinateListsDataNode : DataNode
    {
        private List<DataNode> _dataNodes = null;

        /// <summary>
        /// Each argument must be a Factory; a non-Factory element makes the cast in the foreach
        /// throw.
        /// </summary>
        private ConcatinateListsDataNode(object args)
        {
            StaticList argsList = (StaticList)args;
            List<DataNode> dataNodes = new List<DataNode>(argsList.Length);
            foreach (Factory factory in argsList)
            {
                AddAutoLink(factory.Find(out DataNode dataNode, Update));
                dataNodes.Add(dataNode);
            }
            // Every link is made before _dataNodes is published, and the barrier keeps that
            // publication from being reordered. Until then Update sees null and returns, so
            // callbacks fired during construction do nothing.
            Thread.MemoryBarrier();
            _dataNodes = dataNodes;
            Update();
        }

        private void Update()
        {
            if (_dataNodes == null) return;
            // Locking the list serializes rebuilds when several sublists change on different
            // threads.
            lock (_dataNodes)
            {
                List<object> newList = new List<object>();
                foreach (DataNode dataNode in _dataNodes)
                {
                    // A sublist whose value is null or not enumerable adds nothing. A string is
                    // enumerable and would add its characters one by one.
                    if (dataNode.Value is System.Collections.IEnumerable enumerable)
                    {
                        foreach (object value in enumerable)
                        {
                            newList.Add(value);
                        }
                    }
                }
                SetListValue(newList);
            }
        }

        /// <summary>
        /// Create a factory that may make ConcatinateListsDataNode objects.
        /// </summary>
        /// <param name="sublists">The lists to concinate.</param>
        /// <returns>A factory that can make ConcatinateListsDataNode objects.</returns>
        public static Factory GetFactory(params Factory[] sublists)
        {
            return new FactoryWithHash(
            arg => { return new ConcatinateListsDataNode(arg); },
            typeof(ConcatinateListsDataNode), StaticList.Create(sublists));
        }
    }
}
