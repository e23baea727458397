using System;
using System.Collections.Generic;
using System.Globalization;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;
using Resources = ScrumForTeamSystem.EventService.Services.Properties.Resources;

namespace ScrumForTeamSystem.EventService.Services
{
    /// <summary>
    /// Custom DependancyResolver for the EventService
    /// </summary>
    internal class CustomDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// Holds one shared instance per interface type, so every caller of a given interface
        /// receives the same object.
        /// </summary>
        readonly Dictionary<Type, object> services;
        /// <summary>
        /// The flag is not synchronised, so concurrent first calls could both run SetUp and the
        /// second would fail on duplicate keys.
        /// </summary>
        bool isFirstRun;

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomDependencyResolver"/> class.
        /// </summary>
        public CustomDependencyResolver()
        {
            services = new Dictionary<Type, object>();
            isFirstRun = true;
        }

        /// <summary>
        /// Gets a service implementation for the specified type.
        /// </summary>
        /// <typeparam name="T">The interface type</typeparam>
        /// <returns>The concrete type</returns>
        /// <exception cref="ServiceException"></exception>
        public T GetImplementationOf<T>()
        {
            if (isFirstRun)
            {
                // Cleared before SetUp runs, so if SetUp throws it is not retried and later
                // lookups see whatever was registered before the failure.
                isFirstRun = false; // this is to prevent multiple setups, should be prevented anyway by the DependencyResolver.
                SetUp();
            }

            if (!services.ContainsKey(typeof(T)))
            {
                // The message names only the short type name, not its namespace.
                throw new ServiceException("CustomDependencyResolver", String.Format(CultureInfo.InvariantCulture, Resources.String006, typeof(T).Name));
            }

            return (T)services[typeof(T)];
        }

        /// <summary>
        /// Sets up the services and plugins
        /// </summary>
        public void SetUp()
        {
            // instantiate the service objects
            IActionLoggingService actionLoggingService = new ActionLogService();
            // Created before the repository and the worker process because both take their
            // dependencies through the constructor.
            ICachingService cachingService = new CachingService();
            IEventQueueService eventQueueService = new EventQueueService();
            IWorkerProcess workerProcess = new WorkerProcess(eventQueueService);
            IServerConnectionService serverConnectionService = new ServerConnectionService();
            IWorkItemStoreRepository workItemStoreRepository = new WorkItemStoreRepository(serverConnectionService, cachingService);

            // register with the dependency container
            services.Add(typeof(ICachingService), cachingService);
            services.Add(typeof(IEventQueueService), eventQueueService);
            services.Add(typeof(IWorkerProcess), workerProcess);
            services.Add(typeof(IServerConnectionService), serverConnectionService);
            services.Add(typeof(IWorkItemStoreRepository), workItemStoreRepository);
            // register logging service with the dependency container.
            services.Add(typeof(IActionLoggingService), actionLoggingService);

            // tell logservice to subscribe to the available producers.
            actionLoggingService.RegisterLogGenerator(eventQueueService);
            // The caching service is registered as a log generator too, so its messages reach the
            // logging service once its events are subscribed.
            actionLoggingService.RegisterLogGenerator(workerProcess);
            actionLoggingService.RegisterLogGenerator(serverConnectionService);
            actionLoggingService.RegisterLogGenerator(workItemStoreRepository);
            actionLoggingService.RegisterLogGenerator(cachingService);

            // Only ServiceException is caught; plug-in loading failures of that kind are logged
            // and start-up still continues with no processors.
            try
            {
                // load the plugin assemblies
                var pluginLoader = new EventProcessorsLoader(workerProcess, actionLoggingService);
                pluginLoader.LoadPluginAssemblies();
            }
            catch (ServiceException exception)
            {
                actionLoggingService.LogEventMessage(String.Format(CultureInfo.InvariantCulture, Resources.String007, exception.Message));
                actionLoggingService.WriteToEventLog(exception);
            }

            // The started message is written even after a plug-in failure above.
            actionLoggingService.LogEventMessage(Resources.String008);
            actionLoggingService.WriteToEventLog(Resources.String008);
        }
    }
}
