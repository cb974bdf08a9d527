using DorbeDor.Localization;

namespace DorbeDor.Cd;

/// <summary>Which way a SCSI command's data goes.</summary>
public enum ScsiDirection
{
    None,
    In,
    Out,
}

/// <summary>
/// A command ended with CHECK CONDITION: the drive's sense key with its additional sense code and
/// qualifier (e.g. 2/3A/00 = not ready, no medium; 3/11/00 = unrecovered read error).
/// </summary>
public sealed class ScsiException(byte senseKey, byte asc, byte ascq)
    : Exception(Loc.F("Err_Scsi", senseKey, asc, ascq))
{
    public const byte NotReady = 2;

    public byte SenseKey { get; } = senseKey;

    public byte Asc { get; } = asc;

    public byte Ascq { get; } = ascq;
}
