/*
 * Read-only account contract for a cloud back end: sign-in state, account identifier, names and
 * storage totals, each getter accepting an isFromCache flag.
 */
using BackItUp.OnlineService;
using NorveTor.Models;

namespace NorveTor.Cloud
{
    public interface ICloud
    {
        bool IsSignedIn
        {
            get;
        }

        string GetAccountIdentification(bool isFromCache = false);

        string GetFirstName(bool isFromCache = false);

        string GetLastName(bool isFromCache = false);

        long GetTotalSpace(bool isFromCache = false);

        long GetUsedSpace(bool isFromCache = false);
    }
}
