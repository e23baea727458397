using System;
using System.Linq;
using ScrumForTeamSystem.Metrics;
using Xunit;

public class MetricsTests
{
    private static readonly DateTime Monday = new DateTime(2024, 1, 1);

    [Fact]
    public void TrendJob_GivesTheFittedLineOncePerBurndownPoint()
    {
        // x = 0..2, mean 1; y mean 7; slope (-2 - 3) / 2 = -2.5; intercept 7 + 2.5 = 9.5.
        AssertValues("9.5,7,4.5,2,-0.5", Trend(TrendType.LinearRegression, false, "9,8,4,,"));
    }

    [Fact]
    public void CapacityJob_FollowsWorkRemainingThenStepsDownByDailyCapacity()
    {
        // Monday to Friday is 5 days, so 50 gives 10 per day.
        var forecasting = new Forecasting();
        var values = new double?[] { 40, 35, null, null, null }
            .Select(w => forecasting.GetNextCapacityTrendValue(w, false, 50, Monday, Monday.AddDays(4)))
            .ToArray();

        AssertValues("40,35,25,15,5", values);
    }

    // Burndown 14,8,2,2 then two blanks; the averages start at the third point and beyond the
    // data extend by 2 * previous - the one before.
    [Theory]
    [InlineData(TrendType.None, "null,null,null,null,null,null")]
    [InlineData(TrendType.ProductLinearRegression, "8.6,4.4,0.2,-4,-8.2,-12.4")] // slope -5.25 / 1.25 = -4.2, intercept 6.5 + 4.2 * 1.5 = 12.8, read from x = 1
    [InlineData(TrendType.ThreeDayMovingAverage, "null,null,8,4,0,-4")] // 24 / 3, 12 / 3
    [InlineData(TrendType.ThreeDayWeightedMovingAverage, "null,null,6,3,0,-3")] // (14 + 16 + 6) / 6, (8 + 4 + 6) / 6
    [InlineData(TrendType.ThreeDayExponentialMovingAverage, "null,null,8,5,2,-1")] // 24 / 3, then 2 / 2 + 8 / 2
    public void EachModelFamily_GivesItsTrendAndExtendsItPastTheData(TrendType trendType, string expected)
    {
        AssertValues(expected, Trend(trendType, false, "14,8,2,2,,"));
    }

    [Theory]
    [InlineData(TrendType.LinearRegression, "9,8,4,,", "9,6.5,4,1.5,-1")] // line is 4.5 at the last point, data 4
    [InlineData(TrendType.ThreeDayMovingAverage, "14,8,2,2,,", "null,null,6,2,-2,-6")] // trend 4 at the last point, data 2
    [InlineData(TrendType.ThreeDayMovingAverage, "10,8,,", "null,null,null,null")] // no trend at the last point yet
    [InlineData(TrendType.FiveDayMovingAverage, ",,,,,", "null,null,null,null,null,null")] // no point at all
    public void Adjustment_ShiftsTheTrendThroughTheLastPoint(TrendType trendType, string burndown, string expected)
    {
        AssertValues(expected, Trend(trendType, true, burndown));
    }

    [Fact]
    public void IntegerOverload_RefusesAnUndefinedTrendTypeId()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new Forecasting().GetNextTrendValue(9, false, "10,8"));
    }

    [Theory]
    [InlineData(true, 35)] // Friday to Monday is 4 days: 20 / 4 = 5 per day
    [InlineData(false, 30)] // without Saturday and Sunday 2 days: 20 / 2 = 10 per day
    public void DailyCapacity_CountsWeekendsOnlyWhenAsked(bool includeWeekends, double expected)
    {
        var forecasting = new Forecasting();
        DateTime friday = Monday.AddDays(4);
        forecasting.GetNextCapacityTrendValue(40, includeWeekends, 20, friday, friday.AddDays(3));

        Assert.Equal(expected, forecasting.GetNextCapacityTrendValue(null, includeWeekends, 20, friday, friday.AddDays(3)));
    }

    [Theory]
    [InlineData(false, true, true)]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]
    public void MissingSprintDetail_GivesNull(bool hasCapacity, bool hasStart, bool hasEnd)
    {
        Assert.Null(new Forecasting().GetNextCapacityTrendValue(
            40,
            false,
            hasCapacity ? 50 : (double?)null,
            hasStart ? Monday : (DateTime?)null,
            hasEnd ? Monday.AddDays(4) : (DateTime?)null));
    }

    /// <summary>Calls one Forecasting once per burndown point, as a report does.</summary>
    private static double?[] Trend(TrendType trendType, bool adjusted, string burndown)
    {
        var forecasting = new Forecasting();
        return burndown.Split(',').Select(p => forecasting.GetNextTrendValue(trendType, adjusted, burndown)).ToArray();
    }

    private static void AssertValues(string expected, double?[] actual)
    {
        string[] values = expected.Split(',');
        Assert.Equal(values.Length, actual.Length);
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] == "null")
            {
                Assert.Null(actual[i]);
            }
            else
            {
                Assert.Equal(double.Parse(values[i], System.Globalization.CultureInfo.InvariantCulture), actual[i].Value, 9);
            }
        }
    }
}
