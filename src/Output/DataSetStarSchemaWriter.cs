/*
 * Writes pivot data into a given DataSet as a star schema: one facts table plus one table per
 * dimension, linked by relations. Write first numbers every distinct key of each dimension. It
 * then creates and fills each dimension table with an int id and a typed key column, and adds the
 * matching _id column to the facts table. Finally it appends measure columns and one fact row per
 * pivot entry. Table names, measure column names and key types come from the resolver properties,
 * which the constructor sets to defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace NReco.PivotData.Output
{
    /// <summary>
    /// Saves input PivotData as star schema (fact + dimensions) in the provided .NET DataSet.
    /// </summary>
    public class DataSetStarSchemaWriter
    {

        public string FactsTableName { get; set; }

        /// <summary>
        /// The result names the dimension table and prefixes its foreign key column in the facts
        /// table, e.g. "Order Date" gives table Order_Date and column Order_Date_id by default.
        /// </summary>
        public Func<string, string> ResolveDimTableName { get; set; }

        public Func<int, string> ResolveAggregatorFieldName { get; set; }

        /// <summary>
        /// Receives the dimension name and its distinct keys; the default returns the type of the
        /// first non-null key.
        /// </summary>
        public Func<string, object[], Type> ResolveDimType { get; set; }

        DataSet StarDS;

        public DataSetStarSchemaWriter(DataSet ds)
        {
            StarDS = ds;
            FactsTableName = "facts";
            ResolveDimTableName = DefaultDimTableName;
            ResolveAggregatorFieldName = DefaultAggregatorFieldName;
            ResolveDimType = (dim, keys) => SuggestDimKeyType(keys);
        }

        string DefaultDimTableName(string dimension)
        {
            return dimension.Replace(" ", "_");
        }

        string DefaultAggregatorFieldName(int aggrIndex)
        {
            return String.Format("value{0}", aggrIndex);
        }

        /// <summary>
        /// Measure column types are read from the first pivot entry's aggregator values, so those
        /// values must be non-null. A composite factory gets one column per sub-factory, named by
        /// index 0, 1, ... and captioned with that factory's text.
        /// </summary>
        void CreateValueFields(IPivotData pvtData, DataTable factsTbl)
        {
            if (pvtData.AggregatorFactory is CompositeAggregatorFactory)
            {
                var cmpAggrFactory = (CompositeAggregatorFactory)pvtData.AggregatorFactory;
                var aggrOne = pvtData.First().Value;
                var cmpAggrOne = (CompositeAggregator)aggrOne;

                for (int i=0; i<cmpAggrFactory.Factories.Length; i++)
                {
                    var valueType = cmpAggrOne.Aggregators[i].Value.GetType();
                    var valueColumn = factsTbl.Columns.Add(ResolveAggregatorFieldName(i), valueType);
                    valueColumn.Caption = cmpAggrFactory.Factories[i].ToString();
                }
                return;
            }

            var aggrValueType = pvtData.Select(p => p.Value.Value.GetType()).First();
            var valueCol = factsTbl.Columns.Add(ResolveAggregatorFieldName(0), aggrValueType);
            valueCol.Caption = pvtData.AggregatorFactory.ToString();
        }

        Type SuggestDimKeyType(IEnumerable<object> keys)
        {
            // Null and DBNull keys are skipped; if all keys are null, or there are none, the
            // column falls back to string.
            var type = (from key in keys where key != null && !DBNull.Value.Equals(key) select key.GetType()).FirstOrDefault();
            if (type == null)
                return typeof(string);
            return type;
        }

        public MappingResult Write(IPivotData pvtData)
        {
            // An empty pivot is rejected because measure column types are taken from its first
            // entry.
            if (pvtData.Count == 0)
                throw new ArgumentException("Specified IPivotData instance is empty");

            // Built first so each dimension's distinct keys and their ids are known before tables
            // and fact rows are created.
            var dimKeys = GetDimKeys(pvtData);

            var mappingRes = new MappingResult();
            mappingRes.DimensionTables = new DataTable[pvtData.Dimensions.Length];

            // create fact table
            var factsTbl = new DataTable(FactsTableName);
            mappingRes.FactsTable = factsTbl;
            StarDS.Tables.Add(factsTbl);

            var dimKeyTypes = new Dictionary<int, Type>();
            for (int i = 0; i < pvtData.Dimensions.Length; i++)
            {
                var dim = pvtData.Dimensions[i];
                var dimTableName = ResolveDimTableName(dim);

                var dimKeyField = String.Format("{0}_id", dimTableName);
                // Foreign key columns are added in dimension order, so dimension i's key sits at
                // facts column i.
                var dimKeyColumn = factsTbl.Columns.Add(dimKeyField, typeof(int));
                var dimKeyType = ResolveDimType(dim, dimKeys[i].Keys.ToArray());
                dimKeyTypes[i] = dimKeyType;

                // create dim table
                var dimTbl = CreateDimTable(dim, dimTableName, dimKeyType);
                mappingRes.DimensionTables[i] = dimTbl;
                StarDS.Tables.Add(dimTbl);

                // fill dim table
                FillDimTable(dimTbl, dimKeyType, dimKeys[i]);

                // Links dimension id to fact foreign key without creating constraints; the
                // relation is named after the key column, e.g. Region_id_FK.
                StarDS.Relations.Add(String.Format("{0}_FK", dimKeyField), dimTbl.PrimaryKey[0], dimKeyColumn, false);
            }

            CreateValueFields(pvtData, factsTbl);
            var fieldsCount = factsTbl.Columns.Count;
            // Measures follow the dimension key columns, e.g. 3 dimensions put the first measure
            // at column 3.
            var factsStartColIdx = pvtData.Dimensions.Length;

            // One measure column by default; for a composite factory each sub-aggregator value
            // goes to its own consecutive column.
            Action<object[], int, IAggregator> fillValueAction = FillSingleAggregatorValue;
            mappingRes.FactsTableMeasureColumns = new DataColumn[] { factsTbl.Columns[factsStartColIdx] };

            if (pvtData.AggregatorFactory is CompositeAggregatorFactory)
            {
                var cmpAggrFactory = (CompositeAggregatorFactory)pvtData.AggregatorFactory;
                fillValueAction = FillCompositeAggregatorValue;

                mappingRes.FactsTableMeasureColumns = new DataColumn[cmpAggrFactory.Factories.Length];
                for (int i = 0; i<cmpAggrFactory.Factories.Length; i++) {
                    mappingRes.FactsTableMeasureColumns[i] = factsTbl.Columns[factsStartColIdx + i];
                }
            }
            
            // fill fact table
            foreach (var pvtKey in pvtData)
            {
                var factRowValArr = new object[fieldsCount];
                for (int i = 0; i < pvtData.Dimensions.Length; i++)
                    factRowValArr[i] = dimKeys[i][pvtKey.Key[i]];
                fillValueAction(factRowValArr, factsStartColIdx, pvtKey.Value);
                factsTbl.Rows.Add(factRowValArr);
            }

            return mappingRes;
        }

        void FillSingleAggregatorValue(object[] factRowValArr, int startIdx, IAggregator aggr)
        {
            factRowValArr[startIdx] = aggr.Value;
        }

        void FillCompositeAggregatorValue(object[] factRowValArr, int startIdx, IAggregator aggr)
        {
            var cmpAggr = (CompositeAggregator)aggr;
            for (int i=0; i<cmpAggr.Aggregators.Length; i++)
            {
                factRowValArr[startIdx+i] = cmpAggr.Aggregators[i].Value;
            }
        }

        DataTable CreateDimTable(string dimension, string dimTableName, Type dimKeyType)
        {
            // create dimension table
            var dimTbl = new DataTable(dimTableName);
            var idColumn = dimTbl.Columns.Add("id", typeof(int));
            dimTbl.PrimaryKey = new DataColumn[] { idColumn };
            var keyColumn = dimTbl.Columns.Add("key", dimKeyType);
            keyColumn.Caption = dimension;
            return dimTbl;
        }

        void FillDimTable(DataTable dimTbl, Type dimKeyType, IDictionary<object,int> keyIndexes)
        {
            foreach (var kv in keyIndexes)
            {
                // Id first, then key, matching the column order set in CreateDimTable.
                dimTbl.Rows.Add(kv.Value, kv.Key);
            }
        }

        /// <summary>
        /// Ids are per dimension and start at 1 in order of first appearance, e.g. keys A, B, A in
        /// one dimension give A=1, B=2.
        /// </summary>
        Dictionary<object,int>[] GetDimKeys(IPivotData pvtData)
        {
            var dims = pvtData.Dimensions;
            var keys = new Dictionary<object,int>[dims.Length];
            for (int i = 0; i < dims.Length; i++)
                keys[i] = new Dictionary<object, int>();
            foreach (var pvtKey in pvtData)
            {
                for (int i = 0; i < dims.Length; i++) {
                    var k = pvtKey.Key[i];
                    if (!keys[i].ContainsKey(k))
                        keys[i][k] = keys[i].Count + 1;
                }
            }
            return keys;
        }

        /// <summary>
        /// FactsTableMeasureColumns lists measure columns in aggregator order; DimensionTables
        /// follows the pivot's dimension order.
        /// </summary>
        public class MappingResult
        {
             public DataTable FactsTable { get; internal set; }

             public DataColumn[] FactsTableMeasureColumns { get; internal set; }

             public DataTable[] DimensionTables { get; internal set; }
        }

    }
}
