/*
 * Fits a least-squares straight line to the burndown, using each value's position 0, 1, 2… as x.
 * It then hands out points of that line one call at a time. CalculateTrend runs once inside
 * InitialiseModel, and the first PointCount entries of Data are cast to double, so they must be
 * numbers.
 */
namespace ScrumForTeamSystem.Metrics
{
    internal class LinearRegression : ModelBase
    {
        protected double YIntercept { get; set; }

        protected double Slope { get; set; }

        public override double? GetNextTrendValue()
        {
            // Evaluates the line at the cursor, then advances the cursor, and lowers every point
            // by Adjustment.
            return this.YIntercept + this.Slope * this.PointCount++ - this.Adjustment;
        }
        
        protected override void CalculateTrend()
        {
            int lastIndex = this.PointCount - 1;
            this.CalculateRegression();

            // When adjusted, the line is shifted to pass through the last real point. A fit of 12
            // at that index against data of 10 gives an adjustment of 2.
            this.Adjustment = this.IsAdjusted 
                ? (this.YIntercept + this.Slope * lastIndex) - (double)this.Data[lastIndex]
                : 0;
        }

        protected void CalculateRegression()
        {
            // The xs are 0..n-1, so their mean is (n-1)/2; four points give 1.5.
            double xmean = (this.PointCount - 1) / 2.0;
            double ymean = this.MeanOfY();
            double varx = this.VarianceOfX(xmean);
            double cov = this.Covariance(xmean, ymean);

            // Both terms are divided by n, so the division cancels. For data 10, 8, 6: xmean is 1,
            // ymean is 8, the slope is (-4/3)/(2/3) = -2 and the intercept is 8+2 = 10.
            this.Slope = cov / varx;
            this.YIntercept = ymean - (this.Slope * xmean);
        }

        private double Covariance(double xmean, double ymean)
        {
            double covariance = 0;
            for (int i = 0; i < this.PointCount; i++)
            {
                double xpoint = i - xmean;
                double ypoint = (double)this.Data[i] - ymean;
                covariance += xpoint * ypoint;
            }

            return covariance / this.PointCount;
        }

        private double MeanOfY()
        {
            double sumOfY = 0;
            for (int i = 0; i < this.PointCount; i++)
            {
                sumOfY += (double)this.Data[i];
            }

            return sumOfY / this.PointCount;
        }

        private double VarianceOfX(double xmean)
        {
            double variance = 0;
            for (int i = 0; i < this.PointCount; i++)
            {
                double point = i - xmean;
                variance += point * point;
            }

            return variance / this.PointCount;
        }
    }
}
