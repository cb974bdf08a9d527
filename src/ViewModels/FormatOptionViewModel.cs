/*
 * Holds one output format's selection and quality for a settings list. Changes made through either
 * setter call the shared callback passed in by the owner.
 */
namespace DorbeDor.ViewModels;

using DorbeDor.Encoders;

// Ziel-Format mit Auswahl (einfach oder mehrfach) und ggf. Qualitaetsstufe.
public sealed partial class FormatOptionViewModel : ObservableObject
{
    private readonly Action _changed;
    private bool _isSelected;
    private QualityOption _selectedQuality;
    private bool _isAvailable = true;
    private string _hint = string.Empty;

    public FormatOptionViewModel(FormatInfo info, bool isSelected, string qualityKey, Action changed)
    {
        Info = info;
        _isSelected = isSelected;
        _selectedQuality = info.GetQuality(qualityKey);
        _changed = changed;
    }

    public FormatInfo Info { get; }
    public string Name => Info.Name;
    public IReadOnlyList<QualityOption> Qualities => Info.Qualities;
    public bool HasQualityChoice => Info.Qualities.Count > 1;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // An unavailable format stores false whatever is requested, and the callback fires
            // only when the stored value actually changes.
            if (SetProperty(ref _isSelected, value && IsAvailable))
            {
                _changed();
            }
        }
    }

    public QualityOption SelectedQuality
    {
        get => _selectedQuality;
        set
        {
            // Null writes are ignored and leave the current quality in place.
            if (value != null && SetProperty(ref _selectedQuality, value))
            {
                _changed();
            }
        }
    }

    public bool IsAvailable
    {
        get => _isAvailable;
        set
        {
            // Losing availability clears the selection through the field, so the callback is not
            // invoked for this change.
            if (SetProperty(ref _isAvailable, value) && !value && _isSelected)
            {
                _isSelected = false;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Qualities));
        QualityOption current = _selectedQuality;
        // Passing through null and back raises two notifications, which makes bound selectors
        // re-read the same option, e.g. after its display text changed. The setter is bypassed, so
        // no callback fires.
        _selectedQuality = null!;
        OnPropertyChanged(nameof(SelectedQuality));
        _selectedQuality = current;
        OnPropertyChanged(nameof(SelectedQuality));
    }

    public string Hint { get => _hint; set => SetProperty(ref _hint, value); }
}
