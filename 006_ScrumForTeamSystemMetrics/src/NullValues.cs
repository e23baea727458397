/*
 * The model for TrendType.None: it computes nothing and always returns null.
 */
namespace ScrumForTeamSystem.Metrics
{
    internal class NullValues : ModelBase
    {
        public override double? GetNextTrendValue() { return null; }

        protected override void CalculateTrend() { }
    }
}
