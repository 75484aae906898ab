/*
 * Serializes a pivot table as one JSON object through Json.NET. The object holds dimension names,
 * row and column keys, an optional matrix of cell values, then the grand total, column and row
 * totals and measure labels. Each aggregator becomes a single value, or an array of sub-values for
 * a composite, and empty aggregators are handled by the overridable GetAggregatorValue.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using System.IO;

namespace NReco.PivotData.Output {
    /// <summary>
    /// Saves pivot table in JSON model.
    /// </summary>
    public class PivotTableJsonWriter {

        TextWriter Writer;

        public bool IncludeValues { get; set; }

        public PivotTableJsonWriter(TextWriter writer)
        {
            this.Writer = writer;
            // When false, the Values matrix is left out; totals are still written.
            IncludeValues = true;
        }

        public void Write(IPivotTable pvtTbl)
        {
            // Wraps the given TextWriter in a new JsonTextWriter on each call; that writer is not
            // closed here, so the caller keeps the TextWriter.
            SerializePivotTable(pvtTbl, new JsonTextWriter(Writer));
        }

        void WriteArray(JsonTextWriter jsonWr, object[] arr)
        {
            jsonWr.WriteStartArray();
            for (int i = 0; i < arr.Length; i++)
                jsonWr.WriteValue(arr[i]);
            jsonWr.WriteEndArray();
        }

        object FormatKey(int dimIdx, object dimKey) {
            // OtherKey markers are written as their string text; every other key goes to
            // WriteValue unchanged.
            return dimKey is TopPivotTable.OtherKey? dimKey.ToString() : dimKey;
        }

        void WriteValueKeyArray(JsonTextWriter jsonWr, ValueKey[] vals) {
            jsonWr.WriteStartArray();
            for (int i = 0; i < vals.Length; i++)
            {
                var key = vals[i];
                jsonWr.WriteStartArray();
                for (int j = 0; j < key.DimKeys.Length; j++)
                    jsonWr.WriteValue(FormatKey(j,key.DimKeys[j]));
                jsonWr.WriteEndArray();
            }
            jsonWr.WriteEndArray();
        }

        void WriteAggregator(JsonTextWriter jsonWr, IAggregator aggr) {
            if (aggr is CompositeAggregator)
            {
                var cmpAggr = (CompositeAggregator)aggr;
                jsonWr.WriteStartArray();
                for (int i = 0; i < cmpAggr.Aggregators.Length; i++)
                    jsonWr.WriteValue(GetAggregatorValue(cmpAggr.Aggregators[i],i));
                jsonWr.WriteEndArray();
            }
            else
            {
                jsonWr.WriteValue(GetAggregatorValue(aggr,0));
            }
        }

        /// <summary>
        /// Convert internal aggreagtor value to type acceptable by writer.
        /// For example Count is acceptable value, but aggregator can returns Decimal.Zero for uninitialized state
        /// </summary>
        protected virtual object GetAggregatorValue(IAggregator aggr, int aggrIdx) {
            var val = aggr.Value;
            // Json.NET writes DBNull as null, so empty cells appear as JSON null.
            if (aggr.Count == 0 || val == null)
                return DBNull.Value;
            return val;
        }

        void SerializePivotTable(IPivotTable pvtTbl, JsonTextWriter jsonWr)
        {
            jsonWr.WriteStartObject();

            jsonWr.WritePropertyName("Columns");
            WriteArray(jsonWr, pvtTbl.Columns);
            jsonWr.WritePropertyName("Rows");
            WriteArray(jsonWr, pvtTbl.Rows);
            jsonWr.WritePropertyName("ColumnKeys");
            WriteValueKeyArray(jsonWr, pvtTbl.ColumnKeys);
            jsonWr.WritePropertyName("RowKeys");
            WriteValueKeyArray(jsonWr, pvtTbl.RowKeys);

            if (IncludeValues)
            {
                jsonWr.WritePropertyName("Values");
                jsonWr.WriteStartArray();
                // Values is an array of rows, each with one entry per column key in ColumnKeys
                // order, e.g. 2 row keys and 3 column keys give [[a,b,c],[d,e,f]].
                for (int i = 0; i < pvtTbl.RowKeys.Length; i++)
                {
                    jsonWr.WriteStartArray();
                    for (int j = 0; j < pvtTbl.ColumnKeys.Length; j++)
                        WriteAggregator(jsonWr, pvtTbl.GetValue(pvtTbl.RowKeys[i], pvtTbl.ColumnKeys[j]));
                    jsonWr.WriteEndArray();
                }
                jsonWr.WriteEndArray();
            }
            

            jsonWr.WritePropertyName("GrandTotal");
            // Null for both row and column key asks GetValue for the grand total; null on just one
            // side gives the column or row totals below.
            WriteAggregator(jsonWr, pvtTbl.GetValue(null, null));

            jsonWr.WritePropertyName("ColumnTotals");
            jsonWr.WriteStartArray();
            for (int i = 0; i < pvtTbl.ColumnKeys.Length; i++)
                WriteAggregator(jsonWr, pvtTbl.GetValue(null, pvtTbl.ColumnKeys[i]));
            jsonWr.WriteEndArray();

            jsonWr.WritePropertyName("RowTotals");
            jsonWr.WriteStartArray();
            for (int i = 0; i < pvtTbl.RowKeys.Length; i++)
                WriteAggregator(jsonWr, pvtTbl.GetValue(pvtTbl.RowKeys[i], null));
            jsonWr.WriteEndArray();

            jsonWr.WritePropertyName("MeasureLabels");
            jsonWr.WriteStartArray();
            // Labels follow the order of sub-values in composite arrays; a single aggregator gets
            // one label.
            var aggrFactories = pvtTbl.PivotData.AggregatorFactory is CompositeAggregatorFactory ?
                        ((CompositeAggregatorFactory)pvtTbl.PivotData.AggregatorFactory).Factories :
                        new IAggregatorFactory[] { pvtTbl.PivotData.AggregatorFactory };
            foreach (var f in aggrFactories)
                jsonWr.WriteValue( f.ToString() );
            jsonWr.WriteEndArray();

            jsonWr.WriteEndObject();
        }
    }


}
