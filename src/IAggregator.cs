using System;

namespace NReco.PivotData
{
    /// <summary>
    /// Accumulates the rows pushed to it into an aggregated value.
    /// </summary>
    public interface IAggregator
    {
        /// <summary>
        /// Adds a row; getValue reads a field of the row by name.
        /// </summary>
        void Push(object r, Func<object, string, object> getValue);

        object Value { get; }

        /// <summary>
        /// Number of rows aggregated.
        /// </summary>
        uint Count { get; }

        /// <summary>
        /// Adds the values of another aggregator of the same kind.
        /// </summary>
        void Merge(IAggregator aggr);

        /// <summary>
        /// Returns a serializable state that the factory can restore the aggregator from.
        /// </summary>
        object GetState();
    }
}
