// HubStandIn: a plain stand-in for the launcher hub (the sign-in, game, licence and billing server
// behind ProductConstants.ApiRoot), which cannot be had here. It is not the real server. It serves
// HTTPS on loopback with a certificate that it makes and saves as a PEM file, reads its accounts
// from hub-data.json beside it, keeps sessions, hardware reports and usage events in memory, and
// answers from that data and the request. The launcher suite reaches it through IXMEREN_API_ROOT.
//
//   dotnet run --project stubs/HubStandIn -- --port 5443 --cert-file /tmp/hub-cert.pem
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
int port = int.Parse(builder.Configuration["port"] ?? "5443");
string certFile = Path.GetFullPath(builder.Configuration["cert-file"] ?? "hub-cert.pem");
string dataFile = builder.Configuration["data-file"] ?? Path.Combine(AppContext.BaseDirectory, "hub-data.json");
X509Certificate2 certificate = CreateCertificate(certFile);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
var hub = new Hub(JsonNode.Parse(File.ReadAllText(dataFile))!["accounts"]!.AsArray());

app.MapPost("/wp-json/hub/api/user_login", async (HttpContext http) =>
{
    JsonObject body = await Body(http);
    Account? account = hub.Find(Text(body, "username"));
    if (account == null || account.Password != Text(body, "password"))
        return Error(403, "invalid_credentials", "用户名或密码错误");
    string device = Text(body, "device_id");
    lock (hub)
    {
        // A session that another device holds refuses the sign-in unless it is taken over.
        var held = hub.Sessions.Where(s => s.Value.Account == account).ToList();
        if (held.Any(s => s.Value.Device != device) && body["force_takeover"]?.GetValue<bool>() != true)
            return Error(409, "login_conflict", "该账号已在其他设备登录");
        foreach (var session in held) hub.Sessions.TryRemove(session.Key, out _);
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        hub.Sessions[token] = new Session(account, device);
        return Results.Json(new JsonObject
        {
            ["user_id"] = account.UserId, ["username"] = account.Username,
            ["display_name"] = (string?)account.Data["displayName"], ["email"] = (string?)account.Data["email"],
            ["balance"] = (string?)account.Data["balance"], ["logo"] = (string?)account.Data["logo"],
            ["avatar_url"] = (string?)account.Data["avatarUrl"], ["session_token"] = token,
            ["session_expires"] = DateTime.UtcNow.AddDays(7).ToString("o"),
            ["device_limit"] = (int?)account.Data["deviceLimit"] ?? 1,
            ["bound_device_count"] = hub.Sessions.Values.Where(s => s.Account == account).Select(s => s.Device).Distinct().Count(),
            ["usage_count"] = account.UsageEvents.Count,
            ["paid_application_ids"] = account.Data["paidApplicationIds"]?.DeepClone() ?? new JsonArray()
        });
    }
});

app.MapPost("/wp-json/hub/api/launcher_session_validate", async (HttpContext http) =>
{
    Session? session = hub.Authenticate(http);
    if (session == null) return Error(401, "invalid_session", "登录会话已失效");
    JsonObject body = await Body(http);
    bool recorded = body["hardware"] is JsonObject hardware && hardware["launcher_version"] != null;
    if (recorded) lock (hub) session.Account.HardwareReports.Add(body["hardware"]!.DeepClone());
    return Results.Json(new JsonObject { ["valid"] = true, ["hardware_recorded"] = recorded });
});

app.MapPost("/wp-json/hub/api/launcher_logout", (HttpContext http) =>
{
    if (hub.Authenticate(http) == null) return Error(401, "invalid_session", "登录会话已失效");
    hub.Sessions.TryRemove(Hub.Token(http), out _);
    return Results.Json(new JsonObject { ["ok"] = true });
});

app.MapPost("/wp-json/ixmeren/v2/usage/events", async (HttpContext http) =>
{
    Session? session = hub.Authenticate(http);
    if (session == null) return Error(401, "invalid_session", "登录会话已失效");
    JsonObject body = await Body(http);
    string type = Text(body, "event_type");
    if ((long?)body["user_id"] != session.Account.UserId || Text(body, "app_kind").Length == 0 || Text(body, "app_identifier").Length == 0 ||
        !Guid.TryParse(Text(body, "usage_session_id"), out _) || !new[] { "start", "heartbeat", "end" }.Contains(type) ||
        !DateTimeOffset.TryParse(Text(body, "event_time"), out _))
        return Error(422, "invalid_usage_event", "使用事件格式无效");
    lock (hub) session.Account.UsageEvents.Add(body);
    return Results.Json(new JsonObject { ["stored"] = true }, statusCode: 201);
});

// The stand-in's own view, for tests: what it has recorded for an account.
app.MapGet("/stand-in/accounts/{username}", (string username) =>
{
    Account? account = hub.Find(username);
    if (account == null) return Error(404, "not_found", "账号不存在");
    lock (hub)
        return Results.Json(new JsonObject
        {
            ["sessions"] = hub.Sessions.Values.Count(s => s.Account == account),
            ["hardwareReports"] = new JsonArray(account.HardwareReports.Select(h => h.DeepClone()).ToArray()),
            ["usageEvents"] = new JsonArray(account.UsageEvents.Select(e => e.DeepClone()).ToArray())
        });
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"HubStandIn listening on https://localhost:{port}/ (certificate {certFile})"));
app.Run();

static async Task<JsonObject> Body(HttpContext http)
{
    try { return JsonNode.Parse(await new StreamReader(http.Request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject(); }
    catch (System.Text.Json.JsonException) { return new JsonObject(); }
}

static string Text(JsonObject body, string name) =>
    body[name] is JsonValue value && value.TryGetValue(out string? text) ? text : string.Empty;

static IResult Error(int status, string code, string message) =>
    Results.Json(new JsonObject { ["code"] = code, ["message"] = message, ["data"] = new JsonObject { ["status"] = status } }, statusCode: status);

// A self-signed certificate for localhost and 127.0.0.1, saved as PEM so that clients can trust it.
// Each one has a subject of its own, so a trust store that already holds an earlier one adds it.
static X509Certificate2 CreateCertificate(string pemFile)
{
    using RSA key = RSA.Create(2048);
    var request = new CertificateRequest($"CN=localhost, OU=HubStandIn {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    Directory.CreateDirectory(Path.GetDirectoryName(pemFile)!);
    File.WriteAllText(pemFile, created.ExportCertificatePem());
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
}

sealed class Account(JsonNode data)
{
    public JsonNode Data { get; } = data;
    public long UserId => (long)Data["userId"]!;
    public string Username => (string)Data["username"]!;
    public string Password => (string)Data["password"]!;
    public List<JsonNode> HardwareReports { get; } = new();
    public List<JsonNode> UsageEvents { get; } = new();
}

sealed record Session(Account Account, string Device);

sealed class Hub(JsonArray accounts)
{
    private readonly List<Account> _accounts = accounts.Select(a => new Account(a!)).ToList();
    public ConcurrentDictionary<string, Session> Sessions { get; } = new();

    public Account? Find(string name) => _accounts.FirstOrDefault(a =>
        string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase) ||
        string.Equals((string?)a.Data["email"], name, StringComparison.OrdinalIgnoreCase));

    public static string Token(HttpContext http)
    {
        string header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : string.Empty;
    }

    public Session? Authenticate(HttpContext http) => Sessions.TryGetValue(Token(http), out Session? session) ? session : null;
}
