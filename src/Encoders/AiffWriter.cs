/*
 * Writes 16-bit stereo PCM at 44100 Hz as an AIFF file. The file is a fixed 54-byte big-endian
 * header followed by the samples, with each 16-bit pair byte-swapped from little-endian to
 * big-endian. Write streams into a ".part" file next to the target and renames it over the
 * destination once the stream is closed.
 */
using System.Buffers.Binary;

namespace DorbeDor.Encoders;

public static class AiffWriter
{
    /// <summary>
    /// 12 bytes of FORM header, 26 for the COMM chunk (8-byte chunk header plus 18 bytes of data),
    /// and 16 for the SSND chunk header with its offset and block-size fields.
    /// </summary>
    private const int HeaderSize = 54;

    public static void Write(string path, ReadOnlySpan<byte> pcmLittleEndian)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        // Because the data goes to a temporary name first, the destination path only receives a
        // file after every byte has been written and the stream has been disposed.
        var temporary = path + ".part";
        using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        {
            Span<byte> header = stackalloc byte[HeaderSize];
            WriteHeader(header, pcmLittleEndian.Length);
            output.Write(header);
            var buffer = new byte[64 * 1024];
            var position = 0;
            while (position < pcmLittleEndian.Length)
            {
                var count = Math.Min(buffer.Length, pcmLittleEndian.Length - position);
                var chunk = pcmLittleEndian.Slice(position, count);
                // Swaps each byte pair. The 64 KiB buffer length is even, so a sample never
                // straddles two chunks.
                for (var index = 0; index + 1 < count; index += 2)
                {
                    buffer[index] = chunk[index + 1];
                    buffer[index + 1] = chunk[index];
                }
                output.Write(buffer, 0, count);
                position += buffer.Length;
            }
        }
        File.Move(temporary, path, overwrite: true);
    }

    public static void WriteHeader(Span<byte> header, int dataLength)
    {
        // 4 bytes per frame: 2 channels times 2 bytes per sample.
        var frames = dataLength / 4;
        "FORM"u8.CopyTo(header);
        // The FORM size excludes the 8-byte "FORM" id and size field: 54 - 8 = 46, plus the sample
        // bytes.
        BinaryPrimitives.WriteInt32BigEndian(header[4..], 46 + dataLength);
        "AIFF"u8.CopyTo(header[8..]);
        "COMM"u8.CopyTo(header[12..]);
        BinaryPrimitives.WriteInt32BigEndian(header[16..], 18);
        BinaryPrimitives.WriteInt16BigEndian(header[20..], 2);
        BinaryPrimitives.WriteInt32BigEndian(header[22..], frames);
        BinaryPrimitives.WriteInt16BigEndian(header[26..], 16);
        // 44100 as IEEE 754 80-bit extended big-endian.
        ReadOnlySpan<byte> rate = [0x40, 0x0E, 0xAC, 0x44, 0, 0, 0, 0, 0, 0];
        rate.CopyTo(header[28..]);
        "SSND"u8.CopyTo(header[38..]);
        // The SSND size counts the sample bytes plus the 8 bytes of the offset and block-size
        // fields written as zero just below.
        BinaryPrimitives.WriteInt32BigEndian(header[42..], dataLength + 8);
        BinaryPrimitives.WriteInt32BigEndian(header[46..], 0);
        BinaryPrimitives.WriteInt32BigEndian(header[50..], 0);
    }
}
