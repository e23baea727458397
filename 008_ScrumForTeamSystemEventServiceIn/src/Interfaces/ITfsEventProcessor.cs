namespace ScrumForTeamSystem.EventService.Infrastructure.Interfaces
{
    /// <summary>
    /// A plug-in, exported through MEF, that acts on the events the worker hands it.
    /// </summary>
    public interface ITfsEventProcessor : IMessageProducer
    {
        void ProcessEvent(ITfsEvent tfsEvent);
    }
}
