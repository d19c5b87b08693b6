// Stands in for the projects' account servers, which can't be had here: one ASP.NET Core app on 127.0.0.1:443
// (TLS certificate from stubs/start) answers for every project of Tenant.All, told apart by the request's Host,
// exactly what AccountApi asks. Its state lives in memory; it prints each project's current sign-in code.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Taltedex;

var gate = new object();
var codes = new Dictionary<string, (Tenant Tenant, int User)>();
var devices = new Dictionary<(Tenant Tenant, string Hwid), Device>();
var failures = new Dictionary<string, int>();
var users = 0;

void Issue(Tenant tenant)
{
    var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
    codes[code] = (tenant, ++users);
    Console.WriteLine($"Код входа для проекта {tenant.Name} ({tenant.Id}): {code}");
}

Tenant? Project(HttpRequest request) => Tenant.All.FirstOrDefault(tenant => new Uri(tenant.ApiBase).Host == request.Host.Host
    || tenant.Subscription == request.Host.Host || tenant.SubscriptionAliases.Contains(request.Host.Host));

foreach (var tenant in Tenant.All)
    Issue(tenant);

var app = WebApplication.Create(args);

app.MapPost("/api/apk/link-code", (LinkCode body, HttpRequest request) =>
{
    var tenant = Project(request)!;
    lock (gate)
    {
        var error = !Regex.IsMatch(body.Code ?? "", "^[A-Za-z0-9]{6}$") ? "bad_code"
            : !codes.TryGetValue(body.Code!, out var owner) || owner.Tenant != tenant ? "code_not_found"
            : null;
        if (error is not null)
        {
            failures[body.Hwid ?? ""] = failures.GetValueOrDefault(body.Hwid ?? "") + 1;
            return failures[body.Hwid ?? ""] >= 6 ? Results.StatusCode(429)
                : Results.Json(new { error }, statusCode: error == "bad_code" ? 400 : 404);
        }
        var device = new Device(codes[body.Code!].User, Guid.NewGuid(), Guid.NewGuid().ToString("N"), DateTime.UtcNow.AddDays(30));
        codes.Remove(body.Code!);
        devices[(tenant, body.Hwid ?? "")] = device;
        Issue(tenant);
        return Results.Json(new { ok = true, owner_user_id = device.User, uuid = device.Uuid, sub_url = $"https://{tenant.Subscription}/sub2/{device.Token}" });
    }
});

app.MapGet("/api/apk/link", (string device, HttpRequest request) =>
{
    var tenant = Project(request)!;
    lock (gate)
        return devices.TryGetValue((tenant, device), out var bound)
            ? Results.Json(new { linked = true, uuid = bound.Uuid, sub_url = $"https://{tenant.Subscription}/sub2/{bound.Token}",
                remaining_gb = 50, expires_at = bound.Expires.ToString("yyyy-MM-ddTHH:mm:ssZ") })
            : Results.Json(new { linked = false });
});

app.MapGet("/sub2/{token}", (string token, HttpRequest request) =>
{
    var tenant = Project(request)!;
    Device? device;
    lock (gate)
        device = devices.FirstOrDefault(pair => pair.Key.Tenant == tenant && pair.Value.Token == token).Value;
    var pinned = AllowedEndpoint.All.FirstOrDefault(endpoint => endpoint.Project == tenant.Id);
    if (device is null || pinned is null) return Results.NotFound();
    string Link(AllowedEndpoint endpoint, string name) => $"vless://{device.Uuid}@{endpoint.Address}:{endpoint.Port}?security=tls"
        + $"&sni={endpoint.TlsName}&type={endpoint.Transport}&host={endpoint.Authority}&path={Uri.EscapeDataString(endpoint.Path)}#{name}";
    var links = Link(pinned with { Port = 8443 }, "other") + "\n" + Link(pinned, Uri.EscapeDataString(tenant.Name)) + "\n";
    return Results.Text(Convert.ToBase64String(Encoding.UTF8.GetBytes(links)), "text/plain");
});

app.Run();

record LinkCode(string? Code, string? Hwid);

record Device(int User, Guid Uuid, string Token, DateTime Expires);
