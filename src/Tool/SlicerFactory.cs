/*
 * Builds a reusable slicing function from a JSON configuration that is parsed once, outside the
 * returned delegate. Each call wraps the given IPivotData in a SliceQuery that keeps the listed
 * dimensions and measures. It also adds dimensions whose values come from lambda expressions over
 * a key's dimension values, and keeps only data points that pass a boolean filter expression.
 * Expressions reach data only through small context objects named Dimensions, Merge, Aggregators
 * or Filter. Their current key or aggregator is set just before each evaluation, and any other
 * variable name throws.
 */
using System;
using NReco.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace NReco.PivotData.Tool
{

	public class SlicerFactory
	{
		public SlicerFactory()
		{
		}

		public Func<IPivotData, IPivotData> CreateSlicer(string options)
		{
			var slicerCfg = Utils.ParseJsonConfig<SlicerConfiguration>(options);

			return (pvtData) => {
				// A configuration that parses to null leaves the input pivot data unchanged.
				if (slicerCfg == null)
					return pvtData;
				var q = new SliceQuery(pvtData);
				if (slicerCfg.Dimensions!=null) {
					foreach (var d in slicerCfg.Dimensions) {
						q.Dimension(d);
					}
				}
				if (slicerCfg.AggregatorIndexes!=null) {
					foreach (var aggrIdx in slicerCfg.AggregatorIndexes) {
						q.Measure(aggrIdx);
					}
				}
				// Maps each dimension name of the pivot data passed in to its position in a key,
				// so expressions can write Dimensions["year"] instead of a numeric index.
				var dimToIdx = new Dictionary<string, int>();
				for (var j=0; j<pvtData.Dimensions.Length; j++) {
					dimToIdx[ pvtData.Dimensions[j] ] = j;
				}
				if (slicerCfg.DerivedDimensions != null) {
					foreach (var dimEntry in slicerCfg.DerivedDimensions) {
						// Each derived dimension gets its own parser and contexts, captured by the
						// callback below, which sets the current key just before evaluating the
						// expression stored as the dictionary value.
						var lambdaParser = new LambdaParser();
						lambdaParser.UseCache = true;

						var dimDataContext = new DimensionDataContext() { DimToIdx = dimToIdx };
						var mergeContext = new MergeDataContext();
						
						// The callback receives the source key values and returns the new
						// dimension's value; the Merge context lets an expression group similar
						// values, e.g. by regex or edit distance.
						q.Dimension(dimEntry.Key, dimKeys => {
							dimDataContext.VK = dimKeys;
							return lambdaParser.Eval( Convert.ToString(dimEntry.Value), varName => {
								switch (varName) {
									case "Dimensions":
										return dimDataContext;
									case "Merge":
										return mergeContext;
								}
								throw new Exception(String.Format("Unknown variable: {0}", varName));
							});
						});
					}
				}
				if (slicerCfg.Filter != null) {
					var lambdaParser = new LambdaParser();
					lambdaParser.UseCache = true;
					var dimDataContext = new DimensionDataContext() { DimToIdx = dimToIdx };
					var aggrDataContext = new AggregatorDataContext();
					var filterDataContext = new FilterDataContext();

					// Runs per data point: the key goes to Dimensions and the aggregator to
					// Aggregators, so an expression such as Dimensions["country"]=="US" can be
					// evaluated.
					q.Where( dp => {
						dimDataContext.VK = dp.Key;
						aggrDataContext.Aggr = dp.Value;
						var res = lambdaParser.Eval(slicerCfg.Filter, varName => {
							switch (varName) {
								case "Dimensions":
									return dimDataContext;
								case "Aggregators":
									return aggrDataContext;
								case "Filter":
									return filterDataContext;
							}
							throw new Exception(String.Format("Unknown variable: {0}", varName));
						});
						// A number, string or null result is rejected with an exception rather
						// than treated as false.
						if (!(res is bool))
							throw new Exception("Invalid Filter expression: expected boolean result");
						return (bool)res;
					});
				}
				return q.Execute(true);
			};
		}

		public class SlicerConfiguration
		{
			public string[] Dimensions { get; set; }

			public int[] AggregatorIndexes { get; set; }

			public string Filter { get; set; }

			public IDictionary<string, string> DerivedDimensions { get; set; }
		}

		internal class DimensionDataContext {
			public object[] VK;
			public Dictionary<string, int> DimToIdx;

			public object this[string dimName] {
				get {
					int dimIdx;
					if (!DimToIdx.TryGetValue(dimName, out dimIdx))
						throw new Exception(String.Format("Unknown dimension: {0}", dimName));
					return VK[dimIdx];
				}
			}
		}

		internal class AggregatorDataContext {
			public IAggregator Aggr;

			/// <summary>
			/// A non-composite aggregator answers only index 0 with itself, so filters written for
			/// a single measure also work; for a composite aggregator the index selects from its
			/// Aggregators list.
			/// </summary>
			public IAggregator this[int aggrIndex] {
				get {
					var compositeAggr = Aggr as CompositeAggregator;
					if (compositeAggr == null) {
						if (aggrIndex==0)
							return Aggr;
						throw new Exception(String.Format("Invalid aggregator index: {0}", aggrIndex));
					}
					return compositeAggr.Aggregators[aggrIndex];
				}
			}
		}

		internal class FilterDataContext {
			
			/// <summary>
			/// One Filter context is created per slicer call, so each pattern is compiled once and
			/// reused for every data point.
			/// </summary>
			Dictionary<string, Regex> RegexCache = new Dictionary<string, Regex>();

			public bool ByRegex(string input, string regex) {
				Regex regexObj;
				if (!RegexCache.TryGetValue(regex, out regexObj)) {
					regexObj = new Regex( regex, RegexOptions.Compiled );
					RegexCache[regex] = regexObj;
				}
				if (regexObj.IsMatch(input))
					return true;
				return false;
			}

		}

		internal class MergeDataContext {
			
			Dictionary<string, Regex> RegexCache = new Dictionary<string, Regex>();

			public string ByRegex(string input, string regex, string result) {
				Regex regexObj;
				if (!RegexCache.TryGetValue(regex, out regexObj)) {
					regexObj = new Regex( regex, RegexOptions.Compiled );
					RegexCache[regex] = regexObj;
				}
				// Matches anywhere in input unless the pattern is anchored; e.g. ByRegex("Ltd.",
				// "^Ltd", "Limited") returns "Limited", while "Co." is returned as is.
				if (regexObj.IsMatch(input))
					return result;
				return input;
			}

			/// <summary>
			/// Returns the closest match, or the input if none is within maxDistance.
			/// Distances over maxDistance are skipped, including the length difference that
			/// StringHelper returns for contained strings. On a tie, the earlier match value wins.
			/// </summary>
			public string ByDamerauLevenshteinDistance(string input, string[] matchValues, int maxDistance) {
				var minDist = Int32.MaxValue;
				string minDistValue = null;
				for (var j=0;j<matchValues.Length;j++) {
					// Example: input "Bostn", matchValues ["Boston","Austin"], maxDistance 1 gives
					// "Boston" at distance 1, while "Austin" comes back as Int32.MaxValue and is
					// skipped.
					var dist = StringHelper.DamerauLevenshteinDistance(matchValues[j], input, maxDistance);
					if (dist<=maxDistance && dist<minDist) {
						minDist = dist;
						minDistValue = matchValues[j];
					}
				}
				return minDistValue ?? input;
			}
		}
	}
}
