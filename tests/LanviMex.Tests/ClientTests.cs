/*
 * Tests LanviMexClient's error handling, the recovery ServerDestination makes when the answer to
 * completing an issue is lost, and BrowserSignIn's parsing of the callback request line. In each
 * test an Answers handler stands in for the server. It replies from the test's own function and
 * records the method and path of every request, so a test can check both the outcome and which
 * calls were made.
 */
using System.Net;
using System.Text;
using LanviMex.Core.Issues;
using LanviMex.Core.Server;
using Xunit;

namespace LanviMex.Tests;

public class ClientTests
{
    /// <summary>Answers each request from the test's own function, and remembers what was asked.</summary>
    sealed class Answers(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Each entry is the method and the path without query string, such as "GET
        /// /api/orgs/o/issues/by-client/" followed by the client issue id.
        /// </summary>
        public List<string> Asked { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.Method + " " + request.RequestUri!.AbsolutePath);
            return Task.FromResult(answer(request));
        }
    }

    static HttpResponseMessage Reply(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task Server_errors_become_api_exceptions_with_the_servers_code()
    {
        // A fresh client per case, so each status and body is judged alone; the thrown exception
        // is returned so its code and message can be checked.
        async Task<LanviMexApiException> Fails(HttpStatusCode status, string body)
        {
            using var client = new LanviMexClient("http://srv/", "t", new Answers(_ => Reply(status, body)));
            return await Assert.ThrowsAsync<LanviMexApiException>(() => client.MeAsync());
        }

        var refused = await Fails(HttpStatusCode.Forbidden, "{\"error\":{\"code\":\"read_only\",\"message\":\"Trial ended.\"}}");
        Assert.Equal(("read_only", "Trial ended."), (refused.Code, refused.Message));
        // On a 401 the server's own message ("x") is replaced by a fixed sign-in message.
        Assert.Equal("Your LanviMex sign-in has expired. Sign in again.",
            (await Fails(HttpStatusCode.Unauthorized, "{\"error\":{\"code\":\"unauthorised\",\"message\":\"x\"}}")).Message);
        // A body that isn't the JSON error shape gives the code "http-" followed by the status
        // number, so 502 becomes "http-502".
        var proxy = await Fails(HttpStatusCode.BadGateway, "<html>bad gateway</html>");
        Assert.Equal("http-502", proxy.Code);

        // A transport failure, not a status, is reported with the code "unreachable"; this client
        // also has no trailing slash in its URL and a null token.
        using var down = new LanviMexClient("http://srv", null, new Answers(_ => throw new HttpRequestException("refused")));
        Assert.Equal("unreachable", (await Assert.ThrowsAsync<LanviMexApiException>(() => down.MeAsync())).Code);

        // An older server without profiles shows none; a 404 that names its own error still fails.
        using var old = new LanviMexClient("http://srv", null, new Answers(_ => new HttpResponseMessage(HttpStatusCode.NotFound)));
        Assert.Empty(await old.ProfilesAsync("o", "p"));
        Assert.Null(await old.IssueByClientIdAsync("o", "abc"));
        using var gone = new LanviMexClient("http://srv", null, new Answers(_ => Reply(HttpStatusCode.NotFound, "{\"error\":{\"code\":\"no_project\",\"message\":\"Gone.\"}}")));
        Assert.Equal("no_project", (await Assert.ThrowsAsync<LanviMexApiException>(() => gone.ProfilesAsync("o", "p"))).Code);
    }

    /// <summary>A server that takes the issue and its file, and then loses the answer to completing it.</summary>
    static Answers LostAnswer(string sha, string lookup) => new(request => request.RequestUri!.AbsolutePath switch
    {
        "/api/orgs/o/projects/p/issues" => Reply(HttpStatusCode.OK,
            "{\"id\":\"s1\",\"state\":\"awaiting_upload\",\"files\":[{\"fileName\":\"A-101.pdf\",\"sha256\":\"" + sha + "\",\"uploadUrl\":\"http://srv/up/1\"}]}"),
        "/up/1" => new HttpResponseMessage(HttpStatusCode.OK),
        "/api/orgs/o/issues/s1/complete" => throw new HttpRequestException("connection reset"),
        _ => lookup == "fail" ? throw new HttpRequestException("still down") : Reply(lookup == "none" ? HttpStatusCode.NotFound : HttpStatusCode.OK, lookup),
    });

    [Fact]
    public void A_lost_answer_is_settled_by_asking_the_server_what_landed()
    {
        using var temp = new TempDir();
        // The manifest's hash goes into the fake server's file list, so the server names the same
        // hash as the staged PDF.
        var manifest = Files.Manifest(temp.Path("staging"), "A-101");
        var sha = manifest.Sheets[0].PdfSha256;
        var binding = new ProjectBinding { ServerUrl = "http://srv", OrganisationId = "o", ProjectId = "p" };
        string Publish(Answers server) => new ServerDestination(new LanviMexClient("http://srv", "t", server), binding).Publish(manifest, temp.Path("staging"));

        // LostAnswer's lookup argument sets the by-client answer: a JSON body comes back with 200,
        // "none" gives a 404, and "fail" makes the lookup throw too.
        var landed = LostAnswer(sha, "{\"id\":\"s1\",\"state\":\"issued\",\"registerUrl\":\"http://srv/register/s1\"}");
        Assert.Equal("http://srv/register/s1", Publish(landed));
        // The last request is the lookup keyed by the manifest's IssueId, so the client id the
        // server stores is that IssueId.
        Assert.Equal("GET /api/orgs/o/issues/by-client/" + manifest.IssueId, landed.Asked.Last());

        // The lookup found nothing, so the original "unreachable" failure stands; when the lookup
        // fails as well, the message sends the person to check the register.
        Assert.Equal("unreachable", Assert.Throws<LanviMexApiException>(() => Publish(LostAnswer(sha, "none"))).Code);
        Assert.Contains("Look at the project's register", Assert.Throws<LanviMexApiException>(() => Publish(LostAnswer(sha, "fail"))).Message);

        // A definite refusal went nowhere, so nothing is looked up.
        var refused = new Answers(_ => Reply(HttpStatusCode.Forbidden, "{\"error\":{\"code\":\"read_only\",\"message\":\"No seat.\"}}"));
        Assert.Equal("No seat.", Assert.Throws<LanviMexApiException>(() => Publish(refused)).Message);
        // One request only: the create was refused, so no upload, complete or lookup followed.
        Assert.Single(refused.Asked);
    }

    [Fact]
    public void Sign_in_callback_takes_only_this_attempts_code()
    {
        Assert.Equal("Not the sign-in callback.", BrowserSignIn.ParseCallback("GET /favicon.ico HTTP/1.1", "s").Message);
        var stale = BrowserSignIn.ParseCallback("GET /callback?code=c&state=old HTTP/1.1", "s");
        // A code carrying another attempt's state is neither accepted nor final.
        Assert.False(stale.Ok || stale.Final);
        var noCode = BrowserSignIn.ParseCallback("GET /callback?state=s&error=denied HTTP/1.1", "s");
        Assert.True(noCode.Final && !noCode.Ok);
        var ok = BrowserSignIn.ParseCallback("GET /callback?code=a%2Bb+c&state=s HTTP/1.1", "s");
        Assert.True(ok.Ok);
        // Query values are URL-decoded: "%2B" becomes "+" and a bare "+" becomes a space.
        Assert.Equal("a+b c", ok.Code);
    }
}
