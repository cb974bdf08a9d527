namespace DorbeDor.Encoders;

public enum AudioFormat
{
    Wav,
    Aiff,
    Flac,
    Alac,
    WavPack,
    Mp3,
    OggVorbis,
    Opus,
    Aac,
}

/// <summary>One file a track is encoded into.</summary>
public sealed record OutputTarget(FormatInfo Format, QualityOption Quality, string Path);

/// <summary>What became of one output: its path when it succeeded, else the error.</summary>
public sealed record OutputResult(FormatInfo Format, string Path, bool Success, string? Error);
