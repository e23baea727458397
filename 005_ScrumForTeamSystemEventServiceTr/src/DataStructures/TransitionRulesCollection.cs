/*
 * Holds the transition rules as an XML-serializable collection under its own namespace, and
 * selects the rules that apply either to a work item change event or to synchronising a work item
 * type. Event matching compares each rule's source work item type and field transition with the
 * event, while synchronisation selects by target type instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;

namespace ScrumForTeamSystem.EventService.TransitionService.DataStructures
{
    [XmlRoot(Namespace = "http://schemas.ScrumForTeamSystem.com/TransitionService/RulesCollection")]
    public class TransitionRulesCollection : Collection<TransitionRule>, IRulesCollection<TransitionRule>
    {
        public IEnumerable<TransitionRule> GetMatchingRules(WorkItemChangedEvent workItemChangedEvent)
        {
            if (workItemChangedEvent == null)
            {
                throw new ArgumentNullException("workItemChangedEvent");
            }
            var workItemTypeName = GlobalHelpers.GetStringFieldValue(workItemChangedEvent, "System.WorkItemType");
            // When ChangedFields is missing, no transitions are built, so no rule can match.
            var stringFields = workItemChangedEvent.ChangedFields == null ? null : workItemChangedEvent.ChangedFields.StringFields;
            var integerFields = workItemChangedEvent.ChangedFields == null ? null : workItemChangedEvent.ChangedFields.IntegerFields;
            var transitions = new List<Transition>();
            if (stringFields != null)
            {
                transitions.AddRange(
                    stringFields.Select(
                        f => new Transition(f.ReferenceName, f.OldValue, f.NewValue)));
            }
            if (integerFields != null)
            {
                // Integer old and new values are formatted with the invariant culture, so they
                // compare as strings with rule transitions; for example, 5 becomes "5".
                transitions.AddRange(
                    integerFields.Select(
                        f => new Transition(
                            f.ReferenceName,
                            f.OldValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            f.NewValue.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            }
            // The result is lazy and is evaluated against the collection's contents each time it
            // is enumerated; Contains relies on the Transition type's own equality.
            return this.Where(r => r.WorkItemTypeName.Source.Equals(workItemTypeName) && transitions.Contains(r.Transition));
        }

        public IEnumerable<TransitionRule> GetAllSyncRules(string workItemTypeName)
        {
            return this.Where(r => !r.IsExcludedFromSynchronisation && r.WorkItemTypeName.Target.Equals(workItemTypeName));
        }
    }
}
