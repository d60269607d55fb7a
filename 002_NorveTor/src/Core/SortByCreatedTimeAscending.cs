/*
 * Compares jobs by CreatedTime only, returning -1, 0 or 1 so that sorting puts earlier-created
 * jobs first; null jobs throw.
 */
using System.Collections.Generic;

using NorveTor.Models;

namespace NorveTor.Core
{
    // 按任务创建时间排序，升序
    public class SortByCreatedTimeAscending : IComparer<Job>
    {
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
