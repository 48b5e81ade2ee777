namespace ZentaNor.MileVio.Common.Enums;

/// <summary>
/// Contains message box kind definition
/// </summary>
public enum MessageBoxType
{
    /// <summary>
    /// Passed to the OK-only ShowMessageBox overload to choose its content type.
    /// </summary>
    Warning,
    Information,
    Error
}
