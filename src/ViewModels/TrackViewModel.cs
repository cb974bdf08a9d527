using DorbeDor.Cd;
using DorbeDor.Localization;

namespace DorbeDor.ViewModels;

/// <summary>
/// One row of the track table: a track of the disc's TOC with its editable title and artist, its
/// selection and the state and result of its rip.
/// </summary>
public sealed class TrackViewModel : ObservableObject
{
    private string title;
    private string artist = string.Empty;
    private bool isSelected;
    private bool isPlaying;
    private TrackState state;
    private string status = string.Empty;
    private string crc = string.Empty;
    private string ctdb = string.Empty;

    /// <summary>Audio tracks start selected, data tracks cannot be ripped.</summary>
    public TrackViewModel(TocTrack track)
    {
        Track = track;
        title = DefaultTitle(track);
        isSelected = track.IsAudio;
    }

    public TocTrack Track { get; }

    public int Number => Track.Number;

    public bool IsAudio => Track.IsAudio;

    /// <summary>Playing time, "m:ss".</summary>
    public string Length => FormatDuration(Track.LengthSectors);

    public string Title { get => title; set => SetProperty(ref title, value); }

    /// <summary>Per-track artist, empty where it is the album's.</summary>
    public string Artist { get => artist; set => SetProperty(ref artist, value); }

    public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }

    public bool IsPlaying { get => isPlaying; set => SetProperty(ref isPlaying, value); }

    public TrackState State { get => state; set => SetProperty(ref state, value); }

    public string Status { get => status; set => SetProperty(ref status, value); }

    /// <summary>CRC-32 of the ripped audio, eight hex digits.</summary>
    public string Crc { get => crc; set => SetProperty(ref crc, value); }

    /// <summary>Result of the CTDB check.</summary>
    public string Ctdb { get => ctdb; set => SetProperty(ref ctdb, value); }

    public void ResetTitle() => Title = DefaultTitle(Track);

    /// <summary>Clears the state, status and checksums of a previous rip.</summary>
    public void ResetRipState()
    {
        State = TrackState.None;
        Status = string.Empty;
        Crc = string.Empty;
        Ctdb = string.Empty;
    }

    /// <summary>
    /// "Track 01" in every language for audio (MainViewModel recognises an untouched title by
    /// its "Track " start), the translated name for a data track.
    /// </summary>
    public static string DefaultTitle(TocTrack track) =>
        track.IsAudio ? $"Track {track.Number:00}" : Loc.T("Tr_DataTrack");

    /// <summary>A sector position as minutes, seconds and frames: LBA 4500 is "01:00.00".</summary>
    public static string FormatMsf(int lba) =>
        $"{lba / (60 * Toc.SectorsPerSecond):00}:{lba / Toc.SectorsPerSecond % 60:00}.{lba % Toc.SectorsPerSecond:00}";

    /// <summary>A length in sectors as "m:ss", whole seconds, minutes not wrapped at 60.</summary>
    public static string FormatDuration(int sectors)
    {
        var seconds = sectors / Toc.SectorsPerSecond;
        return $"{seconds / 60}:{seconds % 60:00}";
    }
}
