// Stand-in for the maker's release server (https://updates.example), which cannot be had: a
// loopback-only HTTP server that answers the update check from a release document on disk.
//
//   dotnet run --project stubs/UpdateServer -- --release <file.json> [--port 5080]
//       [--assets <dir> --tls-cert <cert.pem> --tls-key <key.pem> [--tls-port 443]]
//
// The file is read again on every request, so editing it changes the next answer. Its shape:
//   { "product": "TelvoMex", "version": "1.2.0", "url": "https://…", "notes": "…",
//     "platforms": ["linux-x64", "win-x64"],           ("platforms" optional: all platforms)
//     "downloads": { "linux-x64-portable": "https://download.norrodex.example/…/file" },
//     "sha256": { "linux-x64-portable": "<hex digest of file>" } }
//
// GET /v1/releases/latest?product=P&platform=R  → the document (200), or 404 when it is for another
//                                                 product or does not list the platform
// GET /v1/health                                → {"status":"ok"}
//
// With --assets, it also stands in for the download host: HTTPS on 127.0.0.1:<tls-port> with the
// given certificate (.ci/servers makes one for download.norrodex.example, maps that name to
// 127.0.0.1 and has this machine trust it), answering GET <any path>/<name> with the file <name>
// from the assets folder (404 when there is none).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelvoMex.UpdateServer;

internal static class Program
{
    private static int Main(string[] args)
    {
        string? releasePath = null, assetsDir = null, certPath = null, keyPath = null;
        var port = 5080;
        var tlsPort = 443;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--release" when i + 1 < args.Length:
                    releasePath = args[++i];
                    break;
                case "--port" when i + 1 < args.Length && int.TryParse(args[i + 1], out var p) && p is > 0 and < 65536:
                    port = p;
                    i++;
                    break;
                case "--assets" when i + 1 < args.Length:
                    assetsDir = Path.GetFullPath(args[++i]);
                    break;
                case "--tls-cert" when i + 1 < args.Length:
                    certPath = args[++i];
                    break;
                case "--tls-key" when i + 1 < args.Length:
                    keyPath = args[++i];
                    break;
                case "--tls-port" when i + 1 < args.Length && int.TryParse(args[i + 1], out var t) && t is > 0 and < 65536:
                    tlsPort = t;
                    i++;
                    break;
                default:
                    Console.Error.WriteLine($"unknown or incomplete argument '{args[i]}'");
                    return Usage();
            }
        }
        if (releasePath is null || (assetsDir is not null && (certPath is null || keyPath is null))) return Usage();
        releasePath = Path.GetFullPath(releasePath);
        if (!File.Exists(releasePath))
        {
            Console.Error.WriteLine($"release document not found: {releasePath}");
            return 2;
        }

        // Loopback only: the prefix names 127.0.0.1, so nothing off this machine can reach it.
        using var listener = new HttpListener();
        var prefix = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(prefix);
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            Console.Error.WriteLine($"cannot listen on {prefix}: {ex.Message}");
            return 1;
        }
        if (assetsDir is not null)
        {
            var downloads = new TcpListener(IPAddress.Loopback, tlsPort);
            try
            {
                var certificate = X509Certificate2.CreateFromPemFile(certPath!, keyPath);
                downloads.Start();
                _ = ServeAssetsAsync(downloads, assetsDir, certificate);
            }
            catch (Exception ex) when (ex is SocketException or IOException or System.Security.Cryptography.CryptographicException)
            {
                Console.Error.WriteLine($"cannot serve downloads on https://127.0.0.1:{tlsPort}/: {ex.Message}");
                return 1;
            }
            Console.WriteLine($"serving downloads from {assetsDir} on https://127.0.0.1:{tlsPort}/");
        }
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };
        Console.WriteLine($"TelvoMex update server stand-in listening on {prefix} serving {releasePath}");

        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }
            try
            {
                Handle(context, releasePath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"request failed: {ex.Message}");
                try { Reply(context, 500, new JsonObject { ["error"] = ex.Message }); } catch { }
            }
        }
        return 0;
    }

    private static int Usage()
    {
        Console.Error.WriteLine("usage: TelvoMex.UpdateServer --release <release.json> [--port <port>] " +
                                "[--assets <dir> --tls-cert <cert.pem> --tls-key <key.pem> [--tls-port <port>]]");
        return 2;
    }

    /// <summary>The download host: one GET per TLS connection, answered from the assets folder.</summary>
    private static async Task ServeAssetsAsync(TcpListener downloads, string assetsDir, X509Certificate2 certificate)
    {
        while (true)
        {
            var client = await downloads.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (client)
                await using (var tls = new SslStream(client.GetStream()))
                {
                    try
                    {
                        await tls.AuthenticateAsServerAsync(certificate);
                        var reader = new StreamReader(tls, Encoding.ASCII, leaveOpen: true);
                        var requestLine = (await reader.ReadLineAsync())?.Split(' ') ?? [];
                        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                        var path = requestLine.Length == 3 ? Uri.UnescapeDataString(requestLine[1].Split('?')[0]) : "";
                        var file = Path.Combine(assetsDir, Path.GetFileName(path));
                        var found = requestLine.Length == 3 && requestLine[0] == "GET" && Path.GetFileName(path) != "" && File.Exists(file);
                        Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} download {string.Join(' ', requestLine)} -> {(found ? 200 : 404)}");
                        var length = found ? new FileInfo(file).Length : 0;
                        await tls.WriteAsync(Encoding.ASCII.GetBytes(
                            $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Type: application/octet-stream\r\n" +
                            $"Content-Length: {length}\r\nConnection: close\r\n\r\n"));
                        if (found)
                        {
                            await using var content = File.OpenRead(file);
                            await content.CopyToAsync(tls);
                        }
                    }
                    catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException)
                    {
                        Console.Error.WriteLine($"download connection failed: {ex.Message}");
                    }
                }
            });
        }
    }

    private static void Handle(HttpListenerContext context, string releasePath)
    {
        var request = context.Request;
        var path = request.Url?.AbsolutePath.TrimEnd('/') ?? "";
        var product = request.QueryString["product"];
        var platform = request.QueryString["platform"];
        int status;
        JsonNode body;

        if (request.HttpMethod != "GET")
        {
            (status, body) = (405, new JsonObject { ["error"] = "only GET is served" });
        }
        else if (path == "/v1/health")
        {
            (status, body) = (200, new JsonObject { ["status"] = "ok" });
        }
        else if (path == "/v1/releases/latest")
        {
            (status, body) = Latest(releasePath, product, platform);
        }
        else
        {
            (status, body) = (404, new JsonObject { ["error"] = $"no such resource {path}" });
        }

        Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {request.HttpMethod} {request.Url?.PathAndQuery} -> {status}");
        Reply(context, status, body);
    }

    private static (int Status, JsonNode Body) Latest(string releasePath, string? product, string? platform)
    {
        if (string.IsNullOrEmpty(product) || string.IsNullOrEmpty(platform))
            return (400, new JsonObject { ["error"] = "product and platform are required" });

        var document = JsonNode.Parse(File.ReadAllText(releasePath)) as JsonObject
            ?? throw new InvalidDataException("the release document is not a JSON object");
        var offered = document["product"]?.GetValue<string>();
        if (!string.Equals(offered, product, StringComparison.OrdinalIgnoreCase))
            return (404, new JsonObject { ["error"] = $"no release of {product}" });

        if (document["platforms"] is JsonArray platforms
            && !platforms.Any(p => string.Equals(p?.GetValue<string>(), platform, StringComparison.OrdinalIgnoreCase)))
            return (404, new JsonObject { ["error"] = $"no release of {product} for {platform}" });

        var release = new JsonObject { ["product"] = offered, ["platform"] = platform };
        foreach (var (key, value) in document)
        {
            if (key is not ("product" or "platforms")) release[key] = value?.DeepClone();
        }
        return (200, release);
    }

    private static void Reply(HttpListenerContext context, int status, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString(new JsonSerializerOptions { WriteIndented = false }));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
