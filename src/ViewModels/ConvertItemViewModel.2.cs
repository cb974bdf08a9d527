using DorbeDor.Encoders;

namespace DorbeDor.ViewModels;

/// <summary>
/// Row in the audio converter's track table. The table fields are read from the
/// file itself; changed values are written back to these tags.
/// </summary>
public sealed partial class ConvertItemViewModel : ObservableObject
{
    private bool isSelected = true;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    private string albumArtist = string.Empty;

    public string AlbumArtist
    {
        get => albumArtist;
        set => SetProperty(ref albumArtist, value);
    }

    private int trackNumber;

    public int TrackNumber
    {
        get => trackNumber;
        set => SetProperty(ref trackNumber, value);
    }
}
