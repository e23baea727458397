using System;

namespace ScrumForTeamSystem.EventService.Infrastructure
{
    /// <summary>
    /// A failure inside the event service; Source names the service that raised it.
    /// </summary>
    [Serializable]
    public class ServiceException : Exception
    {
        public ServiceException(string serviceName, string message)
            : base(message)
        {
            this.Source = serviceName;
        }

        public ServiceException(string serviceName, Exception innerException)
            : this(serviceName, innerException == null ? null : innerException.Message, innerException)
        {
        }

        public ServiceException(string serviceName, string message, Exception innerException)
            : base(message, innerException)
        {
            this.Source = serviceName;
        }
    }
}
