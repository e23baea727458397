namespace ScrumForTeamSystem.EventService.Infrastructure.Interfaces
{
    /// <summary>
    /// Hands each queued event to every registered processor.
    /// </summary>
    public interface IWorkerProcess : IMessageProducer
    {
        void RegisterProcessor(ITfsEventProcessor processor);
    }
}
