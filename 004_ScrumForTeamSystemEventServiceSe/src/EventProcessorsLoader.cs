using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;

namespace ScrumForTeamSystem.EventService.Services
{
    /// <summary>
    /// Loads the event processor plug-ins exported through MEF from the service's own folder.
    /// </summary>
    internal class EventProcessorsLoader
    {
        private const string SearchPattern = "ScrumForTeamSystem.EventService.*.dll";
        private readonly IWorkerProcess workerProcess;
        private readonly IActionLoggingService actionLoggingService;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventProcessorsLoader"/> class.
        /// </summary>
        /// <param name="workerProcess">The worker the processors are registered with.</param>
        /// <param name="actionLoggingService">The log service the processors report to.</param>
        public EventProcessorsLoader(IWorkerProcess workerProcess, IActionLoggingService actionLoggingService)
        {
            this.workerProcess = workerProcess;
            this.actionLoggingService = actionLoggingService;
        }

        /// <summary>
        /// Registers every exported processor with the worker and as a log generator.
        /// </summary>
        /// <exception cref="ServiceException">The plug-ins could not be loaded.</exception>
        public void LoadPluginAssemblies()
        {
            try
            {
                // The folder the assembly was loaded from, not a shadow copy of it.
                var folder = Path.GetDirectoryName(new Uri(typeof(EventProcessorsLoader).Assembly.CodeBase).LocalPath);
                var container = new CompositionContainer(new DirectoryCatalog(folder, SearchPattern));

                foreach (var processor in container.GetExportedValues<ITfsEventProcessor>())
                {
                    workerProcess.RegisterProcessor(processor);
                    actionLoggingService.RegisterLogGenerator(processor);
                }
            }
            catch (Exception ex)
            {
                throw new ServiceException("Event Processors Loader", ex);
            }
        }
    }
}
