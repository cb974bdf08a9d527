using System.Security.Cryptography;
using System.Text;
using DorbeDor.Services;

namespace DorbeDor.Cd;

/// <summary>The MusicBrainz disc ID of a table of contents and the web page that looks it up.</summary>
public static class DiscId
{
    /// <summary>Track addresses count from the start of the lead-in: LBA + 150.</summary>
    private const int LeadIn = 150;

    /// <summary>
    /// SHA-1 over the upper-case hex text of the first track number (2 digits), the last audio
    /// track number (2), the lead-out and the offsets of tracks 1–99 (8 digits each, 0 where there
    /// is no track), in base64 with '.', '_' and '-' for '+', '/' and '='. An Enhanced CD counts
    /// its audio session alone: the lead-out is the one after the last audio track.
    /// </summary>
    public static string MusicBrainz(Toc toc)
    {
        var (first, last, leadOut, offsets) = Layout(toc);
        var text = new StringBuilder($"{first:X2}{last:X2}{leadOut:X8}");
        for (var number = 1; number <= 99; number++)
        {
            text.Append((number >= first && number <= last ? offsets[number - first] : 0).ToString("X8"));
        }
        var hash = SHA1.HashData(Encoding.ASCII.GetBytes(text.ToString()));
        return Convert.ToBase64String(hash).Replace('+', '.').Replace('/', '_').Replace('=', '-');
    }

    /// <summary>The MusicBrainz page listing the releases with this disc ID (or offering to attach it).</summary>
    public static string MusicBrainzLookupUrl(Toc toc)
    {
        var (first, last, leadOut, offsets) = Layout(toc);
        return $"{AppConfig.EffectiveMusicBrainzUrl}/cdtoc/attach?id={MusicBrainz(toc)}&tracks={last - first + 1}"
            + $"&toc={first}+{last}+{leadOut}+{string.Join("+", offsets)}";
    }

    private static (int First, int Last, int LeadOut, List<int> Offsets) Layout(Toc toc)
    {
        var lastAudio = toc.AudioTracks.Last();
        var tracks = toc.Tracks.Where(t => t.Number <= lastAudio.Number).ToList();
        return (toc.FirstTrack, lastAudio.Number, lastAudio.EndLba + 1 + LeadIn, tracks.Select(t => t.StartLba + LeadIn).ToList());
    }
}
