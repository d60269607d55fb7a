/*
 * Holds the cloud account and plan list read from an older installation's JSON settings file
 * through DataContractJsonSerializer. Only Account and Plans are serialized. MyAccount and MyPlans
 * are unserialized wrappers over them: MyAccount copies into the existing account through
 * JsonAccount.Assign, and MyPlans copies lists in and out, so the list it returns is a separate
 * copy. LoadFromJson is the entry point and yields null when there is no file or reading fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
namespace NorveTor.Migration
{
    [DataContract]
    class CloudSetting
    {

        [IgnoreDataMember]
        public JsonAccount MyAccount
        {
            // Assign copies field by field into the existing Account instead of replacing the
            // reference. A null value therefore leaves the fields as they were, since Assign
            // returns early on null. The password is kept only when the source reports IsSignedIn.
            set
            {
                if (null == Account)
                {
                    Account = new JsonAccount();
                }
                Account.Assign(value);
            }
         
           get
            {
                return Account;
            }
        }

        [IgnoreDataMember]
        public IEnumerable<JsonPlan> MyPlans
        {
            set 
            {
                if (null == value)
                {
                    Plans = null;
                    return;
                }

                // Copies into a fresh list, so later changes to the caller's sequence do not reach
                // Plans. A null value clears Plans instead of storing an empty list.
                Plans = new List<JsonPlan>();
                foreach (var plan in value)
                {
                    Plans.Add(plan);
                }
            }
            get
            {
                if (null == Plans)
                {
                    return null;
                }

                List<JsonPlan> result = new List<JsonPlan>();
                foreach (var plan in Plans)
                {
                    result.Add(plan);
                }

                return result;
            }
        }

        [DataMember]
        public JsonAccount Account { get; set; }

        [DataMember]
        public List<JsonPlan> Plans { get; set; }

        /// <summary>
        /// Returns null for an empty path, for a missing file, or when opening or deserializing
        /// throws; the exception is logged.
        /// </summary>
        public static CloudSetting LoadFromJson(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return null;

            if (!File.Exists(filePath))
                return null;

            CloudSetting setting = null;
            try
            {
                System.IO.StreamReader file = File.OpenText(filePath);
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CloudSetting));
                setting = (CloudSetting)serializer.ReadObject(file.BaseStream);
                file.Close();
            }
            catch (System.Exception ex)
            {
                LogHelper.UILogger.Error("LoadFromJson failed", ex);
            }

            return setting;
        }
    }
}
