// Stand-in for the public whois / ip-api / RIPEstat / Team Cymru services, which cannot be reached
// from here. It answers, on loopback only, exactly the requests TelvoMex.Core's lookup clients send
// once TELVOMEX_LOOKUP_HOST=127.0.0.1:<port> points them at it:
//
//   dotnet run --project stubs/LookupServer -- [--port 4343] [--data lookup-data.json]
//
// TCP <port>, told apart by the first line:
//   "GET /json/<ip>?fields=… HTTP/1.1"                   ip-api.com (GeoIpService)   → ipApi[<ip>], or
//                                                         {"status":"fail","message":"reserved range"}
//   "GET /data/bgp-state/data.json?resource=<ip> HTTP/1.1" RIPEstat (AsPathValidator) → {"data":{"bgp_state":…}}
//                                                         from ripeStat[longest prefix holding <ip>]
//   "<query>\r\n"                                        WHOIS (WhoisClient, RFC 3912) → whois[<query>]
//                                                         (or the longest prefix holding an address)
// UDP <port>: DNS TXT queries (AsnResolver)
//   <d>.<c>.<b>.<a>.origin.asn.cymru.com / <nibbles>.origin6.asn.cymru.com → cymruOrigin[longest prefix]
//   AS<n>.asn.cymru.com                                                    → cymruAsNames[<n>]
//   anything else                                                          → NXDOMAIN
//
// The data file is read again for every request, so editing it changes the next answer. Its keys
// are addresses, CIDR prefixes, AS numbers or WHOIS query strings; see lookup-data.json.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelvoMex.LookupServer;

internal static class Program
{
    private static string _dataPath = string.Empty;

    private static async Task<int> Main(string[] args)
    {
        var port = 4343;
        _dataPath = Path.Combine(AppContext.BaseDirectory, "lookup-data.json");
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port" when i + 1 < args.Length && int.TryParse(args[i + 1], out var p):
                    port = p;
                    i++;
                    break;
                case "--data" when i + 1 < args.Length:
                    _dataPath = Path.GetFullPath(args[++i]);
                    break;
                default:
                    Console.Error.WriteLine("usage: TelvoMex.LookupServer [--port 4343] [--data lookup-data.json]");
                    return 2;
            }
        }

        if (!File.Exists(_dataPath))
        {
            Console.Error.WriteLine($"data file not found: {_dataPath}");
            return 2;
        }

        var tcp = new TcpListener(IPAddress.Loopback, port);
        tcp.Start();
        port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        // The first line is what a test waits for: the port actually bound (0 picks a free one).
        Console.WriteLine($"lookup stand-in listening on 127.0.0.1:{port} (tcp: whois + http, udp: dns); data {_dataPath}");
        Console.Out.Flush();

        await Task.WhenAll(ServeTcpAsync(tcp, stop.Token), ServeDnsAsync(udp, stop.Token));
        return 0;
    }

    private static JsonObject LoadData() =>
        JsonNode.Parse(File.ReadAllText(_dataPath))?.AsObject() ?? new JsonObject();

    // ---- TCP: WHOIS and HTTP on one port -----------------------------------------------------

    private static async Task ServeTcpAsync(TcpListener listener, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(ct);
                _ = Task.Run(() => HandleTcpAsync(client, ct), ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static async Task HandleTcpAsync(TcpClient client, CancellationToken ct)
    {
        using var _ = client;
        try
        {
            await using var stream = client.GetStream();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var first = await ReadLineAsync(stream, timeout.Token);
            if (first is null) return;

            var parts = first.Split(' ');
            if (parts.Length == 3 && parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            {
                // Headers are read and dropped; the clients send no body.
                while (await ReadLineAsync(stream, timeout.Token) is { Length: > 0 })
                {
                }
                var (status, body) = AnswerHttp(parts[0], parts[1]);
                var bytes = Encoding.UTF8.GetBytes(body);
                var head = $"HTTP/1.1 {status}\r\nContent-Type: application/json; charset=utf-8\r\n" +
                           $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head), timeout.Token);
                await stream.WriteAsync(bytes, timeout.Token);
                Log($"http {parts[0]} {parts[1]} → {status}");
            }
            else
            {
                var answer = AnswerWhois(first.Trim());
                await stream.WriteAsync(Encoding.UTF8.GetBytes(answer.Replace("\n", "\r\n")), timeout.Token);
                Log($"whois '{first.Trim()}' → {answer.Length} chars");
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or SocketException)
        {
            Log("tcp: " + ex.Message);
        }
    }

    /// <summary>One CRLF- or LF-ended line; null when the peer closed before sending one.</summary>
    private static async Task<string?> ReadLineAsync(NetworkStream stream, CancellationToken ct)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (line.Count < 8192)
        {
            if (await stream.ReadAsync(one, ct) == 0) return line.Count == 0 ? null : Encoding.UTF8.GetString(line.ToArray());
            if (one[0] == '\n') break;
            if (one[0] != '\r') line.Add(one[0]);
        }
        return Encoding.UTF8.GetString(line.ToArray());
    }

    private static (string Status, string Body) AnswerHttp(string method, string target)
    {
        if (method != "GET") return ("405 Method Not Allowed", "{\"status\":\"fail\",\"message\":\"method\"}");
        var uri = new Uri(new Uri("http://stand-in/"), target);
        var path = uri.AbsolutePath;
        var query = ParseQuery(uri.Query);
        var data = LoadData();

        // ip-api.com: /json/<ip>?fields=…[&key=…]
        if (path.StartsWith("/json/", StringComparison.Ordinal))
        {
            var ip = Uri.UnescapeDataString(path["/json/".Length..]);
            var record = data["ipApi"]?[ip]?.DeepClone() as JsonObject
                         ?? new JsonObject { ["status"] = "fail", ["message"] = "reserved range", ["query"] = ip };
            if (query.TryGetValue("fields", out var fields))
            {
                var wanted = fields.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
                foreach (var name in record.Select(p => p.Key).Where(k => !wanted.Contains(k)).ToList()) record.Remove(name);
            }
            return ("200 OK", record.ToJsonString());
        }

        // RIPEstat: /data/bgp-state/data.json?resource=<ip>
        if (path == "/data/bgp-state/data.json" && query.TryGetValue("resource", out var resource))
        {
            var states = BestMatch(data["ripeStat"] as JsonObject, resource)?.DeepClone() ?? new JsonArray();
            var body = new JsonObject
            {
                ["status"] = "ok",
                ["data_call_name"] = "bgp-state",
                ["data"] = new JsonObject { ["resource"] = resource, ["bgp_state"] = states },
            };
            return ("200 OK", body.ToJsonString());
        }

        return ("404 Not Found", "{\"status\":\"error\",\"message\":\"not a request the stand-in serves\"}");
    }

    private static string AnswerWhois(string query)
    {
        var table = LoadData()["whois"] as JsonObject;
        var exact = table?.FirstOrDefault(p => string.Equals(p.Key, query, StringComparison.OrdinalIgnoreCase)).Value;
        var node = exact ?? BestMatch(table, query);
        return node?.GetValue<string>() ?? $"% No match for \"{query}\"\n";
    }

    // ---- UDP: Cymru TXT over DNS ---------------------------------------------------------------

    private static async Task ServeDnsAsync(UdpClient udp, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var request = await udp.ReceiveAsync(ct);
                var reply = AnswerDns(request.Buffer);
                if (reply is not null) await udp.SendAsync(reply, request.RemoteEndPoint, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static byte[]? AnswerDns(byte[] query)
    {
        if (query.Length < 17) return null;
        var pos = 12;
        var labels = new List<string>();
        while (pos < query.Length && query[pos] != 0)
        {
            int len = query[pos];
            if (len > 63 || pos + 1 + len > query.Length) return null;
            labels.Add(Encoding.ASCII.GetString(query, pos + 1, len));
            pos += len + 1;
        }
        pos++; // the root label
        if (pos + 4 > query.Length) return null;
        var qtype = (query[pos] << 8) | query[pos + 1];
        var questionEnd = pos + 4;
        var name = string.Join('.', labels).ToLowerInvariant();

        var txt = qtype == 16 ? CymruAnswer(name) : null;
        Log($"dns TXT? {name} → {txt ?? "NXDOMAIN"}");

        var reply = new List<byte>();
        reply.AddRange(query.AsSpan(0, 2).ToArray());            // transaction id
        reply.Add(0x81);                                          // QR, RD
        reply.Add((byte)(txt is null ? 0x83 : 0x80));            // RA, rcode 0 or 3 (NXDOMAIN)
        reply.AddRange(new byte[] { 0, 1, 0, (byte)(txt is null ? 0 : 1), 0, 0, 0, 0 });
        reply.AddRange(query.AsSpan(12, questionEnd - 12).ToArray());
        if (txt is not null)
        {
            var text = Encoding.ASCII.GetBytes(txt.Length > 255 ? txt[..255] : txt);
            reply.AddRange(new byte[] { 0xC0, 0x0C, 0, 16, 0, 1, 0, 0, 0x0E, 0x10 });
            var rdLength = text.Length + 1;
            reply.Add((byte)(rdLength >> 8));
            reply.Add((byte)rdLength);
            reply.Add((byte)text.Length);
            reply.AddRange(text);
        }
        return reply.ToArray();
    }

    private static string? CymruAnswer(string name)
    {
        var data = LoadData();
        const string origin4 = ".origin.asn.cymru.com";
        const string origin6 = ".origin6.asn.cymru.com";
        const string asSuffix = ".asn.cymru.com";

        if (name.EndsWith(origin4, StringComparison.Ordinal))
        {
            var octets = name[..^origin4.Length].Split('.');
            if (octets.Length != 4) return null;
            Array.Reverse(octets);
            return BestMatch(data["cymruOrigin"] as JsonObject, string.Join('.', octets))?.GetValue<string>();
        }

        if (name.EndsWith(origin6, StringComparison.Ordinal))
        {
            var nibbles = name[..^origin6.Length].Split('.');
            if (nibbles.Length != 32) return null;
            Array.Reverse(nibbles);
            var hex = string.Concat(nibbles);
            var groups = Enumerable.Range(0, 8).Select(i => hex.Substring(i * 4, 4));
            return BestMatch(data["cymruOrigin"] as JsonObject, string.Join(':', groups))?.GetValue<string>();
        }

        if (name.StartsWith("as", StringComparison.Ordinal) && name.EndsWith(asSuffix, StringComparison.Ordinal))
        {
            var number = name[2..^asSuffix.Length];
            return data["cymruAsNames"]?[number]?.GetValue<string>();
        }

        return null;
    }

    // ---- shared ------------------------------------------------------------------------------

    /// <summary>The value under <paramref name="key"/> itself, else under the longest CIDR key that holds it as an address.</summary>
    private static JsonNode? BestMatch(JsonObject? table, string key)
    {
        if (table is null) return null;
        if (table[key] is { } exact) return exact;
        if (!IPAddress.TryParse(key, out var address)) return null;

        JsonNode? best = null;
        var bestLength = -1;
        foreach (var (cidr, value) in table)
        {
            var slash = cidr.IndexOf('/');
            if (slash < 0 || !IPAddress.TryParse(cidr[..slash], out var network) || !int.TryParse(cidr[(slash + 1)..], out var length))
                continue;
            if (network.AddressFamily != address.AddressFamily || length <= bestLength) continue;
            if (Contains(network, length, address))
            {
                best = value;
                bestLength = length;
            }
        }
        return best;
    }

    private static bool Contains(IPAddress network, int length, IPAddress address)
    {
        var n = network.GetAddressBytes();
        var a = address.GetAddressBytes();
        for (var bit = 0; bit < length && bit < n.Length * 8; bit++)
        {
            var mask = 0x80 >> (bit % 8);
            if ((n[bit / 8] & mask) != (a[bit / 8] & mask)) return false;
        }
        return true;
    }

    private static Dictionary<string, string> ParseQuery(string query) =>
        query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .GroupBy(p => Uri.UnescapeDataString(p[0]))
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().Length > 1 ? g.First()[1] : string.Empty));

    private static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
}
