using System;
using System.Collections.Generic;
using System.Linq;

namespace NReco.PivotData
{
    /// <summary>
    /// Makes new pivot data from a source pivot data: selected or derived dimensions, selected measures, filtered datapoints.
    /// </summary>
    public class SliceQuery
    {
        IPivotData PvtData;
        List<string> DimNames = new List<string>();
        List<Func<object[], object>> DimKeyHandlers = new List<Func<object[], object>>();
        List<int> AggrIndexes = new List<int>();
        List<Func<KeyValuePair<object[], IAggregator>, bool>> Filters = new List<Func<KeyValuePair<object[], IAggregator>, bool>>();

        public SliceQuery(IPivotData pvtData)
        {
            PvtData = pvtData;
        }

        /// <summary>
        /// Keeps the source dimension as it is.
        /// </summary>
        public SliceQuery Dimension(string dimName)
        {
            var dimIdx = Array.IndexOf(PvtData.Dimensions, dimName);
            if (dimIdx < 0)
                throw new ArgumentException(String.Format("Unknown dimension: {0}", dimName), "dimName");
            return Dimension(dimName, dimKeys => dimKeys[dimIdx]);
        }

        /// <summary>
        /// Adds a derived dimension: the handler gets the source datapoint's keys and returns the new key.
        /// </summary>
        public SliceQuery Dimension(string dimName, Func<object[], object> dimKeyHandler)
        {
            DimNames.Add(dimName);
            DimKeyHandlers.Add(dimKeyHandler);
            return this;
        }

        /// <summary>
        /// Keeps the measure with the specified index (0 for non-composite aggregator).
        /// </summary>
        public SliceQuery Measure(int aggrIndex)
        {
            AggrIndexes.Add(aggrIndex);
            return this;
        }

        /// <summary>
        /// Takes only the source datapoints that match the predicate.
        /// </summary>
        public SliceQuery Where(Func<KeyValuePair<object[], IAggregator>, bool> predicate)
        {
            Filters.Add(predicate);
            return this;
        }

        IAggregator GetMeasures(IAggregator aggr)
        {
            if (AggrIndexes.Count == 0)
                return aggr;
            var cmpAggr = aggr.AsComposite();
            if (AggrIndexes.Count == 1)
                return cmpAggr.Aggregators[AggrIndexes[0]];
            return new CompositeAggregator(AggrIndexes.Select(i => cmpAggr.Aggregators[i]).ToArray());
        }

        /// <summary>
        /// Executes the query. When no dimension was added, keepDimensions keeps all source dimensions, otherwise everything is totaled.
        /// </summary>
        public IPivotData Execute(bool keepDimensions)
        {
            var dimNames = DimNames.ToArray();
            var dimKeyHandlers = DimKeyHandlers.ToArray();
            if (dimNames.Length == 0 && keepDimensions) {
                dimNames = PvtData.Dimensions;
                dimKeyHandlers = dimNames.Select((d, i) => (Func<object[], object>)(dimKeys => dimKeys[i])).ToArray();
            }

            var aggrFactory = PvtData.AggregatorFactory;
            var factories = aggrFactory is CompositeAggregatorFactory ?
                ((CompositeAggregatorFactory)aggrFactory).Factories : new[] { aggrFactory };
            if (AggrIndexes.Count == 1)
                aggrFactory = factories[AggrIndexes[0]];
            else if (AggrIndexes.Count > 1)
                aggrFactory = new CompositeAggregatorFactory(AggrIndexes.Select(i => factories[i]).ToArray());

            // datapoints that fall on the same key are merged into new aggregators, so the source stays unchanged
            var values = new Dictionary<ValueKey, IAggregator>();
            foreach (var dp in PvtData) {
                if (!Filters.All(f => f(dp)))
                    continue;
                var key = new ValueKey(dimKeyHandlers.Select(h => h(dp.Key)).ToArray());
                IAggregator aggr;
                if (!values.TryGetValue(key, out aggr))
                    values[key] = aggr = aggrFactory.Create();
                aggr.Merge(GetMeasures(dp.Value));
            }

            var keyValues = new List<object>();
            var keyIndexes = new Dictionary<object, uint>();
            var valueKeys = new List<uint[]>();
            var states = new List<object>();
            foreach (var entry in values) {
                valueKeys.Add(entry.Key.DimKeys.Select(k => {
                    uint keyIdx;
                    if (!keyIndexes.TryGetValue(k, out keyIdx)) {
                        keyIdx = keyIndexes[k] = (uint)keyValues.Count;
                        keyValues.Add(k);
                    }
                    return keyIdx;
                }).ToArray());
                states.Add(entry.Value.GetState());
            }
            var state = new PivotDataState(dimNames.Length, keyValues.ToArray(), valueKeys.ToArray(), states.ToArray());
            return new FixedPivotData(dimNames, aggrFactory, state);
        }
    }
}
