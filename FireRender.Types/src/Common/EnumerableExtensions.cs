using System;
using System.Collections.Generic;
using System.Linq;

namespace FireRender.Types.Common
{
    public static class EnumerableExtensions
    {
        /// <param name="first">Returns true if you pass two nulls in. If your sequence contains
        /// a null item, and your sequence has to match the second one - then this
        /// methods will not handle this case.</param>
        /// <returns>true, if the two sequences match or if two sequences are null</returns>
        public static bool IsNullSafeSequenceEqual<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            // Two missing sequences count as equal, so callers can compare optional collections
            // without checking for null first.
            if (first == null && second == null)
            {
                return true;
            }

            // Exactly one null sequence never matches; otherwise items are compared in order with
            // the default equality comparer.
            return ((first != null && second != null) && first.SequenceEqual(second));
        }

        /// <summary>
        /// A hash of the items in order, so sequences that IsNullSafeSequenceEqual finds equal
        /// hash alike.
        /// </summary>
        public static int GetSequenceHashCode<T>(this IEnumerable<T> sequence)
        {
            return sequence.Aggregate(47, (hash, item) => unchecked(hash * 53 ^ item.GetHashCode()));
        }
    }
}
