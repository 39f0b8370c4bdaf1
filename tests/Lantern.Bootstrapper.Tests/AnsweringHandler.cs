using System.Net;

// Tests change XDG_DATA_HOME, standard input and the temp folder's lock.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lantern.Bootstrapper.Tests;

// Answers the bootstrapper's requests as the Lantern server would: the
// preflight with the given status and body, any other URL with a package.
internal sealed class AnsweringHandler(HttpStatusCode status, string body) : HttpMessageHandler
{
    public List<Uri> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request.RequestUri!);
        var preflight = request.RequestUri!.AbsolutePath == EnrollmentPreflight.Path;
        return Task.FromResult(new HttpResponseMessage(preflight ? status : HttpStatusCode.OK)
        {
            Content = new StringContent(preflight ? body : "package")
        });
    }
}
