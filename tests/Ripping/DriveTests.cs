/*
 * Tests drive discovery, TOC reading and ejection against a virtual drive, and the MusicBrainz
 * disc ID and lookup URL built from a TOC.
 */
using DorbeDor.Cd;
using DorbeDor.Localization;

namespace DorbeDor.Tests.Ripping;

public class DriveTests
{
    [Fact]
    public void DetectFindsTheDriveAndReadTocReadsTheEnhancedCd()
    {
        // Two audio tracks, the second with pre-emphasis, then a data track in a second session.
        VirtualDrive.Insert('V', new VirtualDisc(30000, (0, false, false), (9000, false, true), (25000, true, false)),
            new VirtualDrive { Vendor = "PLEXTOR", Product = "DVDR PX-716A", Revision = "1.11", MaxReadKBs = 48 * 176, MaxWriteKBs = 16 * 176 });

        var drive = DriveDetector.Detect().Single(d => d.Letter == 'V');
        // Model joins vendor and product with a space, and MaxSpeed is MaxReadKBs divided by 176
        // KB/s, so 48 × 176 gives 48.
        Assert.Equal(("PLEXTOR DVDR PX-716A", "1.11", 48), (drive.Model, drive.Revision, drive.MaxSpeed));
        using (var reader = AudioReader.Open('V', false, 0))
            Assert.Equal((48 * 176, 16 * 176), reader.QuerySpeeds());

        var toc = drive.ReadToc();
        Assert.True(toc.IsEnhancedCd);
        Assert.Equal(30000, toc.LeadOutLba);
        // Track 2 ends 11400 sectors before the data track, at 25000 − 11400 − 1 = 13599, leaving
        // out the gap between sessions; track 3 ends one sector before the lead-out at 30000.
        Assert.Equal(
            [(1, 0, 8999, true, false), (2, 9000, 25000 - 11400 - 1, true, true), (3, 25000, 29999, false, false)],
            toc.Tracks.Select(t => (t.Number, t.StartLba, t.EndLba, t.IsAudio, t.HasPreEmphasis)));
    }

    [Fact]
    public void EjectTakesTheDiscOutAndReadTocThenSaysNoDisc()
    {
        var stand = VirtualDrive.Insert('W', VirtualDiscs.ThreeTracks());
        var drive = DriveDetector.Detect().Single(d => d.Letter == 'W');
        Assert.Equal(3, drive.ReadToc().Tracks.Count);

        drive.Eject();

        Assert.Null(stand.Disc);
        // After the eject the stand holds no disc, and ReadToc throws InvalidOperationException
        // carrying the localized no-media text.
        Assert.Equal(Loc.T("Disc_NoMedia"), Assert.Throws<InvalidOperationException>(drive.ReadToc).Message);
    }

    [Fact]
    public void MusicBrainzDiscIdOfTheDocumentedExample()
    {
        int[] starts = [0, 15213, 32164, 46442, 63264, 80339];
        var toc = new Toc(starts.Select((lba, i) => (i + 1, lba, true, false)), 95312);

        Assert.Equal("49HHV7Eb8UKF3aQiNmu1GR8vKTY-", DiscId.MusicBrainz(toc));
        // The toc parameter lists first track, last track, lead-out and each start, all shifted by
        // 150 sectors: 95312 + 150 = 95462 and 0 + 150 = 150.
        Assert.EndsWith("/cdtoc/attach?id=49HHV7Eb8UKF3aQiNmu1GR8vKTY-&tracks=6&toc=1+6+95462+150+15363+32314+46592+63414+80489",
            DiscId.MusicBrainzLookupUrl(toc));

        // As an Enhanced CD (a data track after the session gap) only the audio session counts.
        var enhanced = new Toc(starts.Select((lba, i) => (i + 1, lba, true, false)).Append((7, 95312 + 11400, false, false)), 130000);
        // The ID matches the audio-only one, so the audio lead-out is taken as 95312, the data
        // track's start less the 11400-sector gap, not the disc's 130000.
        Assert.Equal("49HHV7Eb8UKF3aQiNmu1GR8vKTY-", DiscId.MusicBrainz(enhanced));
    }
}
