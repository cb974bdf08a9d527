namespace DorbeDor.Services;

/// <summary>
/// Addresses of the outside services: each is the public one unless an environment variable
/// DORBEDOR_&lt;NAME&gt;_URL names another (a mirror, or the stand-in server of the tests).
/// </summary>
public static class AppConfig
{
    public static string EffectiveMusicBrainzUrl => Effective("MUSICBRAINZ", "https://musicbrainz.org");

    public static string EffectiveCoverArtUrl => Effective("COVERART", "https://coverartarchive.org");

    public static string EffectiveGnuDbUrl => Effective("GNUDB", "https://gnudb.gnudb.org");

    public static string EffectiveCtdbUrl => Effective("CTDB", "http://db.cuetools.net");

    public static string EffectiveAdListUrl => Effective("ADS", "https://www.dorbedor.de/ads.json");

    public static string EffectiveUpdateUrl => Effective("UPDATE", "https://www.dorbedor.de/update.json");

    public static string EffectiveDonationUrl => Effective("DONATION", "https://www.dorbedor.de/spenden");

    private static string Effective(string name, string publicUrl) =>
        Environment.GetEnvironmentVariable($"DORBEDOR_{name}_URL") is { Length: > 0 } url ? url.TrimEnd('/') : publicUrl;
}
