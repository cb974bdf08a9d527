using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using DorbeDor.Cd;
using DorbeDor.Services;

namespace DorbeDor.Metadata;

/// <summary>One pressing of the disc in the CUETools database: CRC-32 per audio track and of the disc.</summary>
public sealed record CtdbEntry(IReadOnlyList<uint> TrackCrcs, int Confidence, uint DiscCrc);

/// <summary>What the CUETools database knows of a disc; Error is set when it couldn't be asked.</summary>
public sealed record CtdbLookupResult(bool Found, IReadOnlyList<CtdbEntry> Entries, string? Error)
{
    /// <summary>How many submissions there are in all for this TOC.</summary>
    public int TotalConfidence => Entries.Sum(e => e.Confidence);
}

/// <summary>
/// Looks a disc up in the CUETools database (CTDB) and computes the CRCs it keeps: CRC-32 of the
/// audio without the first and the last 10 × 588 samples of the disc.
/// </summary>
public static class CtdbClient
{
    /// <summary>10 × 588 samples of 4 bytes, i.e. 10 sectors, left out at each end of the disc.</summary>
    private const int SkipBytes = 10 * 588 * 4;

    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Asks lookup2.php for the TOC; a 404 or an empty list is "not found", a network or parse
    /// failure comes back as Error rather than thrown.
    /// </summary>
    public static async Task<CtdbLookupResult> LookupAsync(Toc toc, CancellationToken cancellationToken)
    {
        // The TOC: start LBA of each track (a data track with a leading '-'), then the lead-out.
        var tocText = string.Join(":", toc.Tracks.Select(t => (t.IsData ? "-" : "") + t.StartLba).Append(toc.LeadOutLba.ToString()));
        var url = $"{AppConfig.EffectiveCtdbUrl}/lookup2.php?version=3&ctdb=1&fuzzy=1&toc={tocText}";
        try
        {
            using var response = await Http.GetAsync(url, cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new CtdbLookupResult(false, [], null);
            }
            response.EnsureSuccessStatusCode();
            var xml = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var entries = xml.Descendants().Where(e => e.Name.LocalName == "entry").Select(e => new CtdbEntry(
                ((string?)e.Attribute("trackcrcs") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Hex).ToList(),
                int.Parse((string?)e.Attribute("confidence") ?? "0", CultureInfo.InvariantCulture),
                Hex((string?)e.Attribute("crc32") ?? "0"))).ToList();
            return new CtdbLookupResult(entries.Count > 0, entries, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return new CtdbLookupResult(false, [], ex.Message);
        }
    }

    /// <summary>
    /// The part of a track's PCM (start, length in bytes) that the CTDB CRC covers: the whole track,
    /// except 10 sectors off the start of the first audio track and off the end of the last one.
    /// </summary>
    public static (int Start, int Length) TrackWindow(Toc toc, TocTrack track, int pcmLength)
    {
        var audio = toc.AudioTracks.ToList();
        var start = audio[0].Number == track.Number ? Math.Min(SkipBytes, pcmLength) : 0;
        var end = audio[^1].Number == track.Number ? SkipBytes : 0;
        return (start, Math.Max(0, pcmLength - start - end));
    }

    /// <summary>
    /// CRC-32 of the tracks' windows one after the other, from each window's CRC and length:
    /// crc(A + B) = crc(A) · x^(8·|B|) + crc(B) over GF(2), so nothing is read again.
    /// </summary>
    public static uint DiscCrc(IReadOnlyList<(uint Crc, long Length)> tracks)
    {
        uint crc = 0;
        foreach (var (trackCrc, length) in tracks)
        {
            // x^8 is bit 23 in the reflected form, where bit 31 is x^0; squaring gives x^16, x^32 …
            uint power = 1u << 23;
            for (var n = length; n > 0; n >>= 1)
            {
                if ((n & 1) != 0)
                {
                    crc = MultiplyModP(power, crc);
                }
                power = MultiplyModP(power, power);
            }
            crc ^= trackCrc;
        }
        return crc;
    }

    /// <summary>a · b modulo the CRC-32 polynomial, both in reflected bit order.</summary>
    private static uint MultiplyModP(uint a, uint b)
    {
        uint product = 0;
        for (var bit = 1u << 31; bit != 0; bit >>= 1)
        {
            if ((a & bit) != 0)
            {
                product ^= b;
            }
            b = (b & 1) != 0 ? (b >> 1) ^ 0xEDB88320 : b >> 1;
        }
        return product;
    }

    private static uint Hex(string text) =>
        uint.Parse(text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"DorbeDor/{AppInfo.VersionText}");
        return client;
    }
}
