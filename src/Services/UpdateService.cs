using System.Text.Json;
using DorbeDor.Metadata;

namespace DorbeDor.Services;

/// <summary>A newer version named by the update feed.</summary>
public sealed record UpdateInfo(Version Version, string Notes, string? Url);

/// <summary>
/// Reads the update feed (JSON: {"version": "1.2.0", "notes": "...", "url": "https://..."}) at
/// <see cref="AppConfig.EffectiveUpdateUrl"/>.
/// </summary>
public static class UpdateService
{
    /// <summary>The feed's version when it is newer than <see cref="AppInfo.Version"/>; null when not, or when the feed can't be read.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken token)
    {
        try
        {
            using var doc = JsonDocument.Parse(await MetadataService.Http.GetStringAsync(AppConfig.EffectiveUpdateUrl, token));
            var feed = doc.RootElement;
            var version = Version.Parse(feed.GetProperty("version").GetString()!);
            return Normalize(version) > Normalize(AppInfo.Version)
                ? new UpdateInfo(Normalize(version), Text(feed, "notes") ?? string.Empty, Text(feed, "url"))
                : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Missing parts count as 0, so "1.0" and "1.0.0.0" equal "1.0.0".</summary>
    private static Version Normalize(Version v) => v.Revision > 0 ? v : new(v.Major, v.Minor, Math.Max(v.Build, 0));

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
