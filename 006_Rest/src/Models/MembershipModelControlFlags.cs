using System;

namespace ZentaNor.MileVio.Rest.Models
{
    /// <summary>
    /// Flags for control information about membership structure
    /// </summary>
    [Flags]
    public enum MembershipModelControlFlags
    {
        /// <summary>Nothing extra</summary>
        Undefined = 0,
        /// <summary>IncludeUserInformation</summary>
        IncludeUserInformation = 1 << 0,
        /// <summary>IncludeRepositoryInformation</summary>
        IncludeRepositoryInformation = 1 << 1,
        /// <summary>IncludeCabinetInformation</summary>
        IncludeCabinetInformation = 1 << 2,
        /// <summary>IncludeGroupsInformation</summary>
        IncludeGroupsInformation = 1 << 3,
        /// <summary>IncludeAnalyticsConfigurationForEachRepository</summary>
        IncludeAnalyticsConfigurationForEachRepository = 1 << 4,
    }
}
