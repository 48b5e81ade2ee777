using ZentaNor.MileVio.Common.Enums;

namespace ZentaNor.MileVio.Common;

/// <summary>
/// Abstraction for showing the native message box
/// </summary>
public interface IMessageBoxManager
{
    /// <summary>
    /// Shows message box.
    /// </summary>
    /// <param name="title">Box title text.</param>
    /// <param name="messageText">Box message body.</param>
    /// <param name="messageButtons"><see cref="IDictionary{TKey,TValue}"/> where key - button view text, value - button action.</param>
    void ShowMessageBox(string title, string messageText, IDictionary<string, Action> messageButtons);

    /// <summary>
    /// Shows message box with predefined button (OK).
    /// </summary>
    /// <param name="title">Box title text.</param>
    /// <param name="messageText">Box message body.</param>
    /// <param name="messageBoxType">Box content type.</param>
    void ShowMessageBox(string title, string messageText, MessageBoxType messageBoxType);
}
