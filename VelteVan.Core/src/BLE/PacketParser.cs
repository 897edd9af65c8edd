/*
 * Reassembles framed packets from a BLE byte stream, one byte per ProcessByte call. A frame is the
 * start sequence FF 00 FF 00, then a 4-byte header guarded by a complement-sum byte, then DW-count
 * four-byte words, then a little-endian 32-bit checksum. The first word holds the TL response,
 * command and length bytes. A bad start, header, zero word count or checksum silently resets
 * state. A valid frame resets the parser and then goes to the callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using VelteVan.Core.Protocol;

namespace VelteVan.Core.BLE;
public sealed class PacketParser
{
    public sealed record ParsedPacket(
        byte  DlCommand,
        byte  SeqNum,
        byte  DwCount,
        byte  TlResponse,
        byte  TlCommand,
        byte  TlLength,
        byte[] Payload);

    /// <summary>
    /// Called on the caller's thread, once per frame whose checksum matches.
    /// </summary>
    private readonly Action<ParsedPacket> _onPacketReceived;

    // Parse state
    private int  _byteCycle;
    private int  _startSeqCycle;
    private int  _packetHeaderCycle;
    /// <summary>
    /// Counts payload bytes after the TL header, then checksum bytes up to four.
    /// </summary>
    private int  _dWordByteTrack;
    private int  _dWordCheckSumTrack;
    private byte _currDlCommand;
    private byte _currDlSeqCount;
    private byte _currDlDWordCount;
    private byte _currTlResp;
    private byte _currTlCommand;
    private byte _currTlLength;
    private readonly byte[]      _startSeq     = new byte[4];
    private readonly byte[]      _packetHeader = new byte[4];
    private readonly List<byte> _dataBuffer = [];
    private readonly List<byte> _csBuffer = [];

    public PacketParser(Action<ParsedPacket> onPacketReceived)
    {
        _onPacketReceived = onPacketReceived;
    }

    /// <summary>
    /// The array contents are left alone, because each slot is rewritten before it is read.
    /// </summary>
    public void Reset()
    {
        _byteCycle = 0;
        _startSeqCycle = 0;
        _packetHeaderCycle = 0;
        _dWordByteTrack = 0;
        _dWordCheckSumTrack = 0;
        _dataBuffer.Clear();
        _csBuffer.Clear();
        _currDlCommand = 0;
        _currDlSeqCount = 0;
        _currDlDWordCount = 0;
        _currTlResp = 0;
        _currTlCommand = 0;
        _currTlLength = 0;
    }

    /// <summary>
    /// Positions 0–3 are the start sequence, 4–7 the header and 8–11 the TL header; later bytes are
    /// payload, then checksum.
    /// </summary>
    public void ProcessByte(byte b)
    {
        if (_byteCycle <= 3)
        {
            _startSeq[_startSeqCycle] = b;
            if (_startSeqCycle == 3)
            {
                bool startOk = _startSeq[0] == 0xFF &&
                               _startSeq[1] == 0x00 &&
                               _startSeq[2] == 0xFF &&
                               _startSeq[3] == 0x00;
                // Only all four bytes are compared, and the failing byte is dropped rather than
                // retried as a new first start byte.
                if (!startOk) { Reset(); return; }
            }
            _startSeqCycle++;
            _byteCycle++;
            return;
        }

        if (_byteCycle <= 7)
        {
            _packetHeader[_packetHeaderCycle] = b;
            if (_packetHeaderCycle == 3)
            {
                Debug.WriteLine($"[PARSER] Header: {_packetHeader[0]:X2} {_packetHeader[1]:X2} {_packetHeader[2]:X2} {_packetHeader[3]:X2} " +
                                $"valid={HeaderIntegrityOk(_packetHeader)}");
                if (!HeaderIntegrityOk(_packetHeader)) { Reset(); return; }
                _currDlCommand = _packetHeader[0];
                _currDlSeqCount = _packetHeader[1];
                _currDlDWordCount = _packetHeader[2];
            }
            _packetHeaderCycle++;
            _byteCycle++;
            return;
        }

        // This is hit on the first byte after the header; that byte is discarded.
        if (_currDlDWordCount == 0) { Reset(); return; }

        // First 4 bytes of DW0 are TL header
        if (_byteCycle <= 11)
        {
            switch (_byteCycle)
            {
                case 8: _currTlResp = b; break;
                case 9: _currTlCommand = b; break;
                case 10: _currTlLength = b; break;
            }
            // The TL header stays at the front of Payload.
            _dataBuffer.Add(b);
            _byteCycle++;
            return;
        }

        // Rest of data DWs
        _byteCycle++;
        // For example, a DW count of 3 gives 8 more payload bytes, 12 data bytes in all, then 4
        // checksum bytes.
        var totalDataBytes = 4 * (_currDlDWordCount - 1);

        if (_dWordByteTrack < totalDataBytes)
        {
            _dataBuffer.Add(b);
            _dWordByteTrack++;
        }
        else if (_dWordCheckSumTrack < 4)
        {
            _csBuffer.Add(b);
            _dWordCheckSumTrack++;
            if (_dWordCheckSumTrack == 4)
                OnFullPacketReceived();
        }
    }

    private void OnFullPacketReceived()
    {
        var data = _dataBuffer.ToArray();
        var csBytes = _csBuffer.ToArray();
        var expectedCs = ChecksumHelper.GenChecksumDW(data);
        // Little-endian: 78 56 34 12 gives 0x12345678.
        uint actualCs = (uint)(csBytes[0] | csBytes[1] << 8 | csBytes[2] << 16 | csBytes[3] << 24);

        if (expectedCs != actualCs) { Reset(); return; }

        var packet = new ParsedPacket(
            _currDlCommand, _currDlSeqCount, _currDlDWordCount,
            _currTlResp, _currTlCommand, _currTlLength, data);

        // Resetting first leaves the parser ready if the callback feeds more bytes.
        Reset();
        _onPacketReceived(packet);
    }

    private static bool HeaderIntegrityOk(byte[] h)
    {
        // The sum wraps at 256: F0+20+01 gives 11, so h[3] must be EE.
        var sum = (byte)(h[0] + h[1] + h[2]);
        var inv = (byte)~sum;
        return inv == h[3];
    }
}
