using System.Collections.Generic;

using NorveTor.Models;

namespace NorveTor.Core
{
    public class SortByLastBackedupTimeAscending : IComparer<Job>
    {
        /// <summary>
        /// This orders by CreatedTime, exactly like SortByCreatedTimeAscending, not by last backup
        /// time.
        /// </summary>
        public int Compare(Job x, Job y)
        {
            if (x.CreatedTime > y.CreatedTime)
            {
                return 1;
            }
            if (x.CreatedTime < y.CreatedTime)
            {
                return -1;
            }

            return 0;

        }
    }
}
