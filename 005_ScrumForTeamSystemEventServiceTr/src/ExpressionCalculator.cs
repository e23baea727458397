/*
 * Turns a space-separated arithmetic expression over work item fields into a delegate that
 * evaluates it for a given work item, and caches each delegate by expression text and decimal
 * place count. GetExpressionMethod treats a single token as a direct field read. Otherwise it asks
 * TryGetValuesAndOperators to split the text into alternating operand and operator delegates,
 * which the returned delegate folds strictly left to right, with no operator precedence, before
 * optional rounding. The cache lives on the lazily created shared Instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace ScrumForTeamSystem.EventService.TransitionService
{
    public class ExpressionCalculator
    {
        /// <summary>
        /// Cache of built delegates, keyed by the trimmed expression, '#' and the place count;
        /// entries are only ever added, never removed.
        /// </summary>
        private readonly Dictionary<string, Func<WorkItem, object>> expressions =
            new Dictionary<string, Func<WorkItem, object>>();

        private static ExpressionCalculator instance;

        private static readonly Dictionary<string, Func<double?, double?, double?>> operatorMap = new Dictionary
            <string, Func<double?, double?, double?>>
        {
            {"+", (d1, d2) => d1 + d2},
            {"-", (d1, d2) => d1 - d2},
            {"/", (d1, d2) => d1 / d2},
            {"*", (d1, d2) => d1 * d2}
        };

        /// <summary>
        /// Rounds only when both the value and the place count are present; otherwise the value,
        /// possibly null, is returned unrounded.
        /// </summary>
        private static readonly Func<double?, int?, object> round = (d, i) => i.HasValue && d.HasValue ? Math.Round(d.Value, i.Value) : (object)d;

        public static ExpressionCalculator Instance
        {
            get
            {
                var result = instance;
                if (result == null)
                {
                    result = new ExpressionCalculator();
                }
                instance = result;
                return result;
            }
        }

        public Func<WorkItem, object> GetExpressionMethod(string expressionValue, int? decimalPlaces)
        {
            if (expressionValue == null)
            {
                throw new ArgumentNullException("expressionValue");
            }
            var trimmedExpression = expressionValue.Trim();
            if (string.IsNullOrEmpty(trimmedExpression))
            {
                throw new ArgumentNullException(expressionValue);
            }
            Func<WorkItem, object> result;
            // The place count is part of the key after a '#', so "A + B" with 2 places and "A + B"
            // with none get separate delegates, and "A + 1" with 2 places is not "A + 12".
            var key = string.Concat(trimmedExpression, "#", decimalPlaces);
            if (expressions.TryGetValue(key, out result))
            {
                return result;
            }
            // With no space, the whole text is taken as a field reference name, and its raw value
            // is returned as is, neither converted to a number nor rounded, whatever decimalPlaces
            // says.
            if (!trimmedExpression.Contains(" "))
            {
                result = w => w.Fields[trimmedExpression].Value;
            }
            else
            {
                List<Func<WorkItem, double?>> values;
                List<Func<double?, double?, double?>> operators;
                if (!TryGetValuesAndOperators(trimmedExpression, out values, out operators))
                {
                    throw new ArgumentException(trimmedExpression);
                }
                // Folds left to right: for "A + B * 2" with A = 1 and B = 2 it computes (1 + 2) *
                // 2 = 6, then rounds; operand i + 1 is the right-hand side of operator i.
                result = w =>
                    {
                        var v = values.First()(w);
                        var index = 0;
                        foreach (var @operator in operators)
                        {
                            index++;
                            v = @operator(v, values.Skip(index).First()(w));
                        }
                        return round(v, decimalPlaces);
                    };
            }
            expressions.Add(key, result);
            return result;
        }

        private static bool TryGetValuesAndOperators(
            string expressionValue, 
            out List<Func<WorkItem, double?>> values, 
            out List<Func<double?, double?, double?>> operators
            )
        {
            // Even positions must be operands and odd positions operators; an unknown operator
            // throws at once instead of returning false.
            var elements = expressionValue.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            values = new List<Func<WorkItem, double?>>();
            operators = new List<Func<double?, double?, double?>>();
            for (var index = 0; index < elements.Length; index++)
            {
                var element = elements[index];
                if (index % 2 != 0)
                {
                    Func<double?, double?, double?> @operator;
                    if (!operatorMap.TryGetValue(element, out @operator))
                    {
                        throw new ArgumentException(expressionValue);
                    }
                    operators.Add(@operator);
                }
                else
                {
                    double value;
                    // A token that parses as a number, written with the invariant culture as the
                    // rules files are, becomes a constant; anything else is read as a field name
                    // at evaluation time.
                    if (double.TryParse(element, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                    {
                        values.Add(w => value);
                    }
                    else
                    {
                        // Field operands are converted each time the delegate runs, not while the
                        // expression is being built.
                        values.Add(w => Convert.ToDouble(w.Fields[element].Value, CultureInfo.InvariantCulture));
                    }
                }
            }
            // Rejects a dangling operator: "A +" gives one operand and one operator, so this
            // returns false and the caller throws ArgumentException.
            return values.Count != 0 && values.Count > operators.Count;
        }
    }
}
