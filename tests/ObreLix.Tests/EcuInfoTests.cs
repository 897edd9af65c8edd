/*
 * Checks that EcuInfo.Parse reads each field from its fixed offset in an ECU info response. It
 * also checks that the optional version block is read only when the response is long enough, and
 * that a response without the success code is rejected.
 */
using System.Text;
using VelteVan.Core.Models;

namespace ObreLix.Tests;

public class EcuInfoTests
{
    /// <summary>
    /// Builds a success response (0x51 in byte 0) of the given length with known values at each
    /// offset. The last five bytes and the last byte are indexed from the end, so they move with
    /// the length.
    /// </summary>
    private static byte[] Response(int length)
    {
        var buf = new byte[length];
        buf[0] = 0x51;
        Encoding.ASCII.GetBytes("RIDER").CopyTo(buf, 4);
        new byte[] { 0xA0, 0x86, 0x01, 0x00 }.CopyTo(buf, 20);  // 100000
        new byte[] { 0x01, 0x02, 0x03, 0x04 }.CopyTo(buf, 24);  // 0x04030201
        new byte[] { 15, 6, 24 }.CopyTo(buf, 28);               // 15 June 2024
        // buf[32] = 0: first-use date absent
        new byte[] { 1, 2, 30 }.CopyTo(buf, 36);                // 1 Feb 2030
        for (int i = 0; i < 16; i++) buf[40 + i] = (byte)(0xA0 + i);
        // Byte 60 holds 120 and must read as an RPM limit of 12000, and byte 62 holds 0x3F, which
        // must mark the dual injector as unlocked.
        new byte[] { 150, 10, 0x02, 3, 120, 1, 0x3F, 7 }.CopyTo(buf, 56);
        if (length > 68)
            new byte[] { 11, 12, 13, 14, 15 }.CopyTo(buf, 64);
        buf[^5] = 9;     // password reset count
        buf[^1] = 0x02;  // app info version
        return buf;
    }

    [Fact]
    public void Parse_reads_every_field_at_its_offset()
    {
        var info = EcuInfo.Parse(Response(80));

        Assert.Equal("RIDER", info.Username);
        Assert.Equal(100000u, info.FlashWriteCount);
        Assert.Equal(0x04030201u, info.SwitchToggleCount);
        Assert.Equal(new DateOnly(2024, 6, 15), info.ProgrammingDate);
        Assert.Null(info.FirstUseDate);
        Assert.Equal(new DateOnly(2030, 2, 1), info.FirstFlashDate);
        // The 16 id bytes 0xA0..0xAF are grouped into four dash-separated hex words in byte order.
        Assert.Equal("A0A1A2A3-A4A5A6A7-A8A9AAAB-ACADAEAF", info.UniqueId);
        Assert.Equal(150, info.FwVersion);
        Assert.Equal(10, info.HwVersion);
        Assert.Equal(0x02, info.BikeManufacturer);
        Assert.Equal(3, info.BikeModel);
        Assert.Equal(12000, info.RpmLimit);
        Assert.Equal(1, info.UpgradeShiftAuto);
        Assert.True(info.IsDualInjectorUnlocked);
        Assert.Equal(7, info.UpgradeFuture12);
        Assert.Equal(11, info.UpgradeFuture2);
        Assert.Equal(12, info.FwVersion2);
        Assert.Equal(13, info.FwSubVersion2);
        Assert.Equal(14, info.TableVersion);
        Assert.Equal(15, info.HwComponentVersion);
        Assert.Equal(9, info.PwdResetCount);
        Assert.Equal(0x02, info.AppInfoVersion);
    }

    [Fact]
    public void Parse_of_a_response_without_byte_68_leaves_the_optional_versions_zero()
    {
        // In a 68-byte buffer the ^5 and ^1 writes land at 63 and 67, and the 64..68 block is
        // never written by Response.
        var buf = Response(68);
        buf[65] = 0x77; // present, but the optional block needs index 68

        var info = EcuInfo.Parse(buf);

        Assert.Equal(0, info.FwVersion2);
        Assert.Equal(0, info.UpgradeFuture2);
        Assert.Equal(0x02, info.AppInfoVersion);
        Assert.Equal(9, info.PwdResetCount);
    }

    [Fact]
    public void Parse_rejects_a_response_that_is_not_success()
    {
        var buf = Response(80);
        buf[0] = 0x52; // APP_CMD_FAIL

        Assert.Throws<InvalidOperationException>(() => EcuInfo.Parse(buf));
    }
}
