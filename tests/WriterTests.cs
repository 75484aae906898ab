/*
 * Writes pivot tables and pivot data out as JSON, as a DataTable and as a star schema DataSet, and
 * compares the output with values worked out from the seven sample rows. Pivot tables put some
 * dimensions on rows and some on columns. Dimensions on neither axis are totalled, and composite
 * aggregators give one value per measure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using NReco.PivotData.Output;
using Xunit;

namespace NReco.PivotData.Tests
{
    public class WriterTests
    {
        /// <summary>
        /// With IncludeValues false the Values array is left out of the JSON.
        /// </summary>
        static string WriteJson(IPivotTable tbl, bool includeValues = true)
        {
            var sw = new StringWriter();
            new PivotTableJsonWriter(sw) { IncludeValues = includeValues }.Write(tbl);
            return sw.ToString();
        }

        [Fact]
        public void JsonWriterWritesPivotTable()
        {
            var pvtData = TestData.Build(new CountAggregatorFactory(), "product", "year");
            // Keys are written in ascending order. Product A counts 2 in 2021 (USA, Germany), and
            // B has no 2021 row, which is written as null; column totals are 2, 3, 2, row totals
            // 4, 3 and the grand total 7.
            Assert.Equal("{\"Columns\":[\"year\"],\"Rows\":[\"product\"],\"ColumnKeys\":[[2021],[2022],[2023]],\"RowKeys\":[[\"A\"],[\"B\"]]," +
                "\"Values\":[[2,1,1],[null,2,1]],\"GrandTotal\":7,\"ColumnTotals\":[2,3,2],\"RowTotals\":[4,3],\"MeasureLabels\":[\"Count\"]}",
                WriteJson(new PivotTable(new[] { "product" }, new[] { "year" }, pvtData)));
        }

        [Fact]
        public void JsonWriterTotalsDimensionsOffAxesAndWritesEachMeasure()
        {
            var factory = new CompositeAggregatorFactory(new CountAggregatorFactory(), new CountAggregatorFactory());
            // Country is on neither axis, so it is summed: product A in 2021 counts USA and
            // Germany as 2.
            var tbl = new PivotTable(new[] { "product" }, new[] { "year" }, TestData.Build(factory, TestData.Dims));
            // Each total is an array with one count per measure.
            Assert.Equal("{\"Columns\":[\"year\"],\"Rows\":[\"product\"],\"ColumnKeys\":[[2021],[2022],[2023]],\"RowKeys\":[[\"A\"],[\"B\"]]," +
                "\"GrandTotal\":[7,7],\"ColumnTotals\":[[2,2],[3,3],[2,2]],\"RowTotals\":[[4,4],[3,3]],\"MeasureLabels\":[\"Count\",\"Count\"]}",
                WriteJson(tbl, false));
            Assert.Contains("\"Values\":[[[2,2],[1,1],[1,1]],[[null,null],[2,2],[1,1]]]", WriteJson(tbl));
            // A dimension the data lacks cannot be put on an axis.
            Assert.Throws<ArgumentException>(() => new PivotTable(new[] { "city" }, new string[0], tbl.PivotData));
        }

        [Fact]
        public void TopPivotTableMergesKeysPastLimitIntoOther()
        {
            var pvtData = TestData.Build(new CountAggregatorFactory(), "country", "year");
            // With 2 row keys and 1 column key kept, the first keys in order stay and the rest
            // merge into Other, so USA goes to Other though it has the largest total. The Other
            // row and Other column cell gets USA 2022 twice, UK 2022 and Germny 2023 for 4, and
            // the 2021 column total is Germany plus USA = 2.
            var top = new TopPivotTable(new PivotTable(new[] { "country" }, new[] { "year" }, pvtData), 2, 1);
            Assert.Equal("{\"Columns\":[\"year\"],\"Rows\":[\"country\"],\"ColumnKeys\":[[2021],[\"Other\"]],\"RowKeys\":[[\"France\"],[\"Germany\"],[\"Other\"]]," +
                "\"Values\":[[null,1],[1,null],[1,4]],\"GrandTotal\":7,\"ColumnTotals\":[2,5],\"RowTotals\":[1,1,5],\"MeasureLabels\":[\"Count\"]}",
                WriteJson(top));
        }

        [Fact]
        public void DataTableWriterPutsEachMeasureInItsColumn()
        {
            var tbl = new PivotTable(new[] { "product" }, new[] { "year" }, TestData.Build(TestData.CountAndList(), "product", "year"));
            // Captions join the formatted column key and the measure name with the separator;
            // FormatAggregatorName receives the factory.
            var dt = new PivotTableDataTableWriter("sales") {
                ColumnCaptionSeparator = " | ",
                FormatColumnKey = (k, dim) => dim + "=" + k,
                FormatAggregatorName = f => f.ToString().ToUpper()
            }.Write(tbl);
            // With two measures, each column key gets one column per measure: count, then list.
            Assert.Equal(new[] { "product", "year=2021 | COUNT", "year=2021 | LIST", "year=2022 | COUNT", "year=2022 | LIST", "year=2023 | COUNT", "year=2023 | LIST" },
                dt.Columns.Cast<DataColumn>().Select(c => c.Caption));
            var a = dt.Rows[0].ItemArray;
            // a holds the product, then count and list for each year; a[2], a[4] and a[6] are the
            // lists.
            Assert.Equal(new object[] { "A", 2u, 1u, 1u }, new[] { a[0], a[1], a[3], a[5] });
            Assert.Equal(new[] { 2, 1, 1 }, new[] { a[2], a[4], a[6] }.Select(v => ((List<object>)v).Count));
            var b = dt.Rows[1].ItemArray;
            // An empty cell is DBNull in both of its measure columns, since B has no 2021 rows.
            Assert.Equal(new object[] { "B", DBNull.Value, DBNull.Value, 2u }, b.Take(4));
        }

        [Fact]
        public void DataTableWriterWithOneMeasureCaptionsColumnKeys()
        {
            var tbl = new PivotTable(new[] { "product", "year" }, new[] { "country" }, TestData.Build(new CountAggregatorFactory(), TestData.Dims));
            var dt = new PivotTableDataTableWriter("sales").Write(tbl);
            // With one measure, a column is captioned by its key alone, in ascending order.
            Assert.Equal(new[] { "product", "year", "France", "Germany", "Germny", "UK", "USA" }, dt.Columns.Cast<DataColumn>().Select(c => c.Caption));
            // Only pairs that occur become rows: (A,2021), (A,2022), (A,2023), (B,2022), (B,2023),
            // so row 3 is B 2022, counted only for USA.
            Assert.Equal(new object[] { "B", 2022, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, 2u }, dt.Rows[3].ItemArray);
        }

        [Fact]
        public void StarSchemaWriterFillsFactsAndDimensions()
        {
            var ds = new DataSet();
            // The facts table comes first, then one table per dimension in dimension order.
            var res = new DataSetStarSchemaWriter(ds).Write(TestData.Build(TestData.CountAndList(), TestData.Dims));
            Assert.Equal(new[] { "facts", "country", "year", "product" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            // The facts table holds an id column per dimension and a value column per measure,
            // numbered from 0.
            Assert.Equal(new[] { "country_id", "year_id", "product_id", "value0", "value1" }, res.FactsTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Count", "List" }, res.FactsTableMeasureColumns.Select(c => c.Caption));
            // The year key column takes int because every year key is an int.
            Assert.Equal(typeof(int), res.DimensionTables[1].Columns["key"].DataType);
            // There is one relation per dimension.
            Assert.Equal(3, ds.Relations.Count);
            // Six distinct country, year and product combinations occur.
            Assert.Equal(6, res.FactsTable.Rows.Count);

            // Only USA 2022 B counts 2, so Single finds exactly that row.
            var usa2022 = res.FactsTable.Rows.Cast<DataRow>().Single(r => (uint)r["value0"] == 2);
            // each dimension id column (parent) is related to its facts key column (child)
            Assert.Equal("USA", usa2022.GetParentRow("country_id_FK")["key"]);
            Assert.Equal(2022, usa2022.GetParentRow("year_id_FK")["key"]);
        }

        [Fact]
        public void StarSchemaWriterUsesResolversAndRefusesEmptyData()
        {
            var ds = new DataSet();
            // The resolvers name the dimension tables and measure columns, and choose each key
            // column type from the dimension name and its keys.
            var writer = new DataSetStarSchemaWriter(ds) {
                FactsTableName = "sales",
                ResolveDimTableName = d => "dim_" + d,
                ResolveAggregatorFieldName = i => "m" + i,
                ResolveDimType = (d, keys) => d == "year" && keys.All(k => k is int) ? typeof(long) : typeof(string)
            };
            var res = writer.Write(TestData.Build(new CountAggregatorFactory(), "country", "year"));
            Assert.Equal(new[] { "sales", "dim_country", "dim_year" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal("m0", res.FactsTableMeasureColumns.Single().ColumnName);
            Assert.Equal(typeof(long), ds.Tables["dim_year"].Columns["key"].DataType);
            // dim_year holds one row per distinct year: 2021, 2022 and 2023.
            Assert.Equal(3, ds.Tables["dim_year"].Rows.Count);

            // This state has no key values and no datapoints.
            var empty = new FixedPivotData(new[] { "country" }, new CountAggregatorFactory(), new PivotDataState(1, new object[0], new uint[0][], new object[0]));
            Assert.Throws<ArgumentException>(() => new DataSetStarSchemaWriter(new DataSet()).Write(empty));
        }
    }
}
