using System.Net;

namespace WelvoRa.Tests;

/// <summary>Serves HTTP requests from a delegate, so services under test need no server.</summary>
internal sealed class TestHttp(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler, IHttpClientFactory
{
    public List<HttpRequestMessage> Requests { get; } = [];

    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        return Task.FromResult(respond(request));
    }

    /// <summary>Serves the given body for every path in <paramref name="bodies"/>, 404 for the rest.</summary>
    public static TestHttp Serving(Dictionary<string, string> bodies) => new(request =>
        bodies.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
}
