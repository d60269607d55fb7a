/*
 * Extension helpers that read the online service settings of a backup job and derive its user name
 * and cloud name.
 */
using NorveTor.Cloud;
using NorveTor.Models;
using Utilities.Extensions;


namespace NorveTor.Extension
{
    public static class BackupJobExtension
    {
        /// <summary>
        /// Throws ArgumentNullException when IsNull holds for the job or its ExtendJobTarget, and
        /// ArgumentException when the target is not Online; the other helpers rely on this check.
        /// </summary>
        public static void CheckIsOnlineTarget(this BackupJob backupJob)
        {
            if (backupJob.IsNull() || backupJob.ExtendJobTarget.IsNull())
            {
                throw new System.ArgumentNullException();
            }
            else if (backupJob.JobTarget != JobTarget.Online)
            {
                throw new System.ArgumentException("JobTarget is not Online");
            }
        }

        public static ServiceProtocol GetServiceProtocol(this BackupJob backupJob)
        {
            CheckIsOnlineTarget(backupJob);

            return backupJob.ExtendJobTarget.ServiceProtocol;
        }

        public static OnlineServiceInfo GetOnlineServiceInfo(this BackupJob backupJob)
        {
            OnlineServiceInfo outputServiceInfo = null;

            // RESTful yields a new info object holding only the user email from the job options,
            // WebDav yields the stored info, and any other protocol yields null.
            switch (backupJob.GetServiceProtocol())
            {
                case ServiceProtocol.RESTful:
                    outputServiceInfo = new OnlineServiceInfo() { UserName = backupJob.Option.OnlineUserEmail };
                    break;
                case ServiceProtocol.WebDav:
                    outputServiceInfo = backupJob.ExtendJobTarget?.OnlineServiceInfo;
                    break;
                default:
                    break;
            }

            return outputServiceInfo;
        }

        public static string GetOnlineUserName(this BackupJob backupJob)
        {
            return GetOnlineServiceInfo(backupJob)?.UserName;
        }

        /// <summary>
        /// Returns an empty string when there is no ExtendJobTarget; otherwise a non-Online job
        /// makes GetOnlineServiceInfo throw.
        /// </summary>
        public static string GetCloudName(this BackupJob backupJob)
        {
            if (backupJob.ExtendJobTarget.IsNull())
                return string.Empty;

            return CloudHelper.GetCloudNameByOnlineTarget(backupJob.ExtendJobTarget.OnlineTarget, 
                backupJob.GetOnlineServiceInfo()?.Host);
        }
    }
}
