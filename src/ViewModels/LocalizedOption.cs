using DorbeDor.Localization;

namespace DorbeDor.ViewModels;

/// <summary>
/// One choice of a combo box: the stored <see cref="Value"/> and the translation key of its
/// <see cref="Label"/>, which is raised again when the language changes.
/// </summary>
public sealed class LocalizedOption : ObservableObject
{
    public LocalizedOption(string value, string key)
    {
        Value = value;
        Key = key;
        Loc.Instance.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Label));
    }

    public string Value { get; }

    public string Key { get; }

    public string Label => Loc.T(Key);

    public override string ToString() => Label;
}
