/*
 * Extension methods on IMyCloud that read account details with a fallback. Each method prefers the
 * live User or Subscription and turns to the cached copy only when the live value is missing,
 * empty or zero. A null cloud yields an empty string or 0.
 */
using NorveTor.Core;

namespace NorveTor.Cloud
{
    public static class CloudExtension
    {
        /// <summary>
        /// Example: a live user with an empty Email and a cached user with Email "user1" returns
        /// "user1". If the live Email is null and there is no cached user, the result is null
        /// rather than an empty string.
        /// </summary>
        public static string GetEmail(this IMyCloud cloud)
        {
            string email = string.Empty;

            if(cloud==null)
            {
                return email;
            }

            if (cloud.User != null)
            {
                email = cloud.User.Email;
            }

            if(string.IsNullOrEmpty(email) && cloud.CachedUser != null)
            {
                email = cloud.CachedUser.Email;
            }

            return email;
        }

        /// <summary>
        /// Zero counts as missing: a live UsedSpace of 0 is replaced by the cached figure, so an
        /// account that really uses nothing shows the cached value if one exists.
        /// </summary>
        public static long GetUsedSpace(this IMyCloud cloud)
        {
            long usedSpace = 0;

            if(cloud == null)
            {
                return usedSpace;
            }

            if(cloud.Subscription != null)
            {
                usedSpace = cloud.Subscription.UsedSpace.Value;
            }

            if(usedSpace == 0 && cloud.CachedSubscription != null)
            {
                usedSpace = cloud.CachedSubscription.UsedSpace.Value;
            }

            return usedSpace;

        }

        /// <summary>
        /// Same order as GetUsedSpace: the live TotalSpace first, then the cached one when there is
        /// no live subscription or the live figure is 0.
        /// </summary>
        public static long GetTotalSpace(this IMyCloud cloud)
        {
            long totalSpace = 0;

            if (cloud == null)
            {
                return totalSpace;
            }

            if (cloud.Subscription != null)
            {
                totalSpace = cloud.Subscription.TotalSpace.Value;
            }

            if (totalSpace == 0 && cloud.CachedSubscription != null)
            {
                totalSpace = cloud.CachedSubscription.TotalSpace.Value;
            }

            return totalSpace;
        }

        /// <summary>
        /// Same fallback as GetEmail, applied to Displayname: an empty or null live name turns to
        /// the cached user.
        /// </summary>
        public static string GetDisplayname(this IMyCloud cloud)
        {
            string displayName = string.Empty;

            if (cloud == null)
            {
                return displayName;
            }

            if (cloud.User != null)
            {
                displayName = cloud.User.Displayname;
            }

            if (string.IsNullOrEmpty(displayName) && cloud.CachedUser != null)
            {
                displayName = cloud.CachedUser.Displayname;
            }

            return displayName;
        }
    } 
}
