/*
 * Records every request it is sent and answers each one through the supplied function, which gets
 * the request and its body read as text, so tests can script replies and inspect what was sent.
 */
using System.Net;
using System.Net.Http;
using System.Text;

namespace Obsidian.Tests;

/// <summary>Stands for the engine or the release server: answers each request through a function.</summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Kept in arrival order; tests check its count and contents after the client call returns.
    /// </summary>
    internal List<HttpRequestMessage> Requests { get; } = [];

    internal static HttpResponseMessage Json(string json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        return answer(request, body);
    }
}
