using DorbeDor.Localization;

namespace DorbeDor.Metadata;

/// <summary>Where an <see cref="AlbumInfo"/> comes from.</summary>
public enum MetadataSource
{
    MusicBrainz,
    GnuDb,
}

/// <summary>One track of a looked-up album. Artist is the track's own artist (the album artist when it has none).</summary>
public sealed record TrackInfo(int Number, string Title, string Artist)
{
    /// <summary>MusicBrainz recording and release track IDs; null for GnuDB.</summary>
    public string? RecordingId { get; init; }
    public string? TrackId { get; init; }
}

/// <summary>
/// One candidate for the disc in the drive: a MusicBrainz release medium or a GnuDB entry. The
/// release selection window lists <see cref="Display"/> with <see cref="Details"/> below it.
/// </summary>
public sealed record AlbumInfo(MetadataSource Source, string Artist, string Album, string Year, string Genre, IReadOnlyList<TrackInfo> Tracks)
{
    private const string VariousArtistsId = "89ad4ac3-39f7-470e-963a-56509c546377";

    /// <summary>MusicBrainz IDs; null for GnuDB.</summary>
    public string? ReleaseId { get; init; }
    public string? ReleaseGroupId { get; init; }
    public string? ArtistId { get; init; }

    /// <summary>Position of the disc in its release and the release's number of discs (1/1 for a single disc).</summary>
    public int DiscNumber { get; init; } = 1;
    public int DiscCount { get; init; } = 1;

    /// <summary>Record label and release country (MusicBrainz), empty when unknown.</summary>
    public string Label { get; init; } = string.Empty;
    public string Country { get; init; } = string.Empty;

    /// <summary>Various Artists, or a track whose artist differs from the album artist.</summary>
    public bool IsCompilation => ArtistId == VariousArtistsId
        || string.Equals(Artist, "Various Artists", StringComparison.OrdinalIgnoreCase)
        || Tracks.Any(t => t.Artist.Length > 0 && !string.Equals(t.Artist, Artist, StringComparison.OrdinalIgnoreCase));

    /// <summary>"Artist – Album", the line the release list shows.</summary>
    public string Display => $"{Artist} – {Album}";

    /// <summary>A short line in the language in force, e.g. "MusicBrainz · 2001 · CD 1/2 · Label/DE" or "GnuDB · 1998 · Rock".</summary>
    public string Details => string.Join(" · ", new[]
    {
        Source == MetadataSource.MusicBrainz ? "MusicBrainz" : "GnuDB",
        Year,
        DiscCount > 1 ? Loc.F("Meta_Disc", DiscNumber, DiscCount) : string.Empty,
        Genre,
        string.Join("/", new[] { Label, Country }.Where(s => s.Length > 0)),
    }.Where(s => s.Length > 0));

    public override string ToString() => $"{Display} ({Details})";
}
