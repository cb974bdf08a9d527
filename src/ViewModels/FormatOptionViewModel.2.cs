using System.Collections.Generic;
using System.Linq;

using DorbeDor.Encoders;
using DorbeDor.Localization;

namespace DorbeDor.ViewModels;

/// <summary>
/// One selectable output format (FLAC/MP3/…) including its quality.
/// </summary>
public sealed partial class FormatOptionViewModel : ObservableObject
{
    public FormatOptionViewModel(FormatInfo info, bool selected, string? savedQualityKey, System.Action persist)
    {
        Info = info;
        isSelected = selected;
        QualityOptions = info.Qualities
            .Select(q => new QualityModeViewModel(q, persist))
            .ToList();
        selectedQuality = QualityOptions.FirstOrDefault(q => q.Key == savedQualityKey)
                          ?? QualityOptions[info.DefaultQualityIndex < QualityOptions.Count ? info.DefaultQualityIndex : 0];
    }

    public FormatInfo Info { get; }

    public IReadOnlyList<QualityModeViewModel> QualityOptions { get; }

    public bool HasQualityChoice => QualityOptions.Count > 1;

    public string Name => Info.Name;

    public string Description => Loc.T(Info.DescriptionKey);

    private bool isSelected;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    private QualityModeViewModel selectedQuality;

    public QualityModeViewModel SelectedQuality
    {
        get => selectedQuality;
        set => SetProperty(ref selectedQuality, value);
    }

    /// <summary>False if the ffmpeg encoder needed for this format is missing.</summary>
    private bool isAvailable;

    public bool IsAvailable
    {
        get => isAvailable;
        set => SetProperty(ref isAvailable, value);
    }

    private string hint = string.Empty;

    public string Hint
    {
        get => hint;
        set => SetProperty(ref hint, value);
    }
}
