/*
 * Tells whether a sequence is null or has no elements.
 */
using System.Collections.Generic;
using System.Linq;

namespace FileExplorer.Helper
{
    public static class CommonProvider
    {
        public static bool IsNullOrEmpty<T>(IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }
    }
}
