using DorbeDor.Localization;
using DorbeDor.Ripping;

namespace DorbeDor.Encoders;

/// <summary>
/// Encodes a ripped track into its outputs: WAV and AIFF are written directly, every other format
/// through ffmpeg; each output then gets its tags.
/// </summary>
public sealed class EncoderService
{
    private readonly FfmpegEncoder? _ffmpeg;

    /// <summary>Without ffmpeg, only WAV and AIFF outputs can succeed.</summary>
    public EncoderService(FfmpegEncoder? ffmpeg)
    {
        _ffmpeg = ffmpeg;
    }

    /// <summary>
    /// Encodes 16-bit stereo 44.1 kHz PCM into every output in turn. A failed output becomes a
    /// result with its error and the others still run; only cancellation throws.
    /// </summary>
    public IReadOnlyList<OutputResult> EncodeTrack(ReadOnlyMemory<byte> pcm, IReadOnlyList<OutputTarget> outputs,
        TrackTags tags, CancellationToken token)
    {
        var results = new List<OutputResult>();
        foreach (var output in outputs)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                switch (output.Format.Format)
                {
                    case AudioFormat.Wav:
                        WavWriter.Write(output.Path, pcm.Span);
                        break;
                    case AudioFormat.Aiff:
                        AiffWriter.Write(output.Path, pcm.Span);
                        break;
                    default:
                        if (_ffmpeg == null)
                        {
                            throw new InvalidOperationException(Loc.T("Ff_Missing"));
                        }
                        _ffmpeg.EncodePcm(pcm, output.Format, output.Quality, output.Path, token);
                        break;
                }
                TagWriter.Write(output.Path, output.Format.Format, tags);
                results.Add(new OutputResult(output.Format, output.Path, true, null));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                results.Add(new OutputResult(output.Format, output.Path, false, ex.Message));
            }
        }
        return results;
    }
}
