using DorbeDor.Stubs.OnlineServices;

namespace DorbeDor.Tests.Online;

/// <summary>
/// The online-services stand-in on a free port with a temporary data folder, and the
/// DORBEDOR_*_URL variables pointing at it. Its tests share one collection, so they don't race.
/// </summary>
public sealed class OnlineFixture : IDisposable
{
    private static readonly string[] Names = ["MUSICBRAINZ", "COVERART", "GNUDB", "CTDB", "ADS", "UPDATE"];
    private readonly StubServer server;

    public OnlineFixture()
    {
        server = StubServer.Start(Data);
        foreach (var name in Names)
        {
            var file = name switch { "ADS" => "/ads.json", "UPDATE" => "/update.json", _ => "" };
            Environment.SetEnvironmentVariable($"DORBEDOR_{name}_URL", server.BaseUrl + file);
        }
    }

    public string Data { get; } = Directory.CreateTempSubdirectory("dorbedor-online").FullName;

    /// <summary>Writes a file of the data folder.</summary>
    public void Write(string path, string text)
    {
        var file = Path.Combine(Data, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    public void Dispose()
    {
        server.Dispose();
        foreach (var name in Names)
        {
            Environment.SetEnvironmentVariable($"DORBEDOR_{name}_URL", null);
        }
        Directory.Delete(Data, true);
    }
}

[CollectionDefinition("Online")]
public sealed class OnlineCollection : ICollectionFixture<OnlineFixture>;
