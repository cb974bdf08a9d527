using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using DorbeDor.Interop;

namespace DorbeDor.Cd;

/// <summary>
/// An optical drive opened by its letter, taking SCSI commands through the Windows pass-through
/// interface (IOCTL_SCSI_PASS_THROUGH_DIRECT). A command the drive rejects throws a
/// <see cref="ScsiException"/> with its sense data; a failing system call a Win32Exception.
/// </summary>
public sealed class ScsiDevice : IDisposable
{
    private const byte CheckCondition = 0x02;

    private readonly SafeFileHandle _handle;

    private ScsiDevice(SafeFileHandle handle)
    {
        _handle = handle;
    }

    public static ScsiDevice Open(char letter)
    {
        var handle = NativeMethods.CreateFile($@"\\.\{char.ToUpperInvariant(letter)}:",
            NativeMethods.GenericRead | NativeMethods.GenericWrite,
            NativeMethods.FileShareRead | NativeMethods.FileShareWrite,
            IntPtr.Zero, NativeMethods.OpenExisting, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error);
        }
        return new ScsiDevice(handle);
    }

    /// <summary>The letters of the computer's optical drives, A to Z.</summary>
    public static IReadOnlyList<char> OpticalDriveLetters()
    {
        var mask = NativeMethods.GetLogicalDrives();
        return Enumerable.Range(0, 26)
            .Where(i => (mask & (1u << i)) != 0)
            .Select(i => (char)('A' + i))
            .Where(letter => NativeMethods.GetDriveType($@"{letter}:\") == NativeMethods.DriveCdRom)
            .ToList();
    }

    /// <summary>Sends one command; <paramref name="buffer"/> receives (In) or supplies (Out) its data.</summary>
    public unsafe void Execute(byte[] cdb, Span<byte> buffer, ScsiDirection direction, int timeoutSeconds)
    {
        fixed (byte* data = buffer)
        {
            var request = new NativeMethods.ScsiPassThroughDirectWithSense();
            request.Spt.Length = (ushort)sizeof(NativeMethods.ScsiPassThroughDirect);
            request.Spt.CdbLength = (byte)cdb.Length;
            request.Spt.SenseInfoLength = 32;
            request.Spt.DataIn = direction switch
            {
                ScsiDirection.In => NativeMethods.ScsiIoctlDataIn,
                ScsiDirection.Out => NativeMethods.ScsiIoctlDataOut,
                _ => NativeMethods.ScsiIoctlDataUnspecified,
            };
            request.Spt.DataTransferLength = (uint)buffer.Length;
            request.Spt.TimeOutValue = (uint)timeoutSeconds;
            request.Spt.DataBuffer = (IntPtr)data;
            request.Spt.SenseInfoOffset = (uint)(request.Sense - (byte*)&request);
            cdb.CopyTo(new Span<byte>(request.Spt.Cdb, 16));
            var size = sizeof(NativeMethods.ScsiPassThroughDirectWithSense);
            if (!NativeMethods.DeviceIoControl(_handle, NativeMethods.IoctlScsiPassThroughDirect,
                    (IntPtr)(&request), size, (IntPtr)(&request), size, out _, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            if (request.Spt.ScsiStatus == CheckCondition)
            {
                var sense = request.Sense;
                // Descriptor format (72h/73h) keeps key, ASC and ASCQ in bytes 1–3, fixed format in 2, 12, 13.
                throw (sense[0] & 0x7F) >= 0x72
                    ? new ScsiException((byte)(sense[1] & 0x0F), sense[2], sense[3])
                    : new ScsiException((byte)(sense[2] & 0x0F), sense[12], sense[13]);
            }
        }
    }

    public void Dispose() => _handle.Dispose();
}
