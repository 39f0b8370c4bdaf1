using System.Text.Json;

namespace Lantern.Bootstrapper;

public sealed record BootstrapInstallSettings(string ServerBaseUrl, string UpdateFeedUrl, string EnrollmentToken)
{
    /// <summary>
    /// Per-user file under local application data, e.g.
    /// &lt;LocalAppData&gt;/Lantern/bootstrap-settings.json.
    /// </summary>
    public static string PathForCurrentUser()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "Lantern", "bootstrap-settings.json");
    }

    // Persists the server URL, update feed URL, and enrolment token so later
    // runs can read the settings this installer was built with.
    public static void Save(BootstrapperOptions options, string? path = null)
    {
        path ??= PathForCurrentUser();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // JSON keys come from this record's property names (ServerBaseUrl, not ServerUrl), so
        // renaming a property changes what readers of the file see.
        var json = JsonSerializer.Serialize(
            new BootstrapInstallSettings(options.ServerUrl, options.UpdateFeedUrl, options.EnrollmentToken),
            new JsonSerializerOptions { WriteIndented = true });
        // Overwrites any file left by an earlier run.
        File.WriteAllText(path, json);
    }
}
