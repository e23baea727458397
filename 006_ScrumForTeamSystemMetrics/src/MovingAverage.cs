/*
 * Simple moving average over a fixed period. CalculateTrend fills Trend for every parsed point,
 * leaving the first Period-1 entries null. GetNextTrendValue then replays that trend, and over
 * null data slots it extrapolates linearly from the two preceding trend values, storing each
 * result back into Trend. Subclasses replace only CalculateAverage.
 */
using System.Collections.Generic;
using System.Linq;

namespace ScrumForTeamSystem.Metrics
{
    internal class MovingAverage : ModelBase
    {
        public MovingAverage(int period) : base() 
        {
            this.Period = period;
        }

        public int Period { get; set; }

        protected List<double?> Trend { get; set; }
        
        public override double? GetNextTrendValue()
        {
            double? nextTrendValue;

            // No average exists before a full period, so with period 3, positions 0 and 1 yield
            // null.
            if (this.PointCount + 1 < this.Period)
            {
                nextTrendValue = null;
            }
            else
            {
                var trendPoint = this.CalculateTrendPoint();
                var adjustment = this.Adjustment;

                nextTrendValue = trendPoint == null ? (double?)null : trendPoint.Value - adjustment;
            }

            this.PointCount++;
            return nextTrendValue;
        }
        
        protected override void CalculateTrend()
        {
            int lastIndex = this.PointCount - 1;
            // Sized to Data, trailing null slots included, so extrapolated points have somewhere
            // to be stored.
            this.Trend = new List<double?>(Data.Select(d => (double?)null));

            for (int i = 0; i < this.PointCount; i++)
            {
                this.Trend[i] = i + 1 < this.Period 
                    ? (double?)null
                    : this.CalculateAverage(i);
            }

            // Shifts the whole trend so it passes through the last known point, e.g. trend 12 and
            // data 10 give an adjustment of 2; with no point or no trend there yet, nothing shifts.
            this.Adjustment = this.IsAdjusted && lastIndex >= 0 ? (this.Trend[lastIndex] - this.Data[lastIndex]) ?? 0 : 0;
        }

        protected virtual double? CalculateAverage(int index)
        {
            double sum = 0;

            for (int i = 0; i < this.Period; i++)
            {
                // Averages the window ending at index; with period 3 at index 4, it uses entries
                // 4, 3 and 2.
                sum += (double)this.Data[index - i];
            }

            return sum / this.Period;
        }

        private double? CalculateTrendPoint()
        {
            // Continues the last step of the trend: 20 then 17 gives 14. Storing it lets the next
            // slot build on it.
            if (this.Data[this.PointCount] == null)
            {
                this.Trend[this.PointCount] = (2*this.Trend[this.PointCount - 1]) - this.Trend[this.PointCount - 2];
            }

            return this.Trend[this.PointCount];
        }
    }
}
