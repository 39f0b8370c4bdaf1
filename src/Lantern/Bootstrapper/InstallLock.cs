namespace Lantern.Bootstrapper;

// One install at a time across processes: the holder keeps a lock file in the
// temp folder open with FileShare.None, and the OS lets go of it when the
// holder exits, so a crashed run never blocks the next one.
public sealed class InstallLock : IDisposable
{
    private static readonly string LockPath = Path.Combine(Path.GetTempPath(), "LanternBootstrapper.lock");

    private readonly FileStream _stream;

    private InstallLock(FileStream stream)
    {
        _stream = stream;
    }

    // Null when the lock can't be had, for whatever reason.
    public static InstallLock? TryAcquire()
    {
        try
        {
            return new InstallLock(Open());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // True only when another holder has the lock. A temp folder that can't be
    // written is not a reason to skip the install.
    public static bool IsHeldByAnotherProcess()
    {
        try
        {
            Open().Dispose();
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose() => _stream.Dispose();

    private static FileStream Open() =>
        new(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
}
