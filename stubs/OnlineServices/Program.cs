// Stand-in for the outside web services (see StubServer.cs for what it serves):
//   dotnet run --project stubs/OnlineServices -- <dataFolder> [port]
// prints the base URL; point DorbeDor at it with DORBEDOR_<NAME>_URL (MUSICBRAINZ, COVERART,
// GNUDB, CTDB, ADS = <base>/ads.json, UPDATE = <base>/update.json).
using DorbeDor.Stubs.OnlineServices;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: OnlineServices <dataFolder> [port]");
    return 2;
}

using var server = StubServer.Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine(server.BaseUrl);
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
return 0;
