/*
 * Runs one bootstrap pass on a device: it checks for a previous install, asks the server whether
 * enrolment may go ahead, and may ask the operator about reinstalling. It then downloads the agent
 * installer into a fresh temp folder, saves the baked-in settings, runs the platform installer
 * and, on success, starts the agent. The options, HTTP client and log callback are injected once
 * and shared by every step. Each early return happens before anything is downloaded, and the temp
 * folder is removed on every path that reaches the download.
 */
using System.Diagnostics;

namespace Lantern.Bootstrapper;

public sealed class BootstrapperApp
{
    private readonly BootstrapperOptions _options;
    private readonly HttpClient _http;
    private readonly Action<string> _log;

    // Shown to the operator when a previous install is found (Ask mode).
    // Answering "No" leaves the existing install in place and still exits 0.
    internal const string ReinstallQuestion = "This computer is already set up.\n\nDo you want to set it up again?";

    public BootstrapperApp(BootstrapperOptions options, HttpClient http, Action<string>? log = null)
    {
        _options = options;
        _http = http;
        // A no-op logger lets every step call _log without null checks.
        _log = log ?? (_ => { });
    }

    // Returns the installer's exit code, or 0/1 when no install was run.
    public async Task<int> RunAsync(CancellationToken cancellationToken = default)
    {
        // A relaunch over an existing install must not look like a fresh
        // install, and an unattended relaunch must never prompt.
        var installPath = ExistingInstall.DefaultInstallPath();
        var decision = ExistingInstall.Decide(
            installPath,
            Environment.GetCommandLineArgs(),
            null);

        // LeaveAlone returns before the preflight, so an unattended relaunch over an existing
        // install makes no network request at all.
        if (decision == ExistingInstall.InstallDecision.LeaveAlone)
        {
            _log($"Lantern is already installed at {installPath} and this run is unattended; " +
                 $"leaving it alone. Pass --force to reinstall.");
            return 0;
        }

        // Before downloading anything, ask whether this device's enrolment
        // can complete. A refusal stops here, while no agent files have been
        // dropped, with an operator-readable message.
        var preflight = await new EnrollmentPreflight(_http, _log).CheckAsync(_options, cancellationToken).ConfigureAwait(false);
        // Only a refusal stops here; a Proceed result falls through, including when the preflight
        // itself failed. Exit code 1 separates a refusal from the decline and leave-alone paths,
        // which return 0.
        if (preflight.Refused)
        {
            _log("Enrolment refused before install (" + preflight.Reason + "); nothing was installed.");
            InstallerMessage.Show(preflight.Message, _log, shopName: preflight.ShopName);
            return 1;
        }

        // Reinstalling is asked only once enrolment is known not to be refused.
        if (decision == ExistingInstall.InstallDecision.Ask)
        {
            // "No" means no download and no install; exit 0 because the
            // operator's choice is not a failure.
            if (!InstallerMessage.Ask(ReinstallQuestion, _log, shopName: preflight.ShopName))
            {
                _log("Lantern is already installed at " + installPath + "; the user chose not to reinstall.");
                return 0;
            }

            _log("Reinstalling over the existing install at " + installPath + ".");
        }

        // Throws before the temp folder exists when neither an installer URL nor an update feed
        // URL was baked in; the exception escapes RunAsync to its caller.
        var installerUri = _options.UniversalInstallerUri();
        // A new GUID-named folder per run keeps this run's download apart from any other run's
        // files.
        var tempDir = Path.Combine(Path.GetTempPath(), "LanternBootstrapper", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);

        try
        {
            // The file keeps the URL's last path segment, such as Lantern.Agent-win-x64-Setup.exe,
            // so the .exe or .pkg extension is preserved for the installer step.
            var installerPath = Path.Combine(tempDir, Path.GetFileName(installerUri.LocalPath));
            _log($"Downloading {installerUri}");

            await DownloadAsync(installerUri, installerPath, cancellationToken).ConfigureAwait(false);
            // Settings are written only after the download succeeded, so a failed download leaves
            // no settings file, and they are written before the installer starts.
            PersistInstallSettings();
            _log($"Running {installerPath}");

            var exitCode = await RunInstallerAsync(installerPath, cancellationToken).ConfigureAwait(false);
            // A non-zero installer code is returned unchanged and skips the agent launch.
            if (exitCode == 0)
            {
                // Once the install has succeeded, start the installed agent.
                LaunchInstalledAgent();
            }

            return exitCode;
        }
        finally
        {
            // Runs after success, a thrown download or installer error, and cancellation alike.
            TryDelete(tempDir);
        }
    }

    private async Task DownloadAsync(Uri source, string destination, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead lets the body be streamed to disk instead of buffered whole in
        // memory.
        using var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws HttpRequestException, which RunAsync does not catch; its
        // finally block still removes the temp folder.
        response.EnsureSuccessStatusCode();

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = File.Create(destination);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
    }

    private async Task<int> RunInstallerAsync(string installerPath, CancellationToken cancellationToken)
    {
        // Every non-Windows platform takes the macOS package path.
        var startInfo = OperatingSystem.IsWindows()
            ? WindowsInstallerStartInfo(installerPath)
            : MacInstallerStartInfo(installerPath);

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start the Lantern installer.");
        // Cancellation throws out of this wait, so the exit-code log line and return are skipped.
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        _log($"Installer exited with code {process.ExitCode}");
        return process.ExitCode;
    }

    private ProcessStartInfo WindowsInstallerStartInfo(string installerPath)
    {
        var startInfo = new ProcessStartInfo(installerPath, "--silent")
        {
            UseShellExecute = false
        };
        ApplyInstallEnvironment(startInfo);
        return startInfo;
    }

    private ProcessStartInfo MacInstallerStartInfo(string installerPath)
    {
        // Runs the system installer tool with -pkg and the downloaded file, targeting the root
        // volume.
        var startInfo = new ProcessStartInfo("/usr/sbin/installer")
        {
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add("-pkg");
        startInfo.ArgumentList.Add(installerPath);
        startInfo.ArgumentList.Add("-target");
        startInfo.ArgumentList.Add("/");
        ApplyInstallEnvironment(startInfo);
        return startInfo;
    }

    /// <summary>
    /// The same three values BootstrapInstallSettings.Save writes are handed to the installer as
    /// environment variables; setting Environment requires the UseShellExecute = false used in both
    /// start infos.
    /// </summary>
    private void ApplyInstallEnvironment(ProcessStartInfo startInfo)
    {
        startInfo.Environment["LANTERN_SERVER_URL"] = _options.ServerUrl;
        startInfo.Environment["LANTERN_UPDATE_FEED_URL"] = _options.UpdateFeedUrl;
        startInfo.Environment["LANTERN_ENROLLMENT_TOKEN"] = _options.EnrollmentToken;
    }

    private void PersistInstallSettings()
    {
        BootstrapInstallSettings.Save(_options);
        _log("Wrote Lantern bootstrap install settings.");
    }

    /// <summary>
    /// Every exception is swallowed so a cleanup failure inside RunAsync's finally cannot replace
    /// the installer's exit code or an earlier exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Temp cleanup is best effort.
        }
    }

    private void LaunchInstalledAgent()
    {
        // On other platforms a successful install returns its exit code without any launch.
        if (!OperatingSystem.IsWindows()) return;

        var agentDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lantern.Agent");
        var agentExe = Path.Combine(agentDir, "Lantern.Agent.exe");
        // A missing executable is logged and skipped rather than thrown, since the installer
        // already reported success.
        if (!File.Exists(agentExe))
        {
            _log("Installed Lantern agent not found at " + agentExe + "; skipping launch.");
            return;
        }

        try
        {
            // The agent is started and left running; RunAsync does not wait for it.
            Process.Start(new ProcessStartInfo(agentExe)
            {
                WorkingDirectory = agentDir,
                UseShellExecute = false
            });
            _log("Launched installed Lantern agent from " + agentExe + ".");
        }
        catch (Exception ex)
        {
            _log("Could not launch installed Lantern agent from " + agentExe + ": " + ex.Message);
        }
    }
}
