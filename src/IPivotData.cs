using System.Collections.Generic;

namespace NReco.PivotData
{
    /// <summary>
    /// IPivotData is a container for aggregated data.
    /// </summary>
    public interface IPivotData : IEnumerable<KeyValuePair<object[], IAggregator>>
    {
        string[] Dimensions { get; }
	IAggregatorFactory AggregatorFactory { get; }
        IAggregator this[params object[] dimKeys] { get; }
        int Count { get; }
        new IEnumerator<KeyValuePair<object[], IAggregator>> GetEnumerator();
    }
}
