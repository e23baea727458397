/*
 * Picks the aggregation rules that a work item change event should trigger. GetMatchingRules reads
 * the changed item's type and returns deferred LINQ queries over this collection, so filtering
 * runs only when the caller enumerates the result. Link or path changes go through
 * GetAllRulesThatContain, while other changes need a changed inclusion status or source field. The
 * enums name aggregation kinds, path kinds and path matching modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;

namespace ScrumForTeamSystem.EventService.AggregationService.DataObjects
{
    /// <summary>
    /// Represents a collection of 'AggregateRule' that have been loaded from the '.config'
    /// </summary>
    [XmlRoot(Namespace = "http://schemas.ScrumForTeamSystem.com/AggregationService/RulesCollection")]
    public class AggregateRulesCollection : Collection<AggregateRule>, IRulesCollection<AggregateRule>
    {
        public IEnumerable<AggregateRule> GetMatchingRules(WorkItemChangedEvent workItemChangedEvent)
        {
            string workItemTypeName = workItemChangedEvent.GetStringFieldValue("System.WorkItemType");

			// For link or path changes, no field test applies: a rule matches when the type is its
			// source or its target.
			if (workItemChangedEvent.HasLinkChanges() || workItemChangedEvent.HasPathChanges())
			{
				return GetAllRulesThatContain(workItemTypeName);
			}

            // Otherwise a rule needs a case-sensitive source-type match plus an altered inclusion
            // status or source field; target-only rules never match here.
            return from AggregateRule r in this
                   where r.WorkItemType.Source.Equals(workItemTypeName) &&
                         (workItemChangedEvent.HasAlteredInclusionStatus(r) ||
                          workItemChangedEvent.HasAlteredSourceFieldName(r))
                   select r;
        }

        private IEnumerable<AggregateRule> GetAllRulesThatContain(string workItemTypeName)
        {
            return from AggregateRule r in this
                   where r.WorkItemType.Source.Equals(workItemTypeName) ||
                         r.WorkItemType.Target.Equals(workItemTypeName)
                   select r;
        }
    }

    public enum AggregationType
    {
        Sum,
        Min,
        Max,
        Average
    }

    public enum LinkPath
    {
        IterationPath,
        AreaPath
    }

    public enum PathMatch
    {
        Partial,
        Complete
    }
}
