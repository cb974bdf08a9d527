using Microsoft.Win32;

namespace DorbeDor.Services;

/// <summary>
/// Light or dark look: swaps the theme dictionary (Themes/Light.xaml or Dark.xaml) in the
/// application's resources; the windows take its brushes with DynamicResource.
/// </summary>
public static class ThemeService
{
    /// <summary>"System", "Light" or "Dark".</summary>
    public static string Mode { get; private set; } = "System";

    /// <summary>"System" follows the Windows app theme (light unless Windows says dark).</summary>
    public static void SetMode(string mode)
    {
        Mode = mode is "Light" or "Dark" ? mode : "System";
        var dark = Mode == "Dark" || (Mode == "System" && Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme", 1) is 0);
        var merged = Application.Current.Resources.MergedDictionaries;
        var old = merged.FirstOrDefault(d => d.Source?.OriginalString.Contains("Themes/") == true);
        if (old != null)
        {
            merged.Remove(old);
        }

        merged.Add(new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Themes/{(dark ? "Dark" : "Light")}.xaml"),
        });
    }
}
