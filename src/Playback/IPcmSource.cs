namespace DorbeDor.Playback;

/// <summary>
/// Audio for the preview player: 16-bit signed little-endian stereo PCM at 44.1 kHz,
/// interleaved left/right, read from the start to the end. Disposing stops the source (closes
/// the drive or ends the decoder).
/// </summary>
public interface IPcmSource : IDisposable
{
    /// <summary>
    /// Copies up to <paramref name="count"/> bytes into <paramref name="buffer"/> at
    /// <paramref name="offset"/> and returns how many; it may block until data is there and
    /// returns 0 only at the end. A failure throws.
    /// </summary>
    int Read(byte[] buffer, int offset, int count);
}
