using System.Linq;

namespace NReco.PivotData
{
    /// <summary>
    /// Pivot table that keeps the first row and column keys of the base table; the rest is merged into one "Other" key.
    /// </summary>
    public class TopPivotTable : IPivotTable
    {
        IPivotTable baseTable;
        ValueKey[] rowKeys;
        ValueKey[] columnKeys;
        ValueKey[] otherRowKeys;
        ValueKey[] otherColumnKeys;

        public string[] Rows { get { return baseTable.Rows; } }
        public string[] Columns { get { return baseTable.Columns; } }
        public IPivotData PivotData { get { return baseTable.PivotData; } }
        public ValueKey[] RowKeys { get { return rowKeys; } }
        public ValueKey[] ColumnKeys { get { return columnKeys; } }

        public TopPivotTable(IPivotTable baseTable, int rowsLimit, int columnsLimit)
        {
            this.baseTable = baseTable;
            rowKeys = Limit(baseTable.RowKeys, rowsLimit, out otherRowKeys);
            columnKeys = Limit(baseTable.ColumnKeys, columnsLimit, out otherColumnKeys);
        }

        static ValueKey[] Limit(ValueKey[] keys, int limit, out ValueKey[] otherKeys)
        {
            otherKeys = null;
            if (keys.Length <= limit)
                return keys;
            otherKeys = keys.Skip(limit).ToArray();
            var otherKey = new ValueKey(keys[0].DimKeys.Select(k => (object)new OtherKey()).ToArray());
            return keys.Take(limit).Concat(new[] { otherKey }).ToArray();
        }

        /// <summary>
        /// Returns the keys that the key stands for: those merged into the last key, or the key itself.
        /// </summary>
        static ValueKey[] Expand(ValueKey key, ValueKey[] keys, ValueKey[] otherKeys)
        {
            return otherKeys != null && key == keys[keys.Length - 1] ? otherKeys : new[] { key };
        }

        public IAggregator GetValue(ValueKey rowKey, ValueKey colKey)
        {
            var rows = Expand(rowKey, rowKeys, otherRowKeys);
            var cols = Expand(colKey, columnKeys, otherColumnKeys);
            if (rows.Length == 1 && cols.Length == 1)
                return baseTable.GetValue(rows[0], cols[0]);
            var res = PivotData.AggregatorFactory.Create();
            foreach (var r in rows)
                foreach (var c in cols)
                    res.Merge(baseTable.GetValue(r, c));
            return res;
        }

        /// <summary>
        /// Key of the row or column that merges the keys past the limit.
        /// </summary>
        public sealed class OtherKey
        {
            public override string ToString()
            {
                return "Other";
            }
        }
    }
}
