using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;

namespace ScrumForTeamSystem.EventService.Services
{
    /// <summary>
    /// Takes each event off the queue as it is enqueued and hands it, in queue order and off the
    /// caller's thread, to every registered processor.
    /// </summary>
    internal class WorkerProcess : IWorkerProcess
    {
        private readonly IEventQueueService eventQueueService;
        private readonly List<ITfsEventProcessor> processors = new List<ITfsEventProcessor>();
        private readonly object syncRoot = new object();

        /// <summary>
        /// The hand-off of the last event taken; each next event waits for it.
        /// </summary>
        private Task lastHandOff = Task.FromResult(0);

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkerProcess"/> class.
        /// </summary>
        /// <param name="eventQueueService">The queue the events are taken from.</param>
        public WorkerProcess(IEventQueueService eventQueueService)
        {
            this.eventQueueService = eventQueueService;
            this.eventQueueService.ObjectEnqueued += OnObjectEnqueued;
        }

        /// <summary>
        /// Raises a message event, for informing other parts of the system what is going on internally
        /// </summary>
        public event EventHandler<ActionEventArgs> Message;

        /// <summary>
        /// Raises the Exception event with the failures the processors throw.
        /// </summary>
        public event EventHandler<ExceptionActionEventArgs> ExceptionMessage;

        /// <summary>
        /// Registers a processor to receive every event taken from now on.
        /// </summary>
        /// <param name="processor">The processor.</param>
        public void RegisterProcessor(ITfsEventProcessor processor)
        {
            lock (syncRoot)
            {
                processors.Add(processor);
            }
        }

        private void OnObjectEnqueued(object sender, EventArgs e)
        {
            // Taking the event and queuing its hand-off under one lock keeps the queue's order.
            lock (syncRoot)
            {
                var tfsEvent = eventQueueService.Dequeue();
                lastHandOff = lastHandOff.ContinueWith(task => HandOn(tfsEvent), TaskScheduler.Default);
            }
        }

        private void HandOn(ITfsEvent tfsEvent)
        {
            ITfsEventProcessor[] registered;
            lock (syncRoot)
            {
                registered = processors.ToArray();
            }

            foreach (var processor in registered)
            {
                if (Message != null)
                {
                    Message(this, new ActionEventArgs("'" + tfsEvent.EventSourceType.Name + "' event handed to " + processor.GetType().FullName));
                }

                // A failing processor is reported and does not keep the event from the others.
                try
                {
                    processor.ProcessEvent(tfsEvent);
                }
                catch (Exception ex)
                {
                    if (ExceptionMessage != null)
                    {
                        ExceptionMessage(this, new ExceptionActionEventArgs(ex));
                    }
                }
            }
        }
    }
}
