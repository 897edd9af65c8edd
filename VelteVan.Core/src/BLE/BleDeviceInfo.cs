/*
 * Holds a scanned BLE device's address, name and signal strength, formatted for display.
 */
using System;

namespace VelteVan.Core.BLE;
public sealed record BleDeviceInfo(
    ulong  Address,
    string Name,
    short  Rssi)
{
    public string MacAddress => FormatMac(Address);
    public override string ToString() => $"{Name}  |  {MacAddress}  |  {Rssi} dBm";
    private static string FormatMac(ulong a)
    {
        var b = BitConverter.GetBytes(a);
        // Prints the low six address bytes, most significant first on little-endian hosts.
        return $"{b[5]:X2}:{b[4]:X2}:{b[3]:X2}:{b[2]:X2}:{b[1]:X2}:{b[0]:X2}";
    }
}
