/*
 * Hands out a WorkItemStore for a server address, optionally reusing one kept in the caching
 * service under an address-and-session key. Both public overloads lead to the private method. That
 * method checks the cache first, and otherwise gets a service provider from the connection service
 * and pulls the store from it. Connection failures go to ExceptionMessage subscribers if there are
 * any and are thrown otherwise.
 */
using System;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace ScrumForTeamSystem.EventService.Services
{
    internal class WorkItemStoreRepository : IWorkItemStoreRepository, IMessageProducer
    {
        private readonly ICachingService cachingService;
        private readonly IServerConnectionService connectionService;

        public WorkItemStoreRepository(IServerConnectionService connectionService, ICachingService cachingService)
        {
            this.connectionService = connectionService;
            this.cachingService = cachingService;
        }

        public event EventHandler<ActionEventArgs> Message;

        public event EventHandler<ExceptionActionEventArgs> ExceptionMessage;

        /// <summary>
        /// True only while a handler is attached to Message, so the load notice is raised only when
        /// someone listens.
        /// </summary>
        private bool IsSubscribed
        {
            get { return Message != null; }
        }

        public WorkItemStore GetWorkItemStore(string tfsAddress)
        {
            // An empty session id means every caller of this overload for one address shares one
            // cache entry.
            return GetWorkItemStore(tfsAddress, string.Empty);
        }

        public WorkItemStore GetWorkItemStore(string tfsAddress, string sessionId)
        {
            // Whether caching applies comes from the application setting, not from the caller.
            return GetWorkItemStore(tfsAddress, sessionId, Properties.Settings.Default.CacheWorkItemStores);
        }

        private static bool HasServerConnection(IServiceProvider tfs)
        {
            return tfs != null;
        }

        private WorkItemStore GetWorkItemStore(string tfsAddress, string sessionId, bool useCache)
        {
            // For address A and session s1 the key is A__s1; with no session it is A__.
            string cachedWorkItemStoreKey = tfsAddress + "__" + sessionId;

            if (useCache)
            {
                if (cachingService.ContainsKey(cachedWorkItemStoreKey))
                {
                    // the store is cached already, so return it
                    var cachedWorkItemStore = cachingService.GetCachedItem<WorkItemStore>(cachedWorkItemStoreKey);

                    // A cached null is not returned; the code falls through and fetches a fresh
                    // store.
                    if (cachedWorkItemStore != null)
                    {
                        return cachedWorkItemStore;
                    }
                }
            }

            IServiceProvider tfs = null;

            try
            {
                tfs = connectionService.GetTfsServiceProvider(tfsAddress);
            }
            catch (Exception ex)
            {
                var serviceException = new ServiceException("Work Item Store Repository", ex);
                // With a subscriber the error is reported and not thrown, so tfs stays null and
                // the method returns null below.
                if (ExceptionMessage != null)
                {
                    ExceptionMessage(this, new ExceptionActionEventArgs(serviceException));
                }
                else
                {
                    throw serviceException;
                }
            }

            if (!HasServerConnection(tfs) || tfs == null)
            {
                // Without a provider nothing is cached and no message is raised.
                return null;
            }

            // fetch the requested service from TFS
            var workItemStore = (WorkItemStore)tfs.GetService(typeof(WorkItemStore));

            if (useCache)
            {
                // Stored under the same key checked above, so the next call with this address and
                // session reuses it.
                cachingService.CacheObject(cachedWorkItemStoreKey, workItemStore);
            }

            if (IsSubscribed)
            {
                Message(this, new ActionEventArgs("WorkItemStore service loaded from tfs '" + tfsAddress + "'"));
            }

            return workItemStore;

        }
    }
}
