/*
 * Compares jobs by LastRunTime only, returning -1, 0 or 1, so that sorting puts the least recently
 * run jobs first.
 */
using System.Collections.Generic;

using NorveTor.Models;

namespace NorveTor.Core
{
    public class SortByLastBackedupTimeAscending : IComparer<Job>
    {
        public int Compare(Job x, Job y)
        {
            if (x.LastRunTime > y.LastRunTime)
            {
                return 1;
            }
            if (x.LastRunTime < y.LastRunTime)
            {
                return -1;
            }

            return 0;

        }
    }
}
