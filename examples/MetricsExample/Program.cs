/*
 * Console check for Forecasting. It reads a trend type, an adjusted flag and a comma-separated
 * burndown, and optionally a sprint capacity, start and end dates and a weekends flag. It prints
 * one line per burndown point, or prints the usage text and returns 1 when the arguments are bad.
 */
using System;
using System.Globalization;
using ScrumForTeamSystem.Metrics;

/// <summary>
/// Prints, per burndown point, the trend value (and, given sprint details, the capacity trend
/// value) that a report gets from one Forecasting instance.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        TrendType trendType = TrendType.None;
        bool adjusted = false, includeWeekends = false;
        double capacity = 0;
        DateTime start = default, end = default;
        // Exactly seven arguments switch on the capacity values; any count other than three or
        // seven is rejected.
        bool withCapacity = args.Length == 7;

        // IsDefined rejects a number such as "99", which TryParse accepts even though no TrendType
        // member has that value.
        if ((args.Length != 3 && !withCapacity)
            || !Enum.TryParse(args[0], out trendType) || !Enum.IsDefined(typeof(TrendType), trendType)
            || !bool.TryParse(args[1], out adjusted)
            || (withCapacity && (!double.TryParse(args[3], out capacity)
                || !DateTime.TryParseExact(args[4], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start)
                || !DateTime.TryParseExact(args[5], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out end)
                || !bool.TryParse(args[6], out includeWeekends))))
        {
            Console.Error.WriteLine("usage: MetricsExample <TrendType> <adjusted true|false> \"<burndown, e.g. 10,8,7,,>\" [<sprint capacity> <start yyyy-MM-dd> <end yyyy-MM-dd> <includeWeekends true|false>]");
            return 1;
        }

        var forecasting = new Forecasting();
        string[] points = args[2].Split(',');
        for (int i = 0; i < points.Length; i++)
        {
            // The whole burndown string is passed on every call, not the point at index i.
            string line = "point " + i + ": trend " + Show(forecasting.GetNextTrendValue(trendType, adjusted, args[2]));
            if (withCapacity)
            {
                double work;
                // An empty or non-numeric point becomes null: in "10,8,7,,", points 3 and 4 are
                // null.
                double? workRemaining = double.TryParse(points[i], out work) ? work : (double?)null;
                line += ", capacity " + Show(forecasting.GetNextCapacityTrendValue(workRemaining, includeWeekends, capacity, start, end));
            }

            Console.WriteLine(line);
        }

        return 0;
    }

    private static string Show(double? value)
    {
        return value == null ? "null" : value.Value.ToString("0.###");
    }
}
