/*
 * Flattens a pivot table into one DataTable: one column per row dimension, then, for each column
 * key, one column per measure. GetAggrInfo works out measure names and value types, and
 * CreateTableWithSchema builds the columns from them. Write then fills one row per row key,
 * reading each cell through GetValue and the overridable GetAggregatorValue. Captions keep
 * readable text, while column names are normalized and made unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace NReco.PivotData.Output {
    /// <summary>
    /// Saves pivot table to .NET DataTable object.
    /// </summary>
    public class PivotTableDataTableWriter {

        string TableName;

        public PivotTableDataTableWriter(string tableName)
        {
            // Joins several column dimension keys, and a key with its measure name, in column
            // captions.
            ColumnCaptionSeparator = " - ";
            TableName = tableName;
        }

        public string ColumnCaptionSeparator { get; set; }

        /// <summary>
        /// Callback function to format column keys (override default implementation)
        /// </summary>
        public Func<object,string,string> FormatColumnKey { get; set; }

        /// <summary>
        /// Callback function to format aggregator name (override default implementation)
        /// </summary>
        public Func<IAggregatorFactory,string> FormatAggregatorName { get; set; }

        public DataTable Write(IPivotTable pvtTbl)
        {
            var aggrs = GetAggrInfo(pvtTbl);

            var tbl = CreateTableWithSchema(pvtTbl, aggrs);

            var fillAggr = (Action<object[], int, IAggregator>)WriteSingleAggr;
            // More than one measure means each cell holds a composite aggregator whose sub-values
            // fill adjacent columns.
            if (aggrs.Length > 1)
                fillAggr = WriteCompositeAggr;

            for (int i = 0; i < pvtTbl.RowKeys.Length; i++)
            {
                var valueKey = pvtTbl.RowKeys[i];
                // Row dimension values come first, then each column key's measures in order; e.g.
                // 2 row dimensions, 3 column keys and 2 measures give 2 + 3*2 = 8 values, with
                // column key j, measure k at index 2 + j*2 + k.
                var values = new object[pvtTbl.Rows.Length + pvtTbl.ColumnKeys.Length*aggrs.Length];
                for (int j = 0; j < valueKey.DimKeys.Length; j++)
                    values[j] = valueKey.DimKeys[j];
                for (int j = 0; j < pvtTbl.ColumnKeys.Length; j++)
                    fillAggr(values, valueKey.DimKeys.Length+j*aggrs.Length, pvtTbl.GetValue(pvtTbl.RowKeys[i], pvtTbl.ColumnKeys[j]));

                tbl.Rows.Add(values);
            }
            return tbl;
        }

        void WriteSingleAggr(object[] values, int startIdx, IAggregator aggr)
        {
            values[startIdx] = GetAggregatorValue(aggr, 0);
        }

        void WriteCompositeAggr(object[] values, int startIdx, IAggregator aggr)
        {
            var cmpAggr = (CompositeAggregator)aggr;
            for (int i = 0; i < cmpAggr.Aggregators.Length; i++)
            {
                values[startIdx + i] = GetAggregatorValue(cmpAggr.Aggregators[i], i);
            }
        }

        /// <summary>
        /// Convert internal aggreagtor value to type acceptable by DataTable object.
        /// For example Count is acceptable value, but aggregator can returns Decimal.Zero for uninitialized state
        /// </summary>
        protected virtual object GetAggregatorValue(IAggregator aggr, int aggrIdx) {
            var val = aggr.Value;
            // Cells without matched records, or with no value, become DBNull so the DataTable
            // stores them as empty.
            if (aggr.Count == 0 || val == null)
                return DBNull.Value;
            return val;
        }

        internal class AggrInfo {
            internal Type ValueType;
            internal string Name;
        }

        DataTable CreateTableWithSchema(IPivotTable pvtTbl, AggrInfo[] aggrs) {

            var tbl = new DataTable(TableName);

            Action<string, Type> createDataColumn = (colCaption, colType) => {
                var colName = NormalizeColumnName(colCaption);
                // Different captions can normalize to one name, e.g. "A-B" and "A_B" both give
                // "a_b", so the current column count is appended, e.g. "a_b4" when 4 columns
                // already exist.
                if (tbl.Columns.Contains(colName))
                    colName += tbl.Columns.Count.ToString();

                var textCol = tbl.Columns.Add(colName, colType);
                textCol.Caption = colCaption;
            };

            for (int i = 0; i < pvtTbl.Rows.Length; i++)
            {
                // Each row column's type comes from the first non-null key of that dimension
                // across row keys, falling back to string.
                var rowType = SuggestDimKeyType(pvtTbl.RowKeys, i);
                var rowDim = pvtTbl.Rows[i];
                createDataColumn(rowDim, rowType);
            }

            for (int i = 0; i < pvtTbl.ColumnKeys.Length; i++)
            {
                var colCaption = GetKeyColumnCaption(pvtTbl, pvtTbl.ColumnKeys[i]);
                for (int j = 0; j < aggrs.Length; j++)
                {
                    // With one measure the caption is just the column key text; otherwise the
                    // measure name is appended, e.g. "East - Count".
                    var aggrColCaption = aggrs.Length == 1 ? colCaption : colCaption + ColumnCaptionSeparator + aggrs[j].Name;
                    createDataColumn(aggrColCaption, aggrs[j].ValueType);
                }
            }

            return tbl;
        }

        Type SuggestDimKeyType(ValueKey[] keys, int dimIdx)
        {
            var type = (from key in keys where key.DimKeys[dimIdx] != null && !DBNull.Value.Equals(key.DimKeys[dimIdx]) select key.DimKeys[dimIdx].GetType()).FirstOrDefault();
            if (type == null)
                return typeof(string);
            return type;
        }


        string DefaultFormatColumnKey(object key, string dim)
        {
            return Convert.ToString(key);
        }

        string NormalizeColumnName(string title) {
            // E.g. "Sales - Q1" becomes "sales_q1": hyphens turn into underscores, spaces are
            // removed, then the text is lowercased.
            return title.Replace("-", "_").Replace(" ", String.Empty).ToLower();
        }

        string GetKeyColumnCaption(IPivotTable pvtTbl, ValueKey k)
        {
            Func<object,string,string> formatKeyHandler = DefaultFormatColumnKey;
            if (this.FormatColumnKey!=null)
                formatKeyHandler = this.FormatColumnKey;

            var formattedKeys = new string[k.DimKeys.Length];
            for (int i = 0; i < k.DimKeys.Length; i++)
                formattedKeys[i] = formatKeyHandler(k.DimKeys[i], pvtTbl.Columns[i]);

            return String.Join(ColumnCaptionSeparator, formattedKeys);
        }

        string DefaultFormatAggregatorName(IAggregatorFactory f)
        {
            return f.ToString();
        }

        AggrInfo[] GetAggrInfo(IPivotTable pvtTbl)
        {
            Func<IAggregatorFactory,string> formatAggrHandler = DefaultFormatAggregatorName;
            if (this.FormatAggregatorName!=null)
                formatAggrHandler = this.FormatAggregatorName;

            var res = new List<AggrInfo>();
            if (pvtTbl.PivotData.AggregatorFactory is CompositeAggregatorFactory)
            {
                var cmpAggrFactory = (CompositeAggregatorFactory)pvtTbl.PivotData.AggregatorFactory;
                foreach (var aggrFact in cmpAggrFactory.Factories)
                {
                    // Value types come from a freshly created aggregator, so each factory's empty
                    // aggregator must return a non-null Value.
                    var aggr = aggrFact.Create();
                    res.Add(new AggrInfo { Name = formatAggrHandler(aggrFact), ValueType = aggr.Value.GetType() });
                }
            }
            else
            {
                var aggr = pvtTbl.PivotData.AggregatorFactory.Create();
                res.Add(new AggrInfo { Name = formatAggrHandler(pvtTbl.PivotData.AggregatorFactory), ValueType = aggr.Value.GetType() });
            }
            return res.ToArray();
        }

    }
}
