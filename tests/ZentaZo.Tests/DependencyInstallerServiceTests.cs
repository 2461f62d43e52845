using ZentaZo.Services;

namespace ZentaZo.Tests;

public class DependencyInstallerServiceTests
{
    [Fact]
    public async Task ExistingExecutablesAreLeftAlone()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string cloudflared = Path.Combine(dir, "cloudflared.exe"), mediamtx = Path.Combine(dir, "mediamtx.exe");
        File.WriteAllText(cloudflared, "cloudflared");
        File.WriteAllText(mediamtx, "mediamtx");
        var reports = new List<string>();

        await new DependencyInstallerService().EnsureAllAsync(cloudflared, mediamtx, new SyncProgress(reports.Add));

        Assert.Empty(reports);
        Assert.Equal(("cloudflared", "mediamtx"), (File.ReadAllText(cloudflared), File.ReadAllText(mediamtx)));
    }
}
