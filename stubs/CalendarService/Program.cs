// Stand-in for the two calendar web services that the plug-ins call: Microsoft Graph's calendar view and
// Google Calendar v3 (colors, calendarList, events). It serves the events of a JSON data file that the tester
// writes (read again for each request), those that overlap the range that the request asks for.
//
// It is also the HTTPS proxy that the clients reach through HTTPS_PROXY=http://127.0.0.1:PORT: it answers
// CONNECT, and ends TLS for the requested host with a certificate from its own CA, written to the CA file that
// SSL_CERT_FILE names for the clients.
//
// Usage: CalendarService <data file> <CA file> [port]; it prints "listening on 127.0.0.1:PORT".
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var dataFile = args[0];
using var caKey = RSA.Create(2048);
var caRequest = new CertificateRequest("CN=Calendar stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(args[1], ca.ExportCertificatePem());

var certificates = new Dictionary<string, X509Certificate2>();
var listener = new TcpListener(IPAddress.Loopback, args.Length > 2 ? int.Parse(args[2]) : 0);
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Tunnel(client));
}

async Task Tunnel(TcpClient client)
{
    using var _ = client;
    try
    {
        var stream = client.GetStream();
        var connect = await ReadHead(stream);
        if (connect == null || !connect[0].StartsWith("CONNECT ", StringComparison.Ordinal))
        {
            await Respond(stream, 405, new JObject { ["error"] = "only CONNECT is served" });
            return;
        }

        var host = connect[0].Split(' ')[1].Split(':')[0];
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
        using var tls = new SslStream(stream);
        await tls.AuthenticateAsServerAsync(CertificateFor(host));
        while (await ReadHead(tls) is { } request)
        {
            var (status, body) = Answer(host, request);
            await Respond(tls, status, body);
        }
    }
    catch (Exception ex) when (ex is IOException or AuthenticationException)
    {
        Console.Error.WriteLine($"connection ended: {ex.Message}");
    }
}

X509Certificate2 CertificateFor(string host)
{
    lock (certificates)
    {
        if (certificates.TryGetValue(host, out var known))
            return known;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(8));
        using var withKey = issued.CopyWithPrivateKey(key);
        return certificates[host] = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }
}

(int, JToken) Answer(string host, string[] request)
{
    var target = new Uri("https://" + host + request[0].Split(' ')[1]);
    var query = target.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split('=', 2))
        .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
    var path = Uri.UnescapeDataString(target.AbsolutePath).TrimEnd('/');
    var authorization = request.Skip(1).Select(h => h.Split(':', 2)).FirstOrDefault(h => h[0].Trim().Equals("Authorization", StringComparison.OrdinalIgnoreCase))?[1].Trim();
    using var reader = new JsonTextReader(File.OpenText(dataFile)) { DateParseHandling = DateParseHandling.None };
    var data = JObject.Load(reader);
    var service = host switch
    {
        "graph.microsoft.com" => (JObject)data["graph"],
        "www.googleapis.com" => (JObject)data["google"],
        _ => null
    };
    if (service == null)
        return (404, new JObject { ["error"] = $"{host} is not served" });
    // The whole Authorization header must equal "Bearer " plus the token in the data file. The
    // real services accept only tokens they issued themselves.
    if (authorization != "Bearer " + service["token"])
        return (401, new JObject
        {
            ["error"] = host == "graph.microsoft.com"
                ? new JObject { ["code"] = "InvalidAuthenticationToken", ["message"] = "Access token is invalid." }
                : new JObject { ["code"] = 401, ["message"] = "Invalid Credentials" }
        });

    if (path == "/v1.0/me/calendar/calendarview")
    {
        var fields = query.GetValueOrDefault("$select")?.Split(',');
        var events = InRange(service["events"], query["startdatetime"], query["enddatetime"], e => e["start"]["dateTime"], e => e["end"]["dateTime"]);
        // The whole matching set comes back in one "value" array with no @odata.nextLink, unlike
        // Microsoft Graph, which returns calendarView results in pages.
        return (200, new JObject { ["value"] = new JArray(events.Select(e => fields == null ? e : new JObject(fields.Where(f => e[f] != null).Select(f => new JProperty(f, e[f]))))) });
    }

    if (path == "/calendar/v3/colors")
        return (200, new JObject { ["kind"] = "calendar#colors", ["calendar"] = service["colors"] });

    var calendars = service["calendars"].Children<JObject>();
    // Everything comes back in one response with no nextPageToken, unlike Google Calendar, which
    // can page calendarList.
    if (path == "/calendar/v3/users/me/calendarList")
        return (200, new JObject { ["kind"] = "calendar#calendarList", ["items"] = new JArray(calendars.Select(c => new JObject(c.Properties().Where(p => p.Name != "events")))) });

    var calendar = calendars.FirstOrDefault(c => path == $"/calendar/v3/calendars/{c["id"]}/events");
    if (calendar != null)
    {
        // Only timeMin and timeMax are read; other events.list parameters such as singleEvents,
        // orderBy and pageToken are ignored, unlike in Google Calendar, which acts on them.
        var events = InRange(calendar["events"], query["timeMin"], query["timeMax"], e => e["start"]["dateTime"] ?? e["start"]["date"], e => e["end"]["dateTime"] ?? e["end"]["date"]);
        return (200, new JObject { ["kind"] = "calendar#events", ["items"] = new JArray(events) });
    }

    return (404, new JObject { ["error"] = $"{path} is not served" });
}

// The events that overlap the range; a time without an offset is UTC.
static IEnumerable<JToken> InRange(JToken events, string from, string to, Func<JToken, JToken> start, Func<JToken, JToken> end)
{
    var rangeStart = Parse(from);
    var rangeEnd = Parse(to);
    return events.Where(e => Parse((string)start(e)) < rangeEnd && Parse((string)end(e)) > rangeStart);
}

static DateTimeOffset Parse(string time) =>
    DateTimeOffset.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

static async Task<string[]> ReadHead(Stream stream)
{
    var head = new StringBuilder();
    var buffer = new byte[1];
    while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
    {
        if (await stream.ReadAsync(buffer) == 0)
            return null;
        head.Append((char)buffer[0]);
    }

    return head.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
}

static async Task Respond(Stream stream, int status, JToken body)
{
    var content = Encoding.UTF8.GetBytes(body.ToString());
    var head = $"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {content.Length}\r\n\r\n";
    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
    await stream.WriteAsync(content);
}
