using NAudio.Wave;

namespace DorbeDor.Playback;

/// <summary>
/// The preview player: plays an <see cref="IPcmSource"/> through NAudio's WaveOut, one
/// source at a time. <see cref="Finished"/> reports the end of the audio or a failure, with the
/// error; <see cref="Stop"/> raises nothing.
/// </summary>
public sealed class AudioPlayer
{
    private static readonly WaveFormat Format = new(44100, 16, 2);
    private WaveOut? output;
    private double volume = 1;

    /// <summary>Raised once playback ended by itself (null) or failed (the error).</summary>
    public event Action<Exception?>? Finished;

    public bool IsPlaying => output != null;

    /// <summary>Time played of the current source.</summary>
    public TimeSpan Position => output is { } o
        ? TimeSpan.FromSeconds(o.GetPosition() / (double)Format.AverageBytesPerSecond)
        : TimeSpan.Zero;

    /// <summary>Output volume, 0..1.</summary>
    public double Volume
    {
        get => volume;
        set
        {
            volume = Math.Clamp(value, 0, 1);
            if (output != null)
            {
                output.Volume = (float)volume;
            }
        }
    }

    /// <summary>Stops what plays and starts the source; the player disposes it when done.</summary>
    public void Play(IPcmSource source)
    {
        Stop();
        var wave = new WaveOut();
        wave.PlaybackStopped += (_, e) =>
        {
            wave.Dispose();
            source.Dispose();
            // Only a session that was not stopped or replaced reports its end.
            if (Interlocked.CompareExchange(ref output, null, wave) == wave)
            {
                Finished?.Invoke(e.Exception);
            }
        };
        try
        {
            wave.Init(new Provider(source));
            wave.Volume = (float)volume;
            output = wave;
            wave.Play();
        }
        catch
        {
            output = null;
            wave.Dispose();
            source.Dispose();
            throw;
        }
    }

    public void Stop() => Interlocked.Exchange(ref output, null)?.Stop();

    /// <summary>Hands the source's PCM to NAudio.</summary>
    private sealed class Provider(IPcmSource source) : IWaveProvider
    {
        private byte[] buffer = [];

        public WaveFormat WaveFormat => Format;

        public int Read(Span<byte> target)
        {
            if (buffer.Length < target.Length)
            {
                buffer = new byte[target.Length];
            }

            // NAudio pads a short read with silence, so fill the target unless the source ends.
            var total = 0;
            while (total < target.Length)
            {
                var read = source.Read(buffer, total, target.Length - total);
                if (read == 0)
                {
                    break;
                }

                total += read;
            }

            buffer.AsSpan(0, total).CopyTo(target);
            return total;
        }
    }
}
