using System.Linq;

namespace NReco.PivotData
{
    /// <summary>
    /// Creates <see cref="CompositeAggregator"/> with an aggregator of each factory.
    /// </summary>
    public class CompositeAggregatorFactory : IAggregatorFactory
    {
        IAggregatorFactory[] factories;

        public IAggregatorFactory[] Factories {
            get { return factories; }
        }

        public CompositeAggregatorFactory(params IAggregatorFactory[] factories)
        {
            this.factories = factories;
        }

        public IAggregator Create()
        {
            return new CompositeAggregator(factories.Select(f => f.Create()).ToArray());
        }

        /// <summary>
        /// Creates aggregator from the array of underlying aggregators' states.
        /// </summary>
        public IAggregator Create(object state)
        {
            var states = (object[])state;
            return new CompositeAggregator(factories.Select((f, i) => f.Create(states[i])).ToArray());
        }
    }
}
