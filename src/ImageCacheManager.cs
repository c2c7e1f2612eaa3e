using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// There are several places to get/cache "pictures".  This is a place to provide
    /// one lookup for most of them. (Not the thumbnail charts.) The server will search
    /// several folders form most request. 
    /// </summary>
    public class ImageCacheManager
    {
        public const string ALERTS = "/Alerts/";
        public const string FILTERS = "/Filters/";
        public const string TEXTURES = "/Texture/";
        public const string GIF_CHARTS = "/GifCharts/";

        public const int ICON_HEIGHT = 20;
        public const int ICON_WIDTH = 40;
        public const int DAILY_CHART_WIDTH = 66;
        public const int WEEKLY_CHART_WIDTH = 53;

        readonly ISendManager _sendManager;

        /// <summary>
        /// Both queues are last-in first-out, so the most recently requested image is sent first.
        /// The normal queue is always drained before the low-priority one.
        /// </summary>
        UniqueStack<ImageHolder> _normal = new UniqueStack<ImageHolder>();
        UniqueStack<ImageHolder> _lowPriority = new UniqueStack<ImageHolder>();
        /// <summary>
        /// Entries are never removed. Once a holder exists for a key, every later Get returns that
        /// same holder.
        /// </summary>
        Dictionary<Key, ImageHolder> _all = new Dictionary<Key, ImageHolder>();

        /// <summary>
        /// Simple keys.  The two strings are immutable, so this object is immutable an can be a Dictionary key.
        /// </summary>
        struct Key
        {
            /// <summary>
            /// Default struct equality and hashing compare both fields by value, so two keys built
            /// from equal strings match.
            /// </summary>
            public string Location;
            public string FileName;
        }

        /// <summary>
        /// Protects the 3 collections above.
        /// </summary>
        object _mutex = new object();

        internal ImageCacheManager(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }

        /// <summary>
        /// I'd like to get bitmaps by category.  But the server just wants a folder name 
        /// and a file name.  
        /// </summary>
        public Bitmap GetAlert(string internalCode, bool lowPriority = false) { return Get(ALERTS, internalCode + ".gif", lowPriority); }
        public Bitmap GetFilter(string internalCode, bool lowPriority = false) { return Get(FILTERS, internalCode + ".gif", lowPriority); }

        /// <summary>
        /// Called when a remote file gets loaded into the cache.
        /// 
        /// May be called from any thread. May contained blocked or slowly running methods.  Must not call any UI functions.
        /// </summary>
        public event CachedImageAvailable CachedImageAvailable;

        /// <summary>
        /// Get a specific picture.
        /// </summary>
        /// <param name="location">One of ALERTS, FILTERS, TEXTURES.</param>
        /// <param name="fileName">A filename with the three character lower case extension.</param>
        /// <param name="setTime">Set this to false to suppress the reload count attempt logic.  This app will not ask for this bitmap again.</param>
        public Bitmap Get(string location, string fileName, bool lowPriority = false, bool setTime = true)
        {
            var key = new Key() { FileName = fileName, Location = location };
            ImageHolder imageHolder;
            lock (_mutex)
            {
                if (!_all.TryGetValue(key, out imageHolder))
                {
                    imageHolder = new ImageHolder(this, location, fileName);
                    _all.Add(key, imageHolder);
                }
                // Only images not yet sent are queued again. SentToServer and Ready holders are
                // returned as they are.
                if (Status.New == imageHolder.Status || Status.LocalQueue == imageHolder.Status)
                { 
                    imageHolder.Status = Status.LocalQueue;
                    if (lowPriority)
                    {
                        // A low-priority request never demotes an image already in the normal
                        // queue. A normal request moves the image out of the low-priority queue.
                        if (!_normal.Contains(imageHolder))
                        {
                            _lowPriority.Push(imageHolder);
                        }
                    }
                    else
                    {
                        _normal.Push(imageHolder);
                        _lowPriority.Remove(imageHolder);
                    }
                    CheckForWork();
                }
                
            }
            // The bitmap is null until the download completes. Callers are expected to ask again
            // after CachedImageAvailable.
            return imageHolder.Bitmap;
        }

        /// <summary>
        /// Try again for this item.  Presser on
        /// </summary>
        private void ReAdd(string location, string fileName)
        {
            // A failed download is queued again at normal priority. This happens each time the
            // body comes back null.
            Get(location, fileName, false, false);
        }

        /// <summary>
        /// It's either client or server memory, but not 
        /// both.  And never neither.  Client memory is
        /// fast but not where not needed.
        /// </summary>
        class ImageHolder
        {
            public string Location { get; private set; }
            public string FileName { get; private set; }
            public Bitmap Bitmap { get; private set; }
            public Status Status { get; set; }
            private readonly ImageCacheManager _imageCacheManager;

            public ImageHolder(ImageCacheManager imageCacheManager, string location, string fileName)
            {
                _imageCacheManager = imageCacheManager;
                Location = location;
                FileName = fileName;
            }

            public void SendNow()
            {
                // The status is set before sending, so a Get racing with the send does not queue
                // the image twice.
                Status = Status.SentToServer;
                _imageCacheManager._sendManager.SendMessage(
                    TalkWithServer.CreateMessage("command", "download", "location", Location, "file", FileName),
                     Response, false, null, null);
            }

            private void Response(byte[] body, object unused)
            {
                lock (_imageCacheManager._mutex)
                {
                    // The request slot is returned first, whatever the outcome, so the 50-request
                    // budget is never used up by failures.
                    _imageCacheManager._requestsAvailable++;
                }
                if (body == null)
                {
                    Status = Status.New;
                    _imageCacheManager.ReAdd(Location, FileName);
                    return;
                }
                Status = Status.Ready;
                // A body that cannot be decoded leaves Bitmap null but Status Ready, so that image
                // is not requested again.
                try
                {
                    var asStream = new MemoryStream(body);
                    Bitmap = new Bitmap(asStream);
                }
                catch
                {
                    //Do nothing
                }
                _imageCacheManager.ReportSoon();
                _imageCacheManager.CheckForWork();
            }
        }

        private enum Status
        {
            New,
            LocalQueue,
            SentToServer,
            Ready,
        }




        /// <summary>
        /// At most this many downloads are outstanding at once. CheckForWork sends more as each
        /// response returns a slot.
        /// </summary>
        private int _requestsAvailable = 50;
        /// <summary>
        /// A stack in which each item appears at most once. Push of an item already present moves
        /// it to the top. Pop on an empty stack returns default(T), and all operations are constant
        /// time through the map.
        /// </summary>
        class UniqueStack<T>
        {
            readonly LinkedList<T> _asStack = new LinkedList<T>();
            readonly Dictionary<T, LinkedListNode<T>> _asMap = new Dictionary<T, LinkedListNode<T>>();

            public bool Contains(T item)
            {
                return _asMap.ContainsKey(item);
            }

            public void Remove(T item)
            {
                LinkedListNode<T> existingNode;
                if (_asMap.TryGetValue(item, out existingNode))
                {
                    _asMap.Remove(item);
                    _asStack.Remove(existingNode);
                }
            }
            
            public bool Empty()
            {
                return 0 == _asMap.Count;
            }

            public T Pop()
            {
                if (Empty())
                {
                    return default(T);
                }
                T answer = _asStack.First.Value;
                Remove(answer);
                return answer;
            }

            public void Push(T item)
            {
                Remove(item);
                _asMap[item] = _asStack.AddFirst(item);
            }
        }

        private void CheckForWork()
        {
            lock (_mutex)
            {
                // This sends queued images until the slots run out or both queues are empty.
                while (_requestsAvailable > 0)
                {
                    if (!_normal.Empty())
                    {
                        SendNow(_normal.Pop());
                        continue;
                    }
                    if (!_lowPriority.Empty())
                    {
                        SendNow(_lowPriority.Pop());
                        continue;
                    }
                    break;
                }
            }
        }

        private void SendNow(ImageHolder imageHolder)
        {
            // The caller holds _mutex, which guards the slot count.
            _requestsAvailable--;
            imageHolder.SendNow();
        }

        private volatile bool _reportIsPending = false;

        /// <summary>
        /// Many completions in a burst produce one CachedImageAvailable rather than one per image.
        /// </summary>
        private void ReportSoon()
        {
            lock (_mutex)
            {
                if (!_reportIsPending)
                {
                    _reportIsPending = true;
                    ThreadPool.QueueUserWorkItem(ReportSoonCallback);
                }
            }
        }

        private void ReportSoonCallback(object unused)
        {
            Thread.Sleep(0);
            lock (_mutex)
            { 
                // The flag is cleared before the event is raised, so images that arrive during the
                // callback schedule another report instead of being missed.
                _reportIsPending = false;
            }
            var callback = CachedImageAvailable;
            if (null != callback)
            {
                callback();
            }
        }
    }
}
