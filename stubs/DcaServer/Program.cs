// Stand-in for the Labrador web server (not the real one): the JSON actions Labrador_server.Server posts,
// the MIB scripts and the update file, over https://localhost:PORT/ with a self-signed certificate.
// Usage: dotnet DcaServer.dll DATADIR [PORT]   (PORT also from DCASERVER_PORT, default 8443)
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

string data = Path.GetFullPath(args.Length > 0 ? args[0] : "dcaserver-data");
int port = int.Parse(args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("DCASERVER_PORT") ?? "8443");
object gate = new object();

// First start: seed data and a certificate for the name localhost.
if (!File.Exists(Path.Combine(data, "accounts.json")))
    CopyDir(Path.Combine(AppContext.BaseDirectory, "seed"), data);
foreach (string dir in new[] { "commands", "updates", "devices", "mibwalks" }) Directory.CreateDirectory(Path.Combine(data, dir));
string pfx = Path.Combine(data, "server.pfx");
if (!File.Exists(pfx))
{
    using RSA key = RSA.Create(2048);
    var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddDnsName("localhost");
    req.CertificateExtensions.Add(san.Build());
    // Its own issuer (CA, keyCertSign), so a store that holds it can anchor the chain with it.
    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using X509Certificate2 made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
    File.WriteAllText(Path.Combine(data, "server.crt"), made.ExportCertificatePem() + "\n");
}
X509Certificate2 cert = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, o => o.UseHttps(cert)));
var app = builder.Build();

app.MapPost("/labrador/json_server2.php", async (HttpRequest http) =>
{
    JsonObject rq = JsonNode.Parse(await new StreamReader(http.Body).ReadToEndAsync()).AsObject();
    lock (gate)
    {
        JsonObject reply = Handle(rq);
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {rq["action"]} {rq["username"]} -> {reply.ToJsonString()}");
        return Results.Text(reply.ToJsonString(), "application/json");
    }
});
app.MapGet("/labrador/mibScripts2/list.php", () =>
{
    // The names of the scripts kept, one a line; a hand-kept mibScripts/list.txt takes their place when present.
    string dir = Path.Combine(data, "mibScripts"), list = Path.Combine(dir, "list.txt");
    if (File.Exists(list)) return Results.Text(File.ReadAllText(list));
    return Results.Text(string.Join("\n", Directory.GetFiles(dir).Select(Path.GetFileName).Where(n => n != "list.txt").Order()) + "\n");
});
app.MapGet("/labrador/mibScripts2/{name}", (string name) => ServeFile(Path.Combine(data, "mibScripts", Path.GetFileName(name))));
app.MapGet("/labrador/updates/{name}", (string name) => ServeFile(Path.Combine(data, "updates", Path.GetFileName(name))));
app.Run();

JsonObject Handle(JsonObject rq)
{
    string action = (string)rq["action"] ?? "";
    JsonObject account = ((JsonObject)Load("accounts.json"))["accounts"].AsArray().Select(a => a.AsObject())
        .FirstOrDefault(a => (string)a["username"] == (string)rq["username"] && (string)a["password"] == (string)rq["password"]);
    if (action == "login")
        return account == null ? new JsonObject { ["success"] = false } : new JsonObject { ["success"] = true, ["siteid"] = (int)account["siteid"] };
    // Every other action needs the account and its own site id.
    int site = account == null ? 0 : (int)account["siteid"];
    if (account == null || rq["siteid"] == null || (int)rq["siteid"] != site)
        return new JsonObject { ["success"] = false };
    string sitePath = $"sites/{site}.json";
    switch (action)
    {
        case "siteinfo":
            JsonObject settings = (JsonObject)Load(sitePath);
            settings.Remove("_comment");
            return new JsonObject { ["settings"] = settings };
        case "savesettings":
            // Keeps only the fields that are the site's; the rest of the agent's settings stay local.
            JsonObject kept = (JsonObject)Load(sitePath);
            foreach (var field in rq["settings"].AsObject())
                if (kept.ContainsKey(field.Key) && field.Key != "_comment") kept[field.Key] = field.Value?.DeepClone();
            Save(sitePath, kept);
            return new JsonObject { ["success"] = true };
        case "printer":
            JsonObject prn = rq["printer"].AsObject();
            string id = ((string)prn["macAddress"] ?? (string)prn["ipAddress"] ?? "unknown").Replace(":", "");
            Save($"devices/{site}/{Path.GetFileName(id)}.json", prn);
            return new JsonObject { ["success"] = true };
        case "mibwalk":
            Save($"mibwalks/{site}/{DateTime.Now:yyyyMMdd-HHmmss-fff}.json", rq["mibwalk"]);
            return new JsonObject { ["success"] = true };
        case "updatercmds":
            // Queued commands, one a line in commands/SITEID.txt, are handed out once, for service 1 (LabService).
            string queue = Path.Combine(data, "commands", $"{site}.txt");
            string[] cmds = File.Exists(queue) ? File.ReadAllLines(queue).Select(c => c.Trim()).Where(c => c != "").ToArray() : [];
            File.Delete(queue);
            if (cmds.Length == 0) return new JsonObject { ["commands"] = "NONE" };
            return new JsonObject { ["commands"] = new JsonArray(cmds.Select(c => (JsonNode)c).ToArray()), ["service"] = 1 };
        case "checkupdate":
            // updates/version.json names the newest version and its file in updates/.
            JsonObject newest = File.Exists(Path.Combine(data, "updates", "version.json")) ? (JsonObject)Load("updates/version.json") : null;
            if (newest == null) return new JsonObject { ["update"] = false, ["updateUrl"] = "", ["fileName"] = "" };
            bool newer = !Version.TryParse((string)rq["version"], out Version posted) || Version.Parse((string)newest["version"]) > posted;
            string file = (string)newest["fileName"];
            return new JsonObject { ["update"] = newer, ["updateUrl"] = $"https://localhost:{port}/labrador/updates/{Uri.EscapeDataString(file)}", ["fileName"] = file };
        default:
            return new JsonObject { ["success"] = false, ["error"] = "unknown action " + action };
    }
}

JsonNode Load(string rel) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, rel)));

void Save(string rel, JsonNode node)
{
    string path = Path.Combine(data, rel);
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    File.WriteAllText(path, node.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
}

IResult ServeFile(string path) => File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();

static void CopyDir(string from, string to)
{
    Directory.CreateDirectory(to);
    foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
    foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
}
