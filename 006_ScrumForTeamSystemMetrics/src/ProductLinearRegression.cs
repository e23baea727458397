/*
 * Hands out the same fitted line starting at x = 1, without subtracting any adjustment.
 */
namespace ScrumForTeamSystem.Metrics
{
    internal class ProductLinearRegression : LinearRegression
    {
        public override double? GetNextTrendValue()
        {
            return this.YIntercept + this.Slope * (this.PointCount+=1);
        }
    }
}
