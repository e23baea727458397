using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ScrumForTeamSystem.EventService.AggregationService.DataObjects;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;
using ScrumForTeamSystem.EventService.Services;

namespace ScrumForTeamSystem.EventService.AggregationService
{
    /// <summary>
    /// Exported through MEF so the host discovers it as an event processor.
    /// </summary>
    [Export(typeof(ITfsEventProcessor))]
    public class AggregationProcessor : WorkItemChangedEventProcessorBase<AggregateRule>
    {
        readonly UpdateWorkItem updater;

        public AggregationProcessor()
            : this(DependencyResolver.GetImplementation<IWorkItemStoreRepository>())
        {
        }

        public AggregationProcessor(IWorkItemStoreRepository workItemStore) : base(workItemStore)
        {
            updater = new UpdateWorkItem();
            updater.ProcessMessage = s => OnMessage(updater, s);
        }

        protected override IRulesCollection<AggregateRule> LoadRules()
        {
            return ResourceHelper.LoadRules();
        }

        /// <summary>
        /// Nothing to do here: on link changes the matched rules are all rules of the item's type,
        /// and ProcessMatchedRules reaches both the new targets and those of deleted links.
        /// </summary>
        protected override void ProcessLinkChanges(
            WorkItemChangedEvent workItemChangedEvent,
            WorkItemStore workItemStore,
            IEnumerable<AggregateRule> allRules)
        {
        }

        protected override void ProcessMatchedRules(
            WorkItemChangedEvent workItemChangedEvent,
            WorkItemStore workItemStore,
            IEnumerable<AggregateRule> matchedRules)
        {
            AssertEventAndStoreAreNotNull(workItemChangedEvent, workItemStore);
            var workItem = workItemStore.GetWorkItem(GlobalHelpers.GetWholeNumberFieldValue(workItemChangedEvent, "System.Id"));
            var rulesByWorkItem = new Dictionary<int, List<AggregateRule>>();
            foreach (var rule in matchedRules)
            {
                // As a source the item changes the targets it reaches now and those it left; as a
                // target it is recomputed itself.
                var targets = new List<WorkItem>();
                if (workItem.Type.Name == rule.WorkItemType.Source)
                {
                    targets.AddRange(workItem.GetLinkedTargets(rule));
                    targets.AddRange(workItem.GetUnlinkedTargets(rule, workItemChangedEvent));
                }

                if (workItem.Type.Name == rule.WorkItemType.Target)
                {
                    targets.Add(workItem);
                }

                foreach (var id in targets.Select(t => t.Id).Distinct())
                {
                    List<AggregateRule> rules;
                    if (!rulesByWorkItem.TryGetValue(id, out rules))
                    {
                        rules = new List<AggregateRule>();
                        rulesByWorkItem.Add(id, rules);
                    }

                    rules.Add(rule);
                }
            }

            foreach (var pair in rulesByWorkItem)
            {
                // Refreshed so that a save made earlier in this loop is seen.
                workItemStore.RefreshCache();
                updater.Execute(workItemStore.GetWorkItem(pair.Key), pair.Value);
            }
        }
    }
}
