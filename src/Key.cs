namespace NReco.PivotData
{
    /// <summary>
    /// Special dimension keys.
    /// </summary>
    public sealed class Key
    {
        /// <summary>
        /// Stands for any key of a dimension: the value is the total over it.
        /// </summary>
        public static readonly Key Empty = new Key();

        Key()
        {
        }

        public static bool IsEmpty(object key)
        {
            return ReferenceEquals(key, Empty);
        }
    }
}
