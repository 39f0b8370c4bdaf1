namespace Lantern.Bootstrapper;

// The uuid an installed agent enrolled this device under, so the server can
// tell a reinstall from a device enrolled with another shop.
public static class InstalledDeviceIdentity
{
    public static string? Read()
    {
        try
        {
            var uuid = File.ReadAllText(Path.Combine(ExistingInstall.DefaultInstallPath(), "device-uuid")).Trim();
            return uuid.Length == 0 ? null : uuid;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
