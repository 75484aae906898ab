namespace NReco.PivotData
{
    /// <summary>
    /// Serializable state of pivot data: dimension keys and aggregator states.
    /// </summary>
    public class PivotDataState
    {
        public int DimCount { get; set; }

        /// <summary>
        /// Distinct keys of all dimensions.
        /// </summary>
        public object[] KeyValues { get; set; }

        /// <summary>
        /// For each value, the index in <see cref="KeyValues"/> of its key in each dimension.
        /// </summary>
        public uint[][] ValueKeys { get; set; }

        /// <summary>
        /// States of the aggregators (see <see cref="IAggregator.GetState"/>).
        /// </summary>
        public object[] Values { get; set; }

        public PivotDataState(int dimCount, object[] keyValues, uint[][] valueKeys, object[] values)
        {
            DimCount = dimCount;
            KeyValues = keyValues;
            ValueKeys = valueKeys;
            Values = values;
        }
    }
}
