using System;

namespace ScrumForTeamSystem.EventService.Infrastructure.Interfaces
{
    /// <summary>
    /// A service or processor whose messages and exceptions the action log service records.
    /// </summary>
    public interface IMessageProducer
    {
        event EventHandler<ActionEventArgs> Message;

        event EventHandler<ExceptionActionEventArgs> ExceptionMessage;
    }
}
