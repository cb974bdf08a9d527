using DorbeDor.Cd;

namespace DorbeDor.Tests.Ripping;

/// <summary>Small discs for the drive stand-in and what reading them must give.</summary>
internal static class VirtualDiscs
{
    /// <summary>Three audio tracks of 2 to 2.4 seconds (LBA 0–149, 150–329, 330–499).</summary>
    public static VirtualDisc ThreeTracks() => new(500, (0, false, false), (150, false, false), (330, false, false));

    /// <summary>The track's PCM moved by the read offset, zeros where that reaches past the audio.</summary>
    public static byte[] ExpectedPcm(VirtualDisc disc, Toc toc, TocTrack track, int offsetSamples)
    {
        long start = track.StartLba * 2352L + offsetSamples * 4L, end = (toc.AudioTracks.Max(t => t.EndLba) + 1) * 2352L;
        var pcm = new byte[track.LengthSectors * 2352];
        for (var i = 0; i < pcm.Length; i++)
        {
            pcm[i] = start + i >= 0 && start + i < end ? disc.Audio(start + i) : (byte)0;
        }
        return pcm;
    }

    /// <summary>Reports on the calling thread.</summary>
    public sealed class SyncProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }
}
