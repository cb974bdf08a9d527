namespace DorbeDor.Ripping;

/// <summary>Per-track update reported by <see cref="RipJob.Run"/>.</summary>
/// <param name="TrackNumber">1-based track number.</param>
/// <param name="Index">Zero-based index in the job track list.</param>
/// <param name="Count">Total tracks in the job.</param>
/// <param name="Progress">Per-track progress, or null between progress events.</param>
/// <param name="Result">Set once the track has finished (ripped, failed, or skipped).</param>
/// <param name="TotalFraction">Approximate overall disc progress, 0..1.</param>
/// <param name="Encoding">True while the WAV is being written after a successful rip.</param>
public sealed record RipUpdate(
    int TrackNumber,
    int Index,
    int Count,
    TrackProgress? Progress,
    TrackRipResult? Result,
    double TotalFraction,
    bool Encoding = false);

/// <summary>Result of a whole disc rip.</summary>
public sealed record RipJobResult(
    IReadOnlyList<TrackRipResult> Tracks,
    bool Cancelled,
    IReadOnlyList<string> LogPaths,
    string? Error)
{
    /// <summary>
    /// Null unless assigned in an initializer.
    /// </summary>
    public string? CtdbSummary { get; init; }
    /// <summary>
    /// Stays TimeSpan.Zero unless the producer assigns it in an initializer.
    /// </summary>
    public TimeSpan Elapsed { get; init; }
}

/// <summary>Log and cover inputs for <see cref="RipJob.Run"/>.</summary>
public sealed record RipLogInfo(string Artist, string Album, string? DiscId, IReadOnlyList<string> LogPaths, string Formats)
{
    /// <summary>
    /// Null when no cover image bytes are supplied. It is set through an initializer because it is
    /// not a positional parameter.
    /// </summary>
    public byte[]? CoverJpeg { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so the log builder can enumerate it without a
    /// null check when no cover files exist.
    /// </summary>
    public IReadOnlyList<string> CoverPaths { get; init; } = [];
}
