namespace ScrumForTeamSystem.Metrics
{
    internal class ExponentialMovingAverage : MovingAverage
    {
        public ExponentialMovingAverage(int period) : base(period) { }

        protected override double? CalculateAverage(int index)
        {
            // For a period of 3 this gives 0.5; for 5 it gives 1/3.
            double smoothingConstant = 2.0 / (this.Period + 1);
            if (index + 1 == this.Period)
            {
                // This is the first point for which we can calculate an average of the specified period.
                // Therefore, use the base implementation (Simple Moving Average), as this is the first
                // point from which the trend line can be drawn.
                return base.CalculateAverage(index);
            }

            // Each value blends the current point with the previous trend point, so points must be
            // processed in ascending order.
            return (this.Data[index] * smoothingConstant) + (this.Trend[index - 1] * (1 - smoothingConstant));
        }
    }
}
