using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace CyleNia.ZenbeLio {

    /// <summary>
    /// A DataNode is the base class for a node used in our linking framework and our Abstract Syntax Tree.
    /// The links have weak references, so the linking tree should just disappear if we are not using it.
    /// The Abstract Syntax Tree _may_ have strong references, depending on how it is created.
    /// </summary>
    public class DataNode {
        /// <summary>
        /// Debugging!
        /// </summary>
        /// <returns></returns>
        public static string DebugDumpAll() {
            // The whole cache is locked so the count and the listed keys come from one consistent
            // moment.
            StringBuilder ret = new StringBuilder();
            lock (_all) {
                ret.Append(_all.Count).Append(" DataNode objects:");
                foreach (KeyValuePair<object, DataNode> kvp in _all)
                    ret.Append("\r\n").Append(kvp.Key);
            }
            return ret.ToString();
        }

        #region Equation Replacement
        /// <summary>
        /// Check to see if a potential argument implements IReplaceWith.
        /// If so, call the ReplaceWith interface.  Otherwise return the original argument.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="replacements"></param>
        /// <param name="possiblyChanged">This will be set to true iff target implements IReplaceWith.</param>
        /// <returns></returns>
        private static object ReplaceWithHelper(object target, Dictionary<string, object> replacements, ref bool possiblyChanged) {
            // Only IReplaceWith values can change; anything else, including null, is passed back
            // untouched and leaves possiblyChanged alone.
            IReplaceWith replaceWith = target as IReplaceWith;
            if (null == replaceWith)
                return target;
            // Set before the call, so a replacement that hands back the same object still counts
            // as a possible change and the caller rebuilds its container.
            possiblyChanged = true;
            return replaceWith.ReplaceWith(replacements);
        } // ReplaceWithHelper()
        #endregion Equation Replacement

        #region Linking Datanodes

        /// <summary>
        /// Links that carry a callback; a link without one is only counted in _otherOwners, so this
        /// set is exactly who NotifyListeners calls.
        /// </summary>
        private readonly HashSet<LinkImpl> _listeners = new HashSet<LinkImpl>();

        /// <summary>
        /// A list of links that we have added to this DataNode.
        /// For debugging.
        /// </summary>
        private readonly List<Link> _automaticLinks = new List<Link>();

        /// <summary>
        /// The way we find the key in <see cref="_all"/>.
        /// Normally, this refers back to this DataNode.  However, we sometimes get the DataNode first without the Factory.
        /// Then, we can use this to confirm that the creation succeeded.
        /// Remember that this is used as a key in a hash backed collection.
        /// Changing the value isn't allowed.
        /// </summary>
        private Factory _key;

        /// <summary>
        /// Other owners prevent us from releasing this resource.
        /// </summary>
        private int _otherOwners = 0;

        private object _value;

        /// <summary>
        /// A link with no listener has nothing to notify, so it only raises the owner count that
        /// keeps the node alive.
        /// </summary>
        private void AddLink(LinkImpl link) {
            lock (_listeners) {
                if (link.HasListener)
                    _listeners.Add(link);
                else
                    ++_otherOwners;
            }
        } // AddLink()

        /// <summary>
        /// Lock order is _all then _listeners, the same order Find takes, so a release cannot
        /// deadlock against a lookup that is creating a link on this node.
        /// </summary>
        private void RemoveLink(LinkImpl link) {
            bool clean_up = false;
            lock (_all) {
                lock (_listeners) {
                    if (link.HasListener)
                        _listeners.Remove(link);
                    else
                        --_otherOwners;
                    // Decided while both locks are held, so a Find running at the same moment
                    // either sees the node still cached and links to it first, or finds it gone
                    // and builds a new one.
                    clean_up = ReadyForRelease();
                }
                // Removed under the _all lock so the next Find for the same factory creates a
                // fresh node rather than reusing one being torn down.
                if (clean_up)
                    _all.Remove(_key);
            }
            // Release runs after both locks are dropped, because it releases the automatic links,
            // which may take the _all lock again through other nodes.
            if (clean_up)
                Release();
        } // RemoveLink()

        /// <summary>
        /// Don't hold any locks while calling this.
        /// </summary>
        private void Release() {
            // Cleanup happens before the automatic links go, so the nodes this one depends on stay
            // alive while CleanUp runs.
            CleanUp();
            lock (_automaticLinks) {
                // Each held link is released once and the list emptied, so a second Release on
                // this node does not release them again.
                foreach (Link link in _automaticLinks)
                    link.Release();
                _automaticLinks.Clear();
            }
        } // Release()

        /// <summary>
        /// What does this node need to clean up when it no longer is pointed to by
        /// anything?
        /// NOTE - This may be called by multiple threads at the same time.
        /// That shouldn't be a problem here.
        /// NOTE - I am going to hope this gets called before we let go of
        /// ServerConnection.  That is better side-stepped.
        /// </summary>
        protected virtual void CleanUp() {
        }

        /// <summary>
        /// Less than or equal to zero, so an owner count that has gone negative still lets the node
        /// go.
        /// </summary>
        private bool ReadyForRelease() {
            lock (_listeners) {
                return (0 >= _otherOwners) && (0 == _listeners.Count);
            }
        }

        /// <summary>
        /// Listeners are called on a snapshot and outside the lock, so a callback may add or
        /// release links on this node without deadlock or a changed-collection error.
        /// </summary>
        protected void NotifyListeners() {
            List<LinkImpl> copy;
            lock (_listeners) {
                copy = new List<LinkImpl>(_listeners);
            }
            foreach (LinkImpl link in copy) {
                link.NotifyListener();
            } // foreach
        } // NotifyListeners()

        /// <summary>
        /// Allows us to take a DataNode without going through a factory.
        /// This should only be used in the derived classes.
        /// </summary>
        protected DataNode() {
        } // constructor

        /// <summary>
        /// Every Find produces a new link even for a cached node; each one must be released on its
        /// own.
        /// </summary>
        private Link CreateLink(Action listener) {
            LinkImpl newLink = new LinkImpl(this, listener);
            AddLink(newLink);
            return newLink;
        }

        #endregion
        /// <summary>
        /// Adds an auto link to the node to make it not release while referenced by
        /// the object holding the link.
        /// </summary>
        /// <param name="link"></param>
        protected void AddAutoLink(Link link) {
            // The node holds these links so the nodes it reads from stay alive as long as it does;
            // they are released in Release.
            lock (_automaticLinks) {
                _automaticLinks.Add(link);
            }
        } // AddAuotLink()

        // This is a cache.
        // Once you create the DataNode
        // The DataNode will stay around as long as there's a reference to it
        // somewhere in your code.
        // Then it will go away.
        // But if you create the same query twice, in close succession, you'll get the
        // same object for both queries.
        // This ensures that the links are set up only once in a high performance manner.
        // No changes will be made twice.
        // You won't reset a timer and ask for a duplicate request to the server.
        private static readonly Dictionary<object, DataNode> _all = new Dictionary<object, DataNode>();

        /// <summary>
        /// The handle handed out by Find. Equality is by reference, so each link is a separate
        /// entry in _listeners.
        /// </summary>
        private class LinkImpl : Link {
            private readonly DataNode _dataNode;
            private readonly Action _listener;

            /// <summary>
            /// Release the link.
            /// You'll no longer get message when node changes.
            /// </summary>
            void Link.Release() {
                // Releasing the same link twice is not guarded here; for a link without a listener
                // it lowers the owner count a second time.
                _dataNode.RemoveLink(this);
            }

            /// <summary>
            /// Create the link.
            /// </summary>
            /// <param name="dataNode">Who will inform us about any changes?</param>
            /// <param name="listener">What code should be run when the data changes?.</param>
            public LinkImpl(DataNode dataNode, Action listener) {
                _dataNode = dataNode;
                _listener = listener;
            }

            /// <summary>
            /// Debug hook.  This lets us catch any exceptions that were thrown in a listener.
            /// </summary>
            /// <returns></returns>
            public void NotifyListener() {
                // A throwing listener is swallowed, so one bad callback cannot stop the rest of
                // NotifyListeners or reach the code that set the value.
                if (null != _listener)
                    try {
                        _listener();
                    } catch (Exception) {
                    }
            } // NotifyListener()

            public bool HasListener {
                get {
                    return null != _listener;
                }
            }
        } // LinkImpl

        /// <summary>
        /// A placeholder to use in the DataNode tree when we don't yet have a value for a variable.
        /// </summary>
        [XmlSerializerInit("*")]
        public class PlaceHolder : IReplaceWith, XmlSerializer.Self {
            /// <summary>
            /// Equality and hash depend only on this key, so two placeholders with the same name
            /// are interchangeable inside factory arguments.
            /// </summary>
            public readonly string Key;

            /// <summary>
            /// A single placeholder we'll use all day!
            /// </summary>
            public static readonly PlaceHolder SYMBOL = new PlaceHolder("Symbol");

            public override int GetHashCode() {
                return Key.GetHashCode();
            }
            public override bool Equals(object obj) {
                if (this == obj)
                    return true;
                PlaceHolder other = obj as PlaceHolder;
                if (null == other)
                    return false;
                return this.Key == other.Key;
            }
            /// <summary>
            /// Normally (almost always) call the static parse() function instead of calling this directly.
            /// </summary>
            /// <param name="key"></param>
            public PlaceHolder(string key) {
                Key = key;
            }
            object IReplaceWith.ReplaceWith(Dictionary<string, object> replacements) {
                object ret;
                // An unknown key leaves the placeholder in place, so replacements can be applied
                // in several rounds.
                if (replacements.TryGetValue(Key, out ret))
                    return ret;
                else
                    return this;
            }
            /// <summary>
            /// Always false: a placeholder still sitting in a tree means the tree is not ready to
            /// build.
            /// </summary>
            bool IReplaceWith.ReplacementsComplete() {
                return false;
            }
            public override String ToString() {
                StringBuilder ret = new StringBuilder();
                ret.Append("PlaceHolder(").Append(Key).Append(')');
                return ret.ToString();
            }

            public void Encode(XmlElement body) {
                // Written under the same type name the decoder is registered with, so the pair
                // round-trips.
                XML.XmlHelper.SetProperty(body, XmlSerializer.TYPE, PLACE_HOLDER);
                XML.XmlHelper.SetProperty(body, XmlSerializer.VALUE, Key);
            }

            private const string PLACE_HOLDER = "PLACE_HOLDER";

            /// <summary>
            /// Found by the XmlSerializer static constructor through the "*" attribute and run once
            /// at startup.
            /// </summary>
            private static void XmlSerializerInit() {
                XmlSerializer.RegisterDecoder(PLACE_HOLDER, Decode);
            }

            private static object Decode(XmlElement top) {
                // A missing VALUE is an error; an empty string is still accepted as a key.
                string key = XML.XmlHelper.Property(top, XmlSerializer.VALUE, null);
                if (null == key)
                    throw new ArgumentException("Unable to find VALUE for PlaceHolder.");
                return new PlaceHolder(key);
            }
        } // PlaceHolder

        /// <summary>
        /// The factory class doesn't let us substitute into the arguments normally, but this will.
        /// </summary>
        public class FactoryPlaceHolder : Factory, IReplaceWith, XmlSerializer.Self {
            public readonly string Key;

            /// <summary>
            /// Always return this Factory class.  For typechecking.
            /// </summary>
            public object MetaData {
                get { return typeof(FactoryPlaceHolder); }
            }

            public FactoryPlaceHolder(string key) {
                Key = key;
            }
            /// <summary>
            /// Unlike PlaceHolder, the replacement value is cast to Factory, so a replacement of
            /// any other type throws InvalidCastException.
            /// </summary>
            object IReplaceWith.ReplaceWith(Dictionary<string, object> replacements) {
                object ret;
                if (replacements.TryGetValue(Key, out ret))
                    return (Factory)ret;
                else
                    return this;
            }

            /// <summary>
            /// Always false, as a factory placeholder can never be built through Find.
            /// </summary>
            bool IReplaceWith.ReplacementsComplete() {
                return false;
            }
            public override String ToString() {
                StringBuilder ret = new StringBuilder();
                ret.Append("PlaceHolder(").Append(Key).Append(')');
                return ret.ToString();
            }

            /// <summary>
            /// No decoder is registered for this type name in these files, so decoding it only
            /// works if one is registered elsewhere.
            /// </summary>
            public void Encode(XmlElement body) {
                XML.XmlHelper.SetProperty(body, XmlSerializer.TYPE, "FACTORY_PLACE_HOLDER");
                XML.XmlHelper.SetProperty(body, XmlSerializer.VALUE, Key);
            }

            /// <summary>
            /// This should really not happen.  After the ReplaceWith(), you don't have any instances of this class.
            /// You should have something else, like an Average or a Source.
            /// If you see an exception here, double check the replacements table.
            /// </summary>
            /// <param name="dataNode"></param>
            /// <param name="callback"></param>
            /// <returns></returns>
            public Link Find(out DataNode dataNode, Action callback = null) {
                throw new InvalidOperationException("FactoryPlaceHolder(" + Key + ") was not replaced before Find().");
            }
        }

        /// <summary>
        /// The typical implementation of Factory.
        /// This uses a a delegate taken from arguments passed into the constructor.
        /// </summary>
        protected internal class FactoryWithHash : Factory, IReplaceWith, XmlSerializer.Self {
            /// <summary>
            /// Create the "other" type of DataNode.
            /// </summary>
            /// <param name="arguments"></param>
            /// <returns></returns>
            public delegate DataNode Worker(object arguments);
            /// <summary>
            /// This is the builder method.
            /// This returns one of the derived instances.
            /// The exact type you get is determined in this function.
            /// </summary>
            private readonly Worker _worker;
            private readonly int _hashCode;
            private readonly int _hashContribution;
            private readonly object _arguments;
            private readonly string _name;
            private const string ARGS = "ARGS";

            #region DataNode.Factory

            /// <summary>
            /// Find, and possibly create, a new DataNode.  If this node already exists, you may just get back
            /// a reference to that previously found node.
            /// </summary>
            /// <param name="dataNode"></param>
            /// <param name="callback"></param>
            /// <returns></returns>
            Link Factory.Find(out DataNode dataNode, Action callback) {
                // The look-up, creation and first link all happen under the _all lock, so two
                // callers with equal factories end up with the same node, and RemoveLink cannot
                // drop it between creation and linking.
                lock (_all) {
                    if (!_all.TryGetValue(this, out dataNode)) {
                        // The worker runs under the global lock; it must not wait on another
                        // thread that calls Find.
                        dataNode = _worker(_arguments);
                        // The node stores the factory so RemoveLink can remove exactly this cache
                        // entry.
                        dataNode._key = this;
                        _all[this] = dataNode;
                    }
                    return dataNode.CreateLink(callback);
                }
            } // Find()

            #endregion  // DataNode.Factory

            public object Arguments {
                get { return _arguments; }
            }

            /// <summary>
            /// Use this to identify the datanode class you are getting back.
            /// </summary>
            public Object MetaData { get; private set; }

            /// <summary>
            /// The hash mixes the contribution, this class's type and the arguments. It is fixed
            /// here, so arguments must not change hash afterwards or the cache entry is lost.
            /// </summary>
            private FactoryWithHash(Worker worker, int hashContribution, object arguments, string name, object metaData) {
                _worker = worker;
                _hashContribution = hashContribution;
                _arguments = arguments;
                if (null == arguments)
                    _hashCode = hashContribution ^ typeof(FactoryWithHash).GetHashCode();
                else
                    _hashCode = hashContribution ^ typeof(FactoryWithHash).GetHashCode() ^ arguments.GetHashCode();
                // With no name given, the worker delegate's text is used; only the Type
                // constructor sets a name, and that name is also the XML type name.
                _name = name ?? worker.ToString();
                MetaData = metaData;
            } // constructor

            private static string GetXmlName(Type type) {
                return type.Name;
            }

            public FactoryWithHash(Worker worker, Type hashContribution, object arguments)
                : this(worker, hashContribution.GetHashCode(), arguments, GetXmlName(hashContribution), hashContribution) {
            } // constructor

            /// <summary>
            /// Equal means the same worker and equal arguments. The hash contribution and name are
            /// not compared, so two factories of the same worker and arguments share one node.
            /// </summary>
            public override bool Equals(Object obj) {
                if (this == obj)
                    return true;
                FactoryWithHash other = obj as FactoryWithHash;
                if (null == other)
                    return false;
                if (!_worker.Equals(other._worker))
                    return false;
                if (!Object.Equals(_arguments, other._arguments))
                    return false;
                return true;
            }
            /// <summary>
            /// This is used a _lot_ to look up DataNodes in various places.
            /// Both here, and in objects represented by the DataNodes.
            /// So this should be as fast as possible.
            /// </summary>
            public override int GetHashCode() {
                return _hashCode;
            }
            public override string ToString() {
                StringBuilder ret = new StringBuilder();
                ret.Append("Factory(").Append(_name).Append(", ").Append(_arguments).Append(')');
                return ret.ToString();
            }

            #region Equation Replacement
            /// <summary>
            /// Only the arguments can hold placeholders. A new factory keeps the worker, hash
            /// contribution, name and metadata, so it stays comparable with one built directly.
            /// </summary>
            object IReplaceWith.ReplaceWith(Dictionary<string, object> replacements) {
                bool possiblyChanged = false;
                object ret = ReplaceWithHelper(_arguments, replacements, ref possiblyChanged);
                if (possiblyChanged)
                    return new FactoryWithHash(_worker, _hashContribution, ret, _name, MetaData);
                else
                    return this;
            }

            bool IReplaceWith.ReplacementsComplete() {
                // Complete when the arguments say so; plain arguments such as numbers or strings
                // are always complete.
                if (_arguments is IReplaceWith)
                    return ((IReplaceWith)_arguments).ReplacementsComplete();
                else
                    return true;
            }
            #endregion Equation Replacement
            #region XmlHelper serialization

            public static XmlElement GetArgs(XmlElement factory) {
                XmlElement ret = XML.XmlHelper.Node(factory, ARGS);
                if (null == ret)
                    throw new ArgumentException("Could not find ARGS in DataNode.Factory.");
                return ret;
            }

            /// <summary>
            /// Registered under the type's short name, which must match the TYPE that Encode writes
            /// for factories of that type.
            /// </summary>
            public static void RegisterDecoder(Type factoryType, Func<XmlElement, object> decoder) {
                XmlSerializer.RegisterDecoder(GetXmlName(factoryType), decoder);
            }

            public static void RegisterStandardDecoder(Type factoryType) {
                RegisterDecoder(factoryType, xml => StandardDecoder(factoryType, xml));
            }
            /// <summary>
            /// First GetFactory is tried with the decoded args as one argument; if that fails and
            /// the args are a StaticList, its items are spread over the parameters.
            /// </summary>
            private static Factory StandardDecoder(Type type, XmlElement source) {
                object args = XmlSerializer.Decode(GetArgs(source));
                // Two ways are both being used for now.
                // We'll use whichever one works :-)
                // Since the XmlSerializer now contains all of these things, the choice may change again.
                Factory ret;
                try {
                    object[] arguments = { args };
                    ret = (Factory)type.InvokeMember("GetFactory", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.OptionalParamBinding | System.Reflection.BindingFlags.Static, null, null, arguments);
                } catch {
                    StaticList sl = args as StaticList;
                    if (null == sl)
                        throw new ArgumentException("Unable to reconstruct Factory for type " + type + " from object of type " + (null == args ? "null" : args.GetType().ToString()));
                    object[] arguments = sl.GetItems();
                    ret = (Factory)type.InvokeMember("GetFactory", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.OptionalParamBinding | System.Reflection.BindingFlags.Static, null, null, arguments);
                }
                return ret;
            } // StandardDecoder()

            public void Encode(XmlElement body) {
                // The name chosen in the constructor is the TYPE, so decoding needs a decoder
                // registered under that same name.
                XML.XmlHelper.SetProperty(body, XmlSerializer.TYPE, _name);
                XmlElement args = XML.XmlHelper.NewNode(body, ARGS);
                XmlSerializer.Encode(_arguments, args);
            }
        #endregion
        } // class FactoryWithHash

        /// <summary>
        /// A couple of other classes use this to create derived classes that wrap around a business logic class and behave in the DataNode world.
        /// NOTE: I should fix XmlSerializer and remove this.
        /// </summary>
        [XmlSerializerInit("*")]
        public class StaticList : IReplaceWith, IEnumerable<Object>, XmlSerializer.Self {

            /// <summary>
            /// Computed once; items must not change afterwards or the cache entry keyed on this
            /// list is lost.
            /// </summary>
            private readonly int _hashCode;
            private readonly object[] _items;

            /// <summary>
            /// Decode into the arguments used by a constructor or something else.
            /// Example usage:
            /// double A, B, C;
            /// StaticList. extract(arguments, out A, out B, out C);
            /// Sample invocation in a test.
            /// string s;
            /// long l;
            /// double d;
            /// StaticList.Extract(f.GetArguments(), out s, out l, out d);
            /// </summary>
            /// <typeparam name="T0"></typeparam>
            /// <typeparam name="T1"></typeparam>
            /// <typeparam name="T2"></typeparam>
            /// <typeparam name="T3"></typeparam>
            /// <typeparam name="T4"></typeparam>
            /// <param name="source"></param>
            /// <param name="v0"></param>
            /// <param name="v1"></param>
            /// <param name="v2"></param>
            /// <param name="v3"></param>
            /// <param name="v4"></param>
            public static void Extract<T0, T1, T2, T3, T4>(object source, out T0 v0, out T1 v1, out T2 v2, out T3 v3, out T4 v4) {
                // Throws if the source is not a StaticList or has fewer than five items; extra
                // items are ignored.
                StaticList sl = (StaticList)source;
                v0 = (T0)sl[0];
                v1 = (T1)sl[1];
                v2 = (T2)sl[2];
                v3 = (T3)sl[3];
                v4 = (T4)sl[4];
            }

            /// <summary>
            /// The internal array itself is returned, so changing it changes this list without
            /// updating its hash.
            /// </summary>
            public object[] GetItems() {
                return _items;
            }

            public override string ToString() {
                StringBuilder ret = new StringBuilder("StaticList[");
                bool first = true;
                foreach (object o in _items) {
                    if (first)
                        first = false;
                    else
                        ret.Append(", ");
                    if (null == o)
                        ret.Append("null");
                    else if (o is TransformationDataNode.Transformation)
                        ret.Append(((TransformationDataNode.Transformation)o).Method);
                    else
                        ret.Append(o);
                }
                ret.Append(']');
                return ret.ToString();
            }

            /// <summary>
            /// 
            /// </summary>
            /// <param name="source">
            /// We will not store this list directly. We'll copy the contents.
            /// This is a value object, so we can not have any one else change the argument after this is constructed.
            ///  </param>
            public StaticList(System.Collections.IList source) {
                // The source is copied, but the items are not, so a changeable item can still
                // alter the list.
                _items = new object[source.Count];
                source.CopyTo(_items, 0);
                uint hashCodeBuilder = (uint)typeof(StaticList).GetHashCode();
                foreach (object item in _items) {
                    // Rotate left by 3 before each item, so position matters. For example, with a
                    // start of 1 and no items OR-ed in, two items give 1, then 8, then 64.
                    hashCodeBuilder = (hashCodeBuilder << 3) | (hashCodeBuilder >> (32 - 3));
                    // Items are OR-ed in, not XOR-ed, so bits only accumulate and many long lists
                    // reach the same hash; Equals still compares each item.
                    if (null != item)
                        hashCodeBuilder |= (uint)item.GetHashCode();
                }
                _hashCode = (int)hashCodeBuilder;
            } // constructor()

            /// <summary>
            /// Use these arguments without any copying.  No need to worry that the user will change the contents of the array.
            /// The array will be the SAME array passed into the constructor, so the caller _can_ change the array after we return.
            /// </summary>
            /// <param name="items"></param>
            /// <returns></returns>
            public static StaticList Create(params object[] items) {
                return new StaticList(items);
            }

            public override int GetHashCode() {
                return _hashCode;
            }

            public override bool Equals(object obj) {
                if (this == obj)
                    return true;
                StaticList other = obj as StaticList;
                if (null == other)
                    return false;
                else
                    return Equals(other);
            }
            bool Equals(StaticList other) {
                // The stored hash is compared first as a cheap way to reject unequal lists before
                // walking the items.
                if (_hashCode != other._hashCode)
                    return false;
                if (_items.Length != other._items.Length)
                    return false;
                for (int i = 0; i < _items.Length; i++)
                    if (!Object.Equals(_items[i], other._items[i]))
                        return false;
                return true;
            } // Equals()

            #region Equation Replacement
            /// <summary>
            /// Each item is replaced separately; a new list is built if any item was a replacer,
            /// even if it returned itself.
            /// </summary>
            object IReplaceWith.ReplaceWith(Dictionary<string, object> replacements) {
                bool possiblyChanged = false;
                List<object> newItems = new List<object>(_items.Length);
                foreach (object item in _items)
                    newItems.Add(ReplaceWithHelper(item, replacements, ref possiblyChanged));
                if (possiblyChanged)
                    return new StaticList(newItems);
                else
                    return this;
            }

            /// <summary>
            /// Only items implementing IReplaceWith are checked; plain items never block
            /// completion.
            /// </summary>
            public bool ReplacementsComplete() {
                foreach (object item in _items)
                    if ((item is IReplaceWith) && !((IReplaceWith)item).ReplacementsComplete())
                        return false;
                return true;
            }

            // For testing.
            public StaticList ReplaceWith(Dictionary<string, object> replacements) {
                return (StaticList)((IReplaceWith)this).ReplaceWith(replacements);
            }
            #endregion Equation Replacement

            public object this[int i] {
                get { return _items[i]; }
            }

            public int Length {
                get { return _items.Length; }
            }

            #region IEnumerable<object> Members

            public IEnumerator<object> GetEnumerator() {
                return ((IEnumerable<object>)_items).GetEnumerator();
            }

            #endregion

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return ((IEnumerable<object>)_items).GetEnumerator();
            }

        #endregion
            /// <summary>
            /// Children are written as ITEM_0, ITEM_1 and so on, but decoding reads them in
            /// document order, not by name.
            /// </summary>
            public void Encode(XmlElement body) {
                XML.XmlHelper.SetProperty(body, XmlSerializer.TYPE, STATIC_LIST);
                int i = 0;
                foreach (Object subItem in _items) {
                    XmlElement subBody = XML.XmlHelper.NewNode(body, "ITEM_" + i.ToString());
                    ++i;
                    XmlSerializer.Encode(subItem, subBody);
                }
            }
            private const string STATIC_LIST = "static_list";
            private static System.Collections.IList DecodeChildren(XmlElement body) {
                List<object> items = new List<object>();
                // Every child element becomes an item, so extra child elements under the list are
                // decoded as items too.
                foreach (XmlElement child in XML.XmlHelper.Enum(body)) {
                    items.Add(XmlSerializer.Decode(child));
                } // foreach
                return items;
            }
            public StaticList(XmlElement body) : this(DecodeChildren(body)) { }

            /// <summary>
            /// The decoder is passed the whole list element, and the XmlElement constructor decodes
            /// its children.
            /// </summary>
            private static void XmlSerializerInit() {
                XmlSerializer.RegisterDecoder(STATIC_LIST, args => new StaticList(args));
            }
        } // class StaticList

        public interface Factory : IReplaceWith  {
            /// <summary>
            /// Each DataNode has only one Factory.
            /// The value of each MetaData must never change.
            /// It must create the same type of DataNode every time this is called.
            /// 
            /// All factories are eventually used together, in the same collection
            /// (DataNode.all).  This requires them to be equal when they create the
            /// same DataNode.  I recommend using a single Factory class and limiting them
            /// through this data field, rather than deriving subclasses.
            /// </summary>
            Object MetaData {
                get;
            }
            /// <summary>
            /// 
            /// An object that represents the creation of a specific DataNode.
            /// 
            /// These are intended to be immutable.
            /// In many cases the same Factory object may be used more than once.
            /// Multiple variables (spread over multiple locations) that contain the same
            /// Factory object will be resolved via a cache to produce the same DataNode.
            /// Factory objects are typically created once and then passed around as arguments.
            /// 
            /// You can call this more than once.
            /// This will give you different links but the same DataNode objects.
            /// 
            /// These are _mostly_ normal cache semantics, so we will keep a reference to this object as
            /// long as we need to make sure we are providing the correct results.
            /// But we might "reload" if you ask for this after you have let go of it.
            /// </summary>
            /// <param name="dataNode">
            /// The DataNode that you are indirectly referencing is returned here.
            /// Sometimes the returned value is just a place holder to represent future behavior.
            /// 
            /// You can not rely on this value.  Some DataNodes are purely lazy, and this function just
            /// doesn't initialize.
            /// Other DataNodes are only sort of lazy, and you get something that is missing the real value.
            /// 
            /// You really must use the Link, and all it's relatives, to get the real value.
            /// All DataNode values should be functional, so it doesn't matter if you
            /// missed something between the request and the callback.
            /// I hope to polish that a little more in the future, but currently I know
            /// it's safe to use the Link and recommended here and elsewhere, and I'm not
            /// sure about using the DataNode here.
            /// </param>
            /// <param name="callback">
            /// As soon as you call this function, anything can happen, from a "do nothing"
            /// to calling the callback to being called several times.
            /// 
            /// NOTE: If/when we allow listeners to be destroyed, we should try to define some
            /// semantics that don't allow any more action after that point, even if that means
            /// we can not support some edge cases properly.  I've had an unusual amount of issues
            /// with my own code calling the callback at a timer this week, and finally realized that
            /// was changing state, and then an exception happened and we got into an illegal state.</param>
            /// <returns>
            /// When you want to undo the call, release this and everything else will dispose correctly.
            /// </returns>
            DataNode.Link Find(out DataNode dataNode, Action callback = null);
        } // DataNode.Factory

        /// <summary>
        /// Returning the same instance means unchanged; containers rely on this to avoid building
        /// new copies.
        /// </summary>
        public interface IReplaceWith {
            /// <summary>
            /// This is used when you want to dynamically
            /// incorporate outside information into a DataNode.
            /// Each value which might need to be replaced will be called with these replacements.
            /// The value can be replaced with the new value, or the object can make any changes it needs.
            /// If there are no changes to make, then the object can just return itself.
            /// 
            /// This is used internally to support function args.  Sometimes the body of a function
            /// might be an exact copy of a DataNode we'd get anyway.  Sometimes it will be
            /// nearly exact.  Which might mislead you to use this to replace a Source
            /// with a internal box, or an equation that generates a reasonable result.
            /// 
            /// The KEYS of replacements will be the Symbols passed into the function with
            /// the Symbol prefix and postfix removed.  The arguments are:
            /// * Everything needed to rebuild a DataNode exactly,
            /// * The debug messages we get from a query,
            /// * Some test messages about equation replacements,
            /// * See below.
            /// </summary>
            /// <param name="replacements"></param>
            /// <returns>
            /// This should return "this" if the current object has no changes.
            /// Otherwise return a new object that may contain updates.  The caller will
            /// repeat the ReplaceWith logic potentially many times, referencing an object
            /// which warned us to expect changes.  So don't expect it to be free.
            /// 
            /// Note that this can fail if an infinite recursion has been detected.  In
            /// which case you may want to evaluate the single object to peel it back a level.
            /// </returns>
            object ReplaceWith(Dictionary<string, object> replacements);
            /// <summary>
            /// I like to ignore a function call (which needs
            /// additional parameters to fill in the blanks) if we can not determine all of
            /// the information we need immediately.  Should I use a
            /// try replaceWith() catch junkResult
            /// 
            /// REVIEW: Would it work to do something like ReplaceWith.ReplacementsComplete e
            /// No further progress can be made?
            /// For a source this would return false initially, true for a test.  For
            /// something else, like a FactoryWithHash, you must check the arguments.
            /// 
            /// Some possible specific examples
            /// 
            /// 	We ask the UI to insert a parameter when we display a function and you
            /// 	select one.  I'm trying not to display any more parameter myself.  I
            /// 	want to see the fully defined expression you entered.  I want to rename
            /// 	the parameters so there is a 1 to 1 mapping. 
            /// 
            /// 	In my "default" Reuters data on the web test, the input parameters to
            /// 	the equation editor will almost always be parameter which need to be
            /// 	replaced.  I need to see the default query so I can modify it.
            /// 
            /// 	Any chart, if you change the data ...
            /// </summary>
            /// <returns></returns>
            bool ReplacementsComplete();
        }

        /// <summary>
        /// This is returned as a result of calling Factory.find().
        /// This is basically an auto handle.  When you are done with the object, release it and everything should be cleaned up automatically.
        /// </summary>
        public interface Link {
            /// <summary>
            /// This will release the linkage so you won't get anymore callbacks.
            /// </summary>
            void Release();
        }

        #region Helpers for generic DataNodes

        /// <summary>
        /// Used by derived classes to provide the value in the typical case.
        /// 
        /// Note that we can chain through multiple DataNodes.
        /// </summary>
        public object Value {
            get { return _value; }
            protected set {
                // Listeners are told only when the value is not equal to the old one, so repeated
                // equal values produce no callbacks.
                if (!Object.Equals(_value, value)) {
                    _value = value;
                    NotifyListeners();
                }
            }
        } // value

        /// <summary>
        /// There are at least five copies of this function in the code base.  Some of the existing copies are near the center of the
        /// code and have nice comments explaining why this behavior is used.  Add a comment if you use this function yourself.
        /// </summary>
        public static bool ListContentsEqual<A, B>(IList<A> a, IList<B> b) {
            if (ReferenceEquals(a, b))
                return true;
            if (null == a || null == b)
                return false;
            if (a.Count != b.Count)
                return false;
            // Compared from the end; only the order of work differs, the result is the same.
            for (int i = a.Count - 1; i >= 0; i--)
                if (!Object.Equals(a[i], b[i]))
                    return false;
            return true;
        } // ListContentsEqual()

        protected void SetListValue<T>(IList<T> newList) {
            // Compared element by element so a new but equal list keeps the old reference and
            // sends no notification. The current value must be an IList<T> or null, otherwise the
            // cast throws.
            if (!ListContentsEqual<T, T>((IList<T>)Value, newList)) {
                Value = newList;
            }
        }

        #endregion helpers
    } // DataNode

    /// <summary>
    /// You can apply this to any class that implements either a static constructor or the XmlSerializer.Self interface.
    /// Any non-generic class should be picked up someday.
    /// Mark any generic class you hope to use with the appropriate attribute manually, so it will be picked up.
    /// Generic classes need to construct the list at run time, after all.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class XmlSerializerInitAttribute : Attribute {
        /// <summary>
        /// The default method that should be run when this class is loaded.
        /// </summary>
        public readonly string MethodName;
        /// <summary>
        /// A class that suppors XmlSerializer should have one of the folowing formats.
        /// 0) The class should implement the XmlSerializer.Self interface.
        /// 1) This class should have a public static function TYPE,
        /// 2) This class should have a private XmlSerializerInit() function, tagged with the XmlSerializerInit attribute., or
        /// 3) This class should support the File Format 2.0 format, public constructor that takes an XmlElement source.
        /// All MethodName calls will be called at the same.  You can use XmlSerializer functions.
        /// </summary>
        /// <param name="methodName">Null or missing means the standard one or two argument constructor InitialXmlSerializerRegistration().  Use "*" for the typical name XmlSerializerInit().</param>
        public XmlSerializerInitAttribute(string methodName = null) {
            // "*" is shorthand for the usual XmlSerializerInit method name.
            if ("*" == methodName)
                methodName = "XmlSerializerInit";
            MethodName = methodName;
        }
    }
} // CyleNia.ZenbeLio
