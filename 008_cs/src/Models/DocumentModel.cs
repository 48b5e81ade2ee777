/*
 * Describes one document as a tree of Newtonsoft.Json-mapped sections: DocumentModel holds
 * identifiers plus one property per section, and each section type is nested inside it. Most
 * reference-typed members carry NullValueHandling.Ignore, so an unset section is left out of
 * written JSON rather than written as null, while value-typed members are always written. Equality
 * and hashing use DocId alone. CustomAttribute keeps its values as strings and converts them to
 * and from string, long or DateTime lists through two generic methods that share one allowed-type
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VallaRel.Models
{
    public class DocumentModel
    {
        #region Properties

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DocId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string EnvId { get; set; }

        /// <summary>
        /// Populate makes the deserializer set DocNum to its default, 0, when the JSON has no
        /// DocNum key; on write the value is included even when it is 0.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public int DocNum { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public StandardAttributes Attributes { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public StatusAttributes Status { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public SourceInformation Source { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public EmailInformation Email { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public MiscellaneousInformation Misc { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IList<CustomAttribute> CustomAttributes { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public PermissionsModel Permissions { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public VersionsModel Versions { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public AttachmentList DocumentAttachments { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Synchronization Sync { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public CheckOutInformation CheckedOut { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public LocationsModel Locations { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IList<BasicContainerInformation> Ancestors { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ContainerModel Container { get; set; }

        #endregion

        /// <summary>
        /// Two documents are equal when their DocId strings match ordinally; every other section is
        /// ignored, and two instances with a null DocId count as equal. Anything that is not a
        /// DocumentModel, including null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            DocumentModel doc = obj as DocumentModel;

            if (doc == null)
            {
                return false;
            }

            return doc.DocId == this.DocId;
        }

        /// <summary>
        /// Built only from DocId so that equal documents hash alike; a null DocId contributes 0,
        /// which leaves the seed value itself. Changing DocId while the instance is in a hashed set
        /// or is a dictionary key leaves it stored under the old hash.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -66904528;
            hashCode = hashCode + EqualityComparer<string>.Default.GetHashCode(DocId);
            return hashCode;
        }

        #region Internal model classes

        public class StandardAttributes
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Name { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Ext { get; set; }

            /// <summary>
            /// Size, Created and Modified are value types, so they are always written, and a
            /// missing key leaves Size at 0 and the dates at DateTime.MinValue.
            /// </summary>
            public long Size { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string CreatedBy { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string CreatedByGuid { get; set; }

            public DateTime Created { get; set; }

            public DateTime Modified { get; set; }
        }

        public class StatusAttributes
        {
            public bool Echo { get; set; }

            public bool ContentServerSupported { get; set; }
        }

        public class SourceInformation
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Name { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Id { get; set; }
        }

        public class EmailInformation
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string MessageId { get; set; }

            /// <summary>
            /// Nullable so that an absent id can be told apart from 0 and left out on write.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public long? EmId { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Subject { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string From { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string To { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string CC { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string ConversationId { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string EmlConversationId { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IList<EmailAttachment> Attachments { get; set; }

            public class EmailAttachment : IAttachmentBase
            {
                /// <summary>
                /// Newtonsoft.Json runs this constructor before it applies JSON values, so an
                /// AttachmentType present in the input overwrites Email.
                /// </summary>
                public EmailAttachment()
                {
                    AttachmentType = AttachmentType.Email;
                }

                public AttachmentType AttachmentType { get; set; }

                [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
                public string Name { get; set; }

                [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
                public string Description { get; set; }
            }
        }

        public class MiscellaneousInformation
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IList<string> Highlights { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IList<ErrorModel> Errors { get; set; }
        }

        public class CustomAttribute
        {
            [JsonIgnore]
            private static readonly string STRING_TYPE_FULLNAME = typeof(string).FullName;
            [JsonIgnore]
            private static readonly string LONG_TYPE_FULLNAME = typeof(long).FullName;
            [JsonIgnore]
            private static readonly string DATETIME_TYPE_FULLNAME = typeof(DateTime).FullName;

            /// <summary>
            /// Static initializers run in textual order, so the three name fields above must stay
            /// declared before this array; moved above them, it would hold nulls and every type
            /// check would fail.
            /// </summary>
            private static readonly string[] ALLOWED_TYPE_NAMES = new[] {  STRING_TYPE_FULLNAME,
                LONG_TYPE_FULLNAME, DATETIME_TYPE_FULLNAME  };

            /// <summary>
            /// Returns Value as a list of T, where T must be string, long or DateTime by full type
            /// name; any other T, including long? or int, throws InvalidOperationException before
            /// Value is read. A null Value yields null. For string the stored list itself is
            /// returned, not a copy, so edits made through it change Value.
            /// </summary>
            public IList<T> CoerceValues<T>()
            {
                var typeName = typeof(T).FullName;
                if (!ALLOWED_TYPE_NAMES.Contains(typeName))
                {
                    throw new InvalidOperationException(typeName + " is not a valid custom attribute type");
                }

                if (Value == null)
                {
                    return null;
                }

                if (typeName.Equals(STRING_TYPE_FULLNAME, StringComparison.Ordinal))
                {
                    return (IList<T>)Value;
                }

                // Each string is parsed with the current culture, so a value such as "42" becomes
                // 42L, and a non-numeric or out-of-range entry throws from long.Parse or
                // DateTime.Parse. The parsed List<long> or List<DateTime> already has type
                // List<T>, so Convert.ChangeType hands it back unchanged for the cast.
                return typeName.Equals(LONG_TYPE_FULLNAME, StringComparison.Ordinal) ? (IList<T>)Convert.ChangeType(Value.Select((value) => long.Parse(value))
                            .ToList(), typeof(List<T>))
                            : (IList<T>)Convert.ChangeType(Value.Select((value) => DateTime.Parse(value))
                            .ToList(), typeof(List<T>));
            }

            /// <summary>
            /// Stores values as strings, with the same allowed-type check and exception as
            /// CoerceValues&lt;T&gt;. A null argument clears Value. A string list is stored as the
            /// very instance the caller passed.
            /// </summary>
            public void SetValue<T>(IList<T> values)
            {
                var typeName = typeof(T).FullName;
                if (!ALLOWED_TYPE_NAMES.Contains(typeName))
                {
                    throw new InvalidOperationException(typeName + " is not a valid custom attribute type");
                }

                if (values == null)
                {
                    Value = null;
                    return;
                }

                if (typeName.Equals(STRING_TYPE_FULLNAME, StringComparison.Ordinal))
                {
                    Value = (IList<string>)values;
                    return;
                }

                // Longs go through ToString, so 42 becomes "42". Dates are converted to UTC and
                // written in the "u" pattern, yyyy-MM-dd HH:mm:ssZ; a DateTime of Unspecified kind
                // is treated as local time, and fractions of a second are dropped, so reading back
                // with CoerceValues<DateTime> gives whole seconds.
                Value = typeName.Equals(LONG_TYPE_FULLNAME, StringComparison.Ordinal) ? (IList<string>)(values.Select((value) => (value.ToString()))
                            .ToList())
                            : values.Select((value) => ((DateTime)Convert.ChangeType(value, typeof(DateTime))).ToUniversalTime().ToString("u")).ToList();
            }

            /// <summary>
            /// Required.Always makes deserialization throw when Id is missing or null, and Include
            /// writes it even when it is 0.
            /// </summary>
            [JsonProperty(Required = Required.Always, DefaultValueHandling =
                DefaultValueHandling.Include)]
            public int Id { get; set; }

            [JsonProperty(PropertyName = "Value", NullValueHandling =
                NullValueHandling.Ignore)]
            public IList<string> Value { get; set; }

            /// <summary>
            /// For a list the default is null, so both settings leave a null Description out of
            /// written JSON.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling =
                DefaultValueHandling.Ignore)]
            public IList<string> Description { get; set; }
        }

        public class Permission
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Prinicipal { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Name { get; set; }

            /// <summary>
            /// The six permission flags are value types and are always written; a missing key reads
            /// as false.
            /// </summary>
            public bool Edit { get; set; }

            public bool View { get; set; }

            public bool Share { get; set; }

            public bool Administer { get; set; }

            public bool Default { get; set; }

            public bool None { get; set; }
        }

        public class Options
        {
            public int Cabinet { get; set; }

            public int Repository { get; set; }

            public int Repository2 { get; set; }

            public NdSyncOptions NdSyncOptions { get; set; }
        }

        public class NdSyncOptions
        {
            [JsonIgnore]
            public const string ADDRESSES_FULL = "full";

            [JsonIgnore]
            public const string ADDRESSES_SOME = "some";

            [JsonIgnore]
            public const string ADDRESSES_NONE = "none";

            public bool IsNdSyncOnForAll { get; set; }

            /// <summary>
            /// With no JsonProperty settings, a null NdSyncAddresses follows the serializer's own
            /// null handling.
            /// </summary>
            public IEnumerable<string> NdSyncAddresses { get; set; }
        }

        public class PermissionsModel
        {
            /// <summary>
            /// Always written, unlike the null-skipped members below it.
            /// </summary>
            public bool UserIsExternal { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Status { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IList<Permission> Acl { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public Options Options { get; set; }
        }

        public class VersionsModel
        {
            public int Count { get; set; }

            public int Official { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IList<int> LatestVersionLabel { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IList<Version> Versions { get; set; }
        }

        /// <summary>
        /// Unlike the other section types, every reference member here uses
        /// NullValueHandling.Include, so a null is written as an explicit JSON null rather than
        /// left out.
        /// </summary>
        public class DocumentAttachment : IAttachmentBase
        {
            public DocumentAttachment()
            {
                AttachmentType = AttachmentType.Document;
            }

            public AttachmentType AttachmentType { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Include)]
            public string Id { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Include)]
            public string Ext { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Include)]
            public string Name { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Include)]
            public string Description { get; set; }
            /// <summary>
            /// This attribute applies to Created despite the blank line after it; Created is kept
            /// as a string rather than a DateTime.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Include)]

            public string Created { get; set; }
        }

        /// <summary>
        /// Wraps the attachment list so that it appears in JSON as an object with an Attachments
        /// key rather than as a bare array.
        /// </summary>
        public class AttachmentList
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IList<DocumentAttachment> Attachments { get; set; }
        }

        public class Synchronization
        {
            public long DocModNum { get; set; }

            public long NameModNum { get; set; }
        }
        
        /// <summary>
        /// No member here has a JsonProperty setting, so null strings follow the serializer's own
        /// null handling, and When is always written.
        /// </summary>
        public class CheckOutInformation
        {
            public string Name { get; set; }

            public string Guid { get; set; }

            public DateTime When { get; set; }

            public string Comment { get; set; }
        }

        public class Principal
        {
            public string Guid { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Name { get; set; }
        }

        public class BasicContainerInformation
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Name { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Id { get; set; }

            /// <summary>
            /// StringEnumConverter writes and reads the ContainerType value by name instead of by
            /// number.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            public ContainerType Type { get; set; }

            /// <summary>
            /// Turns Id into a path-like form by replacing every colon with a slash, so "a:b:c"
            /// becomes "a/b/c"; a null, empty or whitespace-only Id returns null. Methods are not
            /// serialized, so this adds nothing to the JSON.
            /// </summary>
            public string GetEnvUrl()
            {
                if (!String.IsNullOrWhiteSpace(Id))
                {
                    return Id.Replace(':', '/');
                }
                
                return null;
            }
        }
 

        public class LocationsModel
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IList<Principal> Cabinets { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IList<Principal> Repositories { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IList<BasicContainerInformation> Containers { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Url { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Email { get; set; }
        }

        public class ContainerModel
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Description { get; set; }

            public bool TopLevel { get; set; }

            /// <summary>
            /// Written by name, as in BasicContainerInformation.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            public ContainerType Type { get; set; }

            /// <summary>
            /// Maps each SortType to its sequence of Sorting entries; a null dictionary is left out
            /// on write.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IDictionary<SortType, IEnumerable<Sorting>> Sorting { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Logo { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public SearchCriteria Criteria { get; set; }
        }

        public class SearchCriteria
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string QueryString { get; set; }

            /// <summary>
            /// DeletedItemsSearch and CabinetsCount are value types and are always written.
            /// </summary>
            public bool DeletedItemsSearch { get; set; }

            public int CabinetsCount { get; set; }
        }

        #endregion
    }
}
