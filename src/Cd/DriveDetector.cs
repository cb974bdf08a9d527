using System.ComponentModel;
using System.Text;

namespace DorbeDor.Cd;

/// <summary>Finds the optical drives and asks each for its name (INQUIRY) and top read speed.</summary>
public static class DriveDetector
{
    public static IReadOnlyList<CdDrive> Detect()
    {
        var drives = new List<CdDrive>();
        foreach (var letter in ScsiDevice.OpticalDriveLetters())
        {
            string model = string.Empty, revision = string.Empty;
            var speed = 0;
            try
            {
                using var device = ScsiDevice.Open(letter);
                // INQUIRY: vendor in bytes 8–15, product in 16–31, revision in 32–35, space padded.
                var inquiry = new byte[96];
                device.Execute([0x12, 0, 0, 0, (byte)inquiry.Length, 0], inquiry, ScsiDirection.In, timeoutSeconds: 10);
                model = $"{Text(inquiry, 8, 8)} {Text(inquiry, 16, 16)}".Trim();
                revision = Text(inquiry, 32, 4);
                speed = (int)Math.Round(MaxReadSpeed(device) / (double)AudioReader.KilobytesPerSpeedUnit);
            }
            catch (Exception ex) when (ex is ScsiException or Win32Exception)
            {
                // The drive is listed all the same; the name or speed it didn't give stays empty.
            }
            drives.Add(new CdDrive(letter, model, revision, speed));
        }
        return drives;
    }

    private static string Text(byte[] data, int start, int length) =>
        Encoding.ASCII.GetString(data, start, length).Trim('\0', ' ');

    /// <summary>The maximum read speed in KB/s from the capabilities page 2Ah (bytes 8–9), 0 if missing.</summary>
    private static int MaxReadSpeed(ScsiDevice device)
    {
        var data = new byte[256];
        device.Execute([0x5A, 0x08, 0x2A, 0, 0, 0, 0, 0x01, 0, 0], data, ScsiDirection.In, timeoutSeconds: 10);
        var offset = 8 + ((data[6] << 8) | data[7]);
        return offset + 10 > data.Length || (data[offset] & 0x3F) != 0x2A ? 0 : (data[offset + 8] << 8) | data[offset + 9];
    }
}
