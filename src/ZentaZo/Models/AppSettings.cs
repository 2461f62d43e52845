/*
 * Holds the editable settings with their defaults: the camera list, where the two executables and
 * their configs live, the tunnel's name and hostname, the MediaMTX ports and the camera grid
 * width.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace ZentaZo.Models
{
    public class AppSettings
    {
        public ObservableCollection<CameraEntry> Cameras { get; set; } = new();

        /// <summary>
        /// Bare file names: ProcessManagerService uses them only if File.Exists finds them relative
        /// to the current directory, otherwise it looks in its bin folder.
        /// </summary>
        public string CloudflaredExePath { get; set; } = "cloudflared.exe";
        public string MediaMtxExePath    { get; set; } = "mediamtx.exe";
        public string MediaMtxConfigPath { get; set; } = "mediamtx.yml";

        public string CloudflaredConfigPath { get; set; } =
            Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                ".cloudflared", "config.yml");

        public string TunnelName     { get; set; } = "retail1pc";
        public string TunnelHostname { get; set; } = "retail1.cameras.example";

        public int MediaMtxRtspPort { get; set; } = 8554;
        public int MediaMtxHttpPort { get; set; } = 8888;

        public int GridColumns { get; set; } = 2;
    }
}
