namespace DorbeDor.Cd;

/// <summary>One track of a disc's table of contents; EndLba is its last sector.</summary>
public sealed record TocTrack(int Number, int StartLba, int EndLba, bool IsAudio, bool HasPreEmphasis)
{
    public bool IsData => !IsAudio;

    public int LengthSectors => EndLba - StartLba + 1;

    public TimeSpan Duration => TimeSpan.FromSeconds(LengthSectors / (double)Toc.SectorsPerSecond);
}

/// <summary>
/// A disc's table of contents. Each track ends one sector before the next one starts, the last
/// one before the lead-out; on an Enhanced CD (audio, then a data track in a second session) the
/// last audio track ends 11,400 sectors before the data track (lead-out, lead-in and pre-gap of
/// the second session).
/// </summary>
public sealed class Toc
{
    public const int SectorsPerSecond = 75;
    public const int SessionGapSectors = 11_400;

    public Toc(IEnumerable<(int Number, int StartLba, bool IsAudio, bool HasPreEmphasis)> entries, int leadOutLba)
    {
        var list = entries.OrderBy(e => e.Number).ToList();
        LeadOutLba = leadOutLba;
        IsEnhancedCd = list.Count > 1 && !list[^1].IsAudio && list.Take(list.Count - 1).All(e => e.IsAudio);
        Tracks = list.Select((e, i) =>
        {
            var next = i + 1 < list.Count ? list[i + 1].StartLba : leadOutLba;
            var gap = IsEnhancedCd && i == list.Count - 2 ? SessionGapSectors : 0;
            return new TocTrack(e.Number, e.StartLba, next - gap - 1, e.IsAudio, e.HasPreEmphasis);
        }).ToList();
    }

    public IReadOnlyList<TocTrack> Tracks { get; }

    public IEnumerable<TocTrack> AudioTracks => Tracks.Where(t => t.IsAudio);

    public bool HasAudio => Tracks.Any(t => t.IsAudio);

    public int FirstTrack => Tracks.Count > 0 ? Tracks[0].Number : 0;

    public int LastTrack => Tracks.Count > 0 ? Tracks[^1].Number : 0;

    public int LeadOutLba { get; }

    public bool IsEnhancedCd { get; }

    public TimeSpan TotalAudioDuration => TimeSpan.FromSeconds(AudioTracks.Sum(t => t.LengthSectors) / (double)SectorsPerSecond);
}
