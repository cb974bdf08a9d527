using System.ComponentModel;
using System.Diagnostics;

namespace DorbeDor.Services;

/// <summary>Opens web addresses in the user's browser.</summary>
public static class WebLinks
{
    /// <summary>Does nothing for a null or empty address or when no browser can be started.</summary>
    public static void Open(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
        }
    }
}
