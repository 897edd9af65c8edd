/*
 * Records whether the password dialog was confirmed with a password or cancelled.
 */
namespace ObreLix.ViewModels.Dialogs;

public enum PasswordDialogResult
{
    Confirmed,
    Cancelled,
}
