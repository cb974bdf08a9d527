// Stand-in for src/Cd/ScsiDevice.cs (the optical drive behind Windows SCSI pass-through): the same
// members, with the commands answered by the VirtualDrive registered for the letter.
using System.ComponentModel;

namespace DorbeDor.Cd;

public sealed class ScsiDevice : IDisposable
{
    private readonly VirtualDrive _drive;

    private ScsiDevice(VirtualDrive drive)
    {
        _drive = drive;
    }

    /// <summary>Opens a virtual drive; an unknown letter fails like CreateFile (file not found).</summary>
    public static ScsiDevice Open(char letter) =>
        new(VirtualDrive.Find(letter) ?? throw new Win32Exception(2));

    public static IReadOnlyList<char> OpticalDriveLetters() => VirtualDrive.Letters();

    public void Execute(byte[] cdb, Span<byte> buffer, ScsiDirection direction, int timeoutSeconds) =>
        _drive.Execute(cdb, buffer);

    public void Dispose()
    {
    }
}
