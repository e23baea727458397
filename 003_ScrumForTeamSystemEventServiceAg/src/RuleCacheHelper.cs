/*
 * Keeps one stored result per rule and target work item type, so each pair is built once; later
 * calls reuse it, including a failed build.
 */
using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ScrumForTeamSystem.EventService.AggregationService.DataObjects;

namespace ScrumForTeamSystem.EventService.AggregationService
{
    internal static class RuleCacheHelper
    {
        /// <summary>
        /// Rule functions per rule and target item type, failures included, built once each.
        /// </summary>
        private static readonly Dictionary<Tuple<AggregateRule, string>, RuleFunctions> cache = new Dictionary<Tuple<AggregateRule, string>, RuleFunctions>();

        public static bool TryGetRuleFunctions(AggregateRule rule, WorkItem workItem, out RuleFunctions functions)
        {
            // AggregateRule has no Equals of its own, so rules compare by reference and a freshly
            // loaded rule object gets its own entry.
            var key = Tuple.Create(rule, workItem.Type.Name);
            if (!cache.TryGetValue(key, out functions))
            {
                RuleFunctions.TryCreateRuleFunctions(rule, workItem, out functions);
                cache.Add(key, functions);
            }

            // A pair cached as null returns false on every call and is never rebuilt.
            return functions != null;
        }
    }
}
