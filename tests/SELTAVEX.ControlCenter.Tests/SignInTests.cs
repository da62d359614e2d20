/*
 * Exercises sign-in against the local account API that StubSession runs. The flows covered are
 * password sign-in, refresh of an expired token, magic-link polling, and the login view model's
 * browser and link-expiry paths. Each test starts its own session, so tokens and server-side state
 * never carry from one test to the next.
 */
using SELTAVEX.ControlCenter.Services;
using SELTAVEX.ControlCenter.ViewModels;

namespace SELTAVEX.ControlCenter.Tests;

public class SignInTests
{
    [Fact]
    public async Task Password_sign_in_stores_tokens_that_later_calls_carry_and_sign_out_clears()
    {
        await using var stub = await StubSession.StartAsync();
        // A wrong password has to fail without leaving a current user, so the later assertions
        // start from a signed-out state.
        Assert.False((await stub.Auth.SignInAsync(StubSession.Email, "wrong", false)).Success);
        Assert.Null(stub.Auth.Current);

        Assert.True((await stub.Auth.SignInAsync(StubSession.Email, StubSession.Password, false)).Success);
        Assert.Equal(StubSession.Email, stub.Auth.Current!.Email);
        // StubSession hands AuthService and the HTTP handler the same token storage, so this
        // succeeding shows the stored token reached the request.
        Assert.Equal(StubSession.Email, (await stub.Api.GetMeAsync()).Email);
        Assert.Single((await stub.Api.GetMachinesAsync()).Machines);

        stub.Auth.SignOut();
        Assert.Null(stub.Auth.Current);
        // After sign-out the handler has no token to attach, and the 401 reply comes back as an
        // ApiException carrying that status.
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => stub.Api.GetMeAsync())).StatusCode);
    }

    [Fact]
    public async Task Expired_access_token_is_refreshed_once_and_the_call_retried()
    {
        // With a one-second lifetime, the 1.5 s delay below leaves the stored token expired before
        // GetMeAsync runs.
        await using var stub = await StubSession.SignedInAsync("--TokenLifetimeSeconds", "1");
        var first = stub.Auth.Current!.AccessToken;
        await Task.Delay(1500);
        Assert.Equal(StubSession.Email, (await stub.Api.GetMeAsync()).Email);
        // A different access token proves the call went through a refresh instead of reusing the
        // expired one.
        Assert.NotEqual(first, stub.Auth.Current!.AccessToken);
    }

    [Fact]
    public async Task Magic_link_signs_in_once_confirmed_and_is_consumed_after()
    {
        await using var stub = await StubSession.StartAsync();
        var start = await stub.Auth.StartMagicLinkAsync(StubSession.Email);
        Assert.Equal(MagicLinkPollStatus.Pending, (await stub.Auth.PollMagicLinkAsync(start.SessionId!, false)).Status);
        // RecordingBrowser fetches the confirm URL, as the user's click on the link would.
        stub.Browser.Open($"{stub.Address}/api/v1/auth/magic/confirm?sessionId={start.SessionId}");

        Assert.Equal(MagicLinkPollStatus.SignedIn, (await stub.Auth.PollMagicLinkAsync(start.SessionId!, false)).Status);
        Assert.NotNull(stub.Auth.Current);
        // The confirmed session is consumed, so polling it again reports Expired, just as an
        // unknown id does.
        Assert.Equal(MagicLinkPollStatus.Expired, (await stub.Auth.PollMagicLinkAsync(start.SessionId!, false)).Status);
        Assert.Equal(MagicLinkPollStatus.Expired, (await stub.Auth.PollMagicLinkAsync("unknown", false)).Status);
    }

    [Fact]
    public async Task Login_screen_signs_in_through_whop_in_the_browser()
    {
        await using var stub = await StubSession.StartAsync();
        // "Stay signed in" keeps tokens with DPAPI, which is Windows-only; this session keeps them in memory.
        var login = new LoginViewModel(stub.Auth, stub.Browser) { StayLoggedIn = false };
        var signedIn = false;
        login.SignedIn += (_, _) => signedIn = true;

        // The command returns only once sign-in has finished, so the flag can be checked straight
        // after.
        await login.SignInWithWhopCommand.ExecuteAsync(null);

        Assert.True(signedIn);
        // Single also checks that the flow opened exactly one URL.
        Assert.Contains("/api/v1/auth/whop/authorize", stub.Browser.Opened.Single());
        Assert.Equal(StubSession.Email, stub.Auth.Current!.Email);
    }

    [Fact]
    public async Task Login_screen_shows_link_expired_when_the_link_is_never_opened()
    {
        await using var stub = await StubSession.StartAsync("--LinkLifetimeSeconds", "1");
        var login = new LoginViewModel(stub.Auth, stub.Browser) { Email = StubSession.Email, StayLoggedIn = false };

        // With a one-second link lifetime and no confirm request, polling ends in LinkExpired and
        // nobody is signed in.
        await login.SendMagicLinkCommand.ExecuteAsync(null);

        Assert.Equal(LoginMode.LinkExpired, login.Mode);
        Assert.Null(stub.Auth.Current);
    }
}
