namespace Lantern.Bootstrapper;

/// <summary>
/// Append-only text log shared by every bootstrapper process on the machine; IO and access errors
/// never reach the caller, the line is dropped instead.
/// </summary>
public sealed class BootstrapLog
{
    /// <summary>
    /// 12 attempts with 25 ms pauses: at most about 300 ms of waiting before the line is dropped.
    /// </summary>
    private const int MaxAttempts = 12;
    private const int RetryDelayMs = 25;

    private readonly string _path;
    private readonly object _gate = new();

    public BootstrapLog(string? path = null)
    {
        _path = path ?? Path.Combine(Path.GetTempPath(), "LanternBootstrapper.log");
    }

    public string FilePath => _path;

    public void Write(string message)
    {
        // Round-trip UTC timestamp plus process id, so interleaved lines from several runs can be
        // told apart.
        var line = $"{DateTimeOffset.UtcNow:O} [{Environment.ProcessId}] {message}{Environment.NewLine}";

        // Another process appending at the same instant is normal, not fatal.
        // FileShare.ReadWrite keeps this handle compatible with other
        // writers; the lock plus the retry covers the remaining window.
        lock (_gate)
        {
            for (var attempt = 0; attempt < MaxAttempts; attempt++)
            {
                try
                {
                    using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    using var writer = new StreamWriter(stream);
                    writer.Write(line);
                    return;
                }
                catch (IOException)
                {
                    Thread.Sleep(RetryDelayMs);
                }
                catch (UnauthorizedAccessException)
                {
                    // Missing permission will not change on retry, so give up at once.
                    return;
                }
            }
        }
    }
}
