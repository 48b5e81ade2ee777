/*
 * Result states that an OperationResult carries. There is one success value, authentication and
 * connection failures, a general Conflict with finer conflict kinds, and many file, folder and
 * error outcomes. The enum is a data contract and each primary member is an EnumMember, so these
 * names travel in serialized results. Values are implicit from 0, which makes Successful the
 * default of any uninitialised Status.
 */
using System.Runtime.Serialization;

namespace ZentaNor.Login.Contracts.Enums
{
    [DataContract]
    public enum OperationStatus
    {
        [EnumMember] Successful,
        [EnumMember] Unauthenticated,
        [EnumMember] ConnectionIssue,

        [EnumMember] Conflict,

        // More specific conflicts
        [EnumMember] ConflictHold,
        [EnumMember] ConflictCheckedOut,
        [EnumMember] ConflictLocked,
        [EnumMember] ConflictSigned,
        [EnumMember] ConflictArchived,
        [EnumMember] ConflictEmail,
        [EnumMember] ConflictSelfCheckedOut,
        [EnumMember] EntityNotFound,
        [EnumMember] Canceled,
        [EnumMember] ConflictLimit,
        [EnumMember] PreconditionFailed,
        [EnumMember] ConflictNonEditable,
        [EnumMember] ConflictDeletionsAreNotPermitted,
        [EnumMember] FileTooBig,
        [EnumMember] PromptVersionNamingWarning,
        [EnumMember] ConflictDocumentLocked,
        [EnumMember] ConflictModifyAccess,
        [EnumMember] ZeroBytesFile,
        [EnumMember] GeneralError,
        [EnumMember] ClientError,
        [EnumMember] MasterPreconditionFailed,
        [EnumMember] RenameManually,
        [EnumMember] RecycledFolder,
        [EnumMember] IncomingFolder,
        [EnumMember] PrivateFolder,
        [EnumMember] FilterExcludes,
        [EnumMember] UserTemplatesFolder,
        [EnumMember] UnsupportedFileType,
        [EnumMember] OtherErrorReadFile,
        [EnumMember] IllegalPolicyDocumentType,
        /// <summary>
        /// New primary members belong here, before the aliases, because inserting one mid-list
        /// shifts the number of every member after it.
        /// </summary>
        [EnumMember] UnrelatedAddedFileToDocument,

        // Other names of the statuses above
        Success = Successful,
        /// <summary>
        /// Aliases reuse earlier numbers, so Status == OperationStatus.NotFound matches
        /// EntityNotFound. Having no EnumMember, they add no new names to the contract.
        /// </summary>
        AuthenticationError = Unauthenticated,
        ServerNotResponding = ConnectionIssue,
        NotFound = EntityNotFound,
    }
}
