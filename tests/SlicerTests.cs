/*
 * Runs slice options written as JSON through SlicerFactory over pivot data that holds a count and
 * a list for each country, year and product, and checks the result. The options pick kept
 * dimensions, measures by index, a filter expression and derived dimensions built by merge
 * functions. Null or empty options return the input itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NReco.PivotData.Tool;
using Xunit;

namespace NReco.PivotData.Tests
{
    public class SlicerTests
    {
        /// <summary>
        /// Each test gets this source built anew, since xUnit makes a new instance of the class per
        /// test.
        /// </summary>
        readonly FixedPivotData source = TestData.Build(TestData.CountAndList(), TestData.Dims);

        /// <summary>
        /// CreateSlicer turns the options into a function, which is then applied to the source.
        /// </summary>
        IPivotData Slice(string options)
        {
            return new SlicerFactory().CreateSlicer(options)(source);
        }

        /// <summary>
        /// AsComposite lets the same code read the first measure whether the slice kept the
        /// composite or reduced it to one aggregator.
        /// </summary>
        static Dictionary<ValueKey, object> Counts(IPivotData pvtData)
        {
            return pvtData.ToDictionary(p => new ValueKey(p.Key), p => p.Value.AsComposite().Aggregators[0].Value);
        }

        [Fact]
        public void SlicesByAllOptionsTogether()
        {
            // The filter reads product and the derived region reads country, neither of which is
            // kept, so both work on the source keys. Only product A rows remain (USA 2021, UK
            // 2022, Germany 2021, France 2023), and ^U maps USA and UK to Anglo.
            var sliced = Slice(@"{""Dimensions"": [""year""], ""AggregatorIndexes"": [0],
                ""Filter"": ""Dimensions[\""product\""] == \""A\"""",
                ""DerivedDimensions"": {""region"": ""Merge.ByRegex(Dimensions[\""country\""], \""^U\"", \""Anglo\"")""}}");
            // The derived dimension comes after the listed ones.
            Assert.Equal(new[] { "year", "region" }, sliced.Dimensions);
            // One index gives the chosen factory itself, not a composite of one.
            Assert.IsType<CountAggregatorFactory>(sliced.AggregatorFactory);
            var expected = new Dictionary<ValueKey, object> {
                { new ValueKey(2021, "Anglo"), 1u }, { new ValueKey(2022, "Anglo"), 1u },
                { new ValueKey(2021, "Germany"), 1u }, { new ValueKey(2023, "France"), 1u } };
            Assert.Equal(expected, Counts(sliced));
        }

        [Fact]
        public void DimensionsMergeTotalsAndLeaveSourceAsItIs()
        {
            var sliced = Slice(@"{""Dimensions"": [""country""]}");
            Assert.Equal(new[] { "country" }, sliced.Dimensions);
            // Keeping dimensions without choosing measures reuses the same factory instance.
            Assert.Same(source.AggregatorFactory, sliced.AggregatorFactory);
            // USA's three rows merge into one datapoint, while the source datapoint for USA 2022 B
            // still counts 2 after the slice.
            Assert.Equal(3u, sliced["USA"].Count);
            Assert.Equal(3, ((List<object>)((CompositeAggregator)sliced["USA"]).Aggregators[1].Value).Count);
            Assert.Equal(2u, source["USA", 2022, "B"].Count);

            // With no dimensions kept, the result holds a single grand total keyed by an empty
            // array.
            var total = new SliceQuery(source).Execute(false);
            Assert.Empty(total.Dimensions);
            Assert.Equal(7u, total[new object[0]].Count);

            Assert.Throws<ArgumentException>(() => Slice(@"{""Dimensions"": [""city""]}"));
        }

        [Fact]
        public void AggregatorIndexesChooseMeasuresInOrderAsked()
        {
            var one = Slice(@"{""AggregatorIndexes"": [1]}");
            Assert.IsType<ListAggregatorFactory>(one.AggregatorFactory);
            // Without a Dimensions option every source dimension is kept.
            Assert.Equal(TestData.Dims, one.Dimensions);
            Assert.IsType<ListAggregator>(one["USA", 2022, "B"]);

            // The composite factory lists the parts in the order asked, so the list comes first
            // and the count second.
            var two = Slice(@"{""AggregatorIndexes"": [1, 0]}");
            var factories = ((CompositeAggregatorFactory)two.AggregatorFactory).Factories;
            Assert.IsType<ListAggregatorFactory>(factories[0]);
            Assert.IsType<CountAggregatorFactory>(factories[1]);
            var values = (object[])two["USA", 2022, "B"].Value;
            Assert.Equal(2, ((List<object>)values[0]).Count);
            Assert.Equal(2u, values[1]);
        }

        /// <summary>
        /// In the last case &amp;&amp; binds tighter than ||: USA 2021 passes the regex and year
        /// test, and USA 2022 B and Germny 2023 B pass because product is B, giving USA and Germny.
        /// </summary>
        [Theory]
        [InlineData(@"Dimensions[\""year\""] > 2021", "USA,UK,Germny,France")]
        [InlineData(@"Aggregators[0].Count >= 2", "USA")]
        [InlineData(@"Filter.ByRegex(Dimensions[\""country\""], \""^U\"")", "USA,UK")]
        [InlineData(@"Filter.ByRegex(Dimensions[\""country\""], \""^U\"") && Dimensions[\""year\""] == 2021 || !(Dimensions[\""product\""] != \""B\"")", "USA,Germny")]
        public void FilterKeepsMatchingDatapoints(string filter, string countries)
        {
            // Countries come out in the order they first appear in the source; for example, year >
            // 2021 drops only Germany, whose one row is 2021.
            var sliced = Slice(@"{""Dimensions"": [""country""], ""Filter"": """ + filter + @"""}");
            Assert.Equal(countries.Split(','), sliced.Select(p => p.Key[0]));
        }

        /// <summary>
        /// The four filters are, in order, not a condition, a name the expression does not know, an
        /// unknown dimension and an incomplete expression; only that some exception is thrown is
        /// checked.
        /// </summary>
        [Theory]
        [InlineData(@"Dimensions[\""year\""]")]
        [InlineData(@"Year > 2021")]
        [InlineData(@"Dimensions[\""city\""] == 1")]
        [InlineData(@"Dimensions[\""year\""] >")]
        public void BadFilterThrows(string filter)
        {
            Assert.ThrowsAny<Exception>(() => Slice(@"{""Filter"": """ + filter + @"""}"));
        }

        [Fact]
        public void DamerauLevenshteinMergesMisspeltKeys()
        {
            // Each country within distance 2 of a listed name takes that name, so Germny joins
            // Germany for a count of 2, while UK is far from UK Overseas and keeps its own name.
            // The expected keys hold one value each, so the result is grouped by the derived
            // country alone.
            var sliced = Slice(@"{""DerivedDimensions"": {""country"":
                ""Merge.ByDamerauLevenshteinDistance(Dimensions[\""country\""], new[] {\""Germany\"", \""France\"", \""UK Overseas\""}, 2)""}}");
            Assert.Equal(new Dictionary<ValueKey, object> {
                { new ValueKey("USA"), 3u }, { new ValueKey("UK"), 1u },
                { new ValueKey("Germany"), 2u }, { new ValueKey("France"), 1u } }, Counts(sliced));
        }

        [Fact]
        public void NoOptionsGiveInputBack()
        {
            Assert.Same(source, Slice(null));
            Assert.Same(source, Slice(""));
            // Malformed JSON throws instead of being treated as no options.
            Assert.ThrowsAny<Exception>(() => Slice("{"));
        }
    }
}
