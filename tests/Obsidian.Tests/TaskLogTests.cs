/*
 * Drives NativeEngineClient.GetTaskLogsAsync against a FakeHandler that copies the requestId from
 * each request body into a canned reply, then checks the request sent, the parsed page and the
 * export text from TaskLogExport.Format. Other tests change one thing in the reply at a time to
 * show each mismatch is refused, and one shows a malformed email is rejected before anything is
 * sent.
 */
using System.Text.Json;
using Obsidian.Windows;
using Xunit;

namespace Obsidian.Tests;

/// <summary>The task-log job: a page read from the engine, then the text Copy and Export make of it.</summary>
public sealed class TaskLogTests
{
    private static readonly string Token = new('a', 64);
    private static readonly string AttemptId = new('b', 64);
    private const string Email = "player@example.com";

    /// <summary>
    /// startedAt and timestamp count milliseconds from the Unix epoch: 1000000 ms is 1000 s, shown
    /// as 00:16:40, and 1125000 ms is 1125 s, shown as 00:18:45.
    /// </summary>
    private static string Reply(string requestId, string entries, int total) => $$"""
        {"version":1,"requestId":"{{requestId}}","unavailable":false,"totalEntries":{{total}},
         "attempts":[{"id":"{{AttemptId}}","email":"{{Email}}","operation":"sign_in","proxyIndex":3,"build":"2.4.1",
                      "outcome":"passed","logicalTaskId":null,"attemptNumber":1,"startedAt":1000000}],
         "entries":[{{entries}}]}
        """;

    private const string TwoEntries = """
        {"sequence":1,"timestamp":1000000,"code":"queue-joined","level":"info","message":"Joined the queue","value":null},
        {"sequence":2,"timestamp":1125000,"code":"retry-delay","level":"warning","message":"Retry delay","value":1500}
        """;

    private static (NativeEngineClient Client, FakeHandler Handler) Engine(Func<string, string> reply)
    {
        var handler = new FakeHandler((request, body) =>
            FakeHandler.Json(reply(JsonDocument.Parse(body).RootElement.GetProperty("requestId").GetString()!)));
        // The token rides in the URI fragment; the test below expects it as a Bearer header and a
        // request URI without it.
        return (new NativeEngineClient(new Uri("http://127.0.0.1:8750/#" + Token), handler), handler);
    }

    [Fact]
    public async Task APageOfTheLogIsReadAndFormattedForExport()
    {
        // The reply's totalEntries of 2 matches the two entries it carries, so the page is
        // accepted.
        var (client, handler) = Engine(requestId => Reply(requestId, TwoEntries, 2));

        var page = await client.GetTaskLogsAsync(Email, null, 0, CancellationToken.None);
        var text = TaskLogExport.Format(page.Attempts[0], page.Entries);

        var request = Assert.Single(handler.Requests);
        Assert.Equal("http://127.0.0.1:8750/api/v1/diagnostics", request.RequestUri!.ToString());
        Assert.Equal("Bearer " + Token, request.Headers.Authorization!.ToString());
        Assert.Equal(2, page.TotalEntries);
        Assert.Contains("Account: player@example.com", text);
        Assert.Contains("Operation: sign_in | Proxy: #3 | Build: 2.4.1", text);
        // The level is upper-cased, and an entry's non-null value follows its message after a
        // colon, as with the 1500 of the retry entry.
        Assert.Contains("1970-01-01T00:16:40.0000000+00:00  INFO  Joined the queue", text);
        Assert.Contains("1970-01-01T00:18:45.0000000+00:00  WARNING  Retry delay: 1500", text);
    }

    [Fact]
    public async Task AReplyForAnotherRequestOrOutOfSequenceIsRefused()
    {
        var (otherRequest, _) = Engine(requestId => Reply(new string('c', 64), TwoEntries, 2));
        await Assert.ThrowsAsync<NativeProtocolException>(() => otherRequest.GetTaskLogsAsync(Email, null, 0, CancellationToken.None));

        // The request asks from position 5 of 7, but the entries start at sequence 1, so the page
        // is refused.
        var (fromStart, _) = Engine(requestId => Reply(requestId, TwoEntries, 7));
        await Assert.ThrowsAsync<NativeProtocolException>(() => fromStart.GetTaskLogsAsync(Email, AttemptId, 5, CancellationToken.None));

        // A totalEntries of 1 is fewer than the two entries returned.
        var (shortTotal, _) = Engine(requestId => Reply(requestId, TwoEntries, 1));
        await Assert.ThrowsAsync<NativeProtocolException>(() => shortTotal.GetTaskLogsAsync(Email, AttemptId, 0, CancellationToken.None));

        // The attempt in the reply belongs to a different email than the one asked for.
        var (otherEmail, _) = Engine(requestId => Reply(requestId, TwoEntries, 2).Replace(Email, "other@example.com"));
        await Assert.ThrowsAsync<NativeProtocolException>(() => otherEmail.GetTaskLogsAsync(Email, null, 0, CancellationToken.None));
    }

    [Fact]
    public async Task AnInvalidEmailSendsNothing()
    {
        var (client, handler) = Engine(requestId => Reply(requestId, TwoEntries, 2));
        // The email is checked before sending, so the handler records no request at all.
        await Assert.ThrowsAsync<NativeProtocolException>(() => client.GetTaskLogsAsync("not an email", null, 0, CancellationToken.None));
        Assert.Empty(handler.Requests);
    }
}
