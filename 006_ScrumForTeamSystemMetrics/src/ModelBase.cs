/*
 * Base class for the trend models. InitialiseModel parses the comma-separated burndown into Data
 * and lets the subclass compute its trend. It then resets PointCount to 0, which turns the count
 * of parsed values into the cursor that GetNextTrendValue advances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ScrumForTeamSystem.Metrics
{
    internal abstract class ModelBase
    {
        public bool IsAdjusted { get; private set; }

        protected double Adjustment { get; set; }

        protected int PointCount { get; set; }

        protected IList<double?> Data { get; private set; }

        public ModelBase InitialiseModel(bool isAdjusted, string concatenatedBurndown)
        {
            this.IsAdjusted = isAdjusted;
            this.SplitBurndowns(concatenatedBurndown);

            this.CalculateTrend();
            this.PointCount = 0;
            return this;
        }

        public abstract double? GetNextTrendValue();

        protected abstract void CalculateTrend();

        private void SplitBurndowns(string concat)
        {
            string[] burndown = concat.Split(new[] { ',' });
            this.Data = new List<double?>();
            double value;
            
            foreach (string val in burndown)
            {
                // Empty or unparseable entries are kept as null placeholders but not counted, so
                // "10,8,,," gives five slots and a PointCount of 2. Parsing follows the current
                // culture, and every comma splits an entry.
                if (string.IsNullOrEmpty(val) || !double.TryParse(val, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
                {
                    this.Data.Add(null);
                    continue;
                }

                this.Data.Add(value);
                this.PointCount++;
            }
        }
    }
}
