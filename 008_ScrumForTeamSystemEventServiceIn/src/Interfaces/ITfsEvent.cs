using System;

namespace ScrumForTeamSystem.EventService.Infrastructure.Interfaces
{
    /// <summary>
    /// An event as TFS delivered it, with the server it came from.
    /// </summary>
    public interface ITfsEvent
    {
        object EventSource { get; }

        Type EventSourceType { get; }

        TFSIdentity ServerIdentity { get; }
    }
}
