namespace DorbeDor.ViewModels;

/// <summary>
/// Row in the audio converter's track table. The table fields are read from the
/// file itself; changed values are written back to these tags.
/// </summary>
public sealed partial class ConvertItemViewModel : ObservableObject
{
    private bool _isSelected = true;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    private string _albumArtist = string.Empty;

    public string AlbumArtist
    {
        get => _albumArtist;
        set => SetProperty(ref _albumArtist, value);
    }

    private int _trackNumber;

    public int TrackNumber
    {
        get => _trackNumber;
        set => SetProperty(ref _trackNumber, value);
    }
}
