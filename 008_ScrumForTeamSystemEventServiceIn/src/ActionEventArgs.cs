/*
 * Event arguments that carry either a text message or an exception from a message producer to its
 * listeners; each value is set once by the constructor.
 */
using System;

namespace ScrumForTeamSystem.EventService.Infrastructure
{
    public class ActionEventArgs : EventArgs
    {
        public ActionEventArgs(string eventMessage)
        {
            this.EventMessage = eventMessage;
        }

        public string EventMessage { get; private set; }
    }

    public class ExceptionActionEventArgs : EventArgs
    {
        public ExceptionActionEventArgs(Exception exception)
        {
            this.Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
