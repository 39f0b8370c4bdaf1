/*
 * Table-driven tests for ExistingInstall.Decide, the preflight's reading of server responses, the
 * cases where no preflight request is sent, and how BootstrapperOptions picks the installer URI.
 * Each case uses a throwaway temp folder or an AnsweringHandler in place of the server; only the
 * unreachable-server case opens a real socket.
 */
using System.Net;

namespace Lantern.Bootstrapper.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// The rows trace Decide's order. A missing or empty folder installs whatever else is set.
    /// "--force" beats "--silent". A populated folder is left alone under "--silent" or without
    /// interaction, and only an interactive run without flags is asked.
    /// </summary>
    [Theory]
    [InlineData(false, false, "", false, ExistingInstall.InstallDecision.Install)]
    [InlineData(true, false, "", true, ExistingInstall.InstallDecision.Install)]
    [InlineData(true, true, "--force --silent", false, ExistingInstall.InstallDecision.Install)]
    [InlineData(true, true, "--silent", true, ExistingInstall.InstallDecision.LeaveAlone)]
    [InlineData(true, true, "", false, ExistingInstall.InstallDecision.LeaveAlone)]
    [InlineData(true, true, "", true, ExistingInstall.InstallDecision.Ask)]
    public void ExistingInstallDecision(bool exists, bool populated, string args, bool interactive, ExistingInstall.InstallDecision expected)
    {
        // Each row gets its own root. The folder is deleted before the assertion, so a failing row
        // still cleans up.
        var root = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(root, "Lantern.Agent");
        if (exists) Directory.CreateDirectory(path);
        if (populated) File.WriteAllText(Path.Combine(path, "agent"), "");

        // RemoveEmptyEntries turns "" into an empty array rather than one empty argument.
        var decision = ExistingInstall.Decide(path, args.Split(' ', StringSplitOptions.RemoveEmptyEntries), interactive);

        Directory.Delete(root, recursive: true);
        Assert.Equal(expected, decision);
    }

    /// <summary>
    /// The body lines are verdict, reason, message and shop. A refusal without a message gets
    /// DefaultRefusalMessage and a null shop. "ok" keeps only the shop. A non-OK status is not
    /// treated as a refusal, even when the body says "refused".
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "refused\nexpired\nAsk the shop.\nCorner Computers", true, "expired", "Ask the shop.", "Corner Computers")]
    [InlineData(HttpStatusCode.OK, "refused\nexpired", true, "expired", EnrollmentPreflight.DefaultRefusalMessage, null)]
    [InlineData(HttpStatusCode.OK, "ok\n\n\nCorner Computers", false, null, null, "Corner Computers")]
    [InlineData(HttpStatusCode.Unauthorized, "refused\nexpired\nAsk the shop.", false, null, null, null)]
    public async Task PreflightProtocol(HttpStatusCode status, string body, bool refused, string? reason, string? message, string? shop)
    {
        using var http = new HttpClient(new AnsweringHandler(status, body));
        var options = new BootstrapperOptions("http://lantern.test", "", "TOKEN", "", "osx-x64");

        var result = await new EnrollmentPreflight(http).CheckAsync(options);

        Assert.Equal(new EnrollmentPreflight.Result(refused, reason, message, shop), result);
    }

    [Fact]
    public async Task PreflightProceedsWithoutTokenOrServer()
    {
        // This handler would answer "refused", but Assert.Empty shows that an empty token sends no
        // request and proceeds.
        var handler = new AnsweringHandler(HttpStatusCode.OK, "refused");
        using var http = new HttpClient(handler);
        // This client has no handler stub, so the request to port 1 fails on the real network
        // stack.
        using var network = new HttpClient();

        // Nothing listens on port 1: a network failure proceeds.
        var unreachable = await new EnrollmentPreflight(network)
            .CheckAsync(new BootstrapperOptions("http://127.0.0.1:1", "", "TOKEN", "", "osx-x64"));
        var tokenless = await new EnrollmentPreflight(http)
            .CheckAsync(new BootstrapperOptions("http://lantern.test", "", "", "", "osx-x64"));

        Assert.Equal(EnrollmentPreflight.Result.Proceed, unreachable);
        Assert.Equal(EnrollmentPreflight.Result.Proceed, tokenless);
        Assert.Empty(handler.Requests);
    }

    [Theory]
    [InlineData("http://cdn.test/setup.pkg", "http://feed.test", "win-x64", "http://cdn.test/setup.pkg")]
    [InlineData("", "http://feed.test/", "win-x64", "http://feed.test/Lantern.Agent-win-x64-Setup.exe")]
    [InlineData("", "http://feed.test", "osx-arm64", "http://feed.test/Lantern.Agent-osx-arm64-Setup.pkg")]
    public void InstallerUri(string installerUrl, string feed, string rid, string expected)
    {
        var options = new BootstrapperOptions("", feed, "", installerUrl, rid);

        Assert.Equal(expected, options.UniversalInstallerUri().ToString());
    }

    [Fact]
    public void InstallerUriNeedsAFeed()
    {
        // With no installer URL and no feed, there is nothing to build from, so
        // UniversalInstallerUri throws.
        Assert.Throws<InvalidOperationException>(() => new BootstrapperOptions("", "", "", "", "osx-x64").UniversalInstallerUri());
    }
}
