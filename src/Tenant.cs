/*
 * Lists the known projects with their API base, subscription host and alias hosts, and turns a
 * user-supplied subscription URL into one on the tenant's main subscription host.
 */
using System.Text.RegularExpressions;

namespace Taltedex;

internal sealed record Tenant(string Id, string Name, string ApiBase, string Subscription,
    string Bot, string Cabinet, params string[] SubscriptionAliases)
{
    internal static readonly Tenant[] All =
    [
        new("taltedex", "Taltedex", "https://api.vpn-one.example", "sub.vpn-one.example", "vpn_one_example_bot",
            "https://vpn.vpn-one.example/my/add-device", "api.vpn-one.example", "subs.vpn-one.example"),
        new("talnovan", "Ромашка", "https://vpn-two.example", "vpn-two.example", "vpn_two_example_bot",
            "https://vpn-two.example/my/add-device", "sub.vpn-two.example", "sub.vpn-two-alt.example"),
        new("selritia", "Берёзка", "https://vpn-three.example", "vpn.vpn-three.example", "vpn_three_example_bot",
            "https://vpn-three.example/my/add-device", "sub.vpn-three.example"),
    ];

    internal Uri? ValidateSubscription(string? value)
    {
        // Null, unparsable or relative input is rejected, as is any URL carrying user info, a
        // query or a fragment.
        if (value is null || !Uri.TryCreate(value, UriKind.Absolute, out var url)
            || url.UserInfo.Length != 0 || url.Query.Length != 0 || url.Fragment.Length != 0)
            return null;
        // Requires https on its default port and a host equal to Subscription or one of the
        // aliases, compared through IdnHost.
        if (url.Scheme != "https" || !url.IsDefaultPort
            || url.IdnHost != Subscription && !SubscriptionAliases.Contains(url.IdnHost))
            return null;
        var path = url.AbsolutePath;
        // The path must be /sub2/ or /sub3/ followed by 1 to 128 letters, digits, underscores or
        // hyphens, e.g. /sub3/ab_C-9.
        if (!Regex.IsMatch(path, "^/sub[23]/[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant))
            return null;
        // An alias host is replaced by the main Subscription host, so every accepted URL comes
        // back in one form.
        return new Uri($"https://{Subscription}{path}");
    }

    public override string ToString() => Name;
}
