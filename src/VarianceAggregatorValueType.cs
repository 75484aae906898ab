/*
 * Names four variance statistics, each in a population and a sample form.
 */
namespace NReco.PivotData
{
    public enum VarianceAggregatorValueType
    {
        Variance = 1,
        SampleVariance = 2,
        StandardDeviation = 3,
        SampleStandardDeviation = 4
    }
}
