/*
 * Runs the tunnel as a child sing-box.exe from the application folder. StartAsync writes a JSON
 * configuration for one route into local application data, launches the engine and checks that it
 * is still alive a second later. StopAsync kills it and removes that file. Only one process is
 * held, and each start stops the previous one first.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;

namespace Taltedex;

internal sealed class VpnEngine
{
    private readonly string configuration = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Taltedex", "sing-box.json");
    private Process? process;

    /// <summary>
    /// False both before any start and once the process has exited by itself.
    /// </summary>
    internal bool IsRunning => process is { HasExited: false };

    internal static bool HasPermission()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    internal async Task StartAsync(TunnelProfile route, CancellationToken token)
    {
        // Stopping first keeps a new start from leaving the earlier engine running alongside the
        // new one.
        await StopAsync();
        var endpoint = route.Endpoint;
        Directory.CreateDirectory(Path.GetDirectoryName(configuration)!);
        // The property names here become the engine's configuration keys. The outbound copies each
        // field of the pinned endpoint, and Authority goes out as the Host header.
        File.WriteAllText(configuration, JsonSerializer.Serialize(new
        {
            inbounds = new[] { new { type = "tun", address = new[] { "172.19.0.1/30" }, auto_route = true } },
            outbounds = new[]
            {
                new
                {
                    type = "vless",
                    server = endpoint.Address,
                    server_port = endpoint.Port,
                    uuid = route.User.ToString(),
                    tls = new { enabled = true, server_name = endpoint.TlsName },
                    transport = new { type = endpoint.Transport, path = endpoint.Path, headers = new { Host = endpoint.Authority } },
                },
            },
            route = new { auto_detect_interface = true },
        }));
        process = Process.Start(new ProcessStartInfo(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sing-box.exe"), $"run -c \"{configuration}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        // An engine that exits within this first second is cleaned up and reported to the user as
        // a failure.
        await Task.Delay(1000, token);
        if (IsRunning) return;
        await StopAsync();
        throw new UserError("VPN-движок не запустился. Проверьте, что sing-box.exe лежит рядом с Taltedex.");
    }

    internal async Task StopAsync()
    {
        if (process is null) return;
        if (!process.HasExited) process.Kill();
        // Waits on the thread pool so the caller isn't blocked. The configuration is deleted only
        // after the process is gone.
        await Task.Run(process.WaitForExit);
        process.Dispose();
        process = null;
        File.Delete(configuration);
    }
}
