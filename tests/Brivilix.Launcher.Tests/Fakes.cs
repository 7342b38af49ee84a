/*
 * Shared test doubles: FakeHandler answers HTTP requests through a given function and records each
 * request and its body, and Temp makes a unique scratch folder.
 */
using System.Net;
using System.Text;

namespace Brivilix.Launcher.Tests;

sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];
    public List<string> Bodies { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        // The body text is kept for assertions; a request with no content is recorded as an empty
        // string.
        Bodies.Add(request.Content?.ReadAsStringAsync().Result ?? "");
        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Bytes(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
}

static class Temp
{
    public static string Directory()
    {
        var path = Path.Combine(Path.GetTempPath(), "brivilix-tests", Guid.NewGuid().ToString("N"));
        // The type is written out in full because the method's own name, Directory, hides
        // System.IO.Directory here.
        System.IO.Directory.CreateDirectory(path);
        return path;
    }
}
