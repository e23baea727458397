/*
 * Builds, for one aggregation rule and one target work item, a pair of delegates: one reads the
 * target field's present value from a work item, the other aggregates the rule's source field over
 * a set of source work items. The target field's system type picks a data type, and that data type
 * together with the rule's aggregate type picks the aggregator. If either choice fails,
 * TryCreateRuleFunctions returns false with a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ScrumForTeamSystem.EventService.Infrastructure;

namespace ScrumForTeamSystem.EventService.AggregationService.DataObjects
{
    internal class RuleFunctions
    {
        private Func<WorkItem, object> currentValue;
        private Func<IEnumerable<WorkItem>, object> newValue;

        /// <summary>
        /// None means the target field's type is not one the aggregators handle; every other member
        /// selects how source values are cast.
        /// </summary>
        enum DataType { None, Integer, Double, DateTime}

        public Func<WorkItem, object> CurrentValue
        {
            get { return this.currentValue; }
            set { this.currentValue = value; }
        }

        public Func<IEnumerable<WorkItem>, object> NewValue
        {
            get { return this.newValue; }
            set { this.newValue = value; }
        }

        /// <summary>
        /// Succeeds only when the target field has a supported type and an aggregator exists for
        /// that type and the rule's aggregate type; CurrentValue reads the field named by the
        /// rule's target, not its source.
        /// </summary>
        public static bool TryCreateRuleFunctions(AggregateRule rule, WorkItem workItem, out RuleFunctions functions)
        {
            DataType dataType;
            if (TryGetDataType(rule, workItem, out dataType)
                && TryGetAggretator(rule, dataType, out Func<IEnumerable<WorkItem>, object> aggregator))
            {
                functions = new RuleFunctions
                {
                    CurrentValue = w => w.Fields[rule.Field.Target].Value,
                    NewValue = aggregator
                };
            }
            else
            {
                functions = null;
            }
            return functions != null;
        }

        /// <summary>
        /// The three checks run in order and a later match would overwrite an earlier one; a field
        /// of any other type, such as a string, leaves None and the method returns false.
        /// </summary>
        private static bool TryGetDataType(AggregateRule rule, WorkItem targetWorkItem, out DataType dataType)
        {
            dataType = DataType.None;
            var targetField = rule.Field.Target;
            if (typeof(int).IsAssignableFrom(targetWorkItem.Fields[targetField].FieldDefinition.SystemType))
            {
                dataType = DataType.Integer;
            }
            if (typeof(double).IsAssignableFrom(targetWorkItem.Fields[targetField].FieldDefinition.SystemType))
            {
                dataType = DataType.Double;
            }
            if (typeof(DateTime).IsAssignableFrom(targetWorkItem.Fields[targetField].FieldDefinition.SystemType))
            {
                dataType = DataType.DateTime;
            }

            return dataType != DataType.None;
        }

        private static bool TryGetAggretator(AggregateRule rule, DataType dataType, out Func<IEnumerable<WorkItem>, object> aggregator)
        {
            aggregator = null;
            if (dataType == DataType.None)
            {
                return false;
            }

            var fieldName = rule.Field.Source;
            switch (rule.AggregateType)
            {
                // For a DateTime target neither branch runs, so the aggregator stays null and the
                // method returns false. Nullable sums skip nulls, so source values 3, null and 5
                // give 8, and an empty set gives 0.
                case AggregationType.Sum: // NOTE: This only works for numeric types
                    if (dataType==DataType.Integer)
                    {
                        aggregator = wis => wis.Sum(GetSelector<int?>(fieldName));
                    }

                    if (dataType==DataType.Double)
                    {
                        aggregator = wis => wis.Sum(GetSelector<double?>(fieldName));                    
                    }
                    break;

                case AggregationType.Min:
                    // Min and Max use object comparison, so they also serve DateTime targets; with
                    // a reference-typed selector, null values are ignored.
                    aggregator = wis => wis.Min(GetSelector<object>(fieldName));
                    break;

                case AggregationType.Max:
                    aggregator = wis => wis.Max(GetSelector<object>(fieldName));
                    break;

                case AggregationType.Average:
                    if (dataType == DataType.Integer)
                    {
                        // Nullable Average skips nulls, so 3, null and 5 give 4, while an empty or
                        // all-null set gives null.
                        aggregator = wis => wis.Average(GetSelector<int?>(fieldName));
                    }

                    if (dataType == DataType.Double)
                    {
                        aggregator = wis => wis.Average(GetSelector<double?>(fieldName));
                    }
                    break;

                default: 
                    // An unknown aggregate type throws rather than returning false, so the caller
                    // sees an exception instead of a skipped rule.
                    throw new ArgumentOutOfRangeException(nameof(rule));
            }

            return aggregator != null;
        }


        private static Func<WorkItem, T> GetSelector<T>(string fieldName)
        {
            // The cast unboxes, so each source field's value must be null or a boxed value of
            // exactly T.
            return wi => (T)wi.Fields[fieldName].Value;
        }
    }
}
