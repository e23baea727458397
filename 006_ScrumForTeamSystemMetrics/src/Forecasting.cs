/*
 * Turns a sprint's burndown into forecast points, handing out one point per call to a COM caller.
 * The capacity path fixes a daily capacity on the first call that has full sprint details. After
 * that, each call either takes the given remaining work or lowers the previous value by that daily
 * amount. The trend path builds one model from the trend type and the comma-separated burndown on
 * its first call. Every later call reuses that model, whatever arguments are passed, so one
 * instance serves one series.
 */
using System;
using System.Runtime.InteropServices;

namespace ScrumForTeamSystem.Metrics
{
    [ComVisible(true)]
    public enum TrendType
    {
        None = 0,
        LinearRegression = 1,
        ThreeDayMovingAverage = 2,
        FiveDayMovingAverage = 3,
        ThreeDayWeightedMovingAverage = 4,
        FiveDayWeightedMovingAverage = 5,
        ThreeDayExponentialMovingAverage = 6,
        FiveDayExponentialMovingAverage = 7,
        ProductLinearRegression = 8,
    }

    [ComVisible(true)]
    public class Forecasting
    {
        /// <summary>
        /// Set once, on the first call with full sprint details, and never reset.
        /// </summary>
        private double? dailySprintCapacity;
        /// <summary>
        /// Last value handed out by the capacity line; it stays null until some call supplies
        /// remaining work.
        /// </summary>
        private double? lastCapacityValue;

        private ModelBase modelBase;
        
        private bool HasExistingModel
        {
            get { return this.modelBase != null; }
        }

        public double? GetNextCapacityTrendValue(double? workRemaining, bool isIncludingWeekends, double? sprintCapacity, DateTime? sprintStart, DateTime? sprintEnd)
        {
            if (!HasSufficentSprintDetail(sprintCapacity, sprintStart, sprintEnd))
            {
                return null;
            }

            // Because the daily capacity is computed only once, later calls with different sprint
            // dates or capacity have no effect.
            if (this.dailySprintCapacity == null)
            {
                this.dailySprintCapacity = CalculateDailyCapacity(isIncludingWeekends, (double)sprintCapacity, (DateTime)sprintStart, (DateTime)sprintEnd);
            }

            // A known value restarts the line, and a null continues it downward. With a daily
            // capacity of 5, the inputs 40, null, null give 40, 35, 30.
            if (workRemaining != null)
            {
                this.lastCapacityValue = workRemaining;
            }
            else if (this.lastCapacityValue != null)
            {
                this.lastCapacityValue -= this.dailySprintCapacity;
            }

            return this.lastCapacityValue;
        }

        #region Burndown trend

        [ComVisible(true)]
        public double? GetNextTrendValue(TrendType trendType, bool isAdjustedThroughLastPoint, string concatenatedBurnDown)
        {
            if (!this.HasExistingModel)
            {
                this.modelBase = ModelFactory
                    .CreateModel(trendType)
                    .InitialiseModel(isAdjustedThroughLastPoint, concatenatedBurnDown);
            }

            return this.modelBase.GetNextTrendValue();
        }

        [ComVisible(true)]
        public double? GetNextTrendValue(int trendTypeId, bool isAdjustedThroughLastPoint, string concatenatedBurnDown)
        {
            // Rejects ids with no TrendType member, such as 9, before they reach the factory.
            if (!Enum.IsDefined(typeof(TrendType), trendTypeId))
            {
                throw new ArgumentOutOfRangeException("trendTypeId");
            }

            return this.GetNextTrendValue(((TrendType)trendTypeId), isAdjustedThroughLastPoint, concatenatedBurnDown);
        }
        
        #endregion

        private static bool HasSufficentSprintDetail(double? capacity, DateTime? sprintStart, DateTime? sprintEnd)
        {
            return capacity != null && sprintStart != null && sprintEnd != null;
        }

        /// <summary>
        /// Counts calendar days from start to end with both ends included, skipping weekends unless
        /// asked. For example, Monday to the following Sunday with weekends excluded gives 5 days,
        /// so a capacity of 50 becomes 10 per day.
        /// </summary>
        private static double CalculateDailyCapacity(bool includeWeekends, double capacity, DateTime sprintStart, DateTime sprintEnd)
        {
            int workingDays = 0;

            while (sprintStart <= sprintEnd)
            {
                bool isWeekend = sprintStart.DayOfWeek == DayOfWeek.Saturday || sprintStart.DayOfWeek == DayOfWeek.Sunday;
                workingDays += isWeekend && !includeWeekends ? 0 : 1;
                sprintStart = sprintStart.AddDays(1);
            }

            return capacity / workingDays;
        }	
    }
}
