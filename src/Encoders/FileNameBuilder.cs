using System.Text.RegularExpressions;

namespace DorbeDor.Encoders;

/// <summary>
/// Turns a naming scheme such as "%interpret%\%album% (%jahr%)\%nr% - %titel%" into a relative
/// path without extension. Placeholders: %interpret% %album% %jahr% %genre% %nr% (two digits)
/// %titel% %discid% %format%; "\" and "/" separate folders.
/// </summary>
public static partial class FileNameBuilder
{
    /// <summary>
    /// Fills in the placeholders. Values can't add folders ("AC/DC" stays one name); characters
    /// Windows forbids become "_". A part left empty by missing values is dropped, and brackets
    /// or dashes left without content are removed, so a missing year gives "Album", not "Album ()".
    /// </summary>
    public static string BuildRelative(string scheme, TrackNameInfo info)
    {
        var parts = scheme.Split('\\', '/')
            .Select(part => Cleanup(Replace(Placeholder().Replace(part, m => m.Groups[1].Value.ToLowerInvariant() switch
            {
                "interpret" => info.Artist,
                "album" => info.Album,
                "jahr" => info.Year,
                "genre" => info.Genre,
                "nr" => info.Number.ToString("00"),
                "titel" => info.Title,
                "discid" => info.DiscId,
                "format" => info.Format,
                _ => m.Value,
            }))))
            .Where(part => part.Length > 0)
            .ToList();
        return parts.Count > 0 ? string.Join(Path.DirectorySeparatorChar, parts) : info.Number.ToString("00");
    }

    /// <summary>Whether the scheme names the format, so several formats get distinct names.</summary>
    public static bool ContainsFormat(string scheme) => scheme.Contains("%format%", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One file or folder name: characters invalid in Windows file names become "_", and the
    /// ends lose spaces and trailing dots. An empty result becomes "_".
    /// </summary>
    public static string SanitizeValue(string value)
    {
        var name = Replace(value ?? string.Empty).Trim().TrimEnd('.', ' ');
        return name.Length > 0 ? name : "_";
    }

    private static string Replace(string value) =>
        string.Concat(value.Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c));

    private static string Cleanup(string part) =>
        Edges().Replace(Spaces().Replace(EmptyBrackets().Replace(part, string.Empty), " "), string.Empty);

    [GeneratedRegex("%([a-zA-Z]+)%")]
    private static partial Regex Placeholder();

    [GeneratedRegex(@"\(\s*\)|\[\s*\]")]
    private static partial Regex EmptyBrackets();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex Spaces();

    /// <summary>Spaces and dashes at either end, and dots at the end (Windows drops them).</summary>
    [GeneratedRegex(@"^[\s-]+|[\s.-]+$")]
    private static partial Regex Edges();
}
