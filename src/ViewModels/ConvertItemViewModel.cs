/*
 * Wraps one source file for the conversion list. Tag values are copied into editable properties,
 * while path, duration and description are read straight from the source. Progress, state, playing
 * flag and status are updated during work and raise change notifications for the list. ToTags
 * combines the edited text fields with track, disc and MusicBrainz data taken unchanged from the
 * source.
 */
namespace DorbeDor.ViewModels;

using DorbeDor.Encoders;

// Eine Datei in der Konvertierungsliste. Metadaten vorbelegt aus dem Quell-Tag,
// vom Nutzer editierbar (fehlt der Titel, wird er aus dem Dateinamen vorbelegt).
public sealed partial class ConvertItemViewModel : ObservableObject
{
    private string _title;
    private string _artist;
    private string _album;
    private string _year;
    private string _genre;
    private double _progress;
    private TrackState _state;
    private bool _isPlaying;
    private string _status = string.Empty;

    public ConvertItemViewModel(SourceFileInfo source, string? baseFolder)
    {
        Source = source;
        BaseFolder = baseFolder;
        // A null, empty or whitespace tag title falls back to the file name without extension,
        // e.g. C:\Music\01 Song.flac becomes "01 Song".
        _title = string.IsNullOrWhiteSpace(source.Title)
            ? System.IO.Path.GetFileNameWithoutExtension(source.Path)
            : source.Title;
        _artist = source.Artist;
        _album = source.Album;
        _year = source.Year;
        _genre = source.Genre;
        _albumArtist = source.AlbumArtist;
        _trackNumber = source.TrackNumber;
    }

    public SourceFileInfo Source { get; }
    public string? BaseFolder { get; }

    public string FilePath => Source.Path;
    public string FileName => System.IO.Path.GetFileName(Source.Path);
    public string Folder => System.IO.Path.GetDirectoryName(Source.Path) ?? string.Empty;
    public string Info => Source.Description;
    /// <summary>
    /// Minutes are not split into hours: 187 seconds gives "3:07" and 3900 seconds gives "65:00",
    /// while zero or negative durations show nothing.
    /// </summary>
    public string Duration => Source.Duration > TimeSpan.Zero
        ? $"{(int)Source.Duration.TotalMinutes}:{Source.Duration.Seconds:00}" : string.Empty;

    public string Title { get => _title; set => SetProperty(ref _title, value); }
    public string Artist { get => _artist; set => SetProperty(ref _artist, value); }
    public string Album { get => _album; set => SetProperty(ref _album, value); }
    public string Year { get => _year; set => SetProperty(ref _year, value); }
    public string Genre { get => _genre; set => SetProperty(ref _genre, value); }

    public string Status { get => _status; set => SetProperty(ref _status, value); }

    public double Progress { get => _progress; set => SetProperty(ref _progress, value); }

    public TrackState State { get => _state; set => SetProperty(ref _state, value); }

    public bool IsPlaying { get => _isPlaying; set => SetProperty(ref _isPlaying, value); }

    /// <summary>
    /// Only the five editable text fields reflect user changes; the cover is passed in by the
    /// caller and is not stored here.
    /// </summary>
    public TrackTags ToTags(byte[]? cover) =>
        new(Artist, Album, Title, Year, Genre, Source.TrackNumber, Source.TrackCount)
        {
            AlbumArtist = Source.AlbumArtist,
            DiscNumber = Source.DiscNumber,
            DiscCount = Source.DiscCount,
            MusicBrainzReleaseId = Source.MusicBrainzReleaseId,
            MusicBrainzRecordingId = Source.MusicBrainzRecordingId,
            CoverJpeg = cover
        };
}
