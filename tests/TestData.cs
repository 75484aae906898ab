/*
 * Holds seven sales rows as dictionaries and builds FixedPivotData from them. Rows are grouped by
 * the values of the chosen dimensions, each group's aggregator is fed its rows, and the keys and
 * aggregator states are packed into a PivotDataState. The other test classes share these rows, the
 * field reader and the count-plus-list factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NReco.PivotData;

namespace NReco.PivotData.Tests
{
    /// <summary>
    /// Sales rows grouped into pivot data the way a caller does: push each row, save the state.
    /// </summary>
    static class TestData
    {
        /// <summary>
        /// Reads a field straight from the row dictionary; a missing field throws
        /// KeyNotFoundException.
        /// </summary>
        public static readonly Func<object, string, object> GetValue = (r, f) => ((IDictionary<string, object>)r)[f];

        public static readonly string[] Dims = { "country", "year", "product" };

        /// <summary>
        /// Germny and Germany are distinct keys here; the Damerau-Levenshtein slice test merges
        /// them.
        /// </summary>
        public static IDictionary<string, object>[] Rows = {
            Row("USA", 2021, "A"), Row("USA", 2022, "B"), Row("USA", 2022, "B"), Row("UK", 2022, "A"),
            Row("Germany", 2021, "A"), Row("Germny", 2023, "B"), Row("France", 2023, "A"),
        };

        public static IDictionary<string, object> Row(string country, int year, string product)
        {
            return new Dictionary<string, object> { { "country", country }, { "year", year }, { "product", product } };
        }

        public static FixedPivotData Build(IAggregatorFactory factory, params string[] dims)
        {
            var groups = new Dictionary<ValueKey, IAggregator>();
            foreach (var row in Rows) {
                // The key holds the values of the chosen dimensions in the order given, e.g.
                // ("USA", 2022) for country and year.
                var key = new ValueKey(dims.Select(d => row[d]).ToArray());
                // The first row with a key creates its aggregator, and later rows with the same
                // key push into it.
                if (!groups.TryGetValue(key, out var aggr))
                    groups[key] = aggr = factory.Create();
                aggr.Push(row, GetValue);
            }
            // One list of distinct key values across all dimensions; each datapoint key is stored
            // as indexes into this list.
            var keyValues = groups.Keys.SelectMany(k => k.DimKeys).Distinct().ToList();
            // A Dictionary enumerates Keys and Values in matching order, so each index array lines
            // up with the state of its own aggregator.
            var state = new PivotDataState(dims.Length, keyValues.ToArray(),
                groups.Keys.Select(k => k.DimKeys.Select(d => (uint)keyValues.IndexOf(d)).ToArray()).ToArray(),
                groups.Values.Select(a => a.GetState()).ToArray());
            return new FixedPivotData(dims, factory, state);
        }

        public static CompositeAggregatorFactory CountAndList()
        {
            // The count is part 0 and the list part 1; the tests read them by these indexes.
            return new CompositeAggregatorFactory(new CountAggregatorFactory(), new ListAggregatorFactory());
        }
    }
}
