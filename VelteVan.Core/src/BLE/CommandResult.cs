using VelteVan.Core.Protocol;

namespace VelteVan.Core.BLE;
public sealed record CommandResult(
    bool    Success,
    byte    ResponseCode,
    byte[]  Payload,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Success always carries APP_CMD_SUCCESS (81); failures and timeouts carry an empty payload, and timeouts
    /// use code 0.
    /// </summary>
    public static CommandResult Ok(byte[] payload)
        => new(true, Commands.APP_CMD_SUCCESS, payload);

    public static CommandResult Fail(byte responseCode, string message)
        => new(false, responseCode, [], message);

    public static CommandResult Timeout()
        => new(false, 0, [], "Command timed out");
}
