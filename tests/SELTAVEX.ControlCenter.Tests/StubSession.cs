/*
 * Test helper: starts the stand-in account API (stubs/) on a free port and joins the app's own
 * services over it the way App.xaml.cs does: token storage, AuthenticatedHttpHandler, ApiClient and
 * AuthService, with temp folders for everything written to disk.
 */
using Microsoft.AspNetCore.Builder;
using SELTAVEX.ControlCenter.Services;
using SELTAVEX.ControlCenter.Services.Login;
using SELTAVEX.StubApi;

namespace SELTAVEX.ControlCenter.Tests;

public sealed class StubSession : IAsyncDisposable
{
    public const string Email = "trader@example.com";
    public const string Password = "trader-pass";
    private readonly WebApplication _app;
    public string Address { get; }
    public string Temp { get; } = Directory.CreateTempSubdirectory("seltavex-tests-").FullName;
    public DpapiTokenStorage Tokens { get; }
    public HttpClient Http { get; }
    public IApiClient Api { get; }
    public AuthService Auth { get; }
    public RecordingBrowser Browser { get; } = new();

    private StubSession(WebApplication app)
    {
        _app = app;
        Address = StubApi.StubApi.Address(app);
        Tokens = new DpapiTokenStorage(Path.Combine(Temp, "auth.dat"));
        IApiClient? api = null;
        Http = new HttpClient(new AuthenticatedHttpHandler(Tokens, () => api!)) { BaseAddress = new Uri(Address) };
        Api = api = new ApiClient(Http);
        Auth = new AuthService(api, Tokens, new FixedFingerprint());
    }

    public static async Task<StubSession> StartAsync(params string[] options)
    {
        var app = StubApi.StubApi.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning", .. options]);
        await app.StartAsync();
        return new StubSession(app);
    }

    /// <summary>Starts the stand-in and signs the trader in for this session only.</summary>
    public static async Task<StubSession> SignedInAsync(params string[] options)
    {
        var session = await StartAsync(options);
        Assert.True((await session.Auth.SignInAsync(Email, Password, false)).Success);
        return session;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        try { Directory.Delete(Temp, true); } catch (IOException) { }
    }

    public static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}

public sealed class FixedFingerprint : IMachineFingerprint
{
    public string Compute() => "a1b2c3d4e5f6a1b2c3d4e5f6a1b2c3d4e5f6a1b2c3d4e5f6a1b2c3d4e5f6a1b2";
}

/// <summary>Stands in for the user's browser: opening a URL on the stand-in fetches it, as a click would.</summary>
public sealed class RecordingBrowser : IBrowserLauncher
{
    public List<string> Opened { get; } = [];

    public void Open(string url)
    {
        Opened.Add(url);
        if (url.StartsWith("http://127.0.0.1", StringComparison.Ordinal))
            using (var http = new HttpClient()) http.GetAsync(url).GetAwaiter().GetResult();
    }
}
