using System.Runtime.Serialization;

namespace NorveTor.Migration
{
    /// <summary>
    /// Only ID and IsFree are data members; the other properties are never set from JSON.
    /// </summary>
    [DataContract]
    class JsonPlan
    {
        /// <summary>
        /// Identification of the plan.
        /// </summary>
        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// Indicates the plan is free or not.
        /// </summary>
        [DataMember]
        public bool IsFree { get; private set; }

        /// <summary>
        /// Display name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Monthly price.
        /// </summary>
        public string MonthlyPriceSescription { get; private set; }

        /// <summary>
        /// Yearly scribe price.
        /// </summary>
        public string YearlyPriceSescription { get; private set; }

        /// <summary>
        /// Save.
        /// </summary>
        public string SavePrice { get; private set; }

        /// <summary>
        /// Currency.
        /// </summary>
        public string Currency { get; private set; }

        /// <summary>
        /// Upgrades.
        /// </summary>
        public string Upgrades { get; private set; }

        /// <summary>
        /// Url to get upgraded.
        /// </summary>
        public string UpgradeUrl { get; private set; }

        /// <summary>
        /// Capacity.
        /// </summary>
        public string CapacityDescription { get; private set; }
    }
}
