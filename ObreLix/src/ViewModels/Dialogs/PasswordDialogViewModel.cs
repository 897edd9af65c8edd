/*
 * Backs one password dialog. The caller sets Username and calls SetAttempt before showing the
 * dialog, then reads Result and FinalPassword after it closes. Confirm and Cancel record the
 * outcome and close the window through CloseAction, which the view supplies. Toggling UseDefault
 * fills Password with the built-in default or empties it.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObreLix.ViewModels.Dialogs;

public partial class PasswordDialogViewModel : ObservableObject
{
    private const string DefaultPassword = "PASSWORD";

    /// <summary>
    /// Starts as Cancelled, so a dialog closed by any route other than Confirm reports Cancelled.
    /// </summary>
    public PasswordDialogResult Result { get; private set; } = PasswordDialogResult.Cancelled;
    public string FinalPassword { get; private set; } = string.Empty;

    public Action? CloseAction { get; set; }

    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private bool   _showPassword = false;
    [ObservableProperty] private bool   _useDefault = false;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool   _hasError = false;
    [ObservableProperty] private int    _attemptNumber = 1;

    [RelayCommand]
    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(Password))
        { SetError("Please enter a password."); return; }

        // A whitespace-only entry was rejected above; the trim only strips the ends, so " abc " is
        // stored as "abc".
        FinalPassword = Password.Trim();
        Result        = PasswordDialogResult.Confirmed;
        CloseAction?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = PasswordDialogResult.Cancelled;
        CloseAction?.Invoke();
    }

    public void SetAttempt(int attempt, string? errorFromLastAttempt = null)
    {
        AttemptNumber = attempt;
        Password      = string.Empty;
        // The generated setter runs OnUseDefaultChanged only when the value changes, so this
        // clears Password again only if UseDefault was true.
        UseDefault    = false;
        if (errorFromLastAttempt is not null) SetError(errorFromLastAttempt);
        else ClearError();
    }

    private void SetError(string msg) { ErrorMessage = msg; HasError = true; }
    private void ClearError()         { ErrorMessage = string.Empty; HasError = false; }

    partial void OnUseDefaultChanged(bool value)
        => Password = value ? DefaultPassword : string.Empty;
}
