// Stand-in for Enterprise Library Caching (Microsoft.Practices.EnterpriseLibrary.Caching), which no
// package registry here serves: the members the event service calls, handed on to
// System.Runtime.Caching.MemoryCache with sliding expiry. Written for this project.
using System;
using System.Runtime.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;

namespace Microsoft.Practices.EnterpriseLibrary.Caching
{
    /// <summary>
    /// Gives the application's one default cache.
    /// </summary>
    public static class CacheFactory
    {
        private static readonly CacheManager DefaultCacheManager = new CacheManager();

        public static CacheManager GetCacheManager()
        {
            return DefaultCacheManager;
        }
    }

    public enum CacheItemPriority
    {
        Normal
    }

    /// <summary>
    /// Called when an item is removed; the event service passes none.
    /// </summary>
    public interface ICacheItemRefreshAction
    {
    }

    /// <summary>
    /// A cache of keyed items; null items are kept, as Enterprise Library keeps them.
    /// </summary>
    public class CacheManager
    {
        private static readonly object NullItem = new object();
        private readonly MemoryCache cache = new MemoryCache("EnterpriseLibraryCaching");

        public object this[string key]
        {
            get
            {
                var item = this.cache.Get(key);
                return item == NullItem ? null : item;
            }
        }

        /// <summary>
        /// Adds the item, replacing any item under the key. Priority and refresh action are not
        /// used; the last sliding expiration given decides how long an unread item lives.
        /// </summary>
        public void Add(string key, object value, CacheItemPriority scavengingPriority, ICacheItemRefreshAction refreshAction, params SlidingTime[] expirations)
        {
            var policy = new CacheItemPolicy();
            foreach (var expiration in expirations)
            {
                policy.SlidingExpiration = expiration.ItemSlidingExpiration;
            }

            this.cache.Set(key, value ?? NullItem, policy);
        }

        public bool Contains(string key)
        {
            return this.cache.Contains(key);
        }

        public void Remove(string key)
        {
            this.cache.Remove(key);
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Caching.Expirations
{
    /// <summary>
    /// Expires an item that has not been read for the given time.
    /// </summary>
    public class SlidingTime
    {
        public SlidingTime(TimeSpan slidingExpiration)
        {
            this.ItemSlidingExpiration = slidingExpiration;
        }

        public TimeSpan ItemSlidingExpiration { get; private set; }
    }
}
