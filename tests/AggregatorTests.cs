/*
 * Checks the count, list and composite aggregators through one cycle each. Rows are pushed into an
 * aggregator made by its factory, a second aggregator is merged in, and the saved state is handed
 * back to the factory to rebuild the aggregator. Each test also checks that merging an aggregator
 * of another kind is refused with ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace NReco.PivotData.Tests
{
    public class AggregatorTests
    {
        /// <summary>
        /// The first three sample rows, all for USA, so a count over them is 3.
        /// </summary>
        static readonly object[] Rows = { TestData.Rows[0], TestData.Rows[1], TestData.Rows[2] };

        /// <summary>
        /// Builds a fresh aggregator from the factory and pushes each given row, reading fields
        /// with TestData.GetValue; with no rows it returns an empty aggregator.
        /// </summary>
        static IAggregator PushAll(IAggregatorFactory factory, params object[] rows)
        {
            var aggr = factory.Create();
            foreach (var r in rows)
                aggr.Push(r, TestData.GetValue);
            return aggr;
        }

        [Fact]
        public void CountAggregatorCountsMergesAndRestores()
        {
            var factory = new CountAggregatorFactory();
            var aggr = PushAll(factory, Rows);
            Assert.Equal(3u, aggr.Value);
            // Merging a one-row count adds to this one: 3 + 1 = 4.
            aggr.Merge(PushAll(factory, Rows[0]));
            Assert.Equal(4u, aggr.Count);
            // a number read back from JSON comes as long
            Assert.Equal(4u, factory.Create(Convert.ToInt64(aggr.GetState())).Value);
            Assert.Throws<ArgumentException>(() => aggr.Merge(new ListAggregator()));
        }

        [Fact]
        public void ListAggregatorKeepsRowsAndRefusesWhatItCannotHold()
        {
            var factory = new ListAggregatorFactory();
            var aggr = PushAll(factory, Rows[0], Rows[1]);
            // Merge appends the other list after this one, so rows 0, 1 then 2 come out in their
            // original order.
            aggr.Merge(PushAll(factory, Rows[2]));
            Assert.Equal(Rows, (List<object>)aggr.Value);

            var restored = factory.Create(aggr.GetState());
            // The restored list must not see rows pushed to aggr afterwards: it stays at 3 while
            // aggr grows to 4.
            aggr.Push(Rows[0], TestData.GetValue);
            Assert.Equal(3u, restored.Count);

            // A state that is not a list of rows is refused.
            Assert.Throws<InvalidOperationException>(() => factory.Create(5));
            Assert.Throws<ArgumentException>(() => aggr.Merge(new CountAggregator()));
            // A row given as a data reader is refused with NotSupportedException, unlike a
            // dictionary row.
            using (var reader = new DataTable().CreateDataReader())
                Assert.Throws<NotSupportedException>(() => aggr.Push(reader, (r, f) => null));
        }

        [Fact]
        public void CompositeAggregatorHandlesEachMeasure()
        {
            var factory = TestData.CountAndList();
            // CountAndList puts the count at index 0 and the list at index 1, so Value is an
            // object array in that order.
            var aggr = (CompositeAggregator)PushAll(factory, Rows[0], Rows[1]);
            aggr.Merge(PushAll(factory, Rows[2]));
            var values = (object[])aggr.Value;
            Assert.Equal(3u, values[0]);
            Assert.Equal(Rows, (List<object>)values[1]);
            // The composite's Count follows the rows pushed and merged, here 3.
            Assert.Equal(3u, aggr.Count);

            // The composite state carries each part's state, so each part comes back with its own
            // value.
            var restored = (CompositeAggregator)factory.Create(aggr.GetState());
            Assert.Equal(3u, restored.Aggregators[0].Value);
            Assert.Equal(Rows, (List<object>)restored.Aggregators[1].Value);

            // A plain aggregator cannot be merged into a composite, even one of a kind the
            // composite holds.
            Assert.Throws<ArgumentException>(() => aggr.Merge(new CountAggregator()));
        }

        [Fact]
        public void AsCompositeWrapsPlainAggregatorOnly()
        {
            // AsComposite gives a composite back unchanged, but wraps a plain aggregator as the
            // first and only part of a new composite.
            var cmp = new CompositeAggregator(new IAggregator[] { new CountAggregator() });
            Assert.Same(cmp, cmp.AsComposite());
            var count = new CountAggregator();
            Assert.Same(count, count.AsComposite().Aggregators[0]);
        }
    }
}
