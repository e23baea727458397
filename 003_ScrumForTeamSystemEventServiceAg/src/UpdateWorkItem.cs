/*
 * Applies a list of aggregation rules to one target work item and saves it once if any rule
 * changed a field. For each rule it computes the field's present value and the aggregate over the
 * item's linked sources, skips rules that cannot be computed or would not change anything, then
 * writes the new value and appends the rule's change note to History. Progress text goes to the
 * optional ProcessMessage callback. Any exception is wrapped in a ServiceException naming the work
 * item and, once a rule has started, that rule.
 */
using System;
using System.Globalization;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ScrumForTeamSystem.EventService.AggregationService.DataObjects;
using ScrumForTeamSystem.EventService.Infrastructure;

namespace ScrumForTeamSystem.EventService.AggregationService
{
    internal class UpdateWorkItem
    {
        private Action<string> processMessage;

        public Action<string> ProcessMessage
        {
            get { return this.processMessage; }
            set { this.processMessage = value; }
        }

        public void Execute(WorkItem targetWorkItem, System.Collections.Generic.IEnumerable<AggregateRule> rules)
        {
            var doProcessMessage = processMessage != null;
            // Holds the last rule the loop started, so a failure while saving also names the final
            // rule.
            AggregateRule processingRule = null;
            try
            {
                foreach (var rule in rules)
                {
                    processingRule = rule;
                    if (!TryGetValues(targetWorkItem, rule, out object currentValue, out object newValue))
                    {
                        if (doProcessMessage)
                        {
                            processMessage.Invoke("Unable to get the work item values. The field types may not be comparible to aggregate processing.");
                        }

                        continue;
                    }

                    // Equal values skip the write, which avoids making the item dirty and saving
                    // it for no change.
                    if (object.Equals(currentValue, newValue))
                    {
                        continue;
                    }

                    // The item is opened only before its first write, and only when it is not
                    // already open.
                    if (!targetWorkItem.IsOpen)
                    {
                        targetWorkItem.Open();
                    }

                    targetWorkItem.Fields[rule.Field.Target].Value = newValue;

                    if (!string.IsNullOrEmpty(rule.ChangeNote))
                    {
                        // An empty History first gets the service name, so the note reads as the
                        // service name followed by " - " and the change note.
                        if (string.IsNullOrEmpty(targetWorkItem.History))
                        {
                            targetWorkItem.History = Properties.Settings.Default.ServiceName;
                        }

                        targetWorkItem.History = targetWorkItem.History + " - " + rule.ChangeNote;
                    }

                    if (doProcessMessage)
                    {
                        processMessage.Invoke(string.Format(CultureInfo.InvariantCulture,
                            "Work Item: '{0}' Updated. Field: '{1}' from '{2}' to '{3}'",
                            targetWorkItem.Id, rule.Field.Target, currentValue, newValue));
                    }
                }

                // The save happens once, after all rules, and only when at least one field was
                // written.
                if (targetWorkItem.IsDirty)
                {
                    targetWorkItem = GlobalHelpers.ValidateWorkItem(GlobalHelpers.ApplyTimestamp(targetWorkItem, Properties.Settings.Default.TimestampField));
                    targetWorkItem.Save();

                    if (doProcessMessage)
                    {
                        processMessage.Invoke("Work item saved.");
                    }
                }
            }
            catch (Exception ex)
            {
                var message = string.Format(CultureInfo.InvariantCulture, Properties.Resources.String009, targetWorkItem.Id);
                if (processingRule != null)
                {
                    message = $"{message}{Properties.Resources.String010}{processingRule.Description}";
                }

                throw new ServiceException(Properties.Settings.Default.ServiceName, message, ex);
            }
        }

        /// <summary>
        /// The rule functions come from a cache keyed on the rule and target; the new value is
        /// aggregated over the sources linked to this target, using the rule's source query.
        /// </summary>
        private static bool TryGetValues(WorkItem targetWorkItem, AggregateRule rule, out object currentValue, out object newValue)
        {
            if (!RuleCacheHelper.TryGetRuleFunctions(rule, targetWorkItem, out RuleFunctions f))
            {
                currentValue = null;
                newValue = null;
                return false;
            }

            currentValue = f.CurrentValue(targetWorkItem);
            newValue = f.NewValue(targetWorkItem.GetLinkedSources(rule));

            return true;
        }
    }
}
