/*
 * Builds the header grouping tree for an ordered list of pivot keys: at each dimension level, runs
 * of adjacent keys with the same leading values become one group. GetDimGroups walks the keys
 * once. At each level it either raises the last group's cell count or starts a new group and links
 * it under the group just used on the level above. Groups also record TopPivotTable.OtherKey
 * markers, which make them unsortable or not a real key.
 */
using System;
using System.Collections.Generic;

namespace NReco.PivotData.Output
{
    internal class PivotTableGroup
    {
        // top
        internal ValueKey GroupKey;
        internal int DimIdx;
        internal int CellCount;
        internal IList<PivotTableGroup> SubGroups;
        internal bool Sortable;
        internal bool IsRealKey;

        // leaf
        internal int KeyIdx = -1;

        internal PivotTableGroup(int dimIdx, ValueKey key, int keyIdx)
        {
            this.CellCount = 1;
            this.DimIdx = dimIdx;
            this.GroupKey = key;
            this.KeyIdx = keyIdx;
            this.Sortable = true;
            this.IsRealKey = true;
            // Sortable is cleared when the key's last dimension holds an OtherKey; IsRealKey is
            // cleared when this group's own dimension does.
            if (GroupKey != null && GroupKey.DimKeys.Length>0) {
                var keyVal = GroupKey.DimKeys[DimIdx];
                var lastVal = GroupKey.DimKeys[GroupKey.DimKeys.Length - 1];
                if (lastVal is TopPivotTable.OtherKey)
                    Sortable = false;
                if (keyVal is TopPivotTable.OtherKey)
                    IsRealKey = false;
            }
        }

        internal void AddSubGroup(PivotTableGroup grp) {
            if (SubGroups == null)
                SubGroups = new List<PivotTableGroup>();
            SubGroups.Add(grp);
        }

        internal int GetNumberOfInnerGroups()
        {
            if (SubGroups == null)
                return 0;
            return CountInnerGroupRecursive(this);
        }

        /// <summary>
        /// Counts, at every depth, subgroups that have children and a real key, e.g. two such
        /// subgroups with no deeper levels give 2.
        /// </summary>
        int CountInnerGroupRecursive(PivotTableGroup grp) {
            var res = 0;
            for (int i = 0; i < grp.SubGroups.Count; i++) {
                if (grp.SubGroups[i].SubGroups!=null && grp.SubGroups[i].IsRealKey) {
                    // subtotal + this group
                    res += CountInnerGroupRecursive(grp.SubGroups[i]);
                    res++;
                }
            }
            return res;
        }

        /// <summary>
        /// Dimensions after toIdx become Key.Empty so the group key carries only its prefix; at the
        /// last index the full key is returned as is.
        /// </summary>
        static ValueKey GetPartialKey(ValueKey k, int toIdx) {
            if (toIdx>=k.DimKeys.Length-1)
                return k;
            var dimKeys = new object[k.DimKeys.Length];
            for (int i = 0; i < dimKeys.Length; i++)
                dimKeys[i] = i<=toIdx ? k.DimKeys[i] : Key.Empty;
            return new ValueKey(dimKeys);
        }

        static bool IsGroupedKey(ValueKey prevKey, ValueKey key, int dimIdx) {
            for (int i = dimIdx; i >= 0; i--)
                if (!prevKey.DimKeys[i].Equals( key.DimKeys[i] ))
                    return false;
            return true;
        }

        internal static List<PivotTableGroup>[] GetDimGroups(string[] dims, ValueKey[] keys) {
            var res = new List<PivotTableGroup>[dims.Length];
            for (int iDim = 0; iDim < dims.Length; iDim++)
                res[iDim] = new List<PivotTableGroup>();

            for (int i = 0; i < keys.Length; i++) {
                var key = keys[i];
                PivotTableGroup lastAddedGroup = null;
                for (int j = 0; j < dims.Length; j++) {
                    var prevKey = i>0 ? keys[i-1] : null;
                    // A group starts at level j when any of dimensions 0..j differs from the
                    // previous key; e.g. keys (A,x), (A,y), (B,x) give level 0 groups A with
                    // CellCount 2 and B, plus three level 1 groups.
                    if (prevKey == null || !IsGroupedKey(prevKey, key, j)) {
                        var newGrp = new PivotTableGroup(j, GetPartialKey(key, j), i);
                        res[j].Add( newGrp );
                        if (lastAddedGroup!=null)
                            lastAddedGroup.AddSubGroup(newGrp);
                        lastAddedGroup = newGrp;
                    }
                    else {
                        var grp = res[j][res[j].Count-1];
                        grp.CellCount++;
                        lastAddedGroup = grp;
                    }
                }
            }
            
            return res;
        }

    }
}
