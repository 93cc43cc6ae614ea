// Stand-in for the release server that the rule update asks (the GitHub releases API, "releases/latest"
// of the KoSIT validator configuration). It answers on localhost for one release whose one zip asset is
// packed from a folder of rule files, and serves that zip at the asset's URL.
// Start: dotnet run --project stubs/ReleaseServer -- <port> <tag> <name> <folder>
using System.IO.Compression;
using System.Net;
using System.Text.Json;

if (args.Length < 4)
{
    Console.Error.WriteLine("Aufruf: ReleaseServer <port> <tag> <name> <ordner>");
    return 2;
}
using var server = ReleaseServer.Server.Start(int.Parse(args[0]), args[1], args[2], args[3]);
Console.WriteLine($"http://localhost:{args[0]}/releases/latest");
await Task.Delay(Timeout.Infinite);
return 0;

namespace ReleaseServer
{
    public static class Server
    {
        public static HttpListener Start(int port, string tag, string name, string folder)
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    archive.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace('\\', '/'));
            var bytes = zip.ToArray();
            var prefix = $"http://localhost:{port}/";
            var asset = "validator-configuration-xrechnung_" + tag + ".zip";
            var json = JsonSerializer.SerializeToUtf8Bytes(new
            {
                tag_name = tag,
                name,
                assets = new[] { new { name = asset, size = bytes.Length, browser_download_url = prefix + "download/" + asset } }
            });

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch (Exception) { break; } // beendet
                    var path = ctx.Request.Url!.AbsolutePath;
                    var body = path == "/releases/latest" ? json : path == "/download/" + asset ? bytes : null;
                    ctx.Response.StatusCode = body is null ? 404 : 200;
                    ctx.Response.ContentType = path.EndsWith(".zip") ? "application/zip" : "application/json";
                    if (body is not null) await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            });
            return listener;
        }
    }
}
