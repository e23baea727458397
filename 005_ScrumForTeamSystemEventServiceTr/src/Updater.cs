/*
 * Applies transition rules that write literal or computed field values onto a target work item,
 * taking those values from the target itself or from a linked source item. Synchronise resolves
 * the source separately for each rule and saves after each rule that changed the item. Execute
 * uses one given source for all rules, then validates the item and saves it once. Both call
 * ApplyRule, which checks the target's state and its sibling conditions first. It then writes each
 * replacement whose value differs, adds the change note to History and reports each change through
 * ProcessMessage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.TransitionService.Properties;

namespace ScrumForTeamSystem.EventService.TransitionService
{
    internal class Updater
    {
        /// <summary>
        /// Optional callback that receives one formatted message for each changed field; when it is
        /// null, messages are dropped.
        /// </summary>
        public Action<string> ProcessMessage { get; set; }

        /// <summary>
        /// Each rule that changes the item is followed by its own save, so later rules in the
        /// sequence work on an item that has already been saved.
        /// </summary>
        public void Synchronise(WorkItem targetWorkItem, IEnumerable<DataStructures.TransitionRule> rules)
        {
            if (targetWorkItem == null)
            {
                throw new ArgumentNullException("targetWorkItem");
            }

            foreach (var transitionRule in rules)
            {
                // A linked item qualifies when it has the rule's transition field and that field
                // equals the "To" value; "*" accepts any value, and an empty field matches no other.
                Func<WorkItem, bool> linkedWorkItemPredicate =

                    // ReSharper disable UseObjectOrCollectionInitializer
                    w => w.Fields.OfType<Field>().Any(
                             f =>
                                 f.ReferenceName.Equals(transitionRule.Transition.Field) &&
                                 (transitionRule.Transition.To.Equals("*") || Equals(f.Value, transitionRule.Transition.To)));

                // ReSharper restore UseObjectOrCollectionInitializer

                var sourceWorkItem = transitionRule.LinkType.Target == DataStructures.LinkOption.Self
                                         ? targetWorkItem
                                         : targetWorkItem.GetLinkedItems(transitionRule.LinkType.Name, transitionRule.WorkItemTypeName.Source).Where(linkedWorkItemPredicate).FirstOrDefault();

                // When no linked item of the source type qualifies, the rule is skipped without a
                // message.
                if (sourceWorkItem == null)
                {
                    continue;
                }

                ApplyRule(targetWorkItem, sourceWorkItem, transitionRule);

                // Unchanged items are not saved; ApplyTimestamp is given the configured timestamp
                // field before each save.
                if (targetWorkItem.IsDirty)
                {
                    targetWorkItem.ApplyTimestamp(Settings.Default.TimestampField).Save();
                }
            }
        }

        /// <summary>
        /// Unlike Synchronise, every rule reads from the same given source, and the item is saved
        /// at most once, after all rules have run.
        /// </summary>
        public void Execute(WorkItem targetWorkItem, WorkItem sourceWorkItem, IEnumerable<DataStructures.TransitionRule> rules)
        {
            if (targetWorkItem == null)
            {
                throw new ArgumentNullException("targetWorkItem");
            }

            if (sourceWorkItem == null)
            {
                throw new ArgumentNullException("sourceWorkItem");
            }

            foreach (var transitionRule in rules)
            {
                ApplyRule(targetWorkItem, sourceWorkItem, transitionRule);
            }

            if (targetWorkItem.IsDirty)
            {
                // The item returned by ValidateWorkItem replaces the local reference, and that
                // returned item is the one saved.
                targetWorkItem = targetWorkItem.ApplyTimestamp(Settings.Default.TimestampField).ValidateWorkItem();
                targetWorkItem.Save();
            }
        }

        /// <summary>
        /// If "*" is among the rule's eligible states, any state qualifies; otherwise the target's
        /// current State must appear in the list exactly.
        /// </summary>
        private static bool IsEligableState(WorkItem targetWorkItem, DataStructures.TransitionRule transitionRule)
        {
            return transitionRule.EligibleTargetStates.Contains("*") || transitionRule.EligibleTargetStates.Contains(targetWorkItem.State);
        }

        /// <summary>
        /// Conditions are combined with AND: the first failing condition ends the loop and returns
        /// false, and a rule with no conditions returns true.
        /// </summary>
        private static bool HasMetAllSiblingConditions(WorkItem targetWorkItem, DataStructures.TransitionRule rule)
        {
            bool hasMetAllConditions = true;

            foreach (var condition in rule.SiblingConditions)
            {
                // An empty sibling set leaves the result true, so a condition with no siblings
                // never blocks the rule.
                var linkedWorkItems = targetWorkItem.GetLinkedItems(condition.LinkTypeName, condition.SiblingTypeName, condition.ExcludedStates).ToArray();
                if (linkedWorkItems.Count() == 0)
                {
                    // don't follow through if we don't have any linked sibling items
                    continue;
                }

                // ReSharper disable UseObjectOrCollectionInitializer
                Func<WorkItem, bool> predicate =
                    w => w.Fields.Cast<Field>().Any(f => f.ReferenceName.Equals(condition.FieldName)) && Equals(w.Fields[condition.FieldName].Value, condition.ComparisonValue);

                // ReSharper restore UseObjectOrCollectionInitializer

                hasMetAllConditions = condition.ComparisonType == DataStructures.SiblingComparisonType.All
                                          ? linkedWorkItems.All(predicate)
                                          : linkedWorkItems.Any(predicate);

                // Example: with three siblings and an All condition, one sibling that lacks the
                // field or holds a different value makes the result false and stops the loop.
                if (!hasMetAllConditions)
                {
                    break;
                }
            }

            return hasMetAllConditions;
        }

        /// <summary>
        /// Expression values are computed from the source item, not the target, and rounded to the
        /// replacement's decimal places.
        /// </summary>
        private static object GetNewValue(DataStructures.Replacement replacement, WorkItem sourceWorkItem)
        {
            object newValue;

            switch (replacement.ReplacementOption)
            {
                case DataStructures.ReplacementValueOption.Specified:
                    newValue = replacement.Value;
                    break;
                case DataStructures.ReplacementValueOption.Expression:
                    Func<WorkItem, object> expression = ExpressionCalculator.Instance.GetExpressionMethod(replacement.Value, replacement.DecimalPlaces);
                    newValue = expression.Invoke(sourceWorkItem);
                    break;

                // An unknown option throws, and the exception passes out through ApplyRule and out
                // of the caller's rule loop.
                default:
                    throw new ArgumentOutOfRangeException("replacement");
            }

            return newValue;
        }

        private void ApplyRule(WorkItem targetWorkItem, WorkItem sourceWorkItem, DataStructures.TransitionRule rule)
        {
            if (!IsEligableState(targetWorkItem, rule))
            {
                return;
            }

            if (!HasMetAllSiblingConditions(targetWorkItem, rule))
            {
                return;
            }

            foreach (var replacement in rule.Replacements)
            {
                var newValue = GetNewValue(replacement, sourceWorkItem);
                var oldValue = targetWorkItem.Fields[replacement.TargetField].Value;

                // Static Equals compares boxed values, so an int 5 and a double 5.0 differ and
                // trigger a write, while equal values skip the open, the note and the message.
                if (!Equals(oldValue, newValue))
                {
                    // The item is opened only when a value actually changes.
                    if (!targetWorkItem.IsOpen)
                    {
                        targetWorkItem.Open();
                    }

                    targetWorkItem.Fields[replacement.TargetField].Value = newValue;

                    if (!string.IsNullOrEmpty(rule.ChangeNote))
                    {
                        // The service name starts the history only when it is empty, giving
                        // "ServiceName - note"; each further change appends another " - note".
                        if (string.IsNullOrEmpty(targetWorkItem.History))
                        {
                            targetWorkItem.History = Settings.Default.ServiceName;
                        }

                        targetWorkItem.History += " - " + rule.ChangeNote;
                    }

                    // The message is built with invariant culture from the item id, the field
                    // name, and the old and new values.
                    RaiseProcessMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            Resources.String011,
                            targetWorkItem.Id,
                            replacement.TargetField,
                            oldValue,
                            newValue));
                }
            }
        }

        private void RaiseProcessMessage(string message)
        {
            if (ProcessMessage == null)
            {
                return;
            }

            ProcessMessage(message);
        }
    }
}
