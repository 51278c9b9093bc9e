using System.Net;

namespace QuateFen.Tests;

/// A fake server: answers every request with the given status and body, or throws.
internal sealed class FakeHttp(HttpStatusCode status, string body = "", Exception? error = null) : HttpMessageHandler
{
    public HttpRequestMessage? LastRequest { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        LastRequest = request;
        if (error is not null) throw error;
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}
