/*
 * Checks how ApiClient turns HTTP answers into results or ApiException, with a canned handler in
 * place of the network. Together the tests cover where an error message comes from, when the
 * Unauthorized event fires, the status reported when a body cannot be read or the host cannot be
 * reached, and how the request URI and header are built.
 */
using System.Net;
using Evlevel.Core;

namespace Evlevel.Tests.Core;

public class ApiEnvelopeTests
{
    /// <summary>
    /// Answers every request with the same status and body, and keeps the last request so a test
    /// can read its URI and headers.
    /// </summary>
    sealed class Canned(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Last;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Last = request;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    /// <summary>
    /// The API base is given without a trailing slash, and the expected URI in the last test shows
    /// that paths still join after "api".
    /// </summary>
    static ApiClient Client(HttpMessageHandler h) => new(EvlevelConfig.FromEnvironment(new Dictionary<string, string> { ["EVLEVEL_API_URL"] = "http://api.test/api" }), "tok", h);

    [Fact]
    public async Task A_401_raises_Unauthorized_with_the_servers_message()
    {
        var api = Client(new Canned(HttpStatusCode.Unauthorized, """{"message":"Token expired"}"""));
        var fired = 0;
        api.Unauthorized += () => fired++;
        var e = await Assert.ThrowsAsync<ApiException>(api.Me);
        Assert.Equal((401, "Token expired", 1), (e.Status, e.Message, fired));
        // A 401 from the desktop code exchange still throws but does not raise Unauthorized, so
        // the count stays at one.
        await Assert.ThrowsAsync<ApiException>(() => api.ExchangeDesktopCode("c", "v"));
        Assert.Equal(1, fired);
    }

    [Fact]
    public async Task Error_messages_come_from_the_envelope_or_the_status()
    {
        // When the message is an array, its first entry is used; when a 404 body is not JSON, a
        // fixed text chosen by status is used.
        Assert.Equal("first", (await Assert.ThrowsAsync<ApiException>(() => Client(new Canned(HttpStatusCode.BadRequest, """{"message":["first","second"]}""")).Workspaces())).Message);
        Assert.Equal("Not found. It may have been deleted.", (await Assert.ThrowsAsync<ApiException>(() => Client(new Canned(HttpStatusCode.NotFound, "<html>")).Workspaces())).Message);
    }

    [Fact]
    public async Task A_non_json_success_is_an_error_and_an_empty_object_body_is_default()
    {
        // A success whose body is not JSON, or is empty, throws with status 0, while ToggleSave
        // treats an empty body as a default result whose Saved is false.
        Assert.Equal(0, (await Assert.ThrowsAsync<ApiException>(() => Client(new Canned(HttpStatusCode.OK, "<html>")).Workspaces())).Status);
        Assert.Equal(0, (await Assert.ThrowsAsync<ApiException>(() => Client(new Canned(HttpStatusCode.OK, "")).Workspaces())).Status);
        Assert.False((await Client(new Canned(HttpStatusCode.OK, "")).ToggleSave("m")).Saved);
    }

    [Fact]
    public async Task An_unreachable_host_is_status_minus_one()
    {
        // Nothing listens on port 9, so the failed connection is reported as status -1, distinct
        // from 0 for an unreadable body.
        var api = new ApiClient(new EvlevelConfig(new Uri("http://127.0.0.1:9/api/"), new Uri("http://127.0.0.1:9/"), new Uri("http://127.0.0.1:9/")), "t");
        Assert.Equal(-1, (await Assert.ThrowsAsync<ApiException>(api.Me)).Status);
    }

    [Fact]
    public async Task Requests_carry_the_token_sorted_query_and_escaped_ids()
    {
        var h = new Canned(HttpStatusCode.OK, "[]");
        await Client(h).Search("w/1", "a b");
        // The id is escaped as a path segment (slash becomes %2F) and the space in the query
        // becomes %20.
        Assert.Equal("http://api.test/api/chat/workspaces/w%2F1/search?q=a%20b", h.Last!.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer tok", h.Last.Headers.Authorization!.ToString());
    }
}
