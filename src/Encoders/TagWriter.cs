/*
 * Writes TrackTags into an audio file through TagLib. Write picks the format's native tag type,
 * creating it when absent, and Apply copies the fields into the combined tag and, when it is a
 * separate object, into the native tag too. After saving, WAV and AIFF files get their container
 * size rewritten. The static constructor sets the ID3v2 version and encoding before the first
 * write.
 */
using System.Buffers.Binary;
using TagLib;
using Id3v2Tag = TagLib.Id3v2.Tag;

namespace DorbeDor.Encoders;

/// <summary>
/// Writes track metadata in the format's native tag type. Uses TagLib exclusively for tag I/O.
/// </summary>
public static class TagWriter
{
    static TagWriter()
    {
        // Always write ID3v2.4 with UTF-8 text.
        Id3v2Tag.DefaultVersion = 4;
        Id3v2Tag.ForceDefaultVersion = true;
        Id3v2Tag.DefaultEncoding = StringType.UTF8;
    }

    public static void Write(string path, AudioFormat format, TrackTags tags)
    {
        using var file = TagLib.File.Create(path);
        var primary = format switch
        {
            AudioFormat.Wav or AudioFormat.Aiff or AudioFormat.Mp3 => file.GetTag(TagTypes.Id3v2, true),
            AudioFormat.Flac or AudioFormat.OggVorbis or AudioFormat.Opus => file.GetTag(TagTypes.Xiph, true),
            AudioFormat.Alac or AudioFormat.Aac => file.GetTag(TagTypes.Apple, true),
            AudioFormat.WavPack => file.GetTag(TagTypes.Ape, true),
            _ => file.Tag,
        };
        // GetTag can yield null when the file type has no such tag; the combined tag then serves
        // alone.
        var tag = primary ?? file.Tag;

        if (format == AudioFormat.Mp3)
        {
            // Prevent double-tagging.
            file.RemoveTags(TagTypes.Id3v1 | TagTypes.Ape);
        }

        Apply(file.Tag, tags);
        // Skips a second Apply when the native tag is the combined tag itself, as in the default
        // case.
        if (!ReferenceEquals(tag, file.Tag))
        {
            Apply(tag, tags);
        }

        file.Save();
        if (format is AudioFormat.Wav or AudioFormat.Aiff)
        {
            // TagLib appends the ID3 chunk without growing the RIFF/FORM size, which counts all after the first 8 bytes.
            using var stream = System.IO.File.OpenWrite(path);
            Span<byte> size = stackalloc byte[4];
            // For example, a 1,000,000-byte file gets 999,992 written at byte 4, little-endian for
            // RIFF and big-endian for AIFF's FORM.
            if (format == AudioFormat.Wav) BinaryPrimitives.WriteUInt32LittleEndian(size, (uint)(stream.Length - 8));
            else BinaryPrimitives.WriteUInt32BigEndian(size, (uint)(stream.Length - 8));
            stream.Position = 4;
            stream.Write(size);
        }
    }

    private static void Apply(Tag tag, TrackTags tags)
    {
        tag.Title = NullIfEmpty(tags.Title);
        tag.Performers = NonEmpty(tags.Artist);
        tag.AlbumArtists = NonEmpty(tags.EffectiveAlbumArtist);
        tag.Album = NullIfEmpty(tags.Album);
        tag.Genres = NonEmpty(tags.Genre);
        // A year of " 1999 " gives 1999; anything unparsable, 0, or 10000 and above gives 0.
        tag.Year = uint.TryParse(tags.Year.Trim(), out var y) && y > 0 && y < 10000 ? y : 0;
        // Clamping before the cast stops a negative count such as -1 from wrapping to 4294967295.
        tag.Track = (uint)Math.Max(0, tags.TrackNumber);
        tag.TrackCount = (uint)Math.Max(0, tags.TrackCount);
        tag.Disc = (uint)Math.Max(0, tags.DiscNumber);
        tag.DiscCount = (uint)Math.Max(0, tags.DiscCount);

        // MusicBrainz IDs are only written when present.
        var releaseId = NullIfEmpty(tags.MusicBrainzReleaseId);
        // An absent ID leaves whatever value the file already holds.
        if (releaseId != null) tag.MusicBrainzReleaseId = releaseId;
        var releaseGroupId = NullIfEmpty(tags.MusicBrainzReleaseGroupId);
        if (releaseGroupId != null) tag.MusicBrainzReleaseGroupId = releaseGroupId;
        var recordingId = NullIfEmpty(tags.MusicBrainzRecordingId);
        if (recordingId != null) tag.MusicBrainzTrackId = recordingId;
        var albumArtistId = NullIfEmpty(tags.MusicBrainzAlbumArtistId);
        if (albumArtistId != null) tag.MusicBrainzReleaseArtistId = albumArtistId;
        var discId = NullIfEmpty(tags.MusicBrainzDiscId);
        if (discId != null) tag.MusicBrainzDiscId = discId;

        // Without a cover, the file's existing pictures stay as they are.
        if (tags.CoverJpeg is { Length: > 0 })
        {
            tag.Pictures = [new Picture(new ByteVector(tags.CoverJpeg))
            {
                Type = PictureType.FrontCover,
                MimeType = "image/jpeg",
                Description = "Cover",
            }];
        }
    }

    /// <summary>
    /// Whitespace-only input counts as empty; otherwise the value is trimmed, and NonEmpty wraps it
    /// as a one-element array.
    /// </summary>
    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    private static string[] NonEmpty(string value) => string.IsNullOrWhiteSpace(value) ? [] : [value.Trim()];
}
