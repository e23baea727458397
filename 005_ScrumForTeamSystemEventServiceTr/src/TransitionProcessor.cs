/*
 * Applies transition rules to work items when a work item changed event arrives, acting as an
 * event processor exported through MEF. ProcessMatchedRules groups the matched rules by the work
 * item they update and hands each group to the Updater. ProcessLinkChanges synchronises items
 * whose links changed, using the rules that target their type. Updater messages are forwarded
 * through OnMessage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;
using ScrumForTeamSystem.EventService.TransitionService.DataStructures;
using ScrumForTeamSystem.EventService.Services;
using ScrumForTeamSystem.EventService.TransitionService.Properties;

namespace ScrumForTeamSystem.EventService.TransitionService
{
    [Export(typeof(ITfsEventProcessor))]
    public class TransitionProcessor : WorkItemChangedEventProcessorBase<TransitionRule>
    {
        readonly Updater updater;

        public TransitionProcessor() 
            : this(DependencyResolver.GetImplementation<IWorkItemStoreRepository>())
        {
        }

        public TransitionProcessor(IWorkItemStoreRepository workItemStore) : base(workItemStore)
        {
            updater = new Updater();
            // The updater, not this processor, is passed as the sender of its messages.
            updater.ProcessMessage += (s => OnMessage(updater, s));
        }

        protected override IRulesCollection<TransitionRule> LoadRules()
        {
            var rulesCollection = ResourceHelper.LoadRules();
            OnMessage(this, Resources.String001);
            return rulesCollection;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", 
            MessageId = "1", Justification = "Validated in assert method")]
        protected override void ProcessLinkChanges(
            WorkItemChangedEvent workItemChangedEvent, 
            WorkItemStore workItemStore, 
            IEnumerable<TransitionRule> allRules)
        {
            AssertEventAndStoreAreNotNull(workItemChangedEvent, workItemStore);
            // Only TransitionRulesCollection offers GetAllSyncRules, so any other rule set is
            // rejected.
            var typedRules = allRules as TransitionRulesCollection;
            if (typedRules == null)
            {
                throw new ArgumentException(Resources.String010);
            }
            foreach (var id in workItemChangedEvent.AllChangedLinkIds())
            {
                var workItem = workItemStore.GetWorkItem(id);
                var rules = typedRules.GetAllSyncRules(workItem.Type.Name);
                // Count() enumerates the lazy query, and Synchronise enumerates it again; items
                // with no sync rule for their type are skipped.
                if (rules.Count() == 0)
                {
                    continue;
                }
                updater.Synchronise(workItem, rules);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
            MessageId = "1", Justification = "Validated in assert method")]
        protected override void ProcessMatchedRules(
            WorkItemChangedEvent workItemChangedEvent, 
            WorkItemStore workItemStore, 
            IEnumerable<TransitionRule> matchedRules)
        {
            AssertEventAndStoreAreNotNull(workItemChangedEvent, workItemStore);
            var eventId = GlobalHelpers.GetWholeNumberFieldValue(workItemChangedEvent, "System.Id");
            var workItem = workItemStore.GetWorkItem(eventId);
            // Maps each target work item id to every rule to run on it, so each item gets one
            // Execute call: with Self rule R1, linked-item rule R2 linking to 7 and 8, and
            // linked-item rule R3 linking to 8, this gives {event id: [R1], 7: [R2], 8: [R2, R3]}.
            var rulesByWorkItem = new Dictionary<int, List<TransitionRule>>();
            var directTargetRules = matchedRules.Where(r => r.LinkType.Target == DataStructures.LinkOption.Self).ToList();
            if (directTargetRules.Count() != 0)
            {
                rulesByWorkItem.Add(eventId, directTargetRules);
            }
            // Rules whose link target is neither Self nor LinkedItem are not used.
            foreach (var rule in matchedRules.Where(r => r.LinkType.Target == DataStructures.LinkOption.LinkedItem))
            {
                var linkedItems = workItem.GetLinkedItems(rule.LinkType.Name, rule.WorkItemTypeName.Target);
                foreach (var linkItem in linkedItems)
                {
                    List<TransitionRule> rules;
                    if (!rulesByWorkItem.TryGetValue(linkItem.Id, out rules))
                    {
                        rules = new List<TransitionRule>();
                        rulesByWorkItem.Add(linkItem.Id, rules);
                    }
                    rules.Add(rule);
                }
            }
            foreach (var pair in rulesByWorkItem)
            {
                // Each target is fetched after refreshing, not from a copy cached before earlier
                // Execute calls in this loop; the event's own item, fetched once above, is passed
                // as the source every time.
                workItemStore.RefreshCache();
                updater.Execute(workItemStore.GetWorkItem(pair.Key), workItem, pair.Value);
            }
        }
    }
}
