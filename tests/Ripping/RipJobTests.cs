/*
 * Runs whole rips end to end on virtual drives through RipJob.Run and checks the written files,
 * per-track CRCs, retry counts, suspicious ranges, log text and tray lock. Each test inserts a
 * disc under its own drive letter, reads the TOC and rips into a temporary folder that Dispose
 * removes. The Rip helper builds the targets, tags and log info RipJob.Run needs, so each test
 * only picks options and the formats per track.
 */
using DorbeDor.Cd;
using DorbeDor.Encoders;
using DorbeDor.Localization;
using DorbeDor.Ripping;

namespace DorbeDor.Tests.Ripping;

public sealed class RipJobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test writes into its own fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dorbedor-rip").FullName;

    /// <summary>
    /// Deletes the folder recursively, with everything a rip wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>Inserts the disc, then finds the drive and reads the TOC as the program does.</summary>
    private static (VirtualDrive Stand, CdDrive Drive, Toc Toc) Insert(char letter, VirtualDisc disc)
    {
        var stand = VirtualDrive.Insert(letter, disc);
        var drive = DriveDetector.Detect().Single(d => d.Letter == letter);
        return (stand, drive, drive.ReadToc());
    }

    private RipJobResult Rip(CdDrive drive, Toc toc, RipOptions options, RipLog log, Func<TocTrack, AudioFormat[]> formats,
        IProgress<RipUpdate>? progress = null, CancellationToken token = default, RipLogInfo? info = null)
    {
        // One RipTarget per audio track, with one OutputTarget per requested format at that
        // format's default quality, named by two-digit track number plus extension, such as
        // 03.wav.
        var targets = toc.AudioTracks.Select(t => new RipTarget(t,
            formats(t).Select(f => FormatInfo.Get(f)).Select(f => new OutputTarget(f, f.GetQuality(f.DefaultQuality), Path.Combine(_folder, $"{t.Number:00}{f.Extension}"))).ToList(),
            new TrackTags("Artist", "Album", $"Title {t.Number}", "2024", "Rock", t.Number, 3))).ToList();
        // The default info has an empty list where the secure test passes its log file path.
        info ??= new RipLogInfo("Artist", "Album", DiscId.MusicBrainz(toc), [], "WAV");
        // Without a progress argument, updates go to a callback that does nothing.
        return RipJob.Run(drive, toc, targets, options, new EncoderService(FfmpegEncoder.Locate()), log, info,
            progress ?? new VirtualDiscs.SyncProgress<RipUpdate>(_ => { }), token);
    }

    [Fact]
    public void SecureRipWritesTheOffsetCorrectedAudioWithTagsCoverAndLog()
    {
        var disc = VirtualDiscs.ThreeTracks();
        var (stand, drive, toc) = Insert('R', disc);
        var log = new RipLog();
        var info = new RipLogInfo("Artist", "Album", DiscId.MusicBrainz(toc), [Path.Combine(_folder, "rip.log")], "WAV, FLAC")
        {
            CoverJpeg = [0xFF, 0xD8, 0xFF, 0xD9],
            CoverPaths = [Path.Combine(_folder, "cover.jpg")],
        };

        // A read offset of 48 samples with the CTDB check off; track 3 also gets an AIFF output.
        var result = Rip(drive, toc, new RipOptions { OffsetSamples = 48, CtdbCheck = false }, log,
            t => t.Number == 3 ? [AudioFormat.Wav, AudioFormat.Flac, AudioFormat.Aiff] : [AudioFormat.Wav, AudioFormat.Flac], info: info);

        Assert.False(result.Cancelled);
        Assert.Null(result.Error);
        Assert.Equal([1, 2, 3], result.Tracks.Select(t => t.TrackNumber));
        var logText = File.ReadAllText(Path.Combine(_folder, "rip.log"));
        foreach (var track in result.Tracks)
        {
            // The expected PCM is the track's audio shifted by the same 48-sample offset.
            var expected = VirtualDiscs.ExpectedPcm(disc, toc, toc.Tracks[track.TrackNumber - 1], 48);
            Assert.True(track.IsOk && track.AllOutputsOk);
            Assert.Equal(Crc32.Compute(expected), track.Crc32);
            // On a flawless disc the test and copy passes give the same CRC.
            Assert.Equal(track.Crc32, track.TestCrc32);
            // The WAV audio starts after its 44-byte header and must match the expected PCM byte
            // for byte.
            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(_folder, $"{track.TrackNumber:00}.wav"))[44..(44 + expected.Length)]);
            Assert.Equal($"Title {track.TrackNumber}", TagLib.File.Create(Path.Combine(_folder, $"{track.TrackNumber:00}.flac")).Tag.Title);
            Assert.Contains(track.Crc32.ToString("X8"), logText);
        }
        // The AIFF is larger than the raw audio of LengthSectors × 2352 bytes, so the whole track
        // plus a header was written.
        Assert.True(new FileInfo(Path.Combine(_folder, "03.aiff")).Length > toc.Tracks[2].LengthSectors * 2352);
        // The cover bytes from RipLogInfo are written unchanged to CoverPaths.
        Assert.Equal(info.CoverJpeg, File.ReadAllBytes(Path.Combine(_folder, "cover.jpg")));
        Assert.Contains(info.DiscId!, logText);
        // The tray is unlocked again once the rip ends.
        Assert.False(stand.Locked);
    }

    [Fact]
    public void UnreliableSectorsAreReReadAndWhatStaysUnreadableIsReported()
    {
        // Track 2: C2 errors and changing data that clear up after a few reads (cache flushes read
        // them too: on track 1's, both passes of track 2 and its flush); track 3: a sector that never reads.
        var disc = VirtualDiscs.ThreeTracks().Flawed(200, 201, Flaw.C2, reads: 3).Flawed(220, 220, Flaw.Jitter, reads: 4)
            .Flawed(400, 400, Flaw.ReadError);
        var (_, drive, toc) = Insert('S', disc);
        var log = new RipLog();

        // MaxRetries of 5 gives the track 2 flaws room to clear, while LBA 400 never reads.
        var result = Rip(drive, toc, new RipOptions { CtdbCheck = false, MaxRetries = 5 }, log, _ => [AudioFormat.Wav]);

        var (first, second, third) = (result.Tracks[0], result.Tracks[1], result.Tracks[2]);
        Assert.True(first.IsOk && first.RetriedBlocks == 0);
        Assert.True(second.IsOk);
        // Both track 2 flaws are counted as one retried block.
        Assert.Equal(1, second.RetriedBlocks);
        Assert.Equal(Crc32.Compute(VirtualDiscs.ExpectedPcm(disc, toc, toc.Tracks[1], 0)), second.Crc32);
        // Crc32 matches the clean data, yet the two passes differ, since the flaws were still
        // active during one of them.
        Assert.NotEqual(second.Crc32, second.TestCrc32);
        // Chunks of 24 sectors from the track start at 330: LBA 400 lies in 378–401.
        Assert.Equal([new SuspiciousRange(378, 401, Loc.T("Reason_ReadError"))], third.SuspiciousRanges);
        // The log shows the range, a time and the reason; track 3 is logged as bad and track 2 as
        // corrected.
        Assert.Contains($"LBA 378–401  (00:05.03)  {Loc.T("Reason_ReadError")}", log.Text);
        Assert.Contains(Loc.T("Log_StatusBad"), log.Text);
        Assert.Contains(Loc.T("Log_StatusCorrected"), log.Text);
    }

    [Fact]
    public void FastModeReadsOnceAndStillReReadsC2Errors()
    {
        var disc = VirtualDiscs.ThreeTracks().Flawed(60, 60, Flaw.C2, reads: 1);
        var (_, drive, toc) = Insert('T', disc);
        var log = new RipLog();

        // Fast mode reads each chunk once; the C2 flag at LBA 60 clears after one read, so the
        // single retry recovers it.
        var result = Rip(drive, toc, new RipOptions { SecureMode = false, CtdbCheck = false }, log, _ => [AudioFormat.Wav]);

        var first = result.Tracks[0];
        Assert.True(first.IsOk);
        Assert.Equal(1, first.RetriedBlocks);
        // Without a test pass there is no test CRC, and the log leaves that line out.
        Assert.Null(first.TestCrc32);
        Assert.Equal(Crc32.Compute(VirtualDiscs.ExpectedPcm(disc, toc, toc.Tracks[0], 0)), first.Crc32);
        Assert.Contains(Loc.T("Log_ModeFast"), log.Text);
        Assert.DoesNotContain(Loc.T("Log_TestCrc"), log.Text);
    }

    [Fact]
    public void CancelStopsTheRipAndUnlocksTheTray()
    {
        var (stand, drive, toc) = Insert('U', VirtualDiscs.ThreeTracks());
        using var cancel = new CancellationTokenSource();
        var log = new RipLog();

        // The progress callback cancels as soon as an update for track 2 arrives.
        var result = Rip(drive, toc, new RipOptions { CtdbCheck = false }, log, _ => [AudioFormat.Wav],
            new VirtualDiscs.SyncProgress<RipUpdate>(u => { if (u.TrackNumber == 2) cancel.Cancel(); }), cancel.Token);

        Assert.True(result.Cancelled);
        Assert.Null(result.Error);
        // No result is kept for track 2 or later, and no file is written for track 3.
        Assert.DoesNotContain(result.Tracks, t => t.TrackNumber > 1);
        Assert.False(File.Exists(Path.Combine(_folder, "03.wav")));
        Assert.Contains(Loc.T("Log_Cancelled"), log.Text);
        // The tray is unlocked even when the rip is cancelled.
        Assert.False(stand.Locked);
    }
}
