using System;
using System.Linq;
using System.Text;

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
        if (buf[0] != 0x51)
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

        byte fw = buf[appBase];
        byte hw = buf[appBase + 1];
        byte bm = buf[appBase + 2];
        byte mm = buf[appBase + 3];
        byte rmax = buf[appBase + 4];
        byte dsb = buf[appBase + 5];
        byte immo = buf[appBase + 6];
        byte fut = buf[appBase + 7];

        byte fuv = 0;
        byte rx = 0;
        byte fsv = 0;
        byte bt = 0;
        byte bc = 0;
        // These five bytes are filled only when index 68 exists. Otherwise they stay 0, which
        // cannot be told apart from a real 0.
        if (buf.Length > 68)
        {
            fuv = buf[appBase + 8];
            rx = buf[appBase + 9];
            fsv = buf[appBase + 10];
            bt = buf[appBase + 11];
            bc = buf[appBase + 12];
        }

        // Both are counted from the end, so they follow the actual payload length rather than a
        // fixed offset.
        byte aiv = buf[^1];   // last byte
        byte pwd = buf[^5];   // 4 before last

        return new EcuInfo
        {
            Username = username,
            UniqueId = uid32,
            FwVersion = fw,
            HwVersion = hw,
            FwVersion2 = rx,
            FwSubVersion2 = fsv,
            TableVersion = bt,
            HwComponentVersion = bc,
            AppInfoVersion = aiv,
            BikeManufacturer = bm,
            BikeModel = mm,
            FlashWriteCount = flashWrites,
            SwitchToggleCount = switchToggles,
            PwdResetCount = pwd,
            ProgrammingDate = programming,
            FirstUseDate = firstUse,
            FirstFlashDate = firstFlash,
            UpgradeRpmMax = rmax,
            UpgradeShiftAuto = dsb,
            UpgradeLogImmo = immo,
            UpgradeFuture12 = fut,
            UpgradeFuture2 = fuv,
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
