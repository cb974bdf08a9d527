using System.Buffers.Binary;
using System.ComponentModel;
using DorbeDor.Ripping;

namespace DorbeDor.Cd;

/// <summary>
/// An audio CD reader: READ CD in raw mode (2352 bytes of audio per sector, plus 294 C2 bytes
/// when error pointers are requested), plus drive speed, tray lock and cache flushing.
/// </summary>
public sealed class AudioReader : ISectorReader, IDisposable
{
    public const int SectorSize = 2352;
    /// <summary>
    /// One C2 bit per audio byte: 2352 / 8 = 294.
    /// </summary>
    public const int C2Size = 294;
    public const int SectorsPerRead = 24;
    /// <summary>
    /// 1x is 75 sectors a second times 2352 bytes, which is 176,400 bytes or about 176 KB/s.
    /// </summary>
    public const int KilobytesPerSpeedUnit = 176;

    private readonly ScsiDevice _device;
    /// <summary>
    /// Sized for the largest transfer, (2352 + 294) × 24 = 63,504 bytes, so a read can't ask for
    /// more than SectorsPerRead sectors.
    /// </summary>
    private readonly byte[] _buffer = new byte[(SectorSize + C2Size) * SectorsPerRead];

    private AudioReader(ScsiDevice device)
    {
        _device = device;
    }

    /// <summary>Whether READ CDs are done with C2 error pointers (set when the drive supports it).</summary>
    public bool UseC2 { get; private set; }

    /// <summary>
    /// Whether the drive's capabilities page reports support for C2 error pointers.
    /// </summary>
    public bool C2Supported { get; private set; }

    /// <summary>
    /// Opens the drive for audio extraction and tunes it. <paramref name="probeLba"/> must be a
    /// readable sector: it's where a C2 read is tried to check that the drive really delivers C2.
    /// </summary>
    public static AudioReader Open(char driveLetter, bool tryC2, int probeLba)
    {
        var reader = new AudioReader(ScsiDevice.Open(driveLetter));
        // Any failure while tuning disposes the device so the handle isn't left open.
        try
        {
            reader.C2Supported = reader.QueryC2Support();
            if (tryC2 && reader.C2Supported)
            {
                // UseC2 is set only when the caller asks, the drive reports support, and a real C2
                // read succeeds.
                reader.UseC2 = reader.ProbeC2Read(probeLba);
            }
            reader.SetMaxSpeed();
            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads <paramref name="count"/> sectors from <paramref name="lba"/> in pieces of at most
    /// SectorsPerRead; sectors outside <paramref name="minLba"/>..<paramref name="maxLba"/> (where
    /// the read offset reaches past the disc) and pieces whose read fails stay zeros. Returns the
    /// worst status of the pieces: a failed read is ReadError, a C2 hit C2Error.
    /// </summary>
    public ReadStatus Read(int lba, int count, Span<byte> target, int minLba, int maxLba)
    {
        target[..(count * SectorSize)].Clear();
        var worst = ReadStatus.Clean;
        var offset = Math.Clamp(minLba - lba, 0, count);
        while (offset < count && lba + offset <= maxLba)
        {
            var pieceLba = lba + offset;
            var pieceCount = Math.Min(SectorsPerRead, Math.Min(count - offset, maxLba - pieceLba + 1));
            ReadStatus status;
            try
            {
                status = ReadRaw(pieceLba, pieceCount, target.Slice(offset * SectorSize, pieceCount * SectorSize));
            }
            catch (Exception ex) when (ex is ScsiException or Win32Exception)
            {
                status = ReadStatus.ReadError;
            }
            worst = status > worst ? status : worst;
            offset += pieceCount;
        }
        return worst;
    }

    /// <summary>
    /// Reads the sectors of the given range that lie within <paramref name="minLba"/> and
    /// <paramref name="maxLba"/> and discards the data, displacing what the drive has cached.
    /// </summary>
    public void FlushCache(int startLba, int sectors, int minLba, int maxLba, CancellationToken cancellationToken)
    {
        var discard = new byte[SectorSize * SectorsPerRead];
        for (var offset = 0; offset < sectors; offset += SectorsPerRead)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var lba = startLba + offset;
            if (lba > maxLba)
            {
                break;
            }
            // Clipped to the sectors left and to maxLba. For example, startLba 100, sectors 50 and
            // maxLba 130 read 100–123, then 124–130, then stop.
            var count = Math.Min(SectorsPerRead, Math.Min(sectors - offset, maxLba - lba + 1));
            if (lba < minLba || count <= 0)
            {
                continue;
            }
            try
            {
                ReadRawNoC2(lba, count, discard);
            }
            catch (Exception ex) when (ex is ScsiException or Win32Exception)
            {
                // The flush is an optimisation, not part of the rip's correctness: read errors
                // here are ignored.
            }
        }
    }

    /// <summary>Locks or unlocks the drive's tray.</summary>
    public void LockMedium(bool locked)
    {
        try
        {
            // PREVENT ALLOW MEDIUM REMOVAL: when bit 0 of byte 4 is set, the tray can't be opened.
            _device.Execute([0x1E, 0, 0, 0, (byte)(locked ? 1 : 0), 0], [], ScsiDirection.None, 10);
        }
        catch (Exception ex) when (ex is ScsiException or Win32Exception)
        {
            // Best effort: some drives reject this command.
        }
    }

    public void Dispose() => _device.Dispose();

    /// <summary>
    /// Without C2 the result is always Clean, because no errors can be reported.
    /// </summary>
    private ReadStatus ReadRaw(int lba, int count, Span<byte> target)
    {
        if (!UseC2)
        {
            ReadRawNoC2(lba, count, target);
            return ReadStatus.Clean;
        }

        var stride = SectorSize + C2Size; // audio + C2
        var buffer = _buffer.AsSpan(0, count * stride);
        // The drive returns each sector's 2352 audio bytes directly followed by its 294 C2 bytes.
        _device.Execute(BuildReadCd(lba, count, withC2: true), buffer, ScsiDirection.In, timeoutSeconds: 60);

        var anyC2 = false;
        for (var i = 0; i < count; i++)
        {
            var frame = buffer.Slice(i * stride, stride);
            frame[..SectorSize].CopyTo(target.Slice(i * SectorSize, SectorSize));
            var c2 = frame.Slice(SectorSize, C2Size);
            // One non-zero C2 byte in any sector flags the whole read, and which sector had it
            // isn't kept. After the first hit the scan stops, but audio is still copied.
            if (!anyC2 && c2.IndexOfAnyExcept((byte)0) >= 0)
            {
                anyC2 = true;
            }
        }

        return anyC2 ? ReadStatus.C2Error : ReadStatus.Clean;
    }

    private void ReadRawNoC2(int lba, int count, Span<byte> target)
    {
        var buffer = _buffer.AsSpan(0, count * SectorSize);
        _device.Execute(BuildReadCd(lba, count, withC2: false), buffer, ScsiDirection.In, timeoutSeconds: 60);
        buffer.CopyTo(target);
    }

    /// <summary>
    /// The LBA goes big-endian into bytes 2–5, and the count into the 24-bit field in bytes 6–8.
    /// </summary>
    private static byte[] BuildReadCd(int lba, int count, bool withC2)
    {
        return
        [
            0xBE, 0x04, // READ CD, CD-DA sectors
            (byte)(lba >> 24), (byte)(lba >> 16), (byte)(lba >> 8), (byte)lba,
            (byte)(count >> 16), (byte)(count >> 8), (byte)count,
            (byte)(withC2 ? 0x12 : 0x10), // user data + C2 error block, or user data only
            0, 0,
        ];
    }

    private bool QueryC2Support()
    {
        try
        {
            var buffer = new byte[256];
            // MODE SENSE(10) for capabilities page 2Ah with block descriptors disabled. The
            // 256-byte allocation length matches the buffer.
            _device.Execute(
                [0x5A, 0x08, 0x2A, 0, 0, 0, 0, 0x01, 0, 0], buffer, ScsiDirection.In, timeoutSeconds: 10);
            // The page follows the 8-byte header and any block descriptors, so with none it starts
            // at byte 8.
            var dataLength = (buffer[6] << 8) | buffer[7];
            var offset = 8 + dataLength;
            // The top two bits of the page code byte are flags, so only the low six are compared.
            // The bound keeps offset + 5 inside the buffer.
            if (offset + 6 > buffer.Length || (buffer[offset] & 0x3F) != 0x2A)
            {
                return false;
            }
            // Bit 4 of page byte 5 reports C2 pointer support.
            return (buffer[offset + 5] & 0x10) != 0;
        }
        catch (Exception ex) when (ex is ScsiException or Win32Exception)
        {
            return false;
        }
    }

    private bool ProbeC2Read(int lba)
    {
        try
        {
            var frame = new byte[SectorSize + C2Size];
            // Only whether the command succeeds matters, so the data is discarded.
            _device.Execute(BuildReadCd(lba, 1, withC2: true), frame, ScsiDirection.In, timeoutSeconds: 30);
            return true;
        }
        catch (Exception ex) when (ex is ScsiException or Win32Exception)
        {
            // The drive claims C2 support but the read fails: fall back to plain raw reads
            // rather than fail the rip.
            return false;
        }
    }

    private void SetMaxSpeed() => SetSpeed(0);

    /// <summary>
    /// Sets the drive's read speed to <paramref name="speed"/> times 176 KB/s; 0 or less asks
    /// for the maximum.
    /// </summary>
    public void SetSpeed(int speed)
    {
        // Values are in KB/s, and 0xFFFF means maximum. Clamping to 0xFFFE keeps a high multiplier
        // from turning into maximum: 8 gives 1408, and 400 gives 70,400, clamped to 65,534.
        var value = speed <= 0 ? 0xFFFF : Math.Min(0xFFFE, speed * KilobytesPerSpeedUnit);
        try
        {
            _device.Execute(
                [0xBB, 0x00, (byte)(value >> 8), (byte)value, 0xFF, 0xFF, 0, 0, 0, 0, 0, 0],
                [], ScsiDirection.None, timeoutSeconds: 10);
        }
        catch (Exception ex) when (ex is ScsiException or Win32Exception)
        {
            // Some drives reject SET CD SPEED. Harmless: don't fail the rip over it.
        }
    }

    /// <summary>The speeds reported by the drive's capabilities page, or (0, 0) when the drive
    /// doesn't answer.</summary>
    public (int Read, int Write) QuerySpeeds()
    {
        try
        {
            var data = new byte[256];
            _device.Execute(
                [0x5A, 0x08, 0x2A, 0, 0, 0, 0, 0x01, 0, 0], data, ScsiDirection.In, timeoutSeconds: 10);
            var dataLength = (data[6] << 8) | data[7];
            var offset = 8 + dataLength;
            if (offset + 20 > data.Length || (data[offset] & 0x3F) != 0x2A)
            {
                return (0, 0);
            }
            // The maximum read (bytes 8–9) and write (bytes 18–19) speeds are big-endian KB/s. The
            // bound keeps offset + 19 inside the buffer.
            return ((data[offset + 8] << 8) | data[offset + 9], (data[offset + 18] << 8) | data[offset + 19]);
        }
        catch (Exception ex) when (ex is ScsiException or Win32Exception)
        {
            return (0, 0);
        }
    }
}
