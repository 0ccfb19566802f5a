/*
 * Holds one Windows update record as the provider builds it, with its JSON property names
 * shortened to the numbers "1" to "12". Equality and hashing compare nine fields: Id, KBCode,
 * DownloadPriority, both sizes, Type, Severity, Status and Classification. DateTime, Name,
 * Description and CategoryID are left out, so two records that differ only in those count as equal
 * and hash alike.
 */
using System;
using Newtonsoft.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;

namespace IXVEVO.TouchpointAnalyticsClient.DataClasses.WindowsUpdates
{
    [DataClassKey("7.29")]
    public class WindowsUpdatesDataClass : Commons.Objects.DataClass
    {
        public override string ClassVersion
        {
            get
            {
                return "3.1";
            }
        }

        public override DateTime DateTime { get; set; }

        [JsonProperty("1")]
        public string Id { get; set; }

        [JsonProperty("2")]
        public string Name { get; set; }

        [JsonProperty("3")]
        public string Description { get; set; }

        [JsonProperty("4")]
        public string DownloadPriority { get; set; }

        [JsonProperty("5")]
        public decimal MaxDownloadSize { get; set; }

        [JsonProperty("6")]
        public decimal MinDownloadSize { get; set; }

        [JsonProperty("7")]
        public string Type { get; set; }

        [JsonProperty("8")]
        public string Severity { get; set; }

        [JsonProperty("9")]
        public string Status { get; set; }

        [JsonProperty("10")]
        public string KBCode { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null, and keeps that value when the provider finds
        /// no category of type UpdateClassification.
        /// </summary>
        [JsonProperty("11")]
        public string Classification { get; set; } = string.Empty;

        [JsonProperty("12")]
        public string CategoryID { get; set; } = string.Empty;

        public override string ToString()
        {
            // Leaves out Name, Description, CategoryID and DateTime, and puts no space before
            // Classification.
            return $"{ClassVersion}, {Id}, {DownloadPriority}, {KBCode}, {MaxDownloadSize}, {MinDownloadSize}, {Type}, {Severity}, {Status},{Classification}";
        }

        protected bool Equals(WindowsUpdatesDataClass other)
        {
            // Assumes other is not null, which holds when it is reached through Equals(object).
            // Static string.Equals treats two null strings as equal.
            return string.Equals(Id, other.Id) && string.Equals(KBCode, other.KBCode) && string.Equals(DownloadPriority, other.DownloadPriority) && MaxDownloadSize == other.MaxDownloadSize && MinDownloadSize == other.MinDownloadSize && string.Equals(Type, other.Type) && string.Equals(Severity, other.Severity) && string.Equals(Status, other.Status) && string.Equals(Classification, other.Classification);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Compares exact runtime types, so an instance of a derived class never equals a base
            // instance with the same values.
            if (obj.GetType() != GetType()) return false;
            return Equals((WindowsUpdatesDataClass)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same nine fields as Equals, each mixed in by multiplying by 397 and
                // XOR-ing, so equal records get equal hashes. Null strings contribute 0. Unchecked
                // lets the multiplication wrap on overflow instead of throwing.
                var hashCode = Id != null ? Id.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (KBCode != null ? KBCode.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DownloadPriority != null ? DownloadPriority.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ MaxDownloadSize.GetHashCode();
                hashCode = (hashCode * 397) ^ MinDownloadSize.GetHashCode();
                hashCode = (hashCode * 397) ^ (Type != null ? Type.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Severity != null ? Severity.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Status != null ? Status.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Classification != null ? Classification.GetHashCode() : 0);
                return hashCode;
            }
        }

    }
}
