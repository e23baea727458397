/*
 * A set of rules that can also pick the rules matching a work item change.
 */
using System.Collections.Generic;

namespace ScrumForTeamSystem.EventService.Infrastructure.Interfaces
{
    public interface IRulesCollection<T> : IEnumerable<T>
    {
        IEnumerable<T> GetMatchingRules(WorkItemChangedEvent workItemChangedEvent);
    }
}
