using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ZentaZo.Services;

namespace ZentaZo.Tests;

public class CameraDiscoveryServiceTests
{
    [Fact]
    public async Task FindsTheCamerasOnTheNetwork()
    {
        // The scan probes every host of the machine's /24 networks: it may only see .ci/run's namespace.
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => u.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a))
            .Select(a => a.ToString()).Order().ToList();
        // The exact two-address check keeps the sweep inside the test namespace; on any other
        // network it would probe real hosts.
        if (!addresses.SequenceEqual(new[] { "10.77.0.1", "10.77.0.2" }))
            Assert.Fail("Run this test through .ci/run: it scans the network and must only see its namespace 10.77.0.0/24.");

        // Only the first camera is given a name, so only it should come back with a label.
        var cameras = new[] { StartCamera("10.77.0.1", "Front Door"), StartCamera("10.77.0.2") };
        try
        {
            // Both RTSP ports must be open before scanning, because the sweep tries each host
            // once.
            foreach (var ip in new[] { "10.77.0.1", "10.77.0.2" })
                TestSupport.WaitUntil(() => TestSupport.Accepts(ip, 554), "the camera at " + ip);

            var service = new CameraDiscoveryService();
            var found = await service.DiscoverAsync(TimeSpan.FromSeconds(4), probeOnvif: true, progress: null);
            Assert.Equal(new[] { ("10.77.0.1", 554, (string?)"Front Door"), ("10.77.0.2", 554, null) },
                found.Select(c => (c.IpAddress, c.RtspPort, c.SuggestedLabel)));

            // Without ONVIF the same hosts appear, but without labels.
            found = await service.DiscoverAsync(TimeSpan.FromSeconds(4), probeOnvif: false, progress: null);
            Assert.Equal(new[] { ("10.77.0.1", 554, (string?)null), ("10.77.0.2", 554, null) },
                found.Select(c => (c.IpAddress, c.RtspPort, c.SuggestedLabel)));
        }
        finally
        {
            foreach (var camera in cameras) { camera.Kill(); camera.Dispose(); }
        }
    }

    private static Process StartCamera(params string[] args)
    {
        var psi = new ProcessStartInfo(TestSupport.Stub("camera"));
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        return Process.Start(psi)!;
    }
}
