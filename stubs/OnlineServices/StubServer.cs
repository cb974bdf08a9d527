// Stand-in for the outside web services DorbeDor asks (MusicBrainz, Cover Art Archive, GnuDB, the
// CUETools database, the ad list and the update feed): a small HTTP server on 127.0.0.1 answering
// their requests from a data folder.
//
//   /ws/2/discid/<id>                   <data>/musicbrainz/<id>.json, else 404 {"error": "Not Found"}
//   /release/<id>/front                 <data>/coverart/release/<id>.jpg (or .png), else 404
//   /release-group/<id>/front           <data>/coverart/release-group/<id>.jpg (or .png), else 404
//   /~cddb/cddb.cgi?cmd=cddb+query+<discid>+...   from the xmcd files <data>/gnudb/<category>/<discid>:
//                                       200 (one), 210 (several) or 202 (none)
//   /~cddb/cddb.cgi?cmd=cddb+read+<category>+<discid>   210 + the xmcd file, else 401
//   /lookup2.php?...&toc=<toc>          <data>/ctdb/<toc with ':' as '_'>.xml, else an empty <ctdb/>
//   any other path (/ads.json, /update.json, ad images ...)   the file under <data>, else 404
// A file <data>/fail naming a path prefix (one a line) makes every request below it answer 500.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DorbeDor.Stubs.OnlineServices;

public sealed class StubServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string data;

    private StubServer(string dataFolder, int port)
    {
        data = Path.GetFullPath(dataFolder);
        BaseUrl = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>http://127.0.0.1:port, without a trailing slash.</summary>
    public string BaseUrl { get; }

    /// <summary>Starts serving <paramref name="dataFolder"/> on <paramref name="port"/>, or on a free port when it is 0.</summary>
    public static StubServer Start(string dataFolder, int port = 0)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new StubServer(dataFolder, port != 0 ? port : FreePort());
            }
            catch (HttpListenerException) when (port == 0 && attempt < 5)
            {
                // the free port was taken in the meantime
            }
        }
    }

    public void Dispose() => listener.Close();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
        var query = (context.Request.Url.Query.TrimStart('?')).Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
        var (status, type, body) = Answer(path, query);
        try
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
        catch (Exception)
        {
            // the client went away
        }
    }

    private (int Status, string Type, byte[] Body) Answer(string path, Dictionary<string, string> query)
    {
        var fail = Path.Combine(data, "fail");
        if (File.Exists(fail) && File.ReadAllLines(fail).Any(p => p.Length > 0 && path.StartsWith(p, StringComparison.Ordinal)))
        {
            return Text(500, "text/plain", "Internal Server Error");
        }
        var parts = path.Trim('/').Split('/');
        if (parts is ["ws", "2", "discid", var discId])
        {
            return FileOr(Path.Combine(data, "musicbrainz", discId + ".json"), "application/json", "{\"error\": \"Not Found\"}");
        }
        if (parts is ["release" or "release-group", var id, "front"])
        {
            var file = new[] { ".jpg", ".png" }.Select(e => Path.Combine(data, "coverart", parts[0], id + e)).FirstOrDefault(File.Exists);
            return file == null ? Text(404, "text/plain", "Not Found")
                : (200, file.EndsWith(".png") ? "image/png" : "image/jpeg", File.ReadAllBytes(file));
        }
        if (path == "/~cddb/cddb.cgi")
        {
            return Text(200, "text/plain", Cddb(query.GetValueOrDefault("cmd", "").Split(' ')));
        }
        if (path == "/lookup2.php")
        {
            var toc = query.GetValueOrDefault("toc", "").Replace(':', '_');
            return FileOr(Path.Combine(data, "ctdb", toc + ".xml"), "text/xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><ctdb xmlns=\"http://db.cuetools.net/ns/mmd-1.0#\"/>", 200);
        }
        var full = Path.GetFullPath(Path.Combine(data, path.TrimStart('/')));
        return full.StartsWith(data, StringComparison.Ordinal)
            ? FileOr(full, full.EndsWith(".json") ? "application/json" : "application/octet-stream", "Not Found")
            : Text(404, "text/plain", "Not Found");
    }

    /// <summary>The CDDB commands "cddb query discid n offsets... seconds" and "cddb read category discid".</summary>
    private string Cddb(string[] cmd)
    {
        var root = Path.Combine(data, "gnudb");
        if (cmd is ["cddb", "query", var discId, ..])
        {
            var matches = (Directory.Exists(root) ? Directory.GetFiles(root, discId, SearchOption.AllDirectories) : [])
                .Select(f => $"{Path.GetFileName(Path.GetDirectoryName(f))} {discId} {Field(f, "DTITLE")}").ToList();
            return matches.Count switch
            {
                0 => $"202 No match for disc ID {discId}.\r\n",
                1 => $"200 {matches[0]}\r\n",
                _ => "210 Found exact matches, list follows (until terminating `.')\r\n" + string.Concat(matches.Select(m => m + "\r\n")) + ".\r\n",
            };
        }
        if (cmd is ["cddb", "read", var category, var id] && File.Exists(Path.Combine(root, category, id)))
        {
            return $"210 {category} {id} CD database entry follows (until terminating `.')\r\n"
                   + File.ReadAllText(Path.Combine(root, category, id)).TrimEnd() + "\r\n.\r\n";
        }
        return cmd is ["cddb", "read", ..] ? "401 Specified CDDB entry not found.\r\n" : "500 Unrecognized command.\r\n";
    }

    private static string Field(string file, string key) =>
        File.ReadLines(file).FirstOrDefault(l => l.StartsWith(key + "=", StringComparison.Ordinal))?[(key.Length + 1)..] ?? "";

    private static (int, string, byte[]) FileOr(string file, string type, string missing, int missingStatus = 404) =>
        File.Exists(file) ? (200, type, File.ReadAllBytes(file)) : Text(missingStatus, type, missing);

    private static (int, string, byte[]) Text(int status, string type, string body) => (status, type + "; charset=utf-8", Encoding.UTF8.GetBytes(body));
}
