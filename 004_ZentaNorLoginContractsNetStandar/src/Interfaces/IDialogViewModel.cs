/*
 * Dialog view model with a close command and a force-closed flag.
 */
using System.Windows.Input;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IDialogViewModel
    {
        ICommand CloseDialogCommand { get; set; }

        bool IsForceClosed { get; set; }
    }
}
