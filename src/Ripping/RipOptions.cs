namespace DorbeDor.Ripping;

public sealed class RipOptions
{
    /// <summary>Offset correction in samples (+ at the start, read further into the disc).</summary>
    public int OffsetSamples { get; init; }

    /// <summary>Maximum retries for suspicious sectors.</summary>
    public int MaxRetries { get; init; } = 20;

    /// <summary>Read speed in × CD speed; 0 = maximum.</summary>
    public int ReadSpeed { get; init; }

    /// <summary>Use the drive's C2 error pointers to identify bad samples.</summary>
    public bool UseC2 { get; init; } = true;

    /// <summary>Sectors read to flush the drive cache.</summary>
    public int CacheFlushSectors { get; init; } = 1800; // ~24 seconds of audio

    /// <summary>Verify tracks and whole disc against the CUETools database.</summary>
    public bool CtdbCheck { get; init; } = true;

    /// <summary>
    /// CTDB shortcut: when a track CRC is already known from the CTDB (verified by other users),
    /// the second pass is skipped and the track is considered good.
    /// </summary>
    public bool CtdbSkipSecondPass { get; init; } = true;

    /// <summary>Secure mode (two read passes) or fast single pass.</summary>
    public bool SecureMode { get; init; } = true;
}
