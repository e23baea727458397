using System;

namespace ScrumForTeamSystem.EventService.Infrastructure.Interfaces
{
    public interface IServerConnectionService : IMessageProducer
    {
        /// <summary>
        /// Gives the team project collection at the address as a service provider.
        /// </summary>
        IServiceProvider GetTfsServiceProvider(string tfsAddress);
    }
}
