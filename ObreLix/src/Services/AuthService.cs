using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using VelteVan.Core.BLE;
using VelteVan.Core.Protocol;
using ObreLix.ViewModels.Dialogs;
using ObreLix.Views.Dialogs;

namespace ObreLix.Services;

public sealed record UnlockResult(bool Success, string? ErrorMessage = null)
{
    public static UnlockResult Ok()                 => new(true);
    public static UnlockResult Fail(string message) => new(false, message);
    public static UnlockResult Cancelled()          => new(false, "Cancelled by user");
    public static UnlockResult TooManyAttempts()    => new(false, "Too many failed attempts");
}

public sealed class AuthService : IAuthService
{
    private readonly IBleService _ble;
    /// <summary>
    /// Number of dialog attempts per unlock. The silent saved-password try does not count toward
    /// it.
    /// </summary>
    private const int MaxAttempts = 3;

    public string? SavedPassword      { get; private set; } = null;
    public string? SavedTunerPassword { get; private set; } = null;

    public AuthService(IBleService ble) => _ble = ble;

    public async Task<UnlockResult> EnsureUnlockedAsync(string username, CancellationToken ct = default)
    {
        // Try saved password silently first (no dialog)
        if (!string.IsNullOrEmpty(SavedPassword))
        {
            // A rejected saved password is kept, not cleared. Only a later successful dialog
            // attempt replaces it.
            var silentResult = await _ble.UnlockAsync(SavedPassword, ct);
            if (silentResult.Success)
                return UnlockResult.Ok();
            // Saved password rejected — fall through to dialog for fresh entry
        }

        return await RunUnlockLoopAsync(username,
            attempt => _ble.UnlockAsync(attempt.Password, ct),
            isTuner: false, ct);
    }

    public async Task<UnlockResult> EnsureTunerUnlockedAsync(string username, CancellationToken ct = default)
    {
        // Try saved tuner password silently first (no dialog)
        if (!string.IsNullOrEmpty(SavedTunerPassword))
        {
            var silentResult = await _ble.UnlockTunerAsync(SavedTunerPassword, ct);
            if (silentResult.Success)
                return UnlockResult.Ok();
            // Saved password rejected — fall through to dialog for fresh entry
        }

        return await RunUnlockLoopAsync(username,
            attempt => _ble.UnlockTunerAsync(attempt.Password, ct),
            isTuner: true, ct);
    }

    private async Task<UnlockResult> RunUnlockLoopAsync(
        string username,
        Func<PasswordDialogViewModel, Task<CommandResult>> sendUnlock,
        bool isTuner, CancellationToken ct)
    {
        // Carries the previous attempt's failure text into the next dialog. It is null on the
        // first attempt, so no error shows.
        string? lastError = null;

        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            // Both are assigned inside the dispatcher callback, which runs ShowDialog on the UI
            // thread. dialogResult stays Cancelled unless the callback sets it.
            PasswordDialogViewModel? vm        = null;
            PasswordDialogResult     dialogResult = PasswordDialogResult.Cancelled;

            // Create a new dialog+VM per attempt and wait for it to close.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                vm = new PasswordDialogViewModel { Username = username };
                vm.SetAttempt(attempt, lastError);
                var dlg = new Views.Dialogs.PasswordDialog(vm)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                dlg.ShowDialog();   // blocks until closed
                dialogResult = vm.Result;
            });

            // Cancelling ends the whole loop at once, with no further attempts offered.
            if (dialogResult == PasswordDialogResult.Cancelled)
                return UnlockResult.Cancelled();

            // Skips sending but still uses up this attempt.
            if (vm is null) continue;

            // Sent only after the dialog has closed, so the UI thread is not held during the BLE
            // call.
            var result = await sendUnlock(vm);

            // Only the trimmed FinalPassword is saved, and only to the slot matching isTuner.
            if (result.Success)
            {
                // Persist credentials for this session — no further prompts needed
                if (isTuner)
                    SavedTunerPassword = vm.FinalPassword;
                else
                    SavedPassword = vm.FinalPassword;
                return UnlockResult.Ok();
            }

            // Response code APP_LOCKED gets the plain wrong-password text. Any other code is shown as
            // two hex digits, e.g. 5 as "0x05".
            lastError = result.ResponseCode == Commands.APP_LOCKED
                ? "Incorrect password. Please try again."
                : $"Unlock failed (0x{result.ResponseCode:X2}). Please try again.";
        }

        // All 3 attempts exhausted — return TooManyAttempts.
        return UnlockResult.TooManyAttempts();
    }
}
