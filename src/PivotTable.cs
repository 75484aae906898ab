/*
 * Builds a pivot table view over pivot data. The constructor maps the row and column dimension
 * names to their indexes in the data and collects the keys of all datapoints into a set. From that
 * set it derives the sorted distinct row and column key combinations. GetValue rebuilds a full key
 * from a row key and a column key and fills every other dimension with Key.Empty, so the pivot
 * data returns a total over those dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NReco.PivotData
{
    /// <summary>
    /// Pivot table over <see cref="IPivotData"/>: the keys of the row and column dimensions and the values of their cells.
    /// </summary>
    public class PivotTable : IPivotTable
    {
        string[] rows;
        string[] columns;
        IPivotData pvtData;
        int[] rowDimIdx;
        int[] colDimIdx;
        ValueKey[] rowKeys;
        ValueKey[] columnKeys;
        HashSet<ValueKey> dataKeys;

        public string[] Rows { get { return rows; } }
        public string[] Columns { get { return columns; } }
        public IPivotData PivotData { get { return pvtData; } }
        public ValueKey[] RowKeys { get { return rowKeys; } }
        public ValueKey[] ColumnKeys { get { return columnKeys; } }

        public PivotTable(string[] rows, string[] columns, IPivotData pvtData)
        {
            this.rows = rows;
            this.columns = columns;
            this.pvtData = pvtData;
            rowDimIdx = GetDimIndexes(rows);
            colDimIdx = GetDimIndexes(columns);
            // dataKeys has to be filled before the two GetKeys calls below, which read it;
            // GetValue also uses it to tell cells without datapoints from present ones.
            dataKeys = new HashSet<ValueKey>(pvtData.Select(dp => new ValueKey(dp.Key)));
            rowKeys = GetKeys(rowDimIdx);
            columnKeys = GetKeys(colDimIdx);
        }

        int[] GetDimIndexes(string[] dims)
        {
            return dims.Select(d => {
                var idx = Array.IndexOf(pvtData.Dimensions, d);
                if (idx < 0)
                    throw new ArgumentException(String.Format("Unknown dimension: {0}", d));
                return idx;
            }).ToArray();
        }

        /// <summary>
        /// Distinct key combinations of the dimensions, sorted ascending dimension by dimension.
        /// </summary>
        ValueKey[] GetKeys(int[] dimIdx)
        {
            var keys = dataKeys.Select(k => new ValueKey(dimIdx.Select(i => k.DimKeys[i]).ToArray())).Distinct().ToList();
            keys.Sort((a, b) => {
                for (int i = 0; i < dimIdx.Length; i++) {
                    // Compares dimension by dimension with Comparer<object>.Default, so row keys
                    // (France), (Germany), (Italy) sort in string order. Keys within one dimension
                    // must be comparable to each other, or Sort throws.
                    var res = Comparer<object>.Default.Compare(a.DimKeys[i], b.DimKeys[i]);
                    if (res != 0)
                        return res;
                }
                return 0;
            });
            return keys.ToArray();
        }

        static void SetKeys(object[] dimKeys, int[] dimIdx, ValueKey key)
        {
            if (key != null)
                for (int i = 0; i < dimIdx.Length; i++)
                    dimKeys[dimIdx[i]] = key.DimKeys[i];
        }

        /// <summary>
        /// Returns the cell's aggregator; a null key or <see cref="Key.Empty"/> gives the total over those dimensions.
        /// </summary>
        public IAggregator GetValue(ValueKey rowKey, ValueKey colKey)
        {
            // Every dimension starts as Key.Empty, and a null row or column key leaves its
            // dimensions that way, which makes them totals.
            var dimKeys = pvtData.Dimensions.Select(d => (object)Key.Empty).ToArray();
            SetKeys(dimKeys, rowDimIdx, rowKey);
            SetKeys(dimKeys, colDimIdx, colKey);
            // A fully specified key with no datapoint gets a new empty aggregator instead of a
            // lookup. With datapoints (France, 2022) and (Germany, 2023), the cell (France, 2023)
            // is such a fresh aggregator.
            if (!dimKeys.Any(Key.IsEmpty) && !dataKeys.Contains(new ValueKey(dimKeys)))
                return pvtData.AggregatorFactory.Create();
            return pvtData[dimKeys];
        }
    }
}
