/*
 * Picks the first VLESS link in a subscription body that points at a pinned endpoint of the given
 * project, and pairs that endpoint with the link's user id. It returns null if no line qualifies.
 */
using System.Text;

namespace Taltedex;

internal sealed record TunnelProfile(AllowedEndpoint Endpoint, Guid User)
{
    internal static TunnelProfile? Select(Tenant tenant, string subscription)
    {
        var text = subscription.Trim();
        // Text without "://" is treated as base64. The URL-safe alphabet is mapped back and
        // padding restored, so a 10-character body gets two '=' to reach 12. A body that still
        // won't decode gives null.
        if (!text.Contains("://"))
        {
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(
                    text.Replace('-', '+').Replace('_', '/').PadRight((text.Length + 3) / 4 * 4, '=')));
            }
            catch (FormatException) { return null; }
        }
        foreach (var line in text.Split('\n'))
        {
            if (!Uri.TryCreate(line.Trim(), UriKind.Absolute, out var link) || link.Scheme != "vless"
                || !Guid.TryParseExact(link.UserInfo, "D", out var user))
                continue;
            var query = link.Query.TrimStart('?').Split('&');
            // Returns the first parameter with that name, unescaped, or null if the parameter is
            // absent.
            string? Value(string name) => query.Where(pair => pair.StartsWith(name + "="))
                .Select(pair => Uri.UnescapeDataString(pair.Substring(name.Length + 1))).FirstOrDefault();
            // Every field must match the pinned endpoint and TLS is required, so one differing
            // value skips the line.
            var endpoint = AllowedEndpoint.All.FirstOrDefault(pinned => pinned.Project == tenant.Id
                && pinned.Address == link.IdnHost && pinned.Port == link.Port && Value("security") == "tls"
                && pinned.TlsName == Value("sni") && pinned.Authority == Value("host")
                && pinned.Transport == Value("type") && pinned.Path == Value("path"));
            if (endpoint is not null)
                return new(endpoint, user);
        }
        return null;
    }
}
