using DorbeDor.Localization;

namespace DorbeDor.ViewModels;

/// <summary>
/// One selectable output format (FLAC/MP3/…) including its quality.
/// </summary>
public sealed partial class FormatOptionViewModel : ObservableObject
{
    public string Description => Loc.T(Info.DescriptionKey);
}
