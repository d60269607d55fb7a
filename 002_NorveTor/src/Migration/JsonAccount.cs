using System;
using System.Runtime.Serialization;
using Utilities.Common;

namespace NorveTor.Migration
{
    [DataContract]
    class JsonAccount
    {
        /// <summary>
        /// Account display name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Email address of current account.
        /// </summary>
        [DataMember]
        public string Email { get; set; }

        /// <summary>
        /// Indicates the sign-in status of current account.
        /// </summary>
        [IgnoreDataMember]
        public bool IsSignedIn { get; set; }

        /// <summary>
        /// Session id, available only if current account is signed in, otherwise it's an empty string.
        /// </summary>
        [IgnoreDataMember]
        public string SessionID { get; set; }

        /// <summary>
        /// Only the encrypted form of Password is serialized; Password itself is ignored by the
        /// serializer.
        /// </summary>
        [DataMember]
        public string EncryptionPassword 
        {
            get
            {
                // An empty password is serialized as null, not as an encrypted empty string.
                if (string.IsNullOrEmpty(Password))
                {
                    return null;
                }
                return NBEncryption.EncrypteString(Password, EncryptionKey);
            }
            set
            {
                // Deserializing this member fills Password with the decrypted value.
                Password = NBEncryption.DecryptString(value, EncryptionKey);
            }
        }
        /// <summary>
        /// Pwd for sign-in the cloud server, available only the sign-in successfully and the account is cached, otherwise it's an empty string.
        /// </summary>
        [IgnoreDataMember]
        public string Password { get; set; }

        /// <summary>
        /// ID of current purchased plan, empty if the account is not signed-in yet or there is no plan purchased.
        /// </summary>
        [DataMember]
        public string PlanID { get; set; }

        /// <summary>
        /// Indicates the plan feature of current account. 
        /// If it's false (which means it's an expired or cancalled plan), the account login the server is supported, but  
        /// all other server features are disabled.
        /// </summary>
        [DataMember]
        public bool PlanFeature { get; set; }

        /// <summary>
        /// Name of current purchased plan, empty if the account is not signed-in yet or there is no plan purchased.
        /// </summary>
        [DataMember]
        public string PlanName { get; set; }

        /// <summary>
        /// Available capacity consumed.
        /// </summary>
        [DataMember]
        public long UsedSpace { get; set; }

        /// <summary>
        /// Available capacity.
        /// </summary>
        [DataMember]
        public long TotalSpace { get; set; }

        [DataMember]
        public DateTime ExpireDateTime
        { get; set; }

        [DataMember]
        public DateTime CreateDateTime { get; set; }

        [DataMember]
        public DateTime LastSignedDateTime { get; set; }

        /// <summary>
        /// Url to current webdav account.
        /// </summary>
        [IgnoreDataMember]
        public string WebClientUrl { get; private set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        [IgnoreDataMember]
        public string UserID { get; set; }
        /// <summary>
        /// 用户的AffiliateID
        /// </summary>
        [IgnoreDataMember]
        public string AffiliateID { get; set; }

        /// <summary>
        /// The account info is cache file is encrypt by this key.
        /// </summary>
        private static string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Only LastSignedDateTime is set here; the other dates keep DateTime default values.
        /// </summary>
        public JsonAccount()
        {
            LastSignedDateTime = System.DateTime.MinValue;
        }

        /// <summary>
        /// Copy from another account.
        /// </summary>
        /// <param name="r">The reference account.</param>
        public void Assign(JsonAccount r)
        {
            if (null == r)
            {
                return;
            }

            Name = r.Name;
            Email = r.Email;
            // The password is copied only from a signed-in account, otherwise it is cleared.
            Password = r.IsSignedIn ? r.Password : null;

            // IsSignedIn, SessionID, UserID, AffiliateID and WebClientUrl are not copied.
            PlanID = r.PlanID;
            PlanName = r.PlanName;
            PlanFeature = r.PlanFeature;
            UsedSpace = r.UsedSpace;
            TotalSpace = r.TotalSpace;

            // Dates that fail Utility.IsAvailableDateTime take fixed defaults: expiry 2030-01-01,
            // sign-in and creation 1972-01-01.
            ExpireDateTime = new DateTime(2030, 1, 1);
            if (Utility.IsAvailableDateTime(r.ExpireDateTime))
            {
                ExpireDateTime = r.ExpireDateTime;
            }

            LastSignedDateTime = new DateTime(1972, 1, 1);
            if (Utility.IsAvailableDateTime(r.LastSignedDateTime))
            {
                LastSignedDateTime = r.LastSignedDateTime;
            }

            CreateDateTime = new DateTime(1972, 1, 1);
            if (Utility.IsAvailableDateTime(r.CreateDateTime))
            {
                CreateDateTime = r.CreateDateTime;
            }
        }
    }
}
