using Lantern.Bootstrapper;

// No path given, so the log goes to LanternBootstrapper.log in the temp folder.
var log = new BootstrapLog();

// One install at a time; a second run leaves the first to finish.
using var installLock = InstallLock.TryAcquire();
// If the lock could not be taken but no other process holds it, the install still runs.
if (installLock is null && InstallLock.IsHeldByAnotherProcess())
{
    log.Write("Another Lantern installer is already running; leaving it to finish.");
    return 0;
}

try
{
    using var http = new HttpClient();
    var app = new BootstrapperApp(
        BootstrapperOptions.FromAssembly(),
        http,
        log.Write);

    return await app.RunAsync();
}
catch (Exception ex)
{
    // Any uncaught failure is logged in full and reported as exit code 1.
    log.Write(ex.ToString());
    return 1;
}
