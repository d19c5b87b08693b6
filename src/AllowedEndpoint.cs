/*
 * Fixed connection endpoints, one per project id, each giving authority, address, port, TLS name,
 * transport and path.
 */
namespace Taltedex;

internal sealed record AllowedEndpoint(string Project, string Authority, string Address,
    int Port, string TlsName, string Transport, string Path)
{
    /// <summary>
    /// The three project ids match those in Tenant.All, and every entry uses port 443, transport
    /// "ws" and path /ws.
    /// </summary>
    internal static readonly AllowedEndpoint[] All =
    [
        new("taltedex", "edge.vpn-one.example", "edge.vpn-one.example", 443, "edge.vpn-one.example", "ws", "/ws"),
        new("talnovan", "edge.vpn-two.example", "edge.vpn-two.example", 443, "edge.vpn-two.example", "ws", "/ws"),
        new("selritia", "edge.vpn-three.example", "edge.vpn-three.example", 443, "edge.vpn-three.example", "ws", "/ws"),
    ];
}
