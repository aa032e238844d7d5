// HubStandIn: a plain stand-in for the launcher hub (the sign-in, game, licence and billing server
// behind ProductConstants.ApiRoot), which cannot be had here. It is not the real server. It serves
// HTTPS on loopback with a certificate that it makes and saves as a PEM file, reads its accounts,
// catalog, releases and rankings from hub-data.json beside it, keeps what changes (sessions,
// reports, wallets, purchases) in memory, and answers from that data and the request. As a licence
// and billing stand-in it always refuses a launch grant, never grants the node editor, and says the
// full game is not bought unless a test's own call marks it. The launcher suite reaches it
// through IXMEREN_API_ROOT.
//
// It also serves a launcher update made from the built suite's folder (the repository's bin/, or
// --launcher-folder).
//
//   dotnet run --project stubs/HubStandIn -- --port 5443 --cert-file /tmp/hub-cert.pem
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
int port = int.Parse(builder.Configuration["port"] ?? "5443");
string certFile = Path.GetFullPath(builder.Configuration["cert-file"] ?? "hub-cert.pem");
string dataFile = builder.Configuration["data-file"] ?? Path.Combine(AppContext.BaseDirectory, "hub-data.json");
string launcherFolder = builder.Configuration["launcher-folder"] ?? RepositoryBin();
X509Certificate2 certificate = CreateCertificate(certFile);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
var hub = new Hub(JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject());
// Packages that the stand-in builds when it starts and serves under /packages/.
var packages = new Dictionary<string, byte[]>
{
    [$"PowerGridTycoon-{hub.Release["version"]}.zip"] = Zip(new()
    {
        ["PowerGridTycoon/PowerGridTycoon.exe"] = "",
        ["PowerGridTycoon/versions/PowerGridTycoon_versions.dll"] = (string)hub.Release["version"]!
    })
};
using (var launcher = new MemoryStream())
{
    ZipFile.CreateFromDirectory(launcherFolder, launcher);
    packages[$"IxmeRen-{hub.Data["launcherManifest"]!["version"]}.zip"] = launcher.ToArray();
}
foreach (JsonNode? dlc in hub.Data["dlcs"]!.AsArray())
    packages[$"dlc-{dlc!["id"]}.zip"] = Zip(new() { [$"PowerGridTycoon/PowerGridTycoonData/DLC/{dlc["id"]}/content.pak"] = $"{dlc["title"]} {dlc["version"]}" });
string launcherApi = "/wp-json/simsub/v1/launcher/";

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

app.MapGet("/wp-json/simsub/v1/launcher/account-summary", (HttpContext http) =>
{
    Session? session = hub.Authenticate(http);
    if (session == null) return Error(401, "invalid_session", "登录会话已失效");
    Account account = session.Account;
    lock (hub)
    {
        var summary = new JsonObject { ["revenueWallet"] = account.Wallet(), ["pendingGridVoucherBalance"] = account.Pending };
        foreach (string key in new[] { "hubVoucherBalance", "gridVoucherBalance", "goldBalance", "gameBalance", "lifetimeRevenue", "playerLevel", "hasCloudSave", "gameDate", "playHours", "completedCampaigns" })
            summary[key] = account.Data[key]?.DeepClone();
        return Results.Json(summary);
    }
});

app.MapPost("/wp-json/simsub/v1/launcher/quiz-income/claim", (HttpContext http) =>
{
    Session? session = hub.Authenticate(http);
    if (session == null) return Error(401, "invalid_session", "登录会话已失效");
    Account account = session.Account;
    lock (hub)
    {
        decimal claimed = account.Pending;
        if (claimed > 0)
        {
            // Whole seconds, so the entry lies inside a window that ends now.
            account.Ledger.Add(new LedgerEntry(account.Ledger.Count + 1, claimed, "income", DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()), "答题收益入账"));
            account.Pending = 0;
            account.WalletRevision++;
        }
        return Results.Json(new JsonObject { ["claim"] = new JsonObject { ["claimed"] = claimed, ["deferred"] = false }, ["revenueWallet"] = account.Wallet() });
    }
});

app.MapGet(launcherApi + "revenue-wallet/ledger", (HttpContext http, string? cursor, long? windowEnd) =>
{
    Session? session = hub.Authenticate(http);
    if (session == null) return Error(401, "invalid_session", "登录会话已失效");
    Account account = session.Account;
    const int pageSize = 2;
    long end = windowEnd > 0 ? windowEnd.Value : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    DateTimeOffset endTime = DateTimeOffset.FromUnixTimeSeconds(end), startTime = endTime.AddHours(-72);
    long before = long.TryParse(cursor, out long id) ? id : long.MaxValue;
    lock (hub)
    {
        var window = account.Ledger.Where(e => e.At >= startTime && e.At <= endTime).OrderByDescending(e => e.Id).ToList();
        var page = window.Where(e => e.Id < before).Take(pageSize).ToList();
        bool more = window.Any(e => e.Id < (page.Count > 0 ? page[^1].Id : before));
        decimal running = account.Ledger.Where(e => e.Id <= (page.Count > 0 ? page[0].Id : 0)).Sum(e => e.Amount);
        var items = new JsonArray();
        foreach (LedgerEntry entry in page)
        {
            items.Add(new JsonObject
            {
                ["id"] = entry.Id, ["amount"] = entry.Amount, ["balanceAfter"] = running, ["direction"] = entry.Direction,
                ["occurredAtUtc"] = Utc(entry.At), ["description"] = entry.Description, ["source"] = "stand-in"
            });
            running -= entry.Amount;
        }
        JsonObject result = account.Wallet();
        result["retentionHours"] = 72;
        result["windowEndUnixSeconds"] = end;
        result["windowStartUtc"] = Utc(startTime);
        result["windowEndUtc"] = Utc(endTime);
        result["ledgerCoverageStartedAtUtc"] = Utc(startTime);
        result["summary"] = new JsonObject { ["income"] = window.Where(e => e.Amount > 0).Sum(e => e.Amount), ["expense"] = -window.Where(e => e.Amount < 0).Sum(e => e.Amount) };
        result["items"] = items;
        result["hasMore"] = more;
        result["nextCursor"] = more ? page[^1].Id.ToString() : "";
        return Results.Json(result);
    }
});

app.MapGet("/wp-json/simsub/v1/versions", () => Results.Json(new JsonObject { ["items"] = hub.Data["versions"]!.DeepClone() }));
app.MapGet(launcherApi + "full-release", () => Results.Json(hub.Data["fullLauncherRelease"]!.DeepClone()));
app.MapGet(launcherApi + "complaint-rankings", () => Results.Json(new JsonObject { ["items"] = hub.Data["complaintRankings"]!.DeepClone() }));
app.MapGet("/wp-json/hub/api/ReadALLContentsTable", () => Results.Json(new JsonObject { ["items"] = hub.Data["catalog"]!.DeepClone() }));
app.MapGet("/ixmeren/Legacy/legacy-launcher-release.json", (HttpContext http) =>
{
    JsonObject manifest = hub.Data["launcherManifest"]!.DeepClone().AsObject();
    Describe(manifest, http, $"IxmeRen-{manifest["version"]}.zip", "size", "sha256");
    return Results.Json(manifest);
});

app.MapGet(launcherApi + "rankings", (string? metric, int? limit) =>
{
    var units = new Dictionary<string, string> { ["balance"] = "元", ["revenue"] = "元", ["hours"] = "小时", ["debt"] = "元" };
    string key = metric != null && units.ContainsKey(metric) ? metric : "balance";
    var rows = hub.Data["players"]!.AsArray().OrderByDescending(p => (decimal)p![key]!).Take(Math.Max(1, limit ?? 20)).Select((p, i) =>
    {
        JsonObject row = p!.DeepClone().AsObject();
        row["rank"] = i + 1;
        row["metricValue"] = ((decimal)p[key]!).ToString();
        row["metricUnit"] = units[key];
        return (JsonNode)row;
    });
    return Results.Json(new JsonObject { ["items"] = new JsonArray(rows.ToArray()) });
});

app.MapGet("/wp-json/simsub/v1/launcher/game-release", (HttpContext http) =>
{
    if (hub.Authenticate(http) == null) return Error(401, "invalid_session", "登录会话已失效");
    JsonObject release = hub.Release.DeepClone().AsObject();
    Describe(release, http, $"PowerGridTycoon-{release["version"]}.zip", "packageSize", "packageSha256");
    return Results.Json(release);
});

app.MapGet("/packages/{name}", (string name) =>
    packages.TryGetValue(name, out byte[]? bytes) ? Results.Bytes(bytes, "application/zip") : Error(404, "not_found", "安装包不存在"));

// A licence server stand-in: the launch grant is always refused as not bought.
app.MapPost("/wp-json/simsub/v1/license/launch-grant", (HttpContext http) =>
{
    if (hub.Authenticate(http) == null) return Error(401, "invalid_session", "登录会话已失效");
    return Results.Json(new JsonObject
    {
        ["code"] = "purchase_required", ["message"] = "当前账号尚未获得电网大亨完整版授权",
        ["purchaseUrl"] = (string?)hub.Data["purchaseUrl"], ["data"] = new JsonObject { ["status"] = 403 }
    }, statusCode: 403);
});

app.MapGet(launcherApi + "commerce", (HttpContext http) =>
{
    Session? session = hub.Authenticate(http);
    if (session == null) return Error(401, "invalid_session", "登录会话已失效");
    // The tester reward programme and its list, and the account's own place on it.
    JsonNode testers = hub.Data["testerRewards"]!;
    JsonNode? tester = session.Account.Data["tester"];
    return Results.Json(new JsonObject
    {
        ["launchPolicy"] = new JsonObject
        {
            ["enforcementEnabled"] = true, ["fullLaunchAllowed"] = session.Account.FullGameBought,
            ["purchaseUrl"] = (string?)hub.Data["purchaseUrl"], ["steamDemoUrl"] = (string?)hub.Data["steamDemoUrl"]
        },
        ["reward"] = new JsonObject
        {
            ["enabled"] = testers["enabled"]!.DeepClone(), ["topN"] = testers["topN"]!.DeepClone(), ["mode"] = testers["mode"]!.DeepClone(),
            ["eligible"] = (bool?)tester?["eligible"] ?? false, ["locked"] = (bool?)tester?["locked"] ?? false, ["rank"] = (int?)tester?["rank"] ?? 0
        },
        ["items"] = testers["items"]!.DeepClone()
    });
});

// Node editor access is never granted here.
app.MapGet("/wp-json/simsub/v1/node-editor/access", (HttpContext http) =>
    hub.Authenticate(http) == null ? Error(401, "invalid_session", "登录会话已失效")
        : Results.Json(new JsonObject { ["enabled"] = true, ["allowed"] = false, ["reasonCode"] = "not_entitled", ["modes"] = new JsonArray(), ["matchedModes"] = new JsonArray() }));

// The DLC store: a catalogue in pages, free claims, gold purchases, and Alipay or WeChat orders
// that stay pending until a test's own call marks them paid. An idempotency key gives back its order.
app.MapGet(launcherApi + "dlc", (HttpContext http, int? page, string? owned) =>
{
    Session? session = hub.Authenticate(http);
    if (session == null) return Error(401, "invalid_session", "登录会话已失效");
    const int perPage = 2;
    lock (hub)
    {
        var rows = hub.Data["dlcs"]!.AsArray().Select(d => d!.DeepClone().AsObject()).ToList();
        rows.ForEach(row => row["owned"] = session.Account.OwnedDlcs.Contains((int)row["id"]!));
        if (owned == "1") rows = rows.Where(row => (bool)row["owned"]!).ToList();
        int pages = Math.Max(1, (rows.Count + perPage - 1) / perPage), current = Math.Clamp(page ?? 1, 1, pages);
        return Results.Json(new JsonObject { ["page"] = current, ["totalPages"] = pages, ["items"] = new JsonArray(rows.Skip((current - 1) * perPage).Take(perPage).ToArray<JsonNode>()) });
    }
});

app.MapPost(launcherApi + "dlc/{id:int}/orders", async (HttpContext http, int id) =>
{
    Session? session = hub.Authenticate(http);
    if (session == null) return Error(401, "invalid_session", "登录会话已失效");
    JsonObject body = await Body(http);
    string key = http.Request.Headers["Idempotency-Key"].ToString();
    Account account = session.Account;
    lock (hub)
    {
        JsonObject? order = account.Orders.FirstOrDefault(o => key.Length > 0 && (string?)o["key"] == key);
        if (order != null) return Results.Json(order);
        JsonNode? dlc = hub.Data["dlcs"]!.AsArray().FirstOrDefault(d => (int)d!["id"]! == id);
        if (dlc == null) return Error(404, "not_found", "DLC 不存在");
        string method = Text(body, "method");
        long gold = (long)dlc["priceGold"]!, minor = (long)dlc["priceMinor"]!;
        long price = method == "gold" ? gold : method == "alipay" || method == "wechat" ? minor : 0;
        if ((method == "free" && (gold != 0 || minor != 0)) || (method != "free" && price <= 0) || (long?)body["expectedAmount"] != price || Text(body, "manifestHash") != (string?)dlc["manifestHash"])
            return Error(409, "price_changed", "DLC 价格或内容已变化，请刷新后重试");
        string status = account.OwnedDlcs.Contains(id) ? "owned" : method == "alipay" || method == "wechat" ? "pending" : "paid";
        if (status == "paid" && method == "gold")
        {
            decimal balance = decimal.Parse((string)account.Data["goldBalance"]!);
            if (balance < gold) return Error(402, "insufficient_gold", "金币不足");
            account.Data["goldBalance"] = (balance - gold).ToString();
        }
        if (status == "paid") account.OwnedDlcs.Add(id);
        string number = $"DLC{account.UserId}-{account.Orders.Count + 1:D4}";
        order = new JsonObject
        {
            ["orderNo"] = number, ["key"] = key, ["dlcId"] = id, ["method"] = method, ["amount"] = price, ["status"] = status,
            ["checkoutUrl"] = status == "pending" ? $"https://checkout.example/pay/{number}" : ""
        };
        account.Orders.Add(order);
        return Results.Json(order);
    }
});

app.MapGet(launcherApi + "dlc/orders/{number}", (HttpContext http, string number) =>
{
    Session? session = hub.Authenticate(http);
    if (session == null) return Error(401, "invalid_session", "登录会话已失效");
    lock (hub)
    {
        JsonObject? order = session.Account.Orders.FirstOrDefault(o => (string?)o["orderNo"] == number);
        return order == null ? Error(404, "not_found", "订单不存在") : Results.Json(order);
    }
});

app.MapPost(launcherApi + "dlc/{id:int}/download", (HttpContext http, int id) =>
{
    Session? session = hub.Authenticate(http);
    if (session == null) return Error(401, "invalid_session", "登录会话已失效");
    if (!session.Account.OwnedDlcs.Contains(id)) return Error(403, "not_owned", "当前账号未拥有此 DLC");
    var download = new JsonObject { ["id"] = id };
    Describe(download, http, $"dlc-{id}.zip", "packageSize", "packageSha256");
    return Results.Json(download);
});

// The knowledge quiz, the certificate exams and the recruitment market, as FeatureRequestAsync sends them.
var features = new Dictionary<string, Func<Features, Account, string, JsonObject, JsonObject>>
{
    ["quiz"] = (f, a, action, body) => f.Quiz(a, action, body),
    ["certificates"] = (f, a, action, body) => f.Certificates(a, action, body),
    ["recruitment"] = (f, a, action, body) => f.Recruitment(a, action, body)
};
foreach (var feature in features)
    app.MapPost(launcherApi + feature.Key + "/{**action}", async (HttpContext http, string action) =>
    {
        Session? session = hub.Authenticate(http);
        if (session == null) return Error(401, "invalid_session", "登录会话已失效");
        JsonObject body = await Body(http);
        try { lock (hub) return Results.Json(feature.Value(hub.Features, session.Account, action, body)); }
        catch (Refusal refusal) { return Error(refusal.Status, refusal.Code, refusal.Message); }
    });

// A test's own calls: mark the full game bought, pay an order, or start again from the data file.
app.MapPost("/stand-in/accounts/{username}/purchase", (string username) =>
{
    Account? account = hub.Find(username);
    if (account == null) return Error(404, "not_found", "账号不存在");
    account.FullGameBought = true;
    return Results.Json(new JsonObject { ["fullGameBought"] = true });
});
app.MapPost("/stand-in/orders/{number}/pay", (string number) =>
{
    lock (hub)
    {
        var (account, order) = hub.Order(number);
        if (order == null) return Error(404, "not_found", "订单不存在");
        order["status"] = "paid";
        order["checkoutUrl"] = "";
        account!.OwnedDlcs.Add((int)order["dlcId"]!);
        return Results.Json(order);
    }
});
app.MapPost("/stand-in/reset", () =>
{
    hub = new Hub(JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject());
    return Results.Json(new JsonObject { ["reset"] = true });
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

// Names a package built above in an answer: its address, and its size and SHA-256 under the keys that the client reads.
void Describe(JsonObject answer, HttpContext http, string name, string sizeKey, string sha256Key)
{
    answer["packageUrl"] = $"https://{http.Request.Host}/packages/{name}";
    answer[sizeKey] = packages[name].Length;
    answer[sha256Key] = Convert.ToHexString(SHA256.HashData(packages[name])).ToLowerInvariant();
}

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

static string Utc(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

static byte[] Zip(Dictionary<string, string> files)
{
    using var buffer = new MemoryStream();
    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        foreach (var file in files)
            using (var writer = new StreamWriter(zip.CreateEntry(file.Key).Open())) writer.Write(file.Value);
    return buffer.ToArray();
}

// The suite's build output: bin/ in the folder above the stand-in that holds IxmeRen.sln.
static string RepositoryBin()
{
    DirectoryInfo? folder = new(AppContext.BaseDirectory);
    while (folder != null && !File.Exists(Path.Combine(folder.FullName, "IxmeRen.sln"))) folder = folder.Parent;
    return Path.Combine(folder?.FullName ?? ".", "bin");
}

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
    public decimal Pending { get; set; } = (decimal?)data["pendingGridVoucherBalance"] ?? 0m;
    public bool FullGameBought { get; set; }
    public HashSet<int> OwnedDlcs { get; } = new();
    public List<JsonObject> Orders { get; } = new();
    public HashSet<string> AnsweredQuestions { get; } = new();
    public List<JsonObject> Certificates { get; } = new();
    public long WalletRevision { get; set; }
    public List<LedgerEntry> Ledger { get; } = (data["ledger"]?.AsArray() ?? new JsonArray()).Select((e, i) => new LedgerEntry(i + 1,
        (decimal)e!["amount"]!, (string)e["direction"]!, DateTimeOffset.UtcNow.AddHours(-(double)e["hoursAgo"]!), (string)e["description"]!)).ToList();
    public decimal WalletBalance => Ledger.Sum(e => e.Amount);

    public JsonObject Wallet() => new()
    {
        ["currency"] = "earned_grid_vouchers", ["earnedVoucherBalance"] = WalletBalance, ["ledgerEpoch"] = 1, ["walletRevision"] = WalletRevision
    };
}

sealed record LedgerEntry(long Id, decimal Amount, string Direction, DateTimeOffset At, string Description);

sealed record Session(Account Account, string Device);

sealed class Hub(JsonObject data)
{
    private readonly List<Account> _accounts = data["accounts"]!.AsArray().Select(a => new Account(a!)).ToList();
    public JsonObject Data { get; } = data;
    public JsonObject Release => Data["release"]!.AsObject();
    public Features Features => _features ??= new Features(Data, Find);
    private Features? _features;
    public ConcurrentDictionary<string, Session> Sessions { get; } = new();

    public Account? Find(string name) => _accounts.FirstOrDefault(a =>
        string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase) ||
        string.Equals((string?)a.Data["email"], name, StringComparison.OrdinalIgnoreCase));

    public static string Token(HttpContext http)
    {
        string header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : string.Empty;
    }

    public (Account?, JsonObject?) Order(string number) => _accounts.SelectMany(a => a.Orders.Select(o => (a, o)))
        .Where(p => (string?)p.o["orderNo"] == number).Select(p => ((Account?)p.a, (JsonObject?)p.o)).FirstOrDefault();

    public Session? Authenticate(HttpContext http) => Sessions.TryGetValue(Token(http), out Session? session) ? session : null;
}
