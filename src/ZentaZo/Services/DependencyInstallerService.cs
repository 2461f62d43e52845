/*
 * Downloads the cloudflared and MediaMTX executables when they are missing from the given paths.
 * EnsureAllAsync checks each path and calls a per-tool download. cloudflared is fetched as a
 * single file from a fixed GitHub release URL, while MediaMTX is located through GitHub's
 * latest-release API, downloaded as a zip and extracted. All requests go through one static
 * HttpClient shared by every instance, and progress text goes to the optional IProgress.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZentaZo.Services
{
    public class DependencyInstallerService
    {
        // Shared HttpClient: redirects allowed, long-lived, identifies this app to GitHub.
        private static readonly HttpClient Http = CreateClient();

        /// <summary>
        /// The releases/latest/download form redirects to the newest asset, which is why the client
        /// follows redirects.
        /// </summary>
        private const string CloudflaredDownloadUrl =
            "https://github.com/cloudflare/cloudflared/releases/latest/download/cloudflared-windows-amd64.exe";

        private const string MediaMtxLatestReleaseApi =
            "https://api.github.com/repos/bluenviron/mediamtx/releases/latest";

        private static HttpClient CreateClient()
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = true };
            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(5)
            };
            // GitHub API requires a User-Agent and will reject requests without one.
            client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("ZentaZoManager", "1.0"));
            return client;
        }

        /// <summary>
        /// Ensures cloudflared.exe and mediamtx.exe are present next to the app.
        /// If either is missing, downloads it. Existing files are left untouched.
        /// </summary>
        public async Task EnsureAllAsync(string cloudflaredExePath, string mediaMtxExePath, IProgress<string> progress, CancellationToken ct = default)
        {
            // Each tool is handled on its own. A failure, including cancellation
            // (OperationCanceledException derives from Exception), is reported as an [ERR] line
            // and swallowed, so the second download still runs and these failures are not thrown
            // to the caller.
            if (!File.Exists(cloudflaredExePath))
            {
                try { await DownloadCloudflaredAsync(cloudflaredExePath, progress, ct); }
                catch (Exception ex) { progress?.Report($"[ERR] Could not download cloudflared.exe: {ex.Message}"); }
            }

            if (!File.Exists(mediaMtxExePath))
            {
                try { await DownloadMediaMtxAsync(mediaMtxExePath, progress, ct); }
                catch (Exception ex) { progress?.Report($"[ERR] Could not download mediamtx.exe: {ex.Message}"); }
            }
        }

        private static async Task DownloadCloudflaredAsync(string destExePath, IProgress<string> progress, CancellationToken ct)
        {
            progress?.Report("[SETUP] Downloading cloudflared (Cloudflare Tunnel client)…");

            // cloudflared ships as a single .exe (not a zip), so it can be saved directly.
            string tmp = destExePath + ".download";
            // Writing to a sibling .download file first means destExePath only appears after the
            // whole body has arrived; File.Move with overwrite then replaces any file already
            // there.
            await DownloadFileAsync(CloudflaredDownloadUrl, tmp, ct);
            File.Move(tmp, destExePath, overwrite: true);

            progress?.Report("[SETUP] cloudflared.exe installed.");
        }

        private static async Task DownloadMediaMtxAsync(string destExePath, IProgress<string> progress, CancellationToken ct)
        {
            progress?.Report("[SETUP] Looking up the latest MediaMTX release…");

            using var releaseResp = await Http.GetAsync(MediaMtxLatestReleaseApi, ct);
            releaseResp.EnsureSuccessStatusCode();
            await using var releaseStream = await releaseResp.Content.ReadAsStreamAsync(ct);
            // GetProperty throws if "assets" or an asset's "browser_download_url" is absent; that
            // exception propagates to EnsureAllAsync's catch.
            using var doc = await JsonDocument.ParseAsync(releaseStream, cancellationToken: ct);

            // MediaMTX publishes multiple Windows builds; pick the first amd64 zip.
            var asset = doc.RootElement.GetProperty("assets").EnumerateArray()
                .Select(a => a.GetProperty("browser_download_url").GetString())
                .FirstOrDefault(url => url != null
                    && url.Contains("windows_amd64", StringComparison.OrdinalIgnoreCase)
                    && url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));

            if (asset == null)
                throw new InvalidOperationException("No windows_amd64 MediaMTX asset found in the latest release.");

            progress?.Report("[SETUP] Downloading MediaMTX…");
            // A fresh GUID in "N" form gives each run its own temp file and folder names.
            string tmpZip = Path.Combine(Path.GetTempPath(), $"mediamtx_{Guid.NewGuid():N}.zip");
            await DownloadFileAsync(asset, tmpZip, ct);

            // Unpack into a temp folder, then copy just mediamtx.exe to the destination.
            progress?.Report("[SETUP] Extracting MediaMTX…");
            string tmpDir = Path.Combine(Path.GetTempPath(), $"mediamtx_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tmpDir);
            System.IO.Compression.ZipFile.ExtractToDirectory(tmpZip, tmpDir);

            // The search is recursive, so the exe is found whether the zip stores it at the root
            // or in a subfolder; the first hit wins.
            string extractedExe = Directory.GetFiles(tmpDir, "mediamtx.exe", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidOperationException("mediamtx.exe not found inside the downloaded archive.");

            File.Copy(extractedExe, destExePath, overwrite: true);

            // Clean up temp files (best-effort).
            try { File.Delete(tmpZip); } catch { }
            try { Directory.Delete(tmpDir, recursive: true); } catch { }

            progress?.Report("[SETUP] mediamtx.exe installed.");
        }

        private static async Task DownloadFileAsync(string url, string destPath, CancellationToken ct)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // instead of being buffered in memory; a non-success status throws before any file is
            // created.
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            await using var httpStream = await resp.Content.ReadAsStreamAsync(ct);
            await using var fileStream = File.Create(destPath);
            await httpStream.CopyToAsync(fileStream, ct);
        }
    }
}
