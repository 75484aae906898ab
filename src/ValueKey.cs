/*
 * Equality compares the dimension keys pairwise with Object.Equals. The hash combines their
 * hashes, so keys built from equal values match in dictionaries and hash sets, as PivotTable and
 * the grouping code need.
 */
using System;

namespace NReco.PivotData
{
    /// <summary>
    /// Combination of dimension keys that can be compared and used as dictionary key.
    /// </summary>
    public sealed class ValueKey
    {
        public readonly object[] DimKeys;

        public ValueKey(params object[] dimKeys)
        {
            DimKeys = dimKeys;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ValueKey;
            if (other == null || other.DimKeys.Length != DimKeys.Length)
                return false;
            for (int i = 0; i < DimKeys.Length; i++)
                if (!Object.Equals(DimKeys[i], other.DimKeys[i]))
                    return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Starts from the key count and multiplies by 31 for each key, with null adding 0. For
            // (null, null): 2, then 2*31 = 62, then 62*31 = 1922.
            int hash = DimKeys.Length;
            foreach (var k in DimKeys)
                hash = hash * 31 + (k == null ? 0 : k.GetHashCode());
            return hash;
        }
    }
}
