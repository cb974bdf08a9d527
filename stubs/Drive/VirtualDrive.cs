// Stand-in for the optical drive and its disc: a VirtualDrive registered under a drive letter
// answers the SCSI commands the program sends (INQUIRY, READ TOC, READ CD with and without C2,
// MODE SENSE page 2Ah, SET CD SPEED, PREVENT ALLOW MEDIUM REMOVAL, START STOP UNIT) from the
// VirtualDisc a test inserts, and reports NOT READY (2/3A/00) when there is none.
using System.Buffers.Binary;
using System.Text;

namespace DorbeDor.Cd;

/// <summary>How a sector misreads: data that changes on every read, the same with C2 flags, or a failing read.</summary>
public enum Flaw
{
    Jitter,
    C2,
    ReadError,
}

/// <summary>
/// A disc: tracks numbered from 1 (start LBA, data track?, pre-emphasis?), the lead-out, the audio
/// as a function of the byte position counted from LBA 0, and sectors that misread.
/// </summary>
public sealed class VirtualDisc(int leadOutLba, params (int StartLba, bool IsData, bool PreEmphasis)[] tracks)
{
    private readonly Dictionary<int, (Flaw Kind, int Reads)> _flaws = [];
    private int _misreads;

    public int LeadOutLba { get; } = leadOutLba;

    public IReadOnlyList<(int StartLba, bool IsData, bool PreEmphasis)> Tracks { get; } = tracks;

    public Func<long, byte> Audio { get; init; } = Pattern;

    /// <summary>The default audio: no short period, so a shifted or swapped block shows in a CRC.</summary>
    public static byte Pattern(long position) => (byte)(position * 131 ^ position >> 9 ^ position >> 17);

    /// <summary>Sectors <paramref name="firstLba"/>..<paramref name="lastLba"/> misread on their first <paramref name="reads"/> reads.</summary>
    public VirtualDisc Flawed(int firstLba, int lastLba, Flaw kind, int reads = int.MaxValue)
    {
        for (var lba = firstLba; lba <= lastLba; lba++)
        {
            _flaws[lba] = (kind, reads);
        }
        return this;
    }

    internal void ReadSector(int lba, Span<byte> audio, Span<byte> c2)
    {
        if (lba < 0 || lba >= LeadOutLba)
        {
            throw new ScsiException(5, 0x21, 0); // logical block address out of range
        }
        if (Tracks.Last(t => t.StartLba <= lba).IsData)
        {
            throw new ScsiException(5, 0x64, 0); // illegal mode for this track
        }
        for (var i = 0; i < audio.Length; i++)
        {
            audio[i] = Audio(lba * 2352L + i);
        }
        c2.Clear();
        if (!_flaws.TryGetValue(lba, out var flaw) || flaw.Reads <= 0)
        {
            return;
        }
        _flaws[lba] = (flaw.Kind, flaw.Reads - 1);
        if (flaw.Kind == Flaw.ReadError)
        {
            throw new ScsiException(3, 0x11, 0); // unrecovered read error
        }
        // Another byte is wrong on every misread, so no two misreads agree.
        var n = ++_misreads;
        audio[n * 97 % audio.Length] ^= (byte)(n | 1);
        if (flaw.Kind == Flaw.C2)
        {
            c2.Fill(0xFF);
        }
    }
}

/// <summary>A drive under a letter; <see cref="Disc"/> is what lies in it (null: none, or ejected).</summary>
public sealed class VirtualDrive
{
    private static readonly Dictionary<char, VirtualDrive> Drives = [];

    public string Vendor { get; init; } = "DORBEDOR";

    public string Product { get; init; } = "VIRTUAL CD-ROM";

    public string Revision { get; init; } = "1.02";

    public int MaxReadKBs { get; init; } = 40 * 176;

    public int MaxWriteKBs { get; init; }

    public bool C2Supported { get; init; } = true;

    public VirtualDisc? Disc { get; set; }

    public bool Locked { get; private set; }

    /// <summary>The read speed last set in KB/s (FFFFh = maximum).</summary>
    public int SpeedKBs { get; private set; }

    /// <summary>Puts <paramref name="drive"/> (a default one if null) under the letter with the disc in it.</summary>
    public static VirtualDrive Insert(char letter, VirtualDisc? disc, VirtualDrive? drive = null)
    {
        drive ??= new VirtualDrive();
        drive.Disc = disc;
        lock (Drives)
        {
            Drives[char.ToUpperInvariant(letter)] = drive;
        }
        return drive;
    }

    internal static VirtualDrive? Find(char letter)
    {
        lock (Drives)
        {
            return Drives.GetValueOrDefault(char.ToUpperInvariant(letter));
        }
    }

    internal static IReadOnlyList<char> Letters()
    {
        lock (Drives)
        {
            return Drives.Keys.Order().ToList();
        }
    }

    internal void Execute(byte[] cdb, Span<byte> buffer)
    {
        lock (this)
        {
            switch (cdb[0])
            {
                case 0x12:
                    var inquiry = new byte[36];
                    inquiry[0] = 5; // CD/DVD device
                    inquiry[1] = 0x80; // removable
                    inquiry[4] = 31;
                    Encoding.ASCII.GetBytes(Vendor.PadRight(8)[..8] + Product.PadRight(16)[..16] + Revision.PadRight(4)[..4], inquiry.AsSpan(8));
                    Copy(inquiry, buffer);
                    break;
                case 0x5A when (cdb[2] & 0x3F) == 0x2A:
                    var page = new byte[8 + 30];
                    page[1] = (byte)(page.Length - 2);
                    page[8] = 0x2A;
                    page[9] = 28;
                    page[13] = (byte)(0x01 | (C2Supported ? 0x10 : 0)); // CD-DA commands, C2 pointers
                    BinaryPrimitives.WriteUInt16BigEndian(page.AsSpan(16), (ushort)MaxReadKBs);
                    BinaryPrimitives.WriteUInt16BigEndian(page.AsSpan(22), (ushort)Math.Min(SpeedKBs, MaxReadKBs));
                    BinaryPrimitives.WriteUInt16BigEndian(page.AsSpan(26), (ushort)MaxWriteKBs);
                    Copy(page, buffer);
                    break;
                case 0xBB:
                    SpeedKBs = (cdb[2] << 8) | cdb[3];
                    break;
                case 0x1E:
                    Locked = (cdb[4] & 1) != 0;
                    break;
                case 0x1B when (cdb[4] & 0x03) == 0x02:
                    Disc = Locked ? throw new ScsiException(5, 0x53, 2) : null; // medium removal prevented
                    break;
                case 0x1B:
                    break;
                case 0x43:
                    ReadToc(DiscOrNotReady(), buffer);
                    break;
                case 0xBE:
                    var disc = DiscOrNotReady();
                    var lba = BinaryPrimitives.ReadInt32BigEndian(cdb.AsSpan(2));
                    var count = (cdb[6] << 16) | (cdb[7] << 8) | cdb[8];
                    var c2 = (cdb[9] & 0x06) != 0 ? 294 : 0;
                    for (var i = 0; i < count; i++)
                    {
                        var sector = buffer.Slice(i * (2352 + c2), 2352 + c2);
                        disc.ReadSector(lba + i, sector[..2352], sector[2352..]);
                    }
                    break;
                default:
                    throw new ScsiException(5, 0x20, 0); // invalid command operation code
            }
        }
    }

    private VirtualDisc DiscOrNotReady() => Disc ?? throw new ScsiException(ScsiException.NotReady, 0x3A, 0);

    private static void ReadToc(VirtualDisc disc, Span<byte> buffer)
    {
        var toc = new byte[4 + 8 * (disc.Tracks.Count + 1)];
        BinaryPrimitives.WriteUInt16BigEndian(toc, (ushort)(toc.Length - 2));
        toc[2] = 1;
        toc[3] = (byte)disc.Tracks.Count;
        for (var i = 0; i <= disc.Tracks.Count; i++)
        {
            var entry = toc.AsSpan(4 + 8 * i, 8);
            var (start, isData, preEmphasis) = i < disc.Tracks.Count ? disc.Tracks[i] : (disc.LeadOutLba, false, false);
            entry[1] = (byte)(0x10 | (isData ? 0x04 : 0) | (preEmphasis ? 0x01 : 0)); // ADR 1, control
            entry[2] = (byte)(i < disc.Tracks.Count ? i + 1 : 0xAA);
            BinaryPrimitives.WriteInt32BigEndian(entry[4..], start);
        }
        Copy(toc, buffer);
    }

    private static void Copy(byte[] data, Span<byte> buffer) => data.AsSpan(0, Math.Min(data.Length, buffer.Length)).CopyTo(buffer);
}
