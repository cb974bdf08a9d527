using DorbeDor.Encoders;

namespace DorbeDor.ViewModels;

/// <summary>
/// Row in the audio converter's track table. The table fields are read from the
/// file itself; changed values are written back to these tags.
/// </summary>
public sealed partial class ConvertItemViewModel : ObservableObject
{
    private bool isSelected = true;

    private bool isPlaying;

    public ConvertItemViewModel(SourceFileInfo source, string? baseFolder)
    {
        Source = source;
        BaseFolder = baseFolder;
        FilePath = source.FilePath;
        FileName = source.FileName;
        Artist = source.Artist;
        Album = source.Album;
        AlbumArtist = source.AlbumArtist;
        Year = source.Year;
        Genre = source.Genre;
        Title = source.Title;
        TrackNumber = source.TrackNumber;
        Duration = source.Duration.ToString(@"m\:ss");
    }

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    public bool IsPlaying
    {
        get => isPlaying;
        set => SetProperty(ref isPlaying, value);
    }

    /// <summary>Folder the file was found in, preserved in the output structure.</summary>
    public string? BaseFolder { get; }

    private SourceFileInfo source = null!;

    public SourceFileInfo Source
    {
        get => source;
        set => SetProperty(ref source, value);
    }

    /// <summary>Track state while converting, shared with the CD list's drawing.</summary>
    private TrackState state;

    public TrackState State
    {
        get => state;
        set => SetProperty(ref state, value);
    }

    private double progress;

    public double Progress
    {
        get => progress;
        set => SetProperty(ref progress, value);
    }

    private string status = string.Empty;

    public string Status
    {
        get => status;
        set => SetProperty(ref status, value);
    }

    public string FilePath { get; }

    public string FileName { get; }

    private string artist = string.Empty;

    public string Artist
    {
        get => artist;
        set => SetProperty(ref artist, value);
    }

    private string album = string.Empty;

    public string Album
    {
        get => album;
        set => SetProperty(ref album, value);
    }

    private string albumArtist = string.Empty;

    public string AlbumArtist
    {
        get => albumArtist;
        set => SetProperty(ref albumArtist, value);
    }

    private string year = string.Empty;

    public string Year
    {
        get => year;
        set => SetProperty(ref year, value);
    }

    private string genre = string.Empty;

    public string Genre
    {
        get => genre;
        set => SetProperty(ref genre, value);
    }

    private string title = string.Empty;

    public string Title
    {
        get => title;
        set => SetProperty(ref title, value);
    }

    private int trackNumber;

    public int TrackNumber
    {
        get => trackNumber;
        set => SetProperty(ref trackNumber, value);
    }

    public string Duration { get; }
}
