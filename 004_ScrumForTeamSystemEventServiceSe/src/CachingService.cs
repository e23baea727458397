using System;
using System.Globalization;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;

namespace ScrumForTeamSystem.EventService.Services
{
    /// <summary>
    /// Caching service that wraps the Enterprise Library caching.
    /// </summary>
    internal class CachingService : ICachingService, IMessageProducer
    {
        /// <summary>
        /// The cache manager comes from the default configuration, so every instance of this
        /// service shares the cache configured for the application.
        /// </summary>
        readonly CacheManager cacheManager;
        readonly int cacheDuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="CachingService"/> class.
        /// </summary>
        public CachingService()
        {
            cacheManager = CacheFactory.GetCacheManager();
            // Read once at construction; a later settings change does not affect this instance. A
            // value of 300 gives each item a five minute sliding window.
            cacheDuration = Properties.Settings.Default.CacheDurationSeconds;
        }

        #region Implementation of ICachingService

        /// <summary>
        /// Adds an object to the cache. The Object will be cached as long as it is asked for again within the specified cache duration specified
        /// in the Settings file.
        /// </summary>
        /// <typeparam name="T">The type of the object to cache</typeparam>
        /// <param name="cacheId">The cache id.</param>
        /// <param name="item">The item.</param>
        public void CacheObject<T>(String cacheId, T item)
        {
            // Removing an existing entry first makes a call with a known key replace the stored
            // item and restart its sliding expiry instead of failing on a duplicate.
            if (ContainsKey(cacheId))
            {
                // remove item from cache.
                cacheManager.Remove(cacheId);
            }
            // adding the object to the cache, object will expire if not used in the cachespan specified in the settings.
            cacheManager.Add(cacheId, item, CacheItemPriority.Normal, null, new SlidingTime(TimeSpan.FromSeconds(cacheDuration)));

            // The message is raised only when both events have handlers, so a service with just
            // one handler attached reports nothing here.
            if (!IsSubscribbed) return;

            // event message; a null item is named by its declared type.
            var message = new ActionEventArgs(String.Format(CultureInfo.CurrentUICulture, "Object of type '{0}' added to cache under id '{1}'", (item == null ? typeof(T) : item.GetType()).FullName, cacheId));
            Message(this, message);
        }

        /// <summary>
        /// Check whether cache contains an object under the specified key.
        /// </summary>
        /// <param name="cacheId">The cache id.</param>
        /// <returns></returns>
        public Boolean ContainsKey(String cacheId)
        {
            return cacheManager.Contains(cacheId);
        }

        /// <summary>
        /// Gets the cached item from the cache, returns default value when no object was found when querying the cache by key
        /// </summary>
        /// <typeparam name="T">The items type</typeparam>
        /// <param name="cacheId"> </param>
        /// <returns></returns>
        public T GetCachedItem<T>(String cacheId)
        {
            // default value of T;
            var getCachedItem = default(T);

            // A missing or expired key returns default(T) without raising any message, so callers
            // cannot tell a miss from a stored default value.
            if (ContainsKey(cacheId))
            {
                try
                {
                    // The type check runs before the cast so a mismatch is reported as a
                    // ServiceException naming the key and the requested type, not as an
                    // InvalidCastException.
                    if (!IsTypeOf(cacheId, typeof(T)))
                    {
                        var message = String.Format(CultureInfo.CurrentUICulture, "Get Cached Item Error: The cached item with Id '{0}' is not of the specified type '{1}'", cacheId, typeof(T).FullName);
                        throw new ServiceException("CachingService", message);
                    }

                    // The item can expire between the Contains check and this read; a null result
                    // then fails the cast for value types and is caught below.
                    getCachedItem = (T)(cacheManager[cacheId]);
                }
                catch (Exception ex)
                {
                    // when this service is unsubscribbed, and an exception is thrown we throw a real exception.
                    if (IsSubscribbed)
                    {
                        // When subscribed, the failure is reported through the event and
                        // default(T) is returned, so callers never see the exception.
                        ExceptionMessage(this, new ExceptionActionEventArgs(ex));
                    }
                    else
                    {
                        // Without both handlers attached the original exception propagates
                        // unchanged.
                        throw;
                    }
                }
            }
            return getCachedItem;
        }

        /// <summary>
        /// Determines whether a cached item for the given cacheId is of the type specified.
        /// </summary>
        /// <param name="cacheId">The cache id.</param>
        /// <param name="type">The type.</param>
        /// <returns><c>true</c> if the specified cache id is of type; otherwise, <c>false</c>.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public Boolean IsTypeOf(String cacheId, Type type)
        {
            if (type == null) throw new ArgumentNullException("type");

            // A stored null passes for any type; the cast in GetCachedItem then fails only for
            // value types.
            return ContainsKey(cacheId) && (cacheManager[cacheId] == null || type.IsAssignableFrom(((object)cacheManager[cacheId]).GetType()));
        }

        #endregion

        #region Implementation of IMessageProducer

        /// <summary>
        /// Raises a message event, for informing other parts of the system what is going on internally
        /// </summary>
        public event EventHandler<ActionEventArgs> Message;

        /// <summary>
        /// Raises the Exception event, to inform other parts of the system an exception has occurred internally.
        /// </summary>
        public event EventHandler<ExceptionActionEventArgs> ExceptionMessage;

        /// <summary>
        /// Specifies whether this instance Is Subscribed to its events.
        /// </summary>
        private Boolean IsSubscribbed
        {
            // Both events must have handlers; callers use this to choose between raising an event
            // and throwing.
            get { return Message != null && ExceptionMessage != null; }
        }
        #endregion
    }
}
