using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace ScrumForTeamSystem.EventService.Infrastructure
{
    public static class GlobalHelpers
    {
        /// <summary>
        /// The new value of a string field, looked up in the core fields, then the changed fields.
        /// </summary>
        public static string GetStringFieldValue(this WorkItemChangedEvent workItemChangedEvent, string referenceName)
        {
            var field = AllFields(workItemChangedEvent, f => f.StringFields).FirstOrDefault(f => f.ReferenceName == referenceName);
            return field == null ? null : field.NewValue;
        }

        /// <summary>
        /// The new value of an integer field, looked up in the core fields, then the changed fields.
        /// </summary>
        public static int GetWholeNumberFieldValue(this WorkItemChangedEvent workItemChangedEvent, string referenceName)
        {
            return AllFields(workItemChangedEvent, f => f.IntegerFields).First(f => f.ReferenceName == referenceName).NewValue;
        }

        public static bool HasLinkChanges(this WorkItemChangedEvent workItemChangedEvent)
        {
            return AllChangedLinkIds(workItemChangedEvent).Any();
        }

        /// <summary>
        /// The ids of the items whose links to the changed item were added or deleted.
        /// </summary>
        public static IEnumerable<int> AllChangedLinkIds(this WorkItemChangedEvent workItemChangedEvent)
        {
            return (workItemChangedEvent.AddedRelations ?? new Relation[0])
                .Concat(workItemChangedEvent.DeletedRelations ?? new Relation[0])
                .Select(r => int.Parse(r.WorkItemId, CultureInfo.InvariantCulture))
                .Distinct();
        }

        /// <summary>
        /// Sets the timestamp field to now where the item has that field.
        /// </summary>
        public static WorkItem ApplyTimestamp(this WorkItem workItem, string timestampField)
        {
            if (!string.IsNullOrEmpty(timestampField) && workItem.Fields.Contains(timestampField))
            {
                workItem.Fields[timestampField].Value = DateTime.Now;
            }

            return workItem;
        }

        /// <summary>
        /// Throws a ServiceException naming the fields whose values are not valid.
        /// </summary>
        public static WorkItem ValidateWorkItem(this WorkItem workItem)
        {
            var invalidFields = workItem.Validate().OfType<Field>().Select(f => f.ReferenceName).ToArray();
            if (invalidFields.Length != 0)
            {
                throw new ServiceException(
                    "GlobalHelpers",
                    string.Format(CultureInfo.InvariantCulture, "Work item {0} has invalid fields: {1}", workItem.Id, string.Join(", ", invalidFields)));
            }

            return workItem;
        }

        public static IEnumerable<WorkItem> GetLinkedItems(this WorkItem workItem, string linkTypeName, string workItemTypeName)
        {
            return GetLinkedItems(workItem, linkTypeName, workItemTypeName, null);
        }

        /// <summary>
        /// The items linked by the link type that are of the work item type and not in an excluded state.
        /// </summary>
        public static IEnumerable<WorkItem> GetLinkedItems(this WorkItem workItem, string linkTypeName, string workItemTypeName, IEnumerable<string> excludedStates)
        {
            return workItem.Links.OfType<RelatedLink>()
                .Where(l => l.LinkTypeEnd.LinkType.ReferenceName == linkTypeName)
                .Select(l => workItem.Store.GetWorkItem(l.RelatedWorkItemId))
                .Where(w => w.Type.Name == workItemTypeName && (excludedStates == null || !excludedStates.Contains(w.State)));
        }

        private static IEnumerable<T> AllFields<T>(WorkItemChangedEvent workItemChangedEvent, Func<FieldValues, IEnumerable<T>> fields)
        {
            return new[] { workItemChangedEvent.CoreFields, workItemChangedEvent.ChangedFields }
                .Where(f => f != null)
                .SelectMany(f => fields(f) ?? new T[0]);
        }
    }
}
