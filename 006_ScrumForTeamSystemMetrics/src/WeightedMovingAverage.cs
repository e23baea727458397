/*
 * Linear-weighted moving average: the newest point in the window weighs Period and the oldest
 * weighs 1. The total is divided by 1+2+…+Period, which Divisor builds recursively.
 */
namespace ScrumForTeamSystem.Metrics
{
    internal class WeightedMovingAverage : MovingAverage 
    {
        public WeightedMovingAverage(int period) : base(period) { }

        protected override double? CalculateAverage(int index)
        {
            double divisor = Divisor(this.Period);
            double weightedSum = 0;

            for (int i = 0; i < this.Period; i++)
            {
                // For period 3 with the window 6, 8, 10 (newest last), this gives (30+16+6)/6 ≈
                // 8.67.
                weightedSum += (double)this.Data[index - i] * (this.Period - i) / divisor;
            }

            return weightedSum;
        }

        private int Divisor(int period)
        {
            if (period == 1)
            {
                return 1;
            }

            return period + this.Divisor(period - 1);
        }
    }
}
