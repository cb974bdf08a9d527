namespace DorbeDor;

/// <summary>The program's version, shown in the title, the logs and the about window, and compared by the update check.</summary>
public static class AppInfo
{
    public static Version Version { get; } = new(1, 0, 0);

    public static string VersionText => Version.ToString(3);
}
