namespace DorbeDor.Encoders;

/// <summary>
/// Metadata for one track, consumed by TagWriter.Write. A TrackNumber or TrackCount of 0 or less is
/// written as unset.
/// </summary>
public sealed record TrackTags(
    string Artist,
    string Album,
    string Title,
    string Year,
    string Genre,
    int TrackNumber,
    int TrackCount)
{
    /// <summary>Album-level artist. Empty means the track is by <see cref="Artist"/> alone.</summary>
    public string AlbumArtist { get; init; } = "";
    /// <summary>
    /// 0, the default, is written as no disc number or count.
    /// </summary>
    public int DiscNumber { get; init; }
    public int DiscCount { get; init; }

    /// <summary>
    /// MusicBrainz IDs. Unset when unknown.
    /// </summary>
    public string MusicBrainzReleaseId { get; init; }
    /// <summary>
    /// TagWriter treats null, empty and whitespace IDs alike as absent, and keeps the file's
    /// existing value.
    /// </summary>
    public string MusicBrainzReleaseGroupId { get; init; }
    public string MusicBrainzRecordingId { get; init; }
    public string MusicBrainzReleaseTrackId { get; init; }
    public string MusicBrainzAlbumArtistId { get; init; }
    public string MusicBrainzDiscId { get; init; }

    /// <summary>Front cover as JPEG bytes, embedded as FrontCover in native tags. Null when absent.</summary>
    public byte[]? CoverJpeg { get; init; }

    /// <summary><see cref="AlbumArtist"/> when set, otherwise <see cref="Artist"/>.</summary>
    public string EffectiveAlbumArtist => string.IsNullOrWhiteSpace(AlbumArtist) ? Artist : AlbumArtist;
}
