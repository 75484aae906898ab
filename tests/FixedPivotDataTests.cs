/*
 * Builds a country-by-year count from the seven sample rows and checks lookups by key, totals
 * through Key.Empty, and enumeration of the stored datapoints. It also checks the
 * ArgumentException thrown for keys or states that do not fit the dimensions.
 */
using System;
using System.Linq;
using Xunit;

namespace NReco.PivotData.Tests
{
    public class FixedPivotDataTests
    {
        readonly FixedPivotData pvtData = TestData.Build(new CountAggregatorFactory(), "country", "year");

        [Fact]
        public void GivesValuesTotalsAndDatapoints()
        {
            // Key.Empty in a position totals that dimension: USA is 1 in 2021 plus 2 in 2022 = 3,
            // and 2022 is USA 2 plus UK 1 = 3.
            Assert.Equal(2u, pvtData["USA", 2022].Value);
            Assert.Equal(3u, pvtData["USA", Key.Empty].Value);
            Assert.Equal(3u, pvtData[Key.Empty, 2022].Value);
            Assert.Equal(7u, pvtData[Key.Empty, Key.Empty].Value);

            // Six country and year pairs occur in the rows; totals are not counted as datapoints.
            Assert.Equal(6, pvtData.Count);
            var points = pvtData.ToDictionary(p => new ValueKey(p.Key), p => p.Value.Value);
            Assert.Equal(6, points.Count);
            Assert.Equal(1u, points[new ValueKey("Germny", 2023)]);
        }

        [Fact]
        public void RefusesKeysThatDoNotFit()
        {
            Assert.Throws<ArgumentException>(() => pvtData["USA"]);
            // Spain is no key at all, while UK and 2021 both exist but never occur together.
            Assert.Throws<ArgumentException>(() => pvtData["Spain", 2022]);
            Assert.Throws<ArgumentException>(() => pvtData["UK", 2021]);
            // The state holds keys for two dimensions, so it cannot back a one-dimension pivot.
            Assert.Throws<ArgumentException>(() => new FixedPivotData(new[] { "country" }, pvtData.AggregatorFactory, pvtData.GetState()));
        }
    }
}
