namespace DorbeDor.Ripping;

public enum ReadStatus
{
    Clean,
    C2Error,
    ReadError,
}

/// <summary>Reads audio sectors for the secure ripper (see <see cref="Cd.AudioReader"/>).</summary>
public interface ISectorReader
{
    /// <summary>
    /// Reads <paramref name="count"/> sectors from <paramref name="lba"/> into
    /// <paramref name="target"/>; sectors outside minLba..maxLba are zeros.
    /// </summary>
    ReadStatus Read(int lba, int count, Span<byte> target, int minLba, int maxLba);

    void FlushCache(int startLba, int sectors, int minLba, int maxLba, CancellationToken cancellationToken);
}

public enum CtdbStatus
{
    NotChecked,
    Match,
    Mismatch,
    NotInDatabase,
    Error,
}

/// <summary>One track to rip with the files it goes into and their tags.</summary>
public sealed record RipTarget(Cd.TocTrack Track, IReadOnlyList<Encoders.OutputTarget> Outputs, Encoders.TrackTags Tags);
