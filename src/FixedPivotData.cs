/*
 * Wraps a precomputed PivotDataState as a read-only IPivotData. The constructor turns every stored
 * value into an aggregator in parallel, while the lookup dictionaries are built lazily on the
 * first indexer access. The indexer maps each dimension key to its position in the shared key
 * array. A full match returns the stored aggregator; a key set with an empty entry gets a total
 * that merges every matching value and is cached under its index array. Enumeration rebuilds each
 * object[] key straight from the index arrays and does not need the lookup dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace NReco.PivotData
{
    /// <summary>
    /// Allows to flatten some IPivotData to enumeration of dimension keys and aggregated values.
    /// </summary>
    public class FixedPivotData : IPivotData
    {
        /// <summary>
        /// Marks an empty dimension in an index array; real indexes are array positions and so
        /// always stay below uint.MaxValue.
        /// </summary>
        const uint KeyEmptyIndex = uint.MaxValue;

        PivotDataState PvtState;
	
	string[] dimensions;
	public string[] Dimensions {
	    get { return dimensions; }
	}
	
	IAggregatorFactory aggrFactory;
	public IAggregatorFactory AggregatorFactory {
	    get { return aggrFactory; }
	}	

        /// <summary>
        /// KeyIndexes maps each key value to its position in PvtState.KeyValues; ValueIndexes maps
        /// each index array to the matching position in ValueKeys and Values. On duplicates the
        /// later position wins.
        /// </summary>
        Dictionary<object, uint> KeyIndexes;
        Dictionary<uint[], uint> ValueIndexes;
	IAggregator[] Values;

        /// <summary>
        /// Holds totals for index arrays that contain KeyEmptyIndex, filled on demand by
        /// GetTotalAggregator.
        /// </summary>
        Dictionary<uint[], IAggregator> TotalValues;

        public int Count {
            get {
                // Counts stored values only; cached totals are not included.
                return PvtState.Values.Length;
            }
        }

        public FixedPivotData(string[] dimensions, IAggregatorFactory aggregator, PivotDataState pvtState)
        {
             PvtState = pvtState;
	     this.dimensions = dimensions;
             if (PvtState.DimCount != dimensions.Length)
                 throw new ArgumentException("Incompatible number of dimensions", "pvtState");
             aggrFactory = aggregator;
             LoadAggregators();
	     TotalValues = new Dictionary<uint[], IAggregator>( new KeyIndexEqualityComparer(PvtState.KeyValues.Length) );
        }

        void LoadAggregators() {
            var values = PvtState.Values;
	    var aggrValues = new IAggregator[values.Length];

	    if (values.Length > 0) {
	        var procCount = Environment.ProcessorCount > 0 ? Environment.ProcessorCount : 1;
	        // Chunk size is values per processor, at least 1: 10 values on 4 processors gives 10/4
	        // = 2 per range, and 3 values on 8 processors gives 0, raised to 1. Each slot is
	        // written by exactly one range, so aggrValues needs no locking.
	        var rangePartitioner = Partitioner.Create(0, values.Length, Math.Max(1, values.Length / procCount));
	        Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    // Loop over each range element without a delegate invocation.
                    for (int i = range.Item1; i < range.Item2; i++) {
	                aggrValues[i] =
		            aggrFactory.Create(values[i]);
		    }
                });
	    }
	    // Parallel.ForEach returns only after all ranges finish, so every slot is filled here.
	    this.Values = aggrValues;
        }

        bool indexesCreated = false;

        void BuildIndexes()
        {   
            KeyIndexes = new Dictionary<object, uint>(PvtState.KeyValues.Length);
            for (uint i = 0; i < PvtState.KeyValues.Length; i++)
                KeyIndexes[PvtState.KeyValues[i]] = i;

            // A custom comparer is required because arrays otherwise compare by reference and no
            // lookup would ever match.
            ValueIndexes = new Dictionary<uint[], uint>(PvtState.ValueKeys.Length, new KeyIndexEqualityComparer(PvtState.KeyValues.Length));
            for (uint i = 0; i < PvtState.ValueKeys.Length; i++)
                ValueIndexes[PvtState.ValueKeys[i]] = i;

            indexesCreated = true; 
        }

        #region Indexer
        public PivotDataState GetState()
        {
            return PvtState;
        }

        public IAggregator this[params object[] dimKeys] 
        {
	    get {
                if (dimKeys.Length!=dimensions.Length)
                    throw new ArgumentException("Specified value key doesn't match FixedPivotData dimensions");

                // Indexes are built on first access, so the constructor does not pay for them.
                if (!indexesCreated)
                    BuildIndexes();

                // Example with two dimensions: ("A", empty) becomes [index of "A", KeyEmptyIndex]
                // and is answered as a total.
                var dimKeyIndexes = new uint[dimKeys.Length];
                bool isEmptyDimKey = false;
                for (int i = 0; i < dimKeyIndexes.Length; i++) {
                    var dimVal = dimKeys[i];
                    if (Key.IsEmpty(dimVal)) {
                        dimKeyIndexes[i] = KeyEmptyIndex;
                        isEmptyDimKey = true;
                    } else {
                        if ( !KeyIndexes.TryGetValue(dimVal, out var dimKeyIdx) )
                            throw new ArgumentException(String.Format("Unknown key of dimension '{0}': {1}", dimensions[i], dimVal));
                        dimKeyIndexes[i]= dimKeyIdx;
                    }
                }
                if (isEmptyDimKey)
                    return GetTotalAggregator(dimKeyIndexes);

                // A combination of individually known keys that was never stored still throws.
                if (!ValueIndexes.TryGetValue(dimKeyIndexes, out var valueIdx))
                    throw new ArgumentException("Value for specified dimension keys does not exist");
                return Values[valueIdx];
            }
        }

        IAggregator GetTotalAggregator(uint[] vk) { 
	    if ( TotalValues.TryGetValue(vk, out var resValue) )
		return resValue;
	    
	    // The array is freshly allocated per indexer call and not reused afterwards, so it is safe
	    // to keep as the cache key.
	    resValue = CalcLazyTotal(vk);
	    TotalValues[vk] = resValue;
            return resValue;
        }

        /// <summary>
        /// Scans all value keys linearly; an empty index matches anything, so [0, empty] merges
        /// every value whose first index is 0, and all-empty yields the grand total.
        /// </summary>
        IAggregator CalcLazyTotal(uint[] dimKeyIndexes) {
	    var dimLen = dimensions.Length;
            var res = aggrFactory.Create();
            var valKeys = PvtState.ValueKeys;
	    for (int i=0, len=valKeys.Length; i<len; i++) {
		var valKey = valKeys[i];
                bool keysMatch = true;
                for (int dim = 0; dim < dimLen; dim++) {
                    if (dimKeyIndexes[dim] != KeyEmptyIndex && dimKeyIndexes[dim] != valKey[dim]) {
                        keysMatch = false;
                        break;
                    }
                }
                if (keysMatch) {
                    res.Merge(Values[i]);
                }
	    }
	    return res;
	}

        sealed class KeyIndexEqualityComparer : IEqualityComparer<uint[]> 
        {
            int shift;
	    public KeyIndexEqualityComparer(int totalKeys) {
                // Multiplier for the polynomial hash: with shift 10, [1,2] gives 2, then 2*10+1 =
                // 21, then 21*10+2 = 212.
                shift = Math.Min(totalKeys, 314159);
            }

            public bool Equals(uint[] x, uint[] y) {
                if (object.ReferenceEquals(x,y))
                    return true;
                if (x.Length!=y.Length)
                    return false;
                for (int i = 0; i < x.Length; i++)
                    if (x[i] != y[i])
                        return false;
                return true;
            }

            public int GetHashCode(uint[] obj) {
		    if (obj==null)
			return 0;
                    int hash = obj.Length;
                    for (int i = 0; i < obj.Length; i++)
                        hash = hash * shift + (int)obj[i];
                    return hash;
                }
        }

	#endregion

        #region Enumerator 

        /// <summary>
        /// Yields in ValueKeys order with a new object[] per item and never includes the cached
        /// totals.
        /// </summary>
        public IEnumerator<KeyValuePair<object[], IAggregator>> GetEnumerator()
        {
            var keyValsArr = PvtState.KeyValues;
            var valKeysArr = PvtState.ValueKeys;
	    int vLen = valKeysArr.Length;
	    int dimLen = dimensions.Length;
	    var aggrValues = Values;
            for (uint vIdx = 0; vIdx < vLen; vIdx++)
            {
                var currKeyIndexes = valKeysArr[vIdx];
                var vk = new object[dimLen];
                for (int d = 0; d < dimLen; d++)
                    vk[d] = keyValsArr[currKeyIndexes[d]];

                yield return new KeyValuePair<object[], IAggregator>(vk, aggrValues[vIdx]);
            }
            yield break;
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        #endregion

    }
}
