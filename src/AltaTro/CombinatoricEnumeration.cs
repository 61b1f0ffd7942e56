using System;
using System.Collections.Generic;
using System.Linq;

namespace AltaTro {
    public static class CombinatoricEnumeration {

    /// <summary>
    /// C#-udgave af Python-itetools.combinations()
    /// </summary>
    /// <typeparam name="T">Vilkårlig type</typeparam>
    /// <param name="items">Liste med elementer, som kombinasjonene skal dannes fra</param>
    /// <param name="r">Lengden på de kombinasjonene som returneres</param>
    /// <returns>
    /// Kombinasjoner, begrenset til gitt lengde av tuple
    /// </returns>
        public static IEnumerable<List<T>> Combinations<T>(this IEnumerable<T> items, int r) {
            // Items is enumerated twice, by Count and by ToArray, so a lazy source is read twice.
            // If r exceeds the item count, nothing is yielded. With r of 0, one empty list is
            // yielded.
            var n = items.Count();
            if (r > n) yield break;
            T[] pool = items.ToArray();
            int[] indices = Enumerable.Range(0, r).ToArray();

            yield return indices.Select(x => pool[x]).ToList();
            while (true) {
                int i = indices.Length - 1;
                // Position i is at its maximum when it holds i + n - r. Example: n=5, r=3 gives
                // maxima 2, 3, 4.
                while (i >= 0 && indices[i] == i + n - r)
                    i--;

                if (i < 0)
                    yield break;

                indices[i]++;
                // Later positions restart just after position i, which keeps the indices strictly
                // increasing and the output in lexicographic order.
                for (int j = i + 1; j < r; j++)
                    indices[j] = indices[j - 1] + 1;

                yield return indices.Select(x => pool[x]).ToList();
            }
        }
    }
}
