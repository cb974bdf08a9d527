namespace DorbeDor.Encoders;

/// <summary>The values a file name scheme's placeholders take for one track (see <see cref="FileNameBuilder"/>).</summary>
public sealed record TrackNameInfo(
    string Artist,
    string Album,
    string Year,
    string Genre,
    int Number,
    string Title,
    string DiscId,
    string Format);
