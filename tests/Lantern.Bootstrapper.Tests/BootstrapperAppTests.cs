/*
 * Runs BootstrapperApp end to end against an AnsweringHandler fake server, covering a fresh
 * install, a refused preflight, the reinstall prompt and the install lock. XDG_DATA_HOME points at
 * a fresh temp folder, and on Unix .NET resolves LocalApplicationData there, so the agent folder
 * and the bootstrap settings land in it. The constructor and Dispose save and restore that
 * variable and Console.In, so tests that redirect input leave nothing behind.
 */
namespace Lantern.Bootstrapper.Tests;

// The whole install, as Program.cs joins it, against stubs/installer at
// /usr/sbin/installer (the README's test command puts it there).
public sealed class BootstrapperAppTests : IDisposable
{
    /// <summary>
    /// The arguments are server URL, update feed, token, installer URL and runtime id. The
    /// installer URL is empty, so the package URL is built from the feed and "osx-x64", as asserted
    /// in the fresh-install test.
    /// </summary>
    private static readonly BootstrapperOptions Options =
        new("http://lantern.test", "http://lantern.test/updates", "TOKEN", "", "osx-x64");

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own data folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _dataHome = Directory.CreateTempSubdirectory().FullName;
    private readonly string? _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly TextReader _oldIn = Console.In;

    public BootstrapperAppTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        Console.SetIn(_oldIn);
        Directory.Delete(_dataHome, recursive: true);
    }

    private string AgentDir => Path.Combine(_dataHome, "Lantern.Agent");

    /// <summary>
    /// By the preflight protocol, the body lines are verdict, reason, message and shop name. The
    /// default is "ok" with an empty reason and message and the shop "Corner Computers". The
    /// handler is returned so tests can inspect the URLs requested.
    /// </summary>
    private static async Task<(int ExitCode, AnsweringHandler Server)> RunAsync(string preflightBody = "ok\n\n\nCorner Computers")
    {
        var server = new AnsweringHandler(System.Net.HttpStatusCode.OK, preflightBody);
        using var http = new HttpClient(server);
        return (await new BootstrapperApp(Options, http).RunAsync(), server);
    }

    [Fact]
    public async Task FreshInstallRunsTheInstallerWithTheBakedSettings()
    {
        var (exitCode, server) = await RunAsync();

        Assert.Equal(0, exitCode);
        // Requests[0] is the preflight; Requests[1] is the package download built from the feed,
        // the runtime id and the .pkg suffix.
        Assert.Equal("http://lantern.test/updates/Lantern.Agent-osx-x64-Setup.pkg", server.Requests[1].ToString());
        var env = File.ReadAllText(Path.Combine(AgentDir, "install.env"));
        Assert.Contains("LANTERN_SERVER_URL=http://lantern.test", env);
        Assert.Contains("LANTERN_UPDATE_FEED_URL=http://lantern.test/updates", env);
        Assert.Contains("LANTERN_ENROLLMENT_TOKEN=TOKEN", env);
        var settings = File.ReadAllText(Path.Combine(_dataHome, "Lantern", "bootstrap-settings.json"));
        Assert.Contains("\"ServerBaseUrl\": \"http://lantern.test\"", settings);
        Assert.Contains("\"UpdateFeedUrl\": \"http://lantern.test/updates\"", settings);
        Assert.Contains("\"EnrollmentToken\": \"TOKEN\"", settings);
    }

    [Fact]
    public async Task RefusedPreflightDownloadsNothing()
    {
        // With a refusal, only the preflight request is made, the run exits with 1, and no agent
        // folder is created.
        var (exitCode, server) = await RunAsync("refused\nexpired\nAsk the shop for a new installer.\nCorner Computers");

        Assert.Equal(1, exitCode);
        Assert.Single(server.Requests);
        Assert.False(Directory.Exists(AgentDir));
    }

    [Theory]
    [InlineData("n\n", 1)]
    [InlineData("y\n", 2)]
    public async Task ExistingInstallIsReinstalledOnlyOnYes(string answer, int expectedRequests)
    {
        // A non-empty agent folder keeps Decide from choosing Install outright. On non-Windows,
        // Ask reads the redirected input: "n" stops after the preflight (one request), and "y"
        // also downloads and installs (two requests). Both cases exit with 0.
        Directory.CreateDirectory(AgentDir);
        // The surrounding space and newline are trimmed when the uuid is read, so the preflight
        // query becomes "?uuid=1234-abcd".
        File.WriteAllText(Path.Combine(AgentDir, "device-uuid"), " 1234-abcd\n");
        Console.SetIn(new StringReader(answer));

        var (exitCode, server) = await RunAsync();

        Assert.Equal(0, exitCode);
        Assert.Equal(expectedRequests, server.Requests.Count);
        Assert.Equal("?uuid=1234-abcd", server.Requests[0].Query);
        Assert.Equal(expectedRequests == 2, File.Exists(Path.Combine(AgentDir, "install.env")));
    }

    [Fact]
    public void OnlyOneInstallHoldsTheLock()
    {
        // The FileShare.None open also conflicts inside the same process, so the second acquire
        // gets null and IsHeldByAnotherProcess reports true. Once the first lock is disposed, it
        // reports false.
        using (var first = InstallLock.TryAcquire())
        {
            Assert.NotNull(first);
            Assert.Null(InstallLock.TryAcquire());
            Assert.True(InstallLock.IsHeldByAnotherProcess());
        }

        Assert.False(InstallLock.IsHeldByAnotherProcess());
    }
}
