using System;
using System.Globalization;
using System.Linq;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;

namespace ScrumForTeamSystem.EventService.Services
{
    /// <summary>
    /// The Event Queue service. A FIFO queue for adding and removing Team Foundation Events.
    /// </summary>
    internal class EventQueueService : IEventQueueService, IMessageProducer
    {
        /// <summary>
        /// Not synchronised; concurrent enqueue and dequeue calls need external locking.
        /// </summary>
        readonly System.Collections.Generic.Queue<ITfsEvent> queue;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventQueueService"/> class.
        /// </summary>
        public EventQueueService()
        {
            queue = new System.Collections.Generic.Queue<ITfsEvent>();
        }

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
        /// Occurs when an event is enqueued.
        /// </summary>
        public event EventHandler ObjectEnqueued;

        /// <summary>
        /// Determines whether this queue has queued events.
        /// </summary>
        public Boolean HasQueuedEvents
        {
            // Callers should check this before Dequeue, which throws InvalidOperationException on
            // an empty queue.
            get { return queue.Count != 0; }
        }

        /// <summary>
        /// Specifies whether this instance Is Subscribed to its events.
        /// </summary>
        private Boolean IsSubscribed
        {
            get { return Message != null && ExceptionMessage != null; }
        }
        #endregion

        /// <summary>
        /// Dequeues this instance.
        /// </summary>
        /// <returns></returns>
        public ITfsEvent Dequeue()
        {
            // Throws InvalidOperationException when the queue is empty, before any message is
            // raised.
            var eventReturned = queue.Dequeue();

            if (IsSubscribed)
            {
                // prepare message
                var args = new ActionEventArgs(String.Format(CultureInfo.CurrentUICulture, "'{0}' Object Dequeued. Queue Count: {1}", eventReturned.EventSource.GetType().Name, queue.Count));
                // raise message event
                Message(this, args);
            }

            // The count in the message excludes the returned event; dequeuing from three leaves a
            // reported count of 2.
            return eventReturned;
        }

        /// <summary>
        /// Enqueues the specified event source object, with the specified serverIdentity.
        /// </summary>
        /// <param name="eventSource">The event source object.</param>
        /// <param name="serverIdentity">The server Identity object containing the server name and id and the user id and name generating the event.</param>
        /// <exception cref="ArgumentNullException">eventSource is empty</exception>
        public void Enqueue(Object eventSource, TFSIdentity serverIdentity)
        {
            // Only the event source is validated; a null server identity is queued as given.
            if (eventSource == null) throw new ArgumentNullException("eventSource");

            // The event is queued before subscribers are notified, so a handler of ObjectEnqueued
            // can dequeue it at once.
            queue.Enqueue(new TfsEvent(eventSource, serverIdentity));

            if (IsSubscribed)
            {
                // prepare message
                var args = new ActionEventArgs(String.Format(CultureInfo.CurrentUICulture, "'{0}' Object Enqueued. Queue Count: {1}", eventSource.GetType().Name, queue.Count));
                // raise message event
                Message(this, args);
            }

            // ObjectEnqueued is raised whether or not the message events are subscribed.
            if (ObjectEnqueued != null)
            {
                // inform subscribers object is enqueued.
                ObjectEnqueued(this, EventArgs.Empty);
            }
        }

        /// <summary> 
        /// Returns all queued events, without dequeueing them.
        /// </summary>
        /// <returns></returns>
        public ITfsEvent[] PeekQueuedEvents()
        {
            // Returns a copy in first-in first-out order, so changing the array does not alter the
            // queue.
            return queue.ToArray();
        }

        /// <summary>
        /// Returns all queued events for a specified event sourcetype without dequeuing them.
        /// </summary>
        /// <param name="eventType">The event source type.</param>
        /// <returns></returns>
        public ITfsEvent[] PeekQueuedEventsByEventType(Type eventType)
        {
            // Matching uses Equals on the exact type, so events of derived source types are not
            // included.
            var queriedEvents = queue.ToArray().Where(o=>o.EventSourceType.Equals(eventType));
            return queriedEvents.ToArray();
        }
    }
}
