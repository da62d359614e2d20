/*
 * The start: writes the log the install log reads, builds the services once over an API client
 * whose base address is a setting, shows the sign-in screen when no tokens are stored and the main
 * window after sign-in or with a stored session, with the GEX feed credential refresher and the
 * GEX service licence cache alongside it.
 */
using System.Windows;
using SELTAVEX.ControlCenter.Services;
using SELTAVEX.ControlCenter.Services.Login;
using SELTAVEX.ControlCenter.ViewModels;
using SELTAVEX.ControlCenter.Views;
using Serilog;

namespace SELTAVEX.ControlCenter;

public partial class App : Application
{
    private IAuthService _auth = null!;
    private IApiClient _api = null!;
    private HttpClient _http = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BreakoutHunter", "Logs", "launcher.log"),
                rollingInterval: RollingInterval.Day, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        var tokens = new DpapiTokenStorage();
        _http = new HttpClient(new AuthenticatedHttpHandler(tokens, () => _api)) { BaseAddress = ApiBase() };
        _api = new ApiClient(_http);
        _auth = new AuthService(_api, tokens);
        if (_auth.Current is null) ShowLogin(); else ShowMain();
    }

    /// <summary>SELTAVEX_API_BASE, else the first line of api-base.txt beside the exe.</summary>
    internal static Uri ApiBase() => new(Environment.GetEnvironmentVariable("SELTAVEX_API_BASE")
        ?? File.ReadLines(Path.Combine(AppContext.BaseDirectory, "api-base.txt")).First().Trim());

    private void ShowLogin()
    {
        var login = new LoginViewModel(_auth, new BrowserLauncher());
        var window = new Window { Title = "SELTAVEX Control Center - Sign in", Width = 460, Height = 520, Content = new LoginView { DataContext = login } };
        window.Closed += (_, _) => { if (_auth.Current is null) Shutdown(); };
        login.SignedIn += (_, _) => { ShowMain(); window.Close(); };
        window.Show();
    }

    private void ShowMain()
    {
        var main = new MainWindow(_api, _auth);
        // The GEX feed credential follows the signed-in account over the API's own client.
        var feed = new GexFeedCredentialRefresher(_http, () => _auth.Current?.Email, new MachineFingerprint().Compute());
        feed.Start();
        GexServiceLicenseCache.PublishCurrent();
        main.SignedOut += (_, _) => { feed.Dispose(); GexServiceLicenseCache.Clear(); ShowLogin(); main.Close(); };
        main.Closed += (_, _) => { feed.Dispose(); if (_auth.Current is not null) Shutdown(); };
        MainWindow = main;
        main.Show();
    }
}
