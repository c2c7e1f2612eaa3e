using System.Collections.Generic;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio;

namespace CyleNia.ZenbeLio
{
    public class PushDataNode : DataNode
    {
        private readonly object _args;

        /// <summary>
        /// The key only identifies the node for factory lookup; the value starts unset until
        /// someone pushes one.
        /// </summary>
        private PushDataNode(object args)
        {
            _args = args;
        }

        /// <summary>
        /// Create a new factory that will create a new PushDataNode when requested.
        /// </summary>
        /// <param name="key">The simple data to associate with any new nodes from this factory.</param>
        /// <returns>A new object that can create a PushDataNode, unlinked.</returns>
        public static Factory GetFactory(object key)
        {
            return new FactoryWithHash(
            arg =>
            {
                return new PushDataNode(arg);
            },
            typeof(PushDataNode), key);
        }

        /// <summary>
        /// Create a new factory that will create a new PushDataNode when requested
        /// and using the data we got when we were created.
        /// </summary>
        /// <returns>The new factory.</returns>
        public Factory GetFactory()
        {
            return GetFactory(_args);
        }

        /// <summary>
        /// No update callback is passed, because a push node has no inputs to watch. The cast
        /// relies on GetFactory always building a PushDataNode.
        /// </summary>
        public static Link Find(object key, out PushDataNode dataNode)
        {
            Link link = GetFactory(key).Find(out DataNode tmp, null);
            dataNode = (PushDataNode)tmp;
            return link;
        }

        /// <summary>
        /// Pushing is how values enter the graph; nodes linked to this one react through their own
        /// update callbacks.
        /// </summary>
        public void SetValue(object newValue)
        {
            Value = newValue;
        }

        /// <summary>
        /// Hides the protected base method to expose it publicly for pushed lists.
        /// </summary>
        public new void SetListValue<T>(IList<T> newList)
        {
            base.SetListValue(newList);
        }
    }
}
