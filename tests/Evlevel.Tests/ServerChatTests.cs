using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Evlevel.Core;

namespace Evlevel.Tests;

/// Sign-in, chat, uploads and realtime through the Core's ApiClient against the stand-in.
public class ServerChatTests
{
    [Fact]
    public async Task SignInExchangesACodeOnceAndOnlyWithItsVerifier()
    {
        await using var server = await StandInServer.Start();
        var api = new ApiClient(server.Config);
        var signedOut = false;
        api.Unauthorized += () => signedOut = true;
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(api.Me)).Status);
        Assert.True(signedOut);

        var verifier = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var page = await browser.GetStringAsync(server.Config.Web(
            $"auth/desktop?code_challenge={challenge}&code_challenge_method=S256&state=st8&redirect_uri=evlevel://auth"));
        var form = Regex.Matches(page, "name=(\\w+) value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        async Task<string> SignIn(string email)
        {
            using var resp = await browser.PostAsync(server.Config.Web("auth/desktop"),
                new FormUrlEncodedContent(new Dictionary<string, string>(form) { ["email"] = email }));
            Assert.Equal(HttpStatusCode.Found, resp.StatusCode);
            var back = resp.Headers.Location!.OriginalString;
            Assert.StartsWith("evlevel://auth?code=", back);
            Assert.EndsWith("&state=st8", back);
            return Regex.Match(back, "code=(\\w+)").Groups[1].Value;
        }

        var wrong = await Assert.ThrowsAsync<ApiException>(async () => await api.ExchangeDesktopCode(await SignIn("bo@example.com"), "not-the-verifier"));
        Assert.Equal(400, wrong.Status);
        var code = await SignIn("bo@example.com");
        var session = await api.ExchangeDesktopCode(code, verifier);
        Assert.Equal("u2", session.User!.Id);
        await Assert.ThrowsAsync<ApiException>(() => api.ExchangeDesktopCode(code, verifier));
        api.Token = session.Token;
        Assert.Equal("Bo Park", (await api.Me()).DisplayName);
        Assert.Equal("ws1", Assert.Single(await api.Workspaces()).Id);
    }

    [Fact]
    public async Task MessagesEditsDeletesReactionsAndReadStatesReachTheOtherMember()
    {
        await using var server = await StandInServer.Start();
        var ann = server.Client("u1");
        var bo = server.Client("u2");
        var general = await General(ann);
        await bo.MarkRead(general);

        var sent = await ann.SendMessage(general, "<@u2> can you look?", "cl_a1");
        Assert.Equal("cl_a1", sent.ClientId);
        Assert.Equal(sent.Id, (await ann.SendMessage(general, "<@u2> can you look?", "cl_a1")).Id);
        var read = (await bo.ReadStates("ws1")).Single(r => r.ChannelId == general);
        Assert.Equal((1, 1), (read.UnreadCount, read.MentionCount));

        await ann.EditMessage(sent.Id, "<@u2> can you look now?");
        await bo.React(sent.Id, "👍");
        var reply = await bo.SendMessage(general, "On it", "cl_b1", sent.Id);
        var seen = (await bo.Messages(general)).Messages[0];
        Assert.Equal(("<@u2> can you look now?", 1), (seen.Body, seen.ReplyCount));
        Assert.Equal(["u2"], seen.Reactions.Single(r => r.Emoji == "👍").UserIds);
        Assert.Equal(reply.Id, (await ann.Replies(sent.Id)).Last().Id);
        Assert.Empty((await bo.React(sent.Id, "👍")).Reactions);

        await Assert.ThrowsAsync<ApiException>(() => bo.EditMessage(sent.Id, "mine now"));
        await ann.DeleteMessage(sent.Id);
        Assert.True((await bo.Messages(general)).Messages[0].IsDeleted);
        await bo.MarkRead(general);
        Assert.Equal(0, (await bo.ReadStates("ws1")).Single(r => r.ChannelId == general).UnreadCount);
    }

    [Fact]
    public async Task ADirectMessageIsOpenedOnceAndSeenByBothPeople()
    {
        await using var server = await StandInServer.Start();
        var ann = server.Client("u1");
        var cy = server.Client("u3");
        var dm = await ann.OpenDm("ws1", ["u3"]);
        Assert.True(dm.IsDm);
        Assert.Equal(dm.Id, (await cy.OpenDm("ws1", ["u1"])).Id);
        await cy.SendMessage(dm.Id, "Hi Ann", "cl_c1");
        Assert.Equal("Hi Ann", (await ann.Messages(dm.Id)).Messages.Single().Body);
        Assert.Equal(1, (await ann.ReadStates("ws1")).Single(r => r.ChannelId == dm.Id).UnreadCount);
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => server.Client("u2").Messages(dm.Id))).Status);
    }

    [Fact]
    public async Task AnUploadedFileIsSentAndDownloadedWithoutAToken()
    {
        await using var server = await StandInServer.Start();
        var ann = server.Client("u1");
        var general = await General(ann);
        var bytes = Encoding.UTF8.GetBytes("quarterly numbers");
        var ticket = await ann.ReserveUpload("ws1", "numbers.txt", "text/plain", bytes.Length, null, null);
        await Assert.ThrowsAsync<ApiException>(() => ann.SendMessage(general, "", "cl_u0", attachmentIds: [ticket.Attachment.Id]));

        await ann.Upload(new MemoryStream(bytes), bytes.Length, new Uri(ticket.UploadUrl), ticket.Headers!);
        await ann.SendMessage(general, "", "cl_u1", attachmentIds: [ticket.Attachment.Id]);
        var file = (await server.Client("u2").Messages(general)).Messages[0].Attachments!.Single();
        using var resp = await new HttpClient().GetAsync(file.Url);
        Assert.Equal("text/plain", resp.Content.Headers.ContentType!.MediaType);
        Assert.Equal(bytes, await resp.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task ASecondSocketClientHearsANewMessageAndPresence()
    {
        await using var server = await StandInServer.Start();
        using var refused = await Connect(server, "bad-token");
        Assert.StartsWith("44{\"message\"", await Next(refused, _ => true));

        using var bo = await Connect(server, server.Store.IssueToken("u2"));
        Assert.StartsWith("40{\"sid\"", await Next(bo, _ => true));
        await Say(bo, "42[\"chat:join_workspace\",{\"workspaceId\":\"ws1\"}]");
        await Say(bo, "427[\"chat:presence_list\",{\"workspaceId\":\"ws1\"}]");
        Assert.Contains("\"u2\":\"active\"", await Next(bo, f => f.StartsWith("437[")));

        var ann = server.Client("u1");
        await ann.SendMessage(await General(ann), "Standup in 5", "cl_rt");
        var frame = await Next(bo, f => f.StartsWith("42[\"chat:message.created\""));
        Assert.Contains("Standup in 5", frame);
    }

    private static async Task<string> General(ApiClient api) => (await api.Channels("ws1")).Single(c => c.Name == "general").Id;

    private static async Task<ClientWebSocket> Connect(StandInServer server, string token)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(server.Config.SocketUrl, CancellationToken.None);
        Assert.StartsWith("0{\"sid\"", await Next(ws, _ => true));
        await Say(ws, "40" + Json.Write(new { token }));
        return ws;
    }

    private static Task Say(ClientWebSocket ws, string frame) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);

    /// The next text frame that matches, within five seconds.
    private static async Task<string> Next(ClientWebSocket ws, Func<string, bool> match)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var buffer = new byte[65536];
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, timeout.Token);
            var frame = Encoding.UTF8.GetString(buffer, 0, r.Count);
            if (match(frame)) return frame;
        }
    }
}
