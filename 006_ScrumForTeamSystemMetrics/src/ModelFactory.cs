/*
 * Maps each TrendType to a new, uninitialised model, which Forecasting then initialises with the
 * burndown. The moving-average kinds differ only in their period of 3 or 5.
 * ProductLinearRegression shares the regression fit and changes only how points are handed out.
 */
using System;

namespace ScrumForTeamSystem.Metrics
{
    internal static class ModelFactory
    {
        public static ModelBase CreateModel(TrendType trendType)
        {
            switch (trendType)
            {
                case TrendType.None:
                    return new NullValues();
                case TrendType.LinearRegression:
                    return new LinearRegression();
                case TrendType.ThreeDayMovingAverage:
                    return new MovingAverage(3);
                case TrendType.FiveDayMovingAverage:
                    return new MovingAverage(5);
                case TrendType.ThreeDayWeightedMovingAverage:
                    return new WeightedMovingAverage(3);
                case TrendType.FiveDayWeightedMovingAverage:
                    return new WeightedMovingAverage(5);
                case TrendType.ThreeDayExponentialMovingAverage:
                    return new ExponentialMovingAverage(3);
                case TrendType.FiveDayExponentialMovingAverage:
                    return new ExponentialMovingAverage(5);
                case TrendType.ProductLinearRegression:
                    return new ProductLinearRegression();
                // Reached by enum values that no case names, for example a cast of an undefined
                // number.
                default:
                    throw new ArgumentOutOfRangeException("trendType");
            }
        }
    }
}
