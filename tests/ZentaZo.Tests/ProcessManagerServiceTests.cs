using System.Collections.Concurrent;
using ZentaZo.Models;
using ZentaZo.Services;

namespace ZentaZo.Tests;

// Shares $HOME/.cloudflared with CloudflareTunnelSetupServiceTests.
[Collection("cloudflared")]
public class ProcessManagerServiceTests
{
    private static readonly string TempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public ProcessManagerServiceTests() => TestSupport.ResetCloudflared();

    [Fact]
    public void MediaMtxStartsRunsAndStops()
    {
        int rtspPort = TestSupport.FreePort(), httpPort = TestSupport.FreePort();
        var settings = new AppSettings
        {
            MediaMtxExePath = TestSupport.Stub("mediamtx"),
            MediaMtxConfigPath = Path.Combine(TempDir, "mediamtx.yml"),
            MediaMtxRtspPort = rtspPort,
            MediaMtxHttpPort = httpPort,
        };
        settings.Cameras.Add(new CameraEntry { Name = "door" });
        new MediaMtxConfigWriter().WriteMediaMtxConfig(settings);

        using var manager = new ProcessManagerService();
        var states = new ConcurrentQueue<ServiceState>();
        var output = new ConcurrentQueue<string>();
        manager.MediaMtxStatusChanged += (_, e) => states.Enqueue(e.State);
        manager.MediaMtxOutput += (_, line) => output.Enqueue(line);

        manager.StartMediaMtxAsync(settings);
        TestSupport.WaitUntil(() => manager.MediaMtxState == ServiceState.Running, "MediaMTX to run");
        Assert.Equal(ServiceState.Starting, states.First());
        Assert.Contains($"[RTSP] listener opened on :{rtspPort}", output);
        Assert.Contains($"[HLS] listener opened on :{httpPort}", output);
        Assert.True(TestSupport.Accepts("127.0.0.1", httpPort));

        manager.StopMediaMtx();
        Assert.Equal(ServiceState.Stopped, manager.MediaMtxState);
        TestSupport.WaitUntil(() => !TestSupport.Accepts("127.0.0.1", httpPort), "MediaMTX's process to end");
    }

    [Fact]
    public async Task CloudflaredRunsTheTunnelThenStops()
    {
        var setup = new CloudflareTunnelSetupService();
        var progress = new Progress<string>();
        string exe = TestSupport.Stub("cloudflared");
        await setup.LoginAsync(exe, progress);
        var tunnel = await setup.CreateOrReuseTunnelAsync(exe, "retail1pc", progress);
        var settings = new AppSettings { CloudflaredExePath = exe, CloudflaredConfigPath = Path.Combine(TempDir, "config.yml") };
        setup.WriteConfig(settings.CloudflaredConfigPath, tunnel, settings.TunnelHostname, settings.MediaMtxHttpPort);

        using var manager = new ProcessManagerService();
        var output = new ConcurrentQueue<string>();
        manager.CloudflaredOutput += (_, line) => output.Enqueue(line);
        await manager.StartCloudflaredAsync(settings);
        TestSupport.WaitUntil(() => manager.CloudflaredState == ServiceState.Running, "the tunnel to run");
        Assert.Contains(output, l => l.Contains("Registered tunnel connection"));

        manager.StopCloudflared();
        Assert.Equal(ServiceState.Stopped, manager.CloudflaredState);
    }

    [Fact]
    public async Task MissingExecutableOrConfigGivesError()
    {
        using var manager = new ProcessManagerService();
        var messages = new ConcurrentQueue<string>();
        manager.MediaMtxStatusChanged += (_, e) => messages.Enqueue(e.Message);

        await manager.StartMediaMtxAsync(new AppSettings { MediaMtxExePath = Path.Combine(TempDir, "missing", "mediamtx") });
        Assert.Equal(ServiceState.Error, manager.MediaMtxState);
        Assert.Contains("not found", messages.Last());

        await manager.StartCloudflaredAsync(new AppSettings
        {
            CloudflaredExePath = TestSupport.Stub("cloudflared"),
            CloudflaredConfigPath = Path.Combine(TempDir, "missing", "config.yml"),
        });
        Assert.Equal(ServiceState.Error, manager.CloudflaredState);
    }
}
