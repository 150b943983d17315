/*
 * Reports whether two sequences hold different members, treating two nulls as unchanged and one
 * null as changed.
 */
using System.Collections.Generic;
using System.Linq;

namespace Quadania.Client.NewTray.Helpers
{
    public static class EnumerableHelper
    {
        public static bool ListHasChanged<T>(IEnumerable<T> oldList, IEnumerable<T> newList)
        {
            if (oldList == null && newList == null)
                return false;

            if ((oldList == null && newList != null) || (oldList != null && newList == null))
                return true;

            // Each side is searched for an item the other lacks, so order and repeats are ignored:
            // {1,1,2} and {2,1} count as unchanged.
            foreach (var item in oldList)
            {
                if (!newList.Contains(item)) return true;
            }

            foreach (var item in newList)
            {
                if (!oldList.Contains(item)) return true;
            }

            return false;
        }
    }
}
