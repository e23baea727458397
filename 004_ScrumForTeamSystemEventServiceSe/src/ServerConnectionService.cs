using System;
using Microsoft.TeamFoundation.Client;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;

namespace ScrumForTeamSystem.EventService.Services
{
    /// <summary>
    /// Connects to the team project collections events come from.
    /// </summary>
    internal class ServerConnectionService : IServerConnectionService
    {
        /// <summary>
        /// Raises a message event, for informing other parts of the system what is going on internally
        /// </summary>
        public event EventHandler<ActionEventArgs> Message;

        /// <summary>
        /// Raises the Exception event; connection failures are thrown to the caller instead.
        /// </summary>
        public event EventHandler<ExceptionActionEventArgs> ExceptionMessage;

        /// <summary>
        /// Gives the team project collection at the address as a service provider.
        /// </summary>
        /// <param name="tfsAddress">The collection's address.</param>
        /// <returns>The connected team project collection.</returns>
        /// <exception cref="System.Net.WebException">The server cannot be reached.</exception>
        public IServiceProvider GetTfsServiceProvider(string tfsAddress)
        {
            var collection = new TfsTeamProjectCollection(new Uri(tfsAddress));

            // Connects now, so an unreachable server fails here rather than at the first service.
            collection.EnsureAuthenticated();

            if (Message != null)
            {
                Message(this, new ActionEventArgs("Connected to tfs '" + tfsAddress + "'"));
            }

            return collection;
        }
    }
}
