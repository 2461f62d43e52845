using System.Net;
using System.Net.Sockets;

namespace ZentaZo.Tests;

internal static class TestSupport
{
    /// <summary>The stand-in of that name in the repository's stubs/ folder.</summary>
    public static string Stub(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("stubs/ not found above the test assembly.");
        return Path.Combine(dir.FullName, "stubs", name);
    }

    /// <summary>Signs cloudflared out: removes $HOME/.cloudflared, which must be a throwaway HOME as .ci/run sets it.</summary>
    public static void ResetCloudflared()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Assert.True(home.StartsWith(Path.GetTempPath()), "Run the tests through .ci/run: they need a throwaway HOME.");
        string dir = Path.Combine(home, ".cloudflared");
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static bool Accepts(string host, int port)
    {
        using var client = new TcpClient();
        try { client.Connect(host, port); return true; }
        catch (SocketException) { return false; }
    }

    public static void WaitUntil(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }
}

/// <summary>Reports on the caller's thread, so the lines are all there when the call returns.</summary>
internal sealed class SyncProgress(Action<string> report) : IProgress<string>
{
    public void Report(string value) => report(value);
}
