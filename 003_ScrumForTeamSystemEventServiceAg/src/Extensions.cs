/*
 * Extension helpers that the aggregation service uses to decide whether a work-item-changed event
 * concerns a rule, and to find the work items on each side of a rule. Related items come from
 * explicit links of the rule's link type, or from an inferred link where items share an iteration
 * or area path, compared whole or cut to a set depth. Each lookup builds a filter string of IDs or
 * a path, formats it into the rule's source or target WIQL query and runs that against the work
 * item's store. An empty filter yields an empty array and no query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ScrumForTeamSystem.EventService.AggregationService.DataObjects;
using ScrumForTeamSystem.EventService.Infrastructure;

namespace ScrumForTeamSystem.EventService.AggregationService
{
    internal static class Extensions
    {
        public static bool HasPathChanges(this WorkItemChangedEvent workItemChangedEvent)
        {
            return workItemChangedEvent.ChangedFields.StringFields.Any(sf => sf.ReferenceName.Equals("System.IterationPath")
                || sf.ReferenceName.Equals("System.AreaPath"));
        }

        /// <summary>
        /// Only string and integer changed-field lists are searched, so a source field of another
        /// type never counts as altered here.
        /// </summary>
        public static bool HasAlteredSourceFieldName(this WorkItemChangedEvent workItemChangedEvent, AggregationService.DataObjects.AggregateRule rule)
        {
            return workItemChangedEvent.ChangedFields.StringFields.Any(f => f.ReferenceName.Equals(rule.Field.Source))
                || workItemChangedEvent.ChangedFields.IntegerFields.Any(f => f.ReferenceName.Equals(rule.Field.Source));
        }

        /// <summary>
        /// True only when a State change crosses the excluded-states boundary: with Done excluded,
        /// Active to Done or Done to Active returns true, while Active to Resolved returns false.
        /// </summary>
        public static bool HasAlteredInclusionStatus(this WorkItemChangedEvent workItemChangedEvent, AggregationService.DataObjects.AggregateRule rule)
        {
            var sf = workItemChangedEvent.ChangedFields.StringFields.FirstOrDefault(f => f.ReferenceName.Equals("System.State"));
            if (sf == null)
            {
                return false;
            }

            var excluded = !rule.ExcludedSourceStates.Contains(sf.OldValue) && rule.ExcludedSourceStates.Contains(sf.NewValue);
            var included = rule.ExcludedSourceStates.Contains(sf.OldValue) && !rule.ExcludedSourceStates.Contains(sf.NewValue);
            return excluded || included;
        }

        /// <summary>
        /// Finds targets the work item was detached from, either through deleted explicit links or
        /// through a move away from an inferred path.
        /// </summary>
        public static IEnumerable<WorkItem> GetUnlinkedTargets(this WorkItem workItem, AggregateRule rule, WorkItemChangedEvent workItemChangedEvent)
        {
            var targetIds = string.Empty;
            // A rule with a Link but no deleted relations falls to the inferred-link branch, which
            // finds nothing unless InferredLink is also set.
            if (rule.Link != null && workItemChangedEvent.DeletedRelations != null)
            {
                foreach (var dr in workItemChangedEvent.DeletedRelations)
                {
                    if (int.TryParse(dr.WorkItemId, out int targetId))
                    {
                        // Builds a comma list, so deleted relations to items 12 and 15 give
                        // "12,15"; entries whose ID does not parse are skipped.
                        targetIds = targetIds + (string.IsNullOrEmpty(targetIds) ? string.Empty : ",")
                            + targetId;
                    }
                }
            }
            else if (workItemChangedEvent.ChangedFields != null
                && rule.InferredLink != null)
            {
                var sf = workItemChangedEvent.ChangedFields.StringFields
                    .FirstOrDefault(f => f.ReferenceName.Equals(rule.InferredLink.PathFieldName));
                if (sf != null)
                {
                    // The old value is used because the item has left that path, and the former
                    // path's targets are the ones to update.
                    targetIds = sf.OldValue;
                    switch (rule.InferredLink.MatchType)
                    {
                        case AggregationService.DataObjects.PathMatch.Partial:
                            targetIds = GetPartialPath(targetIds, rule.InferredLink.MatchDepth);
                            break;
                        case AggregationService.DataObjects.PathMatch.Complete:
                            // Leading backslashes are removed so "\Proj\Sprint1" becomes
                            // "Proj\Sprint1" before it goes into the query.
                            while (targetIds.StartsWith("\\", StringComparison.Ordinal))
                            {
                                targetIds = targetIds.Substring(1);
                            }

                            break;
                    }
                }
            }

            // Targets are queried with the target query, since CreateQuery is called with false.
            return string.IsNullOrEmpty(targetIds) ? new WorkItem[0]
                : workItem.Store.Query(rule.CreateQuery(targetIds, false)).OfType<WorkItem>();
        }

        public static IEnumerable<WorkItem> GetLinkedTargets(this WorkItem workItem, AggregateRule rule)
        {
            return GetLinkedWorkItems(workItem, rule, false);
        }

        public static IEnumerable<WorkItem> GetLinkedSources(this WorkItem workItem, AggregateRule rule)
        {
            return GetLinkedWorkItems(workItem, rule, true);
        }

        private static IEnumerable<WorkItem> GetLinkedWorkItems(WorkItem workItem, AggregateRule rule, bool getSources)
        {
            var wiql = string.Empty;
            if (rule.Link != null)
            {
                wiql = GetLinkQuery(rule, workItem, getSources);
            }
            else if (rule.InferredLink != null)
            {
                wiql = GetInferredLinkQuery(rule, workItem, getSources);
            }

            return string.IsNullOrEmpty(wiql) ? new WorkItem[0] : workItem.Store.Query(wiql).OfType<WorkItem>();
        }

        private static string GetLinkQuery(AggregateRule rule, WorkItem workItem, bool getSourceItems)
        {
            // For sources, a link matches when its direction equals IsTargetOnForwardLink; for
            // targets, when it is the opposite. Links of a non-directional type match either way.
            var isForwardLink = getSourceItems ? rule.Link.IsTargetOnForwardLink : !rule.Link.IsTargetOnForwardLink;
            var linkedItems = workItem.Links.OfType<RelatedLink>()
                .Where(rl => rl.LinkTypeEnd.LinkType.ReferenceName.Equals(rule.Link.LinkTypeName)
                    && (!rl.LinkTypeEnd.LinkType.IsDirectional || rl.LinkTypeEnd.IsForwardLink == isForwardLink))
                .Select(rl => rl.RelatedWorkItemId) 
                .ToArray();
            // With no matching links, no query is run and the caller gets an empty array.
            if (linkedItems.Count() == 0)
            {
                return string.Empty;
            }

            var targetIds = string.Empty;
            foreach (var id in linkedItems)
            {
                targetIds = targetIds + (string.IsNullOrEmpty(targetIds) ? string.Empty : ",") + id;
            }

            return CreateQuery(rule, targetIds, getSourceItems);
        }

        private static string GetInferredLinkQuery(AggregateRule rule, WorkItem workItem, bool getSourceItems)
        {
            // The rule's PathType picks which of the two paths of the work item is matched.
            var contextString = (rule.InferredLink.PathType == LinkPath.IterationPath ?
                workItem.IterationPath : workItem.AreaPath);
            if (rule.InferredLink.MatchType == AggregationService.DataObjects.PathMatch.Partial)
            {
                contextString = GetPartialPath(contextString, rule.InferredLink.MatchDepth);
            }

            return string.IsNullOrEmpty(contextString) ? string.Empty : CreateQuery(rule, contextString, getSourceItems);
        }

        /// <summary>
        /// Splits on backslashes, dropping empty parts, and keeps the first depth levels with a
        /// trailing backslash: "Proj\Rel1\Sprint2" at depth 2 gives "Proj\Rel1\", and at depth 4
        /// gives an empty string, which callers treat as no match.
        /// </summary>
        private static string GetPartialPath(string path, int depth)
        {
            var levels = path.Split(@"\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            path = levels.Length >= depth ?
                string.Concat(levels.Take(depth)
                    .Select(s => s + @"\")
                    .ToArray())
                : string.Empty;
            return path;
        }

        private static string CreateQuery(this AggregateRule rule, string contextFilter, bool getSourceItems)
        {
            var baseQuery = getSourceItems ? rule.SourceWorkItemQuery : rule.TargetWorkItemQuery;
            // Doubling single quotes lets a value such as O'Neil sit inside a quoted WIQL string
            // literal; a null filter stays null.
            var safeFilter = contextFilter == null ? null : contextFilter.Replace("'", "''");
            // The rule's query text is expected to hold the filter at placeholder {0}.
            return string.Format(CultureInfo.InvariantCulture, baseQuery, safeFilter);
        }
    }
}
