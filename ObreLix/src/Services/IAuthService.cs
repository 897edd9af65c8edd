using System.Threading;
using System.Threading.Tasks;

namespace ObreLix.Services;

public interface IAuthService
{
    /// <summary>Unlock. Silent if SavedPassword valid; dialog if not.</summary>
    Task<UnlockResult> EnsureUnlockedAsync(string username, CancellationToken ct = default);

    /// <summary>Tuner unlock. Silent if SavedTunerPassword valid; dialog if not.</summary>
    Task<UnlockResult> EnsureTunerUnlockedAsync(string username, CancellationToken ct = default);

    /// <summary>The password that succeeded this session. Null until first successful unlock.</summary>
    string? SavedPassword       { get; }
    /// <summary>
    /// The tuner password that succeeded this session. It is null until the first successful tuner
    /// unlock and is kept apart from SavedPassword.
    /// </summary>
    string? SavedTunerPassword  { get; }
}
