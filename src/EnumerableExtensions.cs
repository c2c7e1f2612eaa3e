using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// This class helps those of us who are stuck using .NetFramework 4.8 instead of .Net 5 or later.
    /// All of their code should still work, but they didn't go out of their way to keep the code from
    /// getting better.
    /// DistinctBy returns the elements of a sequence whose keys, chosen by the key selector,
    /// have not been seen before.  Only the first occurrence of each key is yielded, a null
    /// key included, and the order of the input sequence is preserved.
    /// </summary>
    public static class EnumerableExtensions
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(
            this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector)
        {
            // HashSet accepts one null key, so a null key is yielded once like any other key. The
            // sequence is lazy, so keys are tracked per enumeration.
            var seenKeys = new HashSet<TKey>();

            foreach (TSource element in source)
            {
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
