namespace Lantern.Bootstrapper;

// Asks the Lantern server, before anything is downloaded or installed,
// whether this enrolment can complete. If the link is refused, the
// bootstrapper must NOT fetch and run an install and instead shows the
// operator the server's message as plain text.
//
// The protocol is a small text body keyed off the HTTP status:
//
//   200 with any other first line                        -> proceed with install.
//   200 refused\n<reason>\n<message>\n<shop>             -> stop, show <message>.
//   non-success status / network failure                 -> proceed with install.
//        The preflight never blocks an install on its own failure.
//
// The fourth line, when present, is the shop's display name so the
// dialogs can name the shop.
public sealed class EnrollmentPreflight
{
    // Token in the Authorization header; the installed device uuid, when
    // known, in the query.
    public const string Path = "/api/v1/agent/enrollments/preflight.txt";

    /// <summary>
    /// Proceed is a shared instance; callers adjust it with "with", which copies, so the shared
    /// value stays unchanged.
    /// </summary>
    public sealed record Result(bool Refused, string? Reason, string? Message, string? ShopName = null)
    {
        public static readonly Result Proceed = new(false, null, null);
    }

    internal const string DefaultRefusalMessage =
        "This computer can't be set up right now. Please contact the shop that sent you this installer.";

    private readonly HttpClient _http;
    private readonly Action<string>? _log;

    public EnrollmentPreflight(HttpClient http, Action<string>? log = null)
    {
        _http = http;
        _log = log;
    }

    public async Task<Result> CheckAsync(BootstrapperOptions options, CancellationToken ct = default)
    {
        // Without a token or a server there is nothing to ask, so the install proceeds without
        // sending a request.
        if (string.IsNullOrWhiteSpace(options.EnrollmentToken) || string.IsNullOrWhiteSpace(options.ServerUrl))
        {
            return Result.Proceed;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BuildUri(options));
            // TryAddWithoutValidation skips header format checks, so an unusual token value does
            // not throw here.
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + options.EnrollmentToken);
            request.Headers.TryAddWithoutValidation("User-Agent", "Lantern-Installer/1");

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _log?.Invoke($"Enrolment preflight answered {(int)response.StatusCode}; installing anyway.");
                return Result.Proceed;
            }

            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return Parse(body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            // TaskCanceledException covers both timeouts and a cancelled token, so both yield
            // Proceed; UriFormatException covers a malformed ServerUrl from BuildUri. Any other
            // exception reaches the caller.
            _log?.Invoke("Could not run the enrolment preflight (" + ex.GetType().Name + "); installing anyway.");
            return Result.Proceed;
        }
    }

    internal static Uri BuildUri(BootstrapperOptions options)
    {
        // Trimming the trailing slash avoids a double slash: a ServerUrl ending in "/" still gives
        // a single "/" before "api".
        var builder = new UriBuilder(new Uri(options.ServerUrl.TrimEnd('/') + Path, UriKind.Absolute));
        var uuid = InstalledDeviceIdentity.Read();
        if (!string.IsNullOrWhiteSpace(uuid))
        {
            // Replaces the whole query; escaping lets any character in the uuid survive.
            builder.Query = "uuid=" + Uri.EscapeDataString(uuid);
        }

        return builder.Uri;
    }

    internal static Result Parse(string? body)
    {
        // CRLF is normalised first so a Windows-style body parses the same; a null body parses as
        // empty and proceeds.
        var lines = (body ?? "").Replace("\r\n", "\n").Split('\n');
        // The shop name is read even when not refused, so the reinstall prompt can still name the
        // shop.
        var shop = lines.Length > 3 && lines[3].Trim().Length > 0 ? lines[3].Trim() : null;
        if (lines.Length == 0 || !string.Equals(lines[0].Trim(), "refused", StringComparison.OrdinalIgnoreCase))
        {
            return Result.Proceed with { ShopName = shop };
        }

        // Example: "refused\nquota\n\nCorner Shop" gives Refused, reason "quota", the default
        // message and shop "Corner Shop". A blank reason becomes null.
        var reason = lines.Length > 1 ? lines[1].Trim() : "";
        var message = lines.Length > 2 ? lines[2].Trim() : "";
        if (message.Length == 0) message = DefaultRefusalMessage;
        return new Result(true, reason.Length == 0 ? null : reason, message, shop);
    }
}
