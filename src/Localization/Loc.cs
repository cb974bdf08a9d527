using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace DorbeDor.Localization;

/// <summary>
/// The program's texts in German, English and French, read from the embedded string tables
/// (Localization/strings-xx.json). A key missing in the language in force falls back to English,
/// then to the key itself. XAML binds through <see cref="Instance"/>'s indexer.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    private static readonly string[] Codes = ["de", "en", "fr"];
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables = Codes.ToDictionary(c => c, Load);
    private static IReadOnlyDictionary<string, string> current = Tables["en"];

    private Loc()
    {
    }

    public static Loc Instance { get; } = new();

    /// <summary>The language in force: "de", "en" or "fr".</summary>
    public static string Code { get; private set; } = "en";

    /// <summary>The language setting: "auto" or a language code.</summary>
    public static string Setting { get; private set; } = "auto";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => T(key);

    /// <summary>"auto" follows the Windows UI language (German and French, else English).</summary>
    public static void SetLanguage(string setting)
    {
        Setting = Codes.Contains(setting) ? setting : "auto";
        var ui = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        Code = Setting != "auto" ? Setting : ui is "de" or "fr" ? ui : "en";
        current = Tables[Code];
        Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs("Item[]"));
    }

    public static string T(string key) =>
        current.TryGetValue(key, out var text) || Tables["en"].TryGetValue(key, out text) ? text : key;

    public static string F(string key, params object?[] args) =>
        string.Format(CultureInfo.GetCultureInfo(Code), T(key), args);

    public static bool Has(string key) => current.ContainsKey(key) || Tables["en"].ContainsKey(key);

    public static string Cv_NameScheme => T(nameof(Cv_NameScheme));
    public static string Cv_NameSource => T(nameof(Cv_NameSource));
    public static string Theme_System => T(nameof(Theme_System));
    public static string Theme_Light => T(nameof(Theme_Light));
    public static string Theme_Dark => T(nameof(Theme_Dark));
    public static string Lang_Auto => T(nameof(Lang_Auto));
    public static string Lang_De => T(nameof(Lang_De));
    public static string Lang_En => T(nameof(Lang_En));
    public static string Lang_Fr => T(nameof(Lang_Fr));
    public static string Speed_Max => T(nameof(Speed_Max));
    public static string Speed_4 => T(nameof(Speed_4));
    public static string Speed_8 => T(nameof(Speed_8));
    public static string Speed_16 => T(nameof(Speed_16));
    public static string Speed_24 => T(nameof(Speed_24));
    public static string Speed_32 => T(nameof(Speed_32));
    public static string Speed_48 => T(nameof(Speed_48));

    private static IReadOnlyDictionary<string, string> Load(string code)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"DorbeDor.Localization.strings-{code}.json");
        return stream == null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
