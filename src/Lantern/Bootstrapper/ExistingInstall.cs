namespace Lantern.Bootstrapper;

// Whether a run over an existing agent install installs, asks the operator,
// or leaves the install as it is.
public static class ExistingInstall
{
    public enum InstallDecision
    {
        Install,
        Ask,
        LeaveAlone
    }

    // The folder the agent is installed into, and where
    // BootstrapperApp.LaunchInstalledAgent looks for it.
    public static string DefaultInstallPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lantern.Agent");

    // interactive: null reads Environment.UserInteractive.
    public static InstallDecision Decide(string installPath, IReadOnlyList<string> args, bool? interactive)
    {
        if (!Directory.Exists(installPath) || !Directory.EnumerateFileSystemEntries(installPath).Any() || args.Contains("--force"))
            return InstallDecision.Install;

        // --silent is what this program gives the Windows installer; such a
        // run has nobody to answer a prompt.
        if (args.Contains("--silent") || !(interactive ?? Environment.UserInteractive))
            return InstallDecision.LeaveAlone;

        return InstallDecision.Ask;
    }
}
