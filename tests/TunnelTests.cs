/*
 * Tests TunnelProfile.Select on a link matching project 0's first pinned endpoint and on variants
 * of it, then runs VpnEngine for that route. The engine test starts the real sing-box.exe, so that
 * file must sit beside the test binaries.
 */
using System.IO;
using System.Text;

namespace Taltedex.Tests;

public class TunnelTests
{
    private static readonly Guid User = Guid.Parse("5f1c7a0e-2b1d-4e8a-9c3f-1a2b3c4d5e6f");
    private const string Pinned = "vless://5f1c7a0e-2b1d-4e8a-9c3f-1a2b3c4d5e6f@edge.vpn-one.example:443"
        + "?security=tls&sni=edge.vpn-one.example&type=ws&host=edge.vpn-one.example&path=%2Fws#one";

    [Fact]
    public void TheFirstLinkOnAPinnedEndpointIsChosen()
    {
        // The first line keeps the endpoint but moves to port 8443 with another user id, so only
        // the second line matches and its user is expected.
        var body = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            Pinned.Replace("5f1c7a0e", "00000000").Replace(":443", ":8443") + "\n" + Pinned + "\n"));

        Assert.Equal(new TunnelProfile(AllowedEndpoint.All[0], User), TunnelProfile.Select(Tenant.All[0], body));
        // The same link without base64 is read as plain text because it contains ://.
        Assert.Equal(new TunnelProfile(AllowedEndpoint.All[0], User), TunnelProfile.Select(Tenant.All[0], Pinned));
        // No pinned endpoint of project 1 matches these links, so nothing is chosen.
        Assert.Null(TunnelProfile.Select(Tenant.All[1], body));
    }

    /// <summary>
    /// Each replacement breaks exactly one check: address, TLS, sni, host header, transport, path,
    /// or a user id that is no longer a GUID.
    /// </summary>
    [Theory]
    [InlineData("@edge.vpn-one.example", "@other.vpn-one.example")]
    [InlineData("security=tls", "security=none")]
    [InlineData("sni=edge", "sni=other")]
    [InlineData("host=edge", "host=other")]
    [InlineData("type=ws", "type=grpc")]
    [InlineData("%2Fws", "%2Fother")]
    [InlineData("5f1c7a0e-", "not-a-uuid-")]
    public void LinksOffThePinnedEndpointAreNotChosen(string pinned, string other) =>
        Assert.Null(TunnelProfile.Select(Tenant.All[0], Pinned.Replace(pinned, other)));

    [Fact]
    public async Task TheEngineRunsForTheRouteUntilStopped()
    {
        // Data.Folder is read before the engine is created, so XDG_DATA_HOME is already set when
        // VpnEngine's field picks its folder.
        var configuration = Path.Combine(Data.Folder, "Taltedex", "sing-box.json");
        var engine = new VpnEngine();

        await engine.StartAsync(new TunnelProfile(AllowedEndpoint.All[0], User), default);

        Assert.True(engine.IsRunning);
        // Checks that the serialized outbound keeps its property order and writes the endpoint and
        // user as given.
        Assert.Contains($"\"server\":\"edge.vpn-one.example\",\"server_port\":443,\"uuid\":\"{User}\"", File.ReadAllText(configuration));
        await engine.StopAsync();
        Assert.False(engine.IsRunning);
        Assert.False(File.Exists(configuration));
    }
}
