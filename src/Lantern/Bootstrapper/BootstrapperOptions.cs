/*
 * Holds where the bootstrapper connects and what it downloads, read from AssemblyMetadata
 * attributes baked into the build. FromAssembly fills each field, falling back to a localhost
 * server URL, the "win-x64" RID or empty strings, and UniversalInstallerUri turns these into the
 * installer address BootstrapperApp fetches.
 */
using System.Reflection;

namespace Lantern.Bootstrapper;

public sealed record BootstrapperOptions(
    string ServerUrl,
    string UpdateFeedUrl,
    string EnrollmentToken,
    string InstallerUrl,
    string Rid)
{
    private const string DefaultServerUrl = "http://localhost:3000";

    public static BootstrapperOptions FromAssembly(Assembly? assembly = null)
    {
        assembly ??= typeof(BootstrapperOptions).Assembly;

        return new BootstrapperOptions(
            ReadMetadata(assembly, "LanternServerUrl") ?? DefaultServerUrl,
            ReadMetadata(assembly, "LanternUpdateFeedUrl") ?? "",
            ReadMetadata(assembly, "LanternEnrollmentToken") ?? "",
            ReadMetadata(assembly, "LanternBootstrapperInstallerUrl") ?? "",
            ReadMetadata(assembly, "LanternBootstrapperRid") ?? "win-x64");
    }

    public Uri UniversalInstallerUri()
    {
        // An explicit installer URL wins over the feed; a relative or malformed value throws
        // UriFormatException.
        if (!string.IsNullOrWhiteSpace(InstallerUrl))
            return new Uri(InstallerUrl, UriKind.Absolute);

        if (string.IsNullOrWhiteSpace(UpdateFeedUrl))
            throw new InvalidOperationException("No Lantern update feed URL was baked into this installer.");

        // Example: feed root "F/" with Rid "osx-arm64" gives
        // "F/Lantern.Agent-osx-arm64-Setup.pkg"; any RID starting "win-" gets .exe.
        var extension = Rid.StartsWith("win-", StringComparison.Ordinal) ? "exe" : "pkg";
        var root = UpdateFeedUrl.TrimEnd('/');
        return new Uri($"{root}/Lantern.Agent-{Rid}-Setup.{extension}", UriKind.Absolute);
    }

    private static string? ReadMetadata(Assembly assembly, string key)
    {
        foreach (var attribute in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            // Keys match ordinally and case-sensitively; blank values are skipped, so a later
            // attribute with the same key, or the caller's default, is used instead.
            if (string.Equals(attribute.Key, key, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(attribute.Value))
                return attribute.Value;
        }

        return null;
    }
}
