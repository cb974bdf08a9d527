/*
 * Holds a fixed catalog of output formats. Each entry has its extension, output folder name,
 * ffmpeg encoder and muxer, and an ordered list of quality presets. WAV and AIFF carry no encoder
 * or muxer. The catalog is built once into All. Get finds an entry by enum value, and GetQuality
 * resolves a preset key with fallbacks.
 */
namespace DorbeDor.Encoders;

/// <summary>
/// A quality preset. Key identifies it within its format. Arguments holds flag/value pairs such as
/// "-q:a", "0", and is empty for the uncompressed and lossless presets. Label first translates
/// LabelText if it is a known key. Otherwise a "Q_Level" prefix followed by a number is formatted
/// through "Q_Level", so "Q_Level3" becomes F("Q_Level", 3). Anything else, such as "CBR 320
/// kbit/s", is shown literally.
/// </summary>
public sealed record QualityOption(string Key, string LabelText, IReadOnlyList<string> Arguments)
{
    /// <summary>Live-translated on every read, so rebuilding the view's list re-reads it.</summary>
    public string Label => !Localization.Loc.Has(LabelText)
        ? (LabelText.StartsWith("Q_Level", StringComparison.Ordinal) && int.TryParse(LabelText.AsSpan(7), out var level)
            ? Localization.Loc.F("Q_Level", level)
            : LabelText)
        : Localization.Loc.T(LabelText);

    /// <summary>
    /// Returning Label lets list controls that display the object show its translated text.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class FormatInfo
{
    /// <summary>
    /// Private, so CreateAll is the only place instances are made.
    /// </summary>
    private FormatInfo(AudioFormat format, string name, string extension, string? ffmpegEncoder, string? muxer,
        string folderName, IReadOnlyList<QualityOption> qualities, string defaultQuality)
    {
        Format = format;
        Name = name;
        Extension = extension;
        FfmpegEncoder = ffmpegEncoder;
        Muxer = muxer;
        FolderName = folderName;
        Qualities = qualities;
        DefaultQuality = defaultQuality;
    }

    public AudioFormat Format { get; }
    public string Name { get; }
    public string Extension { get; }
    public string? FfmpegEncoder { get; }
    public string? Muxer { get; }
    public string FolderName { get; }
    public IReadOnlyList<QualityOption> Qualities { get; }
    public string DefaultQuality { get; }
    /// <summary>
    /// False for WAV and AIFF, whose encoder is null.
    /// </summary>
    public bool UsesFfmpeg => FfmpegEncoder is not null;

    /// <summary>Translation key of the format's one-line description, e.g. "Fmt_Flac".</summary>
    public string DescriptionKey => "Fmt_" + Format;

    /// <summary>
    /// Falls back in order: exact key, then the format's DefaultQuality, then the first preset. For
    /// example, GetQuality("v9") on MP3 finds no "v9" and returns "v0". Every catalog entry has at
    /// least one preset, so Qualities[0] has an element.
    /// </summary>
    public QualityOption GetQuality(string key) =>
        Qualities.FirstOrDefault(q => q.Key == key) ?? Qualities.FirstOrDefault(q => q.Key == DefaultQuality) ?? Qualities[0];

    /// <summary>
    /// First throws if the enum value has no entry in All.
    /// </summary>
    public static FormatInfo Get(AudioFormat format) => All.First(f => f.Format == format);

    internal static QualityOption Preset(string key, string label, params string[] args) => new(key, label, args);

    /// <summary>
    /// FLAC presets are generated for levels 0 to 8 with keys "0" to "8". Levels 0, 5 and 8 get
    /// named labels, and the rest get "Q_Level1" and so on, which Label expands. Each
    /// DefaultQuality here matches one of its format's preset keys. Both ALAC and AAC use ".m4a"
    /// and the "ipod" muxer.
    /// </summary>
    private static List<FormatInfo> CreateAll() =>
    [
        new FormatInfo(AudioFormat.Wav, "WAV", ".wav", null, null, "WAV",
            [Preset("pcm", "Q_Uncompressed")], "pcm"),
        new FormatInfo(AudioFormat.Aiff, "AIFF", ".aiff", null, null, "AIFF",
            [Preset("pcm", "Q_Uncompressed")], "pcm"),
        new FormatInfo(AudioFormat.Flac, "FLAC", ".flac", "flac", "flac", "FLAC",
            Enumerable.Range(0, 9).Select(level => Preset($"{level}",
                level switch { 0 => "Q_LevelFastest", 5 => "Q_LevelDefault", 8 => "Q_LevelSmallest", _ => $"Q_Level{level}" },
                "-compression_level", $"{level}")).ToList(), "5"),
        new FormatInfo(AudioFormat.Alac, "ALAC (M4A)", ".m4a", "alac", "ipod", "ALAC",
            [Preset("lossless", "Q_Lossless")], "lossless"),
        new FormatInfo(AudioFormat.WavPack, "WavPack", ".wv", "wavpack", "wv", "WavPack",
            [Preset("1", "Q_Normal", "-compression_level", "1"), Preset("3", "Q_High", "-compression_level", "3"), Preset("6", "Q_VeryHigh", "-compression_level", "6"), Preset("8", "Q_Max", "-compression_level", "8")], "1"),
        new FormatInfo(AudioFormat.Mp3, "MP3", ".mp3", "libmp3lame", "mp3", "MP3",
            [Preset("v0", "VBR V0 (~245 kbit/s)", "-q:a", "0"), Preset("v2", "VBR V2 (~190 kbit/s)", "-q:a", "2"), Preset("v4", "VBR V4 (~165 kbit/s)", "-q:a", "4"), Preset("cbr320", "CBR 320 kbit/s", "-b:a", "320k"), Preset("cbr256", "CBR 256 kbit/s", "-b:a", "256k"), Preset("cbr192", "CBR 192 kbit/s", "-b:a", "192k"), Preset("cbr128", "CBR 128 kbit/s", "-b:a", "128k")], "v0"),
        new FormatInfo(AudioFormat.OggVorbis, "Ogg Vorbis", ".ogg", "libvorbis", "ogg", "Ogg Vorbis",
            [Preset("q4", "q4 (~128 kbit/s)", "-q:a", "4"), Preset("q5", "q5 (~160 kbit/s)", "-q:a", "5"), Preset("q6", "q6 (~192 kbit/s)", "-q:a", "6"), Preset("q8", "q8 (~256 kbit/s)", "-q:a", "8"), Preset("q10", "q10 (~500 kbit/s)", "-q:a", "10")], "q6"),
        new FormatInfo(AudioFormat.Opus, "Opus", ".opus", "libopus", "opus", "Opus",
            [Preset("96", "96 kbit/s", "-b:a", "96k", "-vbr", "on"), Preset("128", "128 kbit/s", "-b:a", "128k", "-vbr", "on"), Preset("160", "160 kbit/s", "-b:a", "160k", "-vbr", "on"), Preset("192", "192 kbit/s", "-b:a", "192k", "-vbr", "on"), Preset("256", "256 kbit/s", "-b:a", "256k", "-vbr", "on")], "160"),
        new FormatInfo(AudioFormat.Aac, "AAC (M4A)", ".m4a", "aac", "ipod", "AAC",
            [Preset("128", "128 kbit/s", "-b:a", "128k"), Preset("192", "192 kbit/s", "-b:a", "192k"), Preset("256", "256 kbit/s", "-b:a", "256k"), Preset("320", "320 kbit/s", "-b:a", "320k")], "256")
    ];

    /// <summary>
    /// Built once when the type is initialized, so Get and All always return the same instances.
    /// </summary>
    public static IReadOnlyList<FormatInfo> All { get; } = CreateAll();
}
