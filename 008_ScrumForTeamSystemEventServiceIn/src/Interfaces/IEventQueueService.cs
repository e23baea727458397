using System;

namespace ScrumForTeamSystem.EventService.Infrastructure.Interfaces
{
    /// <summary>
    /// First in, first out queue of the events TFS delivers; ObjectEnqueued tells the worker.
    /// </summary>
    public interface IEventQueueService : IMessageProducer
    {
        event EventHandler ObjectEnqueued;

        bool HasQueuedEvents { get; }

        ITfsEvent Dequeue();

        void Enqueue(object eventSource, TFSIdentity serverIdentity);

        ITfsEvent[] PeekQueuedEvents();

        ITfsEvent[] PeekQueuedEventsByEventType(Type eventType);
    }
}
