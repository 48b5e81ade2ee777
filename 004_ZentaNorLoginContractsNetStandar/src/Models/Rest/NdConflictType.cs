/*
 * Lists the conflict kinds used by the REST models, serialized by data contract under the name
 * ConflictType.
 */
using System.Runtime.Serialization;

namespace ZentaNor.Login.Contracts.Models.Rest
{
    [DataContract(Name = "ConflictType")]
    public enum NdConflictType
    {
        /// <summary>
        /// No EnumMember sets a Value, so each member is serialized under its own name and renaming
        /// one changes the contract. Numeric values follow declaration order from zero, so new
        /// members belong after the last one.
        /// </summary>
        [EnumMember]
        Hold,
        [EnumMember]
        CheckedOut,
        [EnumMember]
        Locked,   
        [EnumMember]
        Signed,
        [EnumMember]
        Archived,
        [EnumMember]
        Email,
        [EnumMember]
        Limit,
        [EnumMember]
        NonEditable,
        [EnumMember]
        DeletionsAreNotPermitted,    
        [EnumMember]
        Other,
        [EnumMember]
        DocumentLocked,
        [EnumMember]
        RenameManually,
        [EnumMember]
        RecycledFolder,
        [EnumMember]
        IncomingFolder,
        [EnumMember]
        PrivateFolder,
        [EnumMember]
        FilterExcludes,
        [EnumMember]
        UserTemplatesFolder,
        [EnumMember]
        UnsupportedFileType,
        [EnumMember]
        OtherErrorReadFile,
        [EnumMember]
        IllegalPolicyDocumentType,
        [EnumMember]
        UnrelatedAddedFileToDocument
    }
}
