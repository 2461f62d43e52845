using ZentaZo.Services;

namespace ZentaZo.Tests;

// Shares $HOME/.cloudflared with ProcessManagerServiceTests.
[Collection("cloudflared")]
public class CloudflareTunnelSetupServiceTests
{
    private static readonly string Cloudflared = TestSupport.Stub("cloudflared");
    private readonly List<string> _lines = new();
    private readonly IProgress<string> _progress;

    public CloudflareTunnelSetupServiceTests()
    {
        // Runs before every test, since xUnit builds a new instance for each one.
        TestSupport.ResetCloudflared();
        // Progress lines come from both output streams' threads, hence the lock.
        _progress = new SyncProgress(line => { lock (_lines) _lines.Add(line); });
    }

    [Fact]
    public async Task SignIn()
    {
        var service = new CloudflareTunnelSetupService();
        Assert.False(service.IsLoggedIn);
        Assert.True(await service.LoginAsync(Cloudflared, _progress));
        Assert.True(service.IsLoggedIn);
        Assert.Contains(_lines, l => l.Contains("cert.pem"));
    }

    [Fact]
    public async Task TunnelSetupFromStartToEnd()
    {
        var service = new CloudflareTunnelSetupService();
        await service.LoginAsync(Cloudflared, _progress);

        var tunnel = await service.CreateOrReuseTunnelAsync(Cloudflared, "retail1pc", _progress);
        Assert.Equal("retail1pc", tunnel.Name);
        Assert.Matches("^[0-9a-f-]{36}$", tunnel.Id);
        // A second call with the same name must reuse the tunnel, not create another.
        Assert.Equal(tunnel.Id, (await service.CreateOrReuseTunnelAsync(Cloudflared, "retail1pc", _progress)).Id);

        await service.RouteDnsAsync(Cloudflared, tunnel.Id, "retail1.cameras.example", _progress);
        Assert.Contains(_lines, l => l.Contains("Added CNAME retail1.cameras.example") && l.Contains(tunnel.Id));

        string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "config.yml");
        service.WriteConfig(config, tunnel, "retail1.cameras.example", 8888);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Assert.Equal(
            $"tunnel: {tunnel.Id}\n" +
            $"credentials-file: {Path.Combine(home, ".cloudflared", tunnel.Id + ".json")}\n\n" +
            "ingress:\n  - hostname: retail1.cameras.example\n    service: http://localhost:8888\n  - service: http_status:404\n",
            File.ReadAllText(config).ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task CreateBeforeSignInThrowsWithCloudflaredsMessage()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new CloudflareTunnelSetupService().CreateOrReuseTunnelAsync(Cloudflared, "retail1pc", _progress));
        // The exception carries cloudflared's last output line, which names the login command.
        Assert.Contains("cloudflared tunnel login", ex.Message);
    }
}
