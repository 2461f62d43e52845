/*
 * Launches, tracks and stops two child processes, the cloudflared tunnel and MediaMTX, each with
 * its own ServiceState. A start call resolves the exe and config paths, sets Starting and starts
 * the process with redirected output. Every output line is forwarded through an output event and
 * scanned for phrases that promote the state to Running, while process exit sets Stopped. Each
 * state change updates the property, raises the status event and writes a [STATUS] line to the
 * output event. Output and exit handlers run on background threads, not the caller's.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ZentaZo.Models;

namespace ZentaZo.Services
{
    /// <summary>
    /// Carries the new state and a human-readable message for a status event.
    /// </summary>
    public class ServiceStatusChangedEventArgs : EventArgs
    {
        public ServiceStatusChangedEventArgs(ServiceState state, string message)
        {
            State   = state;
            Message = message;
        }
        public ServiceState State   { get; }
        public string        Message { get; }
    }

    public class ProcessManagerService : IDisposable
    {
        /// <summary>
        /// Hold the live child processes; KillProcess sets them back to null.
        /// </summary>
        private Process? _cloudflaredProcess;
        private Process? _mediaMtxProcess;

        public event EventHandler<ServiceStatusChangedEventArgs>? CloudflaredStatusChanged;
        public event EventHandler<string>? CloudflaredOutput;
        public event EventHandler<ServiceStatusChangedEventArgs>? MediaMtxStatusChanged;
        public event EventHandler<string>? MediaMtxOutput;

        public ServiceState CloudflaredState { get; private set; }
        public ServiceState MediaMtxState    { get; private set; }

        // ── Cloudflared ───────────────────────────────────────────────────────

        public Task StartCloudflaredAsync(AppSettings settings)
        {
            // Returns early only when already Running; from Starting, Error or Stopped the method
            // goes on to a new launch.
            if (CloudflaredState == ServiceState.Running)
                return Task.CompletedTask;

            // Check exe exists
            string exe = ResolveExe(settings.CloudflaredExePath, "cloudflared.exe");
            if (!File.Exists(exe))
            {
                // A missing exe goes straight to Error with no Starting state, since nothing is
                // launched.
                SetCloudflaredState(ServiceState.Error, $"cloudflared.exe not found at: {exe}");
                return Task.CompletedTask;
            }

            SetCloudflaredState(ServiceState.Starting, "Starting Cloudflare tunnel…");

            // Check config
            string cfg = ResolveCloudflaredConfig(settings.CloudflaredConfigPath);
            // ResolveCloudflaredConfig returns the profile path even when that file is absent, so
            // this check covers both locations.
            if (!File.Exists(cfg))
            {
                SetCloudflaredState(ServiceState.Error,
                    $"cloudflared config.yml not found. Looked for a bundled config next to the app and at " +
                    $"%USERPROFILE%\\.cloudflared\\config.yml. Place a config.yml beside the app or in your .cloudflared folder.");
                return Task.CompletedTask;
            }

            // ArgumentList passes each element as its own argument and handles quoting. With the
            // defaults and an existing profile config, the command is: tunnel --config
            // <profile>\.cloudflared\config.yml run retail1pc.
            var args = new List<string> { "tunnel", "--config", cfg, "run" };
            if (!string.IsNullOrEmpty(settings.TunnelName))
                args.Add(settings.TunnelName);

            _cloudflaredProcess = CreateProcess(exe, args,
                line =>
                {
                    CloudflaredOutput?.Invoke(this, line);
                    // Detect when tunnel is fully connected
                    CheckCloudflaredRunning(line);
                },
                line =>
                {
                    // stderr lines are tagged [ERR] for display but are still scanned for
                    // readiness, so a ready message on either stream counts.
                    CloudflaredOutput?.Invoke(this, $"[ERR] {line}");
                    CheckCloudflaredRunning(line);
                });

            try
            {
                // Attached before Start so an immediate exit is still seen; CreateProcess has
                // already set EnableRaisingEvents, without which Exited never fires.
                _cloudflaredProcess.Exited += (_, _) =>
                    SetCloudflaredState(ServiceState.Stopped, "Cloudflare tunnel stopped.");

                _cloudflaredProcess.Start();
                _cloudflaredProcess.BeginOutputReadLine();
                _cloudflaredProcess.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                // Start throws if the exe cannot be launched; the state then becomes Error and the
                // field keeps the unstarted Process.
                SetCloudflaredState(ServiceState.Error, $"Failed to start: {ex.Message}");
            }

            return Task.CompletedTask;
        }

        public void StopCloudflared()
        {
            KillProcess(ref _cloudflaredProcess);
            // Killing also triggers the Exited handler, so subscribers can see Stopped twice: once
            // from here and once from the exit.
            SetCloudflaredState(ServiceState.Stopped, "Cloudflare tunnel stopped by user.");
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive. Any of the three conditions sets Running again
        /// on every matching line, so Running events repeat.
        /// </summary>
        private void CheckCloudflaredRunning(string line)
        {
            // cloudflared logs "Registered tunnel connection" or similar when up
            if (line.Contains("Registered tunnel connection") ||
                (line.Contains("Connection") && line.Contains("registered")) ||
                (line.Contains("INF") && line.Contains("tunnel")))
            {
                SetCloudflaredState(ServiceState.Running, "Tunnel is active.");
            }
        }

        // ── MediaMTX ──────────────────────────────────────────────────────────

        public Task StartMediaMtxAsync(AppSettings settings)
        {
            if (MediaMtxState == ServiceState.Running)
                return Task.CompletedTask;

            string exe = ResolveExe(settings.MediaMtxExePath, "mediamtx.exe");
            if (!File.Exists(exe))
            {
                SetMediaMtxState(ServiceState.Error, $"mediamtx.exe not found at: {exe}");
                return Task.CompletedTask;
            }

            SetMediaMtxState(ServiceState.Starting, "Starting MediaMTX…");

            // Use the configured config file; fall back to the app's default
            // config path if it is not set or does not exist.
            string cfg = settings.MediaMtxConfigPath;
            // An empty or missing path falls back to AppPaths.MediaMtxConfigPath; unlike the exe,
            // the fallback is not checked for existence here.
            if (string.IsNullOrWhiteSpace(cfg) || !File.Exists(cfg))
                cfg = AppPaths.MediaMtxConfigPath;

            // MediaMTX takes its config file as the single positional argument.
            var args = new List<string> { cfg };

            _mediaMtxProcess = CreateProcess(exe, args,
                line =>
                {
                    MediaMtxOutput?.Invoke(this, line);
                    CheckMediaMtxRunning(line);
                },
                line =>
                {
                    MediaMtxOutput?.Invoke(this, $"[ERR] {line}");
                    CheckMediaMtxRunning(line);
                });

            try
            {
                _mediaMtxProcess.Exited += (_, _) =>
                    SetMediaMtxState(ServiceState.Stopped, "MediaMTX stopped.");

                _mediaMtxProcess.Start();
                _mediaMtxProcess.BeginOutputReadLine();
                _mediaMtxProcess.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                SetMediaMtxState(ServiceState.Error, $"Failed to start: {ex.Message}");
            }

            return Task.CompletedTask;
        }

        public void StopMediaMtx()
        {
            KillProcess(ref _mediaMtxProcess);
            SetMediaMtxState(ServiceState.Stopped, "MediaMTX stopped by user.");
        }

        private void CheckMediaMtxRunning(string line)
        {
            // MediaMTX logs "server started" or "[RTSP] listener opened" when up
            if (line.Contains("server started") ||
                line.Contains("listener opened") ||
                line.Contains("rtsp server listening"))
            {
                SetMediaMtxState(ServiceState.Running, "MediaMTX is running.");
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        internal static Process CreateProcess(string exe, IEnumerable<string> args,
            Action<string> onOutput, Action<string> onError)
        {
            // UseShellExecute must be false for stdout and stderr to be redirected; no console
            // window is shown.
            var psi = new ProcessStartInfo
            {
                FileName               = exe,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                // Run from the writable data folder so relative config paths resolve.
                WorkingDirectory       = AppPaths.DataDir,
            };
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);

            var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // A null Data marks the end of a stream and is dropped, so the callbacks only ever
            // receive real lines.
            proc.OutputDataReceived += (_, e) => { if (e.Data != null) onOutput(e.Data); };
            proc.ErrorDataReceived  += (_, e) => { if (e.Data != null) onError(e.Data); };
            return proc;
        }

        private static void KillProcess(ref Process? process)
        {
            // Kills the whole tree so processes started by the tool also end; any exception, for
            // example from a Process that was never started, is swallowed.
            try { process?.Kill(entireProcessTree: true); }
            catch { }
            // Passed by ref so the caller's field itself is cleared, even when the kill failed.
            process = null;
        }

        private static string ResolveCloudflaredConfig(string configured)
        {
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
                return configured;

            // Fall back to the standard cloudflared config location (user profile).
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".cloudflared", "config.yml");
        }

        /// <summary>
        /// Resolves an exe path: uses the configured path if it exists,
        /// otherwise falls back to the standard bin folder in the install directory.
        /// </summary>
        private static string ResolveExe(string configured, string fallbackName)
        {
            // A configured "mediamtx.exe" that File.Exists can't find relative to the current
            // directory becomes AppPaths.BinDir\mediamtx.exe. The result may still not exist,
            // which the caller checks.
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
                return configured;
            return Path.Combine(AppPaths.BinDir, fallbackName);
        }

        private void SetCloudflaredState(ServiceState state, string msg)
        {
            CloudflaredState = state;
            // The property is updated before either event is raised, so handlers reading
            // CloudflaredState see the new value.
            CloudflaredStatusChanged?.Invoke(this, new ServiceStatusChangedEventArgs(state, msg));
            CloudflaredOutput?.Invoke(this, $"[STATUS] {msg}");
        }

        private void SetMediaMtxState(ServiceState state, string msg)
        {
            MediaMtxState = state;
            MediaMtxStatusChanged?.Invoke(this, new ServiceStatusChangedEventArgs(state, msg));
            MediaMtxOutput?.Invoke(this, $"[STATUS] {msg}");
        }

        public void Dispose()
        {
            // Stops both processes, which raises the Stopped status and output events during
            // disposal.
            StopCloudflared();
            StopMediaMtx();
            GC.SuppressFinalize(this);
        }
    }
}
