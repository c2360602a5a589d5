/*
 * Checks how ApiClient turns failed answers from a FakeHttp handler into exceptions or results. A
 * 401 gets one retry with a forced token refresh, after which an AuthException asks for login.
 * Error text comes from the server's message when it is present, and from the client's own wording
 * otherwise. A 404 on a user lookup gives null.
 */
using DateRail.Core.Auth;
using DateRail.Core.Model;
using DateRail.Core.Sync;

namespace DateRail.Tests.Core;

public class ApiClientTests
{
    [Fact]
    public async Task A401IsRetriedOnceWithARefreshedTokenThenNeedsLogin()
    {
        var h = new FakeHttp((_, _) => (401, ""));
        // The forced refresh returns "neu" and the plain call returns "alt", so Tokens shows which
        // request used which token.
        var api = h.Api((force, _) => Task.FromResult(force ? "neu" : "alt"));
        var ex = await Assert.ThrowsAsync<AuthException>(() => api.SyncAsync(0, TestContext.Current.CancellationToken));
        Assert.True(ex.NeedsLogin);
        // There are exactly two requests, the second with the refreshed token, and no third
        // attempt.
        Assert.Equal(["alt", "neu"], h.Tokens);
    }

    [Fact]
    public async Task TheServersMessageWinsOverDescribe()
    {
        // Each Fail call takes the next answer in order.
        var answers = new Queue<(int, object?)>([
            (400, """{"error":"forbidden","message":"Nicht erlaubt."}"""),
            (403, """{"error":"forbidden","message":""}"""),
            (502, "<html>")]);
        var api = new FakeHttp((_, _) => answers.Dequeue()).Api();
        Task<ApiException> Fail() => Assert.ThrowsAsync<ApiException>(() => api.DeleteEventAsync("x", TestContext.Current.CancellationToken));
        var ex = await Fail();
        Assert.Equal((400, "forbidden", "Nicht erlaubt."), (ex.Status, ex.Code, ex.Message));
        // An empty server message falls back to the client's text for a missing permission.
        Assert.Equal("Dafür fehlt dir die Berechtigung.", (await Fail()).Message);
        // A non-JSON body falls back to a generic text that carries the status.
        Assert.Equal("Der Kalender-Server hat ein Problem (HTTP 502).", (await Fail()).Message);
    }

    [Fact]
    public async Task LookupOfAnUnknownUserIsNull()
    {
        var api = new FakeHttp((key, _) => key.EndsWith("anna")
            ? (200, new UserInfo { Id = "u1" }) : (404, """{"error":"user_not_found"}""")).Api();
        Assert.Equal("u1", (await api.LookupUserAsync("anna", TestContext.Current.CancellationToken))?.Id);
        Assert.Null(await api.LookupUserAsync("bob", TestContext.Current.CancellationToken));
    }
}
