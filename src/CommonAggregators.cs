using System;
using System.Collections.Generic;

namespace NReco.PivotData
{
    /// <summary>
    /// Extension methods for aggregators.
    /// </summary>
    public static class AggregatorExtensions
    {
        /// <summary>
        /// Ensures that aggregator is an instance of CompositeAggregator, wraps non-composite aggregator instances to composite aggregator with a single underlying aggregator.
        /// </summary>
        public static CompositeAggregator AsComposite(this IAggregator aggr)
        {
            // An existing composite is returned as the same instance. Anything else is wrapped, so
            // index 0 addresses it.
            if (aggr is CompositeAggregator)
                return (CompositeAggregator)aggr;
            return new CompositeAggregator(new IAggregator[] { aggr });
        }
    }

    /// <summary>
    /// Counts pushed rows.
    /// </summary>
    public class CountAggregator : IAggregator
    {
        uint count = 0;

        /// <summary>
        /// Instance constructor
        /// </summary>
        public CountAggregator() {
        }

        /// <summary>
        /// Instance constructor with initial state (the number of rows)
        /// </summary>
        public CountAggregator(object state) {
            count = Convert.ToUInt32(state);
        }

        public void Push(object r, Func<object, string, object> getValue)
        {
            count++;
        }

        /// <summary>
        /// Returns number of pushed rows
        /// </summary>
        public object Value { get { return count; } }

        public uint Count { get { return count; } }

        public void Merge(IAggregator aggr)
        {
            var srcAggregator = aggr as CountAggregator;
            if (srcAggregator == null)
                throw new ArgumentException("aggr");
            count += srcAggregator.count;
        }

        public object GetState()
        {
            return count;
        }
    }

    /// <summary>
    /// Creates aggregator that counts rows.
    /// </summary>
    public class CountAggregatorFactory : IAggregatorFactory
    {
        public CountAggregatorFactory()
        {
        }

        public IAggregator Create()
        {
            return new CountAggregator();
        }

        /// <summary>
        /// Creates aggregator instance using previously serialized state.
        /// </summary>
        public IAggregator Create(object state) {
            return new CountAggregator(state);
        }

        /// <summary>
        /// The factory has no settings, so any two CountAggregatorFactory instances are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is CountAggregatorFactory;
        }

        public override string ToString()
        {
            return "Count";
        }
    }

    /// <summary>
    /// Stores values (as list) from row datapoints.
    /// </summary>
    /// <remarks>
    /// It is not recommended to use this aggregator for large data sets. 
    /// </remarks>
    public class ListAggregator : IAggregator
    {
        /// <summary>
        /// Holds the pushed row objects themselves, not values extracted from them.
        /// </summary>
        protected List<object> values;

        /// <summary>
        /// Instance constructor
        /// </summary>
        public ListAggregator() {
            values = new List<object>();
        }

        /// <summary>
        /// Instance constructor with initial state
        /// </summary>
        public ListAggregator(object state) : this()
        {
            // State must be enumerable, such as the array from GetState. A null or non-enumerable
            // state throws.
            var xvalues = state as System.Collections.IEnumerable;
            if (xvalues==null)
                throw new InvalidOperationException("invalid state");
            foreach (var val in xvalues)
                values.Add(val);
        }

        public virtual void Push(object r, Func<object, string, object> getValue)
        {
            // A data reader is one object that advances per row, so storing it would not keep
            // distinct rows.
            if (r is System.Data.IDataReader)
                throw new NotSupportedException("ListAggregator cannot be used with IDataReader data source");

            // getValue is ignored, and the whole row object is appended.
            values.Add(r);
        }

        /// <summary>
        /// Returns list of aggregated objects
        /// </summary>
        public virtual object Value { get { return values; } }

        public uint Count { get { return (uint)values.Count; } }

        public virtual void Merge(IAggregator aggr)
        {
            var srcAggregator = aggr as ListAggregator;
            if (srcAggregator == null)
                throw new ArgumentException("aggr");
            // Appends the source's values and leaves the source unchanged. Only another
            // ListAggregator is accepted.
            values.AddRange(srcAggregator.values);
        }

        public object GetState()
        {
            // Returns a new array, so later pushes do not alter a state already taken.
            return values.ToArray();
        }
    }

    /// <summary>
    /// Creates aggregator that stores values (as list).
    /// </summary>
    public class ListAggregatorFactory : IAggregatorFactory
    {
        public ListAggregatorFactory()
        {
        }

        public IAggregator Create()
        {
            return new ListAggregator();
        }

        /// <summary>
        /// Creates aggregator instance using previously serialized state.
        /// </summary>
        public IAggregator Create(object state) {
            return new ListAggregator(state);
        }

        /// <summary>
        /// The factory has no settings, so any two ListAggregatorFactory instances are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is ListAggregatorFactory;
        }

        public override string ToString()
        {
            return "List";
        }
    }
}
