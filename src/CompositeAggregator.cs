/*
 * Wraps several aggregators so that each pushed row, each merge and each state goes to all of them
 * in array order. The value and the state are arrays with one entry per inner aggregator, at the
 * same index as in the constructor's array.
 */
using System;
using System.Linq;

namespace NReco.PivotData
{
    /// <summary>
    /// Calculates several measures over the same rows.
    /// </summary>
    public class CompositeAggregator : IAggregator
    {
        IAggregator[] aggregators;

        public IAggregator[] Aggregators {
            get { return aggregators; }
        }

        public CompositeAggregator(IAggregator[] aggregators)
        {
            this.aggregators = aggregators;
        }

        public void Push(object r, Func<object, string, object> getValue)
        {
            foreach (var aggr in aggregators)
                aggr.Push(r, getValue);
        }

        /// <summary>
        /// Returns array of the underlying aggregators' values
        /// </summary>
        public object Value { get { return aggregators.Select(a => a.Value).ToArray(); } }

        /// <summary>
        /// Reads the count from the first aggregator alone, so an empty aggregator array throws
        /// IndexOutOfRangeException here.
        /// </summary>
        public uint Count { get { return aggregators[0].Count; } }

        public void Merge(IAggregator aggr)
        {
            var cmpAggr = aggr as CompositeAggregator;
            if (cmpAggr == null)
                throw new ArgumentException("aggr");
            // Pairs inner aggregators by index, so the other composite must hold the same kinds in
            // the same order, as created by the same CompositeAggregatorFactory.
            for (int i = 0; i < aggregators.Length; i++)
                aggregators[i].Merge(cmpAggr.aggregators[i]);
        }

        public object GetState()
        {
            return aggregators.Select(a => a.GetState()).ToArray();
        }
    }
}
