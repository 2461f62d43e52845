using ZentaZo.Models;
using ZentaZo.Services;

namespace ZentaZo.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsAreKeptBetweenStarts()
    {
        File.Delete(Path.Combine(AppPaths.DataDir, "settings.json"));
        var config = new AppConfigService();
        var defaults = config.Load();
        Assert.Empty(defaults.Cameras);
        Assert.Equal(new AppSettings().TunnelName, defaults.TunnelName);

        var saved = new AppSettings { TunnelName = "shop2", TunnelHostname = "cams.shop.example", MediaMtxHttpPort = 9888, GridColumns = 3 };
        saved.Cameras.Add(new CameraEntry
        {
            Name = "door", DisplayName = "Front Door", IpAddress = "10.1.2.3", RtspPort = 8554,
            RtspPath = "/live/ch0", Username = "admin", Password = "s3cret", IsEnabled = false,
        });
        config.Save(saved);

        var loaded = config.Load();
        Assert.Equal(("shop2", "cams.shop.example", 9888, 3),
            (loaded.TunnelName, loaded.TunnelHostname, loaded.MediaMtxHttpPort, loaded.GridColumns));
        var cam = Assert.Single(loaded.Cameras);
        var expected = saved.Cameras[0];
        Assert.Equal((expected.Id, "door", "Front Door", "10.1.2.3", 8554, "/live/ch0", "admin", "s3cret", false),
            (cam.Id, cam.Name, cam.DisplayName, cam.IpAddress, cam.RtspPort, cam.RtspPath, cam.Username, cam.Password, cam.IsEnabled));
    }

    [Fact]
    public void MediaMtxConfigHoldsOnlyEnabledCameras()
    {
        var settings = new AppSettings { MediaMtxConfigPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "mediamtx.yml") };
        settings.Cameras.Add(new CameraEntry { Name = "door", IpAddress = "10.1.2.3", RtspPath = "live", Username = "admin", Password = "p@ss:w/rd" });
        settings.Cameras.Add(new CameraEntry { Name = "yard", IpAddress = "10.1.2.4", IsEnabled = false });
        var writer = new MediaMtxConfigWriter();

        writer.WriteMediaMtxConfig(settings);
        string yml = File.ReadAllText(settings.MediaMtxConfigPath);
        Assert.Contains("  door:\n    source: rtsp://admin:p%40ss%3Aw%2Frd@10.1.2.3:554/live\n", yml.ReplaceLineEndings("\n"));
        Assert.DoesNotContain("yard", yml);
        Assert.DoesNotContain("all: {}", yml);

        settings.Cameras[0].IsEnabled = false;
        writer.WriteMediaMtxConfig(settings);
        Assert.Contains("paths:\n  all: {}", File.ReadAllText(settings.MediaMtxConfigPath).ReplaceLineEndings("\n"));
    }
}
