/*
 * Computes an edit distance that counts insertions, deletions, substitutions and swaps of two
 * adjacent characters. Only three rows of the table are kept. The result is Int32.MaxValue when
 * the final distance exceeds the threshold.
 */
using System;

namespace NReco.PivotData.Tool
{
	public static class StringHelper
	{
		public static int DamerauLevenshteinDistance(string s1, string s2, int threshold)
		{
			if (s1!=null && s1.Equals(s2))
				return 0;
			if (String.IsNullOrEmpty(s1))
				return (s2 ?? String.Empty).Length;
			if (String.IsNullOrEmpty(s2))
				return s1.Length;

			// When one string contains the other, the length difference is returned without the
			// threshold check, e.g. "cat" and "concat" give 3.
			if (s2.Contains(s1))
				return s2.Length-s1.Length;
			if (s1.Contains(s2))
				return s1.Length-s2.Length;

			int size1 = s1.Length;
			int size2 = s2.Length;
			// Three rolling rows, addressed by icnt % 3, suffice because the swap case reads two
			// rows back.
			int[,] dist = new int[3, size2 + 1];

			//prefill the matrix
			for (int icnt = 0; icnt <= dist.GetUpperBound(0); icnt++)
				dist[icnt, 0] = icnt;
			for (int jcnt = 0; jcnt <= dist.GetUpperBound(1); jcnt++)
				dist[0, jcnt] = jcnt;

			for (int icnt = 1; icnt <= size1; icnt++)
			{
				int icnt1 = (icnt - 1), icnt2 = icnt - 2;
				// deleting the first icnt characters of s1 costs icnt
				dist[icnt % 3, 0] = icnt;
				int minDist = threshold;
				for (int jcnt = 1; jcnt <= dist.GetUpperBound(1); jcnt++)
				{
					int jcnt1 = (jcnt - 1), jcnt2 = jcnt - 2;
					int cost = (s1[icnt1] == s2[jcnt1]) ? 0 : 1;

					int vDeleteCost = dist[icnt1 % 3, jcnt] + 1;
					int vInsertCost = dist[icnt % 3, jcnt1] + 1;
					int vSubstituteCost = dist[icnt1 % 3, jcnt1] + cost;

					dist[icnt % 3, jcnt] = (vDeleteCost <= vInsertCost && vDeleteCost <= vSubstituteCost) ? vDeleteCost :
						((vInsertCost <= vDeleteCost && vInsertCost <= vSubstituteCost) ? vInsertCost : vSubstituteCost);

					if (icnt > 1 && jcnt > 1 && s1[icnt1] == s2[jcnt2] && s1[icnt2] == s2[jcnt1])
						dist[icnt % 3, jcnt] = Math.Min(dist[icnt % 3, jcnt], dist[icnt2 % 3, jcnt2] + cost);

					if (dist[icnt % 3, jcnt] < minDist)
						minDist = dist[icnt % 3, jcnt];
				}

				// no chunks of s1 could match s2 within the threshold
				if (minDist > threshold)
				{
					return int.MaxValue;
				}
			}
			// Example: "ab" and "ba" with threshold 1: the last cell is 2 until the swap rule
			// lowers it to 1, which passes; with threshold 0 the result is Int32.MaxValue.
			if ( dist[size1 % 3, dist.GetUpperBound(1)]<=threshold )
				return dist[size1 % 3, dist.GetUpperBound(1)];
			return Int32.MaxValue;
		}
	}
}
