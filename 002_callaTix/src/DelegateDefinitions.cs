using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using callaTix.Models;

namespace callaTix
{

    /// <summary>
    /// Passed to OpenWithNdOffice to choose between opening and editing.
    /// </summary>
    public enum NdOfficeAction
    {
        Open,
        Edit
    }

    public delegate bool CheckLogin(string user);
    public delegate bool CheckMileVioLogin(string user);
    public delegate string CourtFile(string browserAgent);
    public delegate IEnumerable<string> CourtMultipleFiles(string browserAgent, bool allowMultiSelection);
    public delegate string CreateFile(string extension, string name, string user, string host);
    public delegate int EchoRetention();
    public delegate bool Echoing();
    public delegate object Email(List<EmailAttachment> files, string to, string subject, string html, string plain);
    public delegate X509Certificate2 GetCert();
    public delegate DateTime GetCreatedTime(string filePath);
    public delegate string GetFileStorageLocation();
    public delegate IEnumerable<Tuple<string, string>> GetFileTypes();
    public delegate string GetNdOfficeUserName();
    public delegate string GetStoredAccessToken();
    public delegate string GetStoredMileVioUserId();
    public delegate bool GetUseMapi();
    public delegate bool IsOpen(string filePath);
    public delegate bool IsSessionLocked();
    /// <summary>
    /// The document is identified by envelope, document number and version.
    /// </summary>
    public delegate bool OpenWithNdOffice(string envelope, int docNum, int version, NdOfficeAction action);
    public delegate object PrintFile(string filepath, int copies, string batch);
    public delegate List<object> SelectForImport(bool selectFolder, bool jsonFormat);
    public delegate bool SetEchoLocation(string filePath);
    public delegate bool SetEchoRetention(int days);
    public delegate bool SetUseMapi(bool useMapi);
    public delegate bool ShowCustomErrorMessage(string errorMessage);
    public delegate void ShowErrorMessage(string errorMessage);
    public delegate void ShowInvalidNdOfficeUserErrorMessage();
    public delegate string ShowLoginForm(bool tryObtainToken);
    public delegate string Version();
    public delegate bool WriteExtendedAttributes(string filePath, string id, string version);
    public delegate bool ndOfficeAvailable();
    public delegate IEnumerable<string> ndOfficeExtensionList();

    /// <summary>
    /// Each value is its own bit, so options are combined with |. For example, StandardAttributes |
    /// StatusAttributes | Versions | Locations = 256 + 512 + 16384 + 1048576 = 1065728.
    /// </summary>
    [Flags]
    public enum OptionalAttributes
    {
        /// <summary>
        /// Combining with None changes nothing, and HasFlag(None) is true for every value.
        /// </summary>
        None = 0,
        /// <summary>
        /// *AllowAttachmentCount: Populates the field named attachmentsAllowed with a boolean value from ZentaNor indicating if the document supports attachments. Default is false.
        /// </summary>
        AllowAttachmentCount = 1,
        /// <summary>
        /// *AllowCheckedOutState: Populated the field named checkedOut with a boolean value from ZentaNor indicating if the document has been checked out. Default is false.
        /// </summary>
        AllowCheckedOutState = 2,
        /// <summary>
        /// *CheckedOutBy: Populates the field named checkedOutOwner within the document with the text from ZentaNor indicating who has checked the document out. Default is false.
        /// </summary>
        CheckedOutBy = 4,
        /// <summary>
        /// *EmailAttributes: Populates the fields subject and sender with text from ZentaNor related to the subject and senders’ email. Default is false.
        /// </summary>
        EmailAttributes = 8,
        /// <summary>
        /// *IncludeAcls: Populates the field created from text from ZentaNor indicating which ZentaNor Access Control Lists are attributed to the document. Default is false.
        /// </summary>
        IncludeAcls = 16,
        /// <summary>
        /// *DeletedStatus: Populates the field named isDeleted with a boolean value indicating if the documents has been deleted. Default is false.
        /// </summary>
        DeletedStatus = 32,
        /// <summary>
        /// *HoverTip: Populates the field named hoverTip with a text value from ZentaNor. Default is false.
        /// </summary>
        HoverTip = 64,
        /// <summary>
        /// *Descriptions: Populates the field named description with a text value from ZentaNor. Default is false.
        /// </summary>
        Descriptions = 128,
        /// <summary>
        /// *StandardAttributes: Populates the fields accessed, created, modified, extention, mtype, edited,author, name, size, version_ver, and version_desc with data from ZentaNor. Default is false.
        /// </summary>
        StandardAttributes = 256,
        /// <summary>
        /// *StatusAttributes: Populates the fields protected, locked, pages, checkedOutDate, and lockedDate with data from ZentaNor. Default is false.
        /// </summary>
        StatusAttributes = 512,
        /// <summary>
        /// *Favorite: Informs NetDocument that the document is a “Favorite”. Default is false.
        /// </summary>
        Favorite = 1024,
        /// <summary>
        /// *Hold: Informs NetDocument that the document should be saved in a “Temp” cabinet while someone authors it, and then be moved to the proper cabinet after authoring has been completed. Default is false.
        /// </summary>
        Hold = 2048,
        /// <summary>
        /// *EchoAllowed: Informs NetDocument that if the saving process does not complete normally, a copy of the most recent attempt to save the document should be made available to the person authoring the document. Default is false.
        /// </summary>
        EchoAllowed = 4096,
        /// <summary>
        /// *Source: Populates the field named source with the location on the user’s computer where the document is currently being worked on and where the request to save the document originates from. Default is false.
        /// </summary>
        Source = 8192,
        /// <summary>
        /// *Versions: Populates the field named versions with ZentaNor version information about the document that is being saved or opened. Default is false.
        /// </summary>
        Versions = 16384,
        /// <summary>
        /// *DispNames: Populates the field named createdByDispName and modifiedByDispName with the display name of the person that created or last modified the document. Default is false.
        /// </summary>
        DispNames = 32768,
        /// <summary>
        /// *DisplayNames: Populates the field named createdByDispName and modifiedByDispName with the display name of the person that created or last modified the document. Default is false.
        /// </summary>
        DisplayNames = 32768,
        /// <summary>
        /// These four options take the next bits in order: 65536, 131072, 262144 and 524288.
        /// </summary>
        WopiSrc = 65536,
        DocAttachments = 131072,
        CustomAttributes = 262144,
        Sync = 524288,
        /// <summary>
        /// *Locations: populates the location field with the NetDocument location.
        /// </summary>
        Locations = 1048576,
        /// <summary>
        /// *Containers: populates the container field with the container for the document.
        /// </summary>
        Containers = 2097152,
        /// <summary>
        /// *Ancestors: populates the ancestorIdList field with the ancestors for the document.
        /// </summary>
        Ancestors = 4194304,
        /// <summary>
        /// *ContainerInfo: populates the containerInfo field.
        /// </summary>
        ContainerInfo = 8388608,
        /// <summary>
        /// Populates the defaultCabinet field with a boolean value
        /// </summary>
        DefaultCabinet = 16777216,
        /// <summary>
        /// FCAD below has the same value, so the two names are interchangeable. Enum.ToString may
        /// print either one for this bit.
        /// </summary>
        FullCustomAttributeDefinition = 33554432,
        /// <summary>
        /// Bits 67108864 and 134217728 are left unassigned, and the next option starts at
        /// 268435456.
        /// </summary>
        FCAD = 33554432,
        /// <summary>
        /// *IncludeRepositoryInformation: will include the RepositoryInformation field in the response to the /envelope/{envelope}/document/{docNum}/{version} endpoint
        /// </summary>
        IncludeRepositoryInformation = 268435456,
        /// <summary>
        /// *IncludeCabinetInformation: will include the CabinetInformation field in the response to the folder endpoint
        /// </summary>
        IncludeCabinetInformation = 536870912,
    }
}
