using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZentaZo.Services
{
    public class CloudflareTunnel
    {
        public string Id   { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Signs in to Cloudflare and sets the tunnel up by running the cloudflared CLI.
    /// cloudflared keeps its certificate and tunnel credentials in %USERPROFILE%\.cloudflared.
    /// </summary>
    public class CloudflareTunnelSetupService
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        private static string CloudflaredDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cloudflared");

        /// <summary>
        /// Signed in just means cert.pem exists; its content is not checked.
        /// </summary>
        public bool IsLoggedIn => File.Exists(Path.Combine(CloudflaredDir, "cert.pem"));

        /// <summary>Opens Cloudflare's sign-in page in the browser and waits until it is done.</summary>
        public async Task<bool> LoginAsync(string cloudflaredExe, IProgress<string> progress)
        {
            // A non-zero exit throws from RunAsync; otherwise the result rests only on cert.pem.
            await RunAsync(cloudflaredExe, progress, "tunnel", "login");
            return IsLoggedIn;
        }

        public async Task<CloudflareTunnel> CreateOrReuseTunnelAsync(string cloudflaredExe, string name, IProgress<string> progress)
        {
            string json = await RunAsync(cloudflaredExe, progress, "tunnel", "list", "--output", "json");
            // The name match is exact and case-sensitive, and the first match wins. A null list
            // falls through to creating a tunnel.
            var existing = JsonSerializer.Deserialize<List<CloudflareTunnel>>(json, JsonOptions)?
                .FirstOrDefault(t => t.Name == name);
            if (existing != null)
            {
                progress?.Report($"Reusing tunnel {name} ({existing.Id}).");
                return existing;
            }

            string output = await RunAsync(cloudflaredExe, progress, "tunnel", "create", name);
            // The id is read from cloudflared's "Created tunnel <name> with id <id>" line.
            var match = Regex.Match(output, @"Created tunnel \S+ with id (\S+)");
            if (!match.Success)
                throw new InvalidOperationException("cloudflared did not report the new tunnel's id.");
            return new CloudflareTunnel { Id = match.Groups[1].Value, Name = name };
        }

        public Task RouteDnsAsync(string cloudflaredExe, string tunnelId, string hostname, IProgress<string> progress)
            => RunAsync(cloudflaredExe, progress, "tunnel", "route", "dns", tunnelId, hostname);

        public void WriteConfig(string configPath, CloudflareTunnel tunnel, string hostname, int httpPort)
        {
            string dir = Path.GetDirectoryName(configPath)!;
            // A bare file name has an empty directory part, and then nothing is created.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var sb = new StringBuilder();
            sb.AppendLine($"tunnel: {tunnel.Id}");
            sb.AppendLine($"credentials-file: {Path.Combine(CloudflaredDir, tunnel.Id + ".json")}");
            sb.AppendLine();
            sb.AppendLine("ingress:");
            sb.AppendLine($"  - hostname: {hostname}");
            sb.AppendLine($"    service: http://localhost:{httpPort}");
            // Catch-all last rule: any other hostname gets a 404.
            sb.AppendLine("  - service: http_status:404");
            File.WriteAllText(configPath, sb.ToString());
        }

        /// <summary>Runs cloudflared to the end; returns its stdout, throws with its last line when it fails.</summary>
        private static async Task<string> RunAsync(string exe, IProgress<string>? progress, params string[] args)
        {
            var stdout = new StringBuilder();
            string lastLine = "";
            using var proc = ProcessManagerService.CreateProcess(exe, args, line => OnLine(line, true), line => OnLine(line, false));

            void OnLine(string line, bool isStdout)
            {
                // stdout and stderr lines arrive on separate threads; the lock guards both the
                // buffer and lastLine.
                lock (stdout)
                {
                    if (isStdout) stdout.AppendLine(line);
                    // lastLine is the last non-blank line from either stream, and it becomes the
                    // error message.
                    if (line.Trim().Length > 0) lastLine = line;
                }
                progress?.Report(line);
            }

            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            await proc.WaitForExitAsync();

            if (proc.ExitCode != 0)
                throw new InvalidOperationException(lastLine.Length > 0 ? lastLine : $"cloudflared exited with code {proc.ExitCode}.");
            return stdout.ToString();
        }
    }
}
