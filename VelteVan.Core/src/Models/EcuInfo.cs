using System;
using System.Linq;
using System.Text;
using VelteVan.Core.Protocol;

namespace VelteVan.Core.Models;

/// <summary>
/// Parsed payload of the ECU info response. Carries the user name, unique ID, firmware
/// version, ECU counters, dates, and bike-type / RPM-limit / upgrade bytes.
/// </summary>
public sealed partial class EcuInfo
{
    public string Username { get; init; } = string.Empty;
    public string UniqueId { get; init; } = string.Empty;

    public byte FwVersion { get; init; }            // buf[56]
    public byte HwVersion { get; init; }            // buf[57]
    public byte FwVersion2 { get; init; }           // buf[65], 0 if absent
    public byte FwSubVersion2 { get; init; }        // buf[66], 0 if absent
    public byte TableVersion { get; init; }         // buf[67], 0 if absent
    public byte HwComponentVersion { get; init; }   // buf[68], 0 if absent
    public byte AppInfoVersion { get; init; }       // last byte

    public byte BikeManufacturer { get; init; }     // buf[58]
    public byte BikeModel { get; init; }            // buf[59]

    public uint FlashWriteCount { get; init; }      // buf[20-23]
    public uint SwitchToggleCount { get; init; }    // buf[24-27]
    public byte PwdResetCount { get; init; }        // 5th byte from the end
    public DateOnly? ProgrammingDate { get; init; } // buf[28-30], DD MM YY
    public DateOnly? FirstUseDate { get; init; }    // buf[32-34]
    public DateOnly? FirstFlashDate { get; init; }  // buf[36-38]

    // Bike-type upgrade bytes:
    public byte UpgradeRpmMax { get; init; }        // buf[60], ×100 = RPM limit
    public byte UpgradeShiftAuto { get; init; }     // buf[61]
    /// <summary>
    /// Only the low nibble is tested. 0x3F unlocks and 0x3E does not.
    /// </summary>
    public byte UpgradeLogImmo { get; init; }       // buf[62], low nibble 0xF = unlocked
    public byte UpgradeFuture12 { get; init; }      // buf[63]
    public byte UpgradeFuture2 { get; init; }       // buf[64], 0 if absent

    /// <summary>
    /// 120 gives 12000 RPM.
    /// </summary>
    public int RpmLimit => UpgradeRpmMax * 100;

    public bool IsDualInjectorUnlocked => (UpgradeLogImmo & 0x0F) == 0x0F;

    /// <summary>Parse the ECU info response payload.</summary>
    public static EcuInfo Parse(byte[] buf)
    {
        // The status byte is checked before any field is read. Fixed offsets up to 63 are then
        // read unconditionally, so a buffer shorter than 64 bytes throws IndexOutOfRangeException.
        if (buf[0] != Commands.APP_CMD_SUCCESS)
            throw new InvalidOperationException($"Expected APP_CMD_SUCCESS (0x51), got 0x{buf[0]:X2}");

        // Sixteen bytes starting at offset 4, with trailing NULs trimmed. Encoding.ASCII turns
        // bytes above 0x7F into '?'.
        string username = Encoding.ASCII.GetString(buf, 4, 16).TrimEnd('\0');
        // Little-endian. Bytes 10 27 00 00 (hex) give 10000. Byte 3 shifted by 24 can make the int
        // negative, and the uint cast keeps the bit pattern.
        uint flashWrites = U32(20);
        uint switchToggles = U32(24);
        // A day byte of 0 means the date is absent. An out-of-range day or month makes the
        // DateOnly constructor throw. Years map as 2000 plus YY, so 24 gives 2024.
        DateOnly? programming = Date(28);
        DateOnly? firstUse = Date(32);
        DateOnly? firstFlash = Date(36);

        byte[] uid = buf.Skip(40).Take(16).ToArray();
        // Sixteen bytes become four groups of eight uppercase hex digits joined by dashes, 35
        // characters in total.
        string uid32 = $"{Hex(uid, 0, 4)}-{Hex(uid, 4, 4)}-{Hex(uid, 8, 4)}-{Hex(uid, 12, 4)}";

        const int appBase = 56;

        byte upgradeFuture2 = 0;
        byte fwVersion2 = 0;
        byte fwSubVersion2 = 0;
        byte tableVersion = 0;
        byte hwComponentVersion = 0;
        // These five bytes are filled only when index 68 exists. Otherwise they stay 0, which
        // cannot be told apart from a real 0.
        if (buf.Length > 68)
        {
            upgradeFuture2 = buf[appBase + 8];
            fwVersion2 = buf[appBase + 9];
            fwSubVersion2 = buf[appBase + 10];
            tableVersion = buf[appBase + 11];
            hwComponentVersion = buf[appBase + 12];
        }

        // AppInfoVersion and PwdResetCount are counted from the end, so they follow the actual
        // payload length rather than a fixed offset.
        return new EcuInfo
        {
            Username = username,
            UniqueId = uid32,
            FwVersion = buf[appBase],
            HwVersion = buf[appBase + 1],
            FwVersion2 = fwVersion2,
            FwSubVersion2 = fwSubVersion2,
            TableVersion = tableVersion,
            HwComponentVersion = hwComponentVersion,
            AppInfoVersion = buf[^1],   // last byte
            BikeManufacturer = buf[appBase + 2],
            BikeModel = buf[appBase + 3],
            FlashWriteCount = flashWrites,
            SwitchToggleCount = switchToggles,
            PwdResetCount = buf[^5],    // 4 before last
            ProgrammingDate = programming,
            FirstUseDate = firstUse,
            FirstFlashDate = firstFlash,
            UpgradeRpmMax = buf[appBase + 4],
            UpgradeShiftAuto = buf[appBase + 5],
            UpgradeLogImmo = buf[appBase + 6],
            UpgradeFuture12 = buf[appBase + 7],
            UpgradeFuture2 = upgradeFuture2,
        };

        uint U32(int offset) =>
            (uint)(buf[offset] | (buf[offset + 1] << 8) | (buf[offset + 2] << 16) | (buf[offset + 3] << 24));

        DateOnly? Date(int offset) => buf[offset] == 0
            ? null
            : new DateOnly(2000 + buf[offset + 2], buf[offset + 1], buf[offset]);
    }

    private static string Hex(byte[] src, int start, int count) =>
        string.Concat(src.Skip(start).Take(count).Select(b => $"{b:X2}"));
}
