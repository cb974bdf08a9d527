using System.Globalization;
using DorbeDor.Localization;

namespace DorbeDor.Encoders;

/// <summary>
/// An audio file for the converter: its tags and stream properties as TagLib reads them. Empty
/// strings and zeros stand for what the file doesn't say.
/// </summary>
public sealed class SourceFileInfo
{
    /// <summary>The extensions the converter takes, case-insensitive and with the dot.</summary>
    public static IReadOnlySet<string> Extensions { get; } = new HashSet<string>(
        [".wav", ".aif", ".aiff", ".flac", ".m4a", ".mp3", ".ogg", ".oga", ".opus", ".wv", ".aac", ".wma", ".ape"],
        StringComparer.OrdinalIgnoreCase);

    private SourceFileInfo(string path)
    {
        Path = path;
    }

    public string Path { get; }
    public string Title { get; private init; } = string.Empty;
    public string Artist { get; private init; } = string.Empty;
    public string Album { get; private init; } = string.Empty;
    public string AlbumArtist { get; private init; } = string.Empty;
    /// <summary>The year as text, empty when unknown.</summary>
    public string Year { get; private init; } = string.Empty;
    public string Genre { get; private init; } = string.Empty;
    public int TrackNumber { get; private init; }
    public int TrackCount { get; private init; }
    public int DiscNumber { get; private init; }
    public int DiscCount { get; private init; }
    public string MusicBrainzReleaseId { get; private init; } = string.Empty;
    public string MusicBrainzRecordingId { get; private init; } = string.Empty;
    public TimeSpan Duration { get; private init; }
    /// <summary>0 for lossy formats, which have no fixed sample size.</summary>
    public int BitsPerSample { get; private init; }
    /// <summary>The first embedded picture, null when there is none.</summary>
    public byte[]? Cover { get; private init; }
    /// <summary>Short stream summary, e.g. "FLAC · 44.1 kHz · 16 bit · stereo".</summary>
    public string Description { get; private init; } = string.Empty;

    /// <summary>
    /// Reads the file's tags and properties. A file TagLib can't read still gives an item, with
    /// no tags and zero duration.
    /// </summary>
    public static SourceFileInfo Read(string path)
    {
        var type = System.IO.Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        try
        {
            using var file = TagLib.File.Create(path);
            var tag = file.Tag;
            var properties = file.Properties;
            var details = new List<string> { type };
            if (properties.AudioSampleRate > 0)
            {
                details.Add((properties.AudioSampleRate / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " kHz");
            }
            details.Add(properties.BitsPerSample > 0 ? $"{properties.BitsPerSample} bit"
                : properties.AudioBitrate > 0 ? $"{properties.AudioBitrate} kbit/s" : string.Empty);
            details.Add(properties.AudioChannels switch
            {
                0 => string.Empty,
                1 => Loc.T("Src_Mono"),
                2 => Loc.T("Src_Stereo"),
                var n => Loc.F("Src_Channels", n),
            });
            return new SourceFileInfo(path)
            {
                Title = tag.Title ?? string.Empty,
                Artist = tag.JoinedPerformers ?? string.Empty,
                Album = tag.Album ?? string.Empty,
                AlbumArtist = tag.JoinedAlbumArtists ?? string.Empty,
                Year = tag.Year > 0 ? tag.Year.ToString(CultureInfo.InvariantCulture) : string.Empty,
                Genre = tag.FirstGenre ?? string.Empty,
                TrackNumber = (int)tag.Track,
                TrackCount = (int)tag.TrackCount,
                DiscNumber = (int)tag.Disc,
                DiscCount = (int)tag.DiscCount,
                MusicBrainzReleaseId = tag.MusicBrainzReleaseId ?? string.Empty,
                MusicBrainzRecordingId = tag.MusicBrainzTrackId ?? string.Empty,
                Duration = properties.Duration,
                BitsPerSample = properties.BitsPerSample,
                Cover = tag.Pictures.FirstOrDefault()?.Data.Data,
                Description = string.Join(" · ", details.Where(d => d.Length > 0)),
            };
        }
        catch (Exception)
        {
            // Unsupported, corrupt or unreadable: the file is still listed, ffmpeg may read it.
            return new SourceFileInfo(path) { Description = type };
        }
    }
}
