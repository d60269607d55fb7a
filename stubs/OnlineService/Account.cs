// Stand-in for the account types of the vendor cloud client SDK (BackItUp.OnlineService):
// the user and subscription records and their factory. They are read from and written to JSON
// (ToString gives the JSON that FromObject reads back); the stand-in service fills them from
// its account record (StandInCloud).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackItUp.OnlineService
{
    public class EllemexUser : IStorageUser
    {
        public string Email { get; private set; }
        public string Firstname { get; private set; }
        public string Lastname { get; private set; }
        public string Displayname { get; private set; }
        public string Session_Id { get; private set; }
        /// <summary>Creation date as the server wrote it (a JSON reader may have made it a date token).</summary>
        private JToken created;

        public void FromObject(JObject obj)
        {
            Email = (string)obj["email"];
            Firstname = (string)obj["firstname"];
            Lastname = (string)obj["lastname"];
            Displayname = (string)obj["displayname"];
            Session_Id = (string)obj["session_id"];
            created = obj["created"];
        }

        public override string ToString()
        {
            var obj = new JObject();
            obj["email"] = Email;
            obj["firstname"] = Firstname;
            obj["lastname"] = Lastname;
            obj["displayname"] = Displayname;
            obj["session_id"] = Session_Id;
            obj["created"] = created == null ? null : created.DeepClone();
            return obj.ToString(Formatting.None);
        }
    }

    /// <summary>
    /// The plan sits in a nested object: {"plan":{"id":..,"is_paid":..,"is_pro":..},
    /// "is_unlimited_account":..,"total_space":..,"used_space":..}. Missing flags read as false.
    /// </summary>
    public class Subscription : IStorageSubscription
    {
        private string planId;

        public bool IsPaidVersion { get; private set; }
        public bool IsProFeatureEnable { get; private set; }
        public bool IsUnlimitedAccount { get; private set; }
        public long? TotalSpace { get; private set; }
        public long? UsedSpace { get; private set; }

        public void FromObject(JObject obj)
        {
            JObject plan = obj["plan"] as JObject;
            planId = plan == null ? null : (string)plan["id"];
            IsPaidVersion = plan != null && ((bool?)plan["is_paid"] ?? false);
            IsProFeatureEnable = plan != null && ((bool?)plan["is_pro"] ?? false);
            IsUnlimitedAccount = (bool?)obj["is_unlimited_account"] ?? false;
            TotalSpace = (long?)obj["total_space"];
            UsedSpace = (long?)obj["used_space"];
        }

        public override string ToString()
        {
            var plan = new JObject();
            plan["id"] = planId;
            plan["is_paid"] = IsPaidVersion;
            plan["is_pro"] = IsProFeatureEnable;
            var obj = new JObject();
            obj["plan"] = plan;
            obj["is_unlimited_account"] = IsUnlimitedAccount;
            obj["total_space"] = TotalSpace;
            obj["used_space"] = UsedSpace;
            return obj.ToString(Formatting.None);
        }
    }

    public static class UserSubscriptionCreator
    {
        /// <summary>An empty user record for the provider; the stand-in uses one record type for all.</summary>
        public static IStorageUser CreateUser(CloudStorageProvider provider)
        {
            return new EllemexUser();
        }

        /// <summary>An empty subscription record for the provider; one record type for all.</summary>
        public static IStorageSubscription CreateSubscription(CloudStorageProvider provider)
        {
            return new Subscription();
        }
    }
}
