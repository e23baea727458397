/*
 * Contract that gives the work item store of the server at an address, with or without a session
 * id.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace ScrumForTeamSystem.EventService.Infrastructure.Interfaces
{
    public interface IWorkItemStoreRepository : IMessageProducer
    {
        WorkItemStore GetWorkItemStore(string tfsAddress);

        WorkItemStore GetWorkItemStore(string tfsAddress, string sessionId);
    }
}
