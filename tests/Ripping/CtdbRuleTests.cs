/*
 * Checks which byte window of each audio track CtdbClient counts, and that it chains per-track
 * CRCs into the CRC of the whole audio.
 */
using DorbeDor.Cd;
using DorbeDor.Metadata;
using DorbeDor.Ripping;

namespace DorbeDor.Tests.Ripping;

public class CtdbRuleTests
{
    [Fact]
    public void TrackWindowLeavesTenSectorsOffTheStartAndEndOfTheAudio()
    {
        // Audio tracks 1–3 and a data track 4: only the audio's outer ends are cut.
        var toc = new Toc([(1, 0, true, false), (2, 1000, true, false), (3, 2000, true, false), (4, 20000, false, false)], 30000);
        // Results are (offset, length) in a 100000-byte track: ten 2352-byte sectors are 23520
        // bytes, so track 1 keeps 100000 − 23520 = 76480 from offset 23520.
        Assert.Equal((23520, 76480), CtdbClient.TrackWindow(toc, toc.Tracks[0], 100000));
        Assert.Equal((0, 100000), CtdbClient.TrackWindow(toc, toc.Tracks[1], 100000));
        // Track 4 is data, so track 3 is the last audio track and only its end is cut.
        Assert.Equal((0, 76480), CtdbClient.TrackWindow(toc, toc.Tracks[2], 100000));

        var single = new Toc([(1, 0, true, false)], 1000);
        // A lone track loses both ends: 100000 − 2 × 23520 = 52960.
        Assert.Equal((23520, 52960), CtdbClient.TrackWindow(single, single.Tracks[0], 100000));
    }

    [Fact]
    public void DiscCrcOfTrackCrcsEqualsTheCrcOfTheWholeAudio()
    {
        var audio = Enumerable.Range(0, 100_000).Select(i => VirtualDisc.Pattern(i)).ToArray();
        // Pieces of 1, 23519, 0, 46481 and 29999 elements, the repeated cut adding an empty track.
        int[] cuts = [0, 1, 23520, 23520, 70001, 100_000];
        var tracks = cuts.Zip(cuts.Skip(1), (a, b) => (Crc32.Compute(audio.AsSpan(a, b - a)), (long)(b - a))).ToList();

        Assert.Equal(Crc32.Compute(audio), CtdbClient.DiscCrc(tracks));
    }
}
