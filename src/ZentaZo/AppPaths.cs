using System;
using System.IO;

namespace ZentaZo
{
    /// <summary>Where the app keeps its files: one place each, used by every class that needs it.</summary>
    public static class AppPaths
    {
        /// <summary>The writable data folder, %LOCALAPPDATA%\ZentaZo, created on first use.</summary>
        public static string DataDir { get; } = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaZo")).FullName;

        /// <summary>The bin folder in the install directory, the fallback for cloudflared.exe and mediamtx.exe.</summary>
        public static string BinDir { get; } = Path.Combine(AppContext.BaseDirectory, "bin");

        /// <summary>
        /// DataDir is also the working directory set at startup, so the relative name mediamtx.yml
        /// and this full path are the same file.
        /// </summary>
        public static string MediaMtxConfigPath { get; } = Path.Combine(DataDir, "mediamtx.yml");
    }
}
