/*
 * Contract for a log that records the messages of registered producers and writes exceptions or
 * text to the event log.
 */
using System;

namespace ScrumForTeamSystem.EventService.Infrastructure.Interfaces
{
    public interface IActionLoggingService
    {
        bool HasValidOutputPath { get; }

        void LogEventMessage(string eventMessage);

        void RegisterLogGenerator(IMessageProducer eventCreator);

        void WriteToEventLog(Exception ex);

        void WriteToEventLog(string message);
    }
}
