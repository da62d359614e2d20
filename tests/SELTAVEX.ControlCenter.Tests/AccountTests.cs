/*
 * Drives the account view models against a signed-in StubSession and checks the status strings and
 * flags each command leaves behind. Most tests build one view model from the session's Api,
 * Browser or Auth, wait for its startup load to finish, then run commands in the order a user
 * would. Each assertion therefore depends on the state the previous command left. The VPS test
 * needs no session and captures the opened URL with a RecordingBrowser. The install-log test
 * writes a real Serilog file into a temp folder, then reads it back through LogReader.
 */
using SELTAVEX.ControlCenter.Services;
using SELTAVEX.ControlCenter.ViewModels;
using Serilog;

namespace SELTAVEX.ControlCenter.Tests;

/// <summary>The account screens the main window opens: connections, Discord access, VPS, settings, TradingView and the install log.</summary>
public class AccountTests
{
    [Fact]
    public async Task Connections_show_telegram_and_link_then_unlink_discord_through_the_browser()
    {
        await using var stub = await StubSession.SignedInAsync();
        // ConfirmationRequested always answers true, so any confirmation the view model asks for,
        // such as before unlinking, is approved without a prompt.
        var connections = new ConnectionsViewModel(stub.Api, stub.Browser) { ConfirmationRequested = (_, _) => true };
        // The Telegram check runs in the background after construction, so the test polls
        // IsTelegramBusy before it reads the Telegram fields.
        await StubSession.WaitUntil(() => !connections.IsTelegramBusy);
        Assert.True(connections.TelegramAvailable);
        Assert.Equal("Available", connections.TelegramStatus);

        // Connecting leaves the status asking the user to finish in the browser. DiscordConnected
        // is checked only after the refresh asks the API again.
        await connections.ConnectDiscordCommand.ExecuteAsync(null);
        Assert.Equal("Complete Discord authorization in your browser, then refresh connections.", connections.DiscordActionStatus);
        await connections.RefreshDiscordCommand.ExecuteAsync(null);
        Assert.True(connections.DiscordConnected);
        Assert.Equal("trader", connections.DiscordDisplayName);

        await connections.UnlinkDiscordCommand.ExecuteAsync(null);
        Assert.Equal("Discord unlinked.", connections.DiscordActionStatus);
        Assert.False(connections.DiscordConnected);
    }

    [Fact]
    public async Task Discord_access_refuses_a_blank_username_then_claims_and_syncs_roles()
    {
        await using var stub = await StubSession.SignedInAsync();
        var discord = new DiscordAccessViewModel(stub.Api, stub.Browser);
        // Polls until loading has ended and the account is Eligible, so the claims below run
        // against loaded state.
        await StubSession.WaitUntil(() => !discord.IsBusy && discord.Eligible);

        // A whitespace-only username counts as blank: the command sets a prompt and leaves Linked
        // false.
        discord.DiscordUsernameInput = "  ";
        await discord.ClaimDiscordAccessCommand.ExecuteAsync(null);
        Assert.Equal("Enter your Discord username first.", discord.DiscordActionStatus);
        Assert.False(discord.Linked);

        // The surrounding spaces are trimmed before saving, as the DiscordUsername assertion
        // shows. A saved username then enables role sync.
        discord.DiscordUsernameInput = " trader_one ";
        await discord.ClaimDiscordAccessCommand.ExecuteAsync(null);
        Assert.Equal("Discord username saved.", discord.DiscordActionStatus);
        Assert.Equal("trader_one", discord.DiscordUsername);
        Assert.True(discord.CanSyncDiscordRoles);

        await discord.SyncDiscordRolesCommand.ExecuteAsync(null);
        Assert.Equal("Active", discord.DiscordStatus);
        Assert.Equal("Discord setup is complete.", discord.DiscordActionStatus);
    }

    [Fact]
    public void Vps_offer_switches_group_keeping_the_plan_and_opens_its_checkout()
    {
        // RecordingBrowser keeps every URL it is asked to open, so the checkout link can be
        // asserted without launching anything.
        var browser = new RecordingBrowser();
        var vps = new VpsViewModel(browser);
        vps.SelectVpsPlanCommand.Execute("pro");
        // Switching group keeps the plan already chosen, so the label still reads Pro+.
        vps.SelectVpsGroupCommand.Execute("performance");
        Assert.Equal("Pro+", vps.SelectedPlanLabel);
        // An unknown group id is ignored and the selection stays as it was. The checkout URL below
        // confirms this by still carrying group=performance.
        vps.SelectVpsGroupCommand.Execute("no-such-group");
        Assert.Equal("Pro+", vps.SelectedPlanLabel);

        vps.OpenCheckoutCommand.Execute(null);
        Assert.Equal("https://www.quantvps.com/pricing?plan=pro&promo=BH&group=performance", Assert.Single(browser.Opened));
    }

    [Fact]
    public async Task Settings_requests_a_password_change_link_for_the_signed_in_account()
    {
        await using var stub = await StubSession.SignedInAsync();
        var settings = new SettingsViewModel(stub.Auth);
        // The email is available straight after construction and comes from stub.Auth.
        Assert.Equal(StubSession.Email, settings.AccountEmail);
        await settings.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal("Password-change link sent. Check your email.", settings.StatusMessage);

        // After sign-out the same command raises WarningRequested instead, and the warning text
        // also becomes StatusMessage.
        stub.Auth.SignOut();
        string? warning = null;
        settings.WarningRequested += (_, message) => warning = message;
        await settings.ChangePasswordCommand.ExecuteAsync(null);
        Assert.NotNull(warning);
        Assert.Equal(warning, settings.StatusMessage);
    }

    [Fact]
    public async Task TradingView_username_is_saved_resynced_and_removed()
    {
        await using var stub = await StubSession.SignedInAsync();
        // These calls go straight to the API client, with no view model. A freshly saved username
        // has a single grant whose actual state is pending.
        var saved = await stub.Api.SaveTradingViewUsernameAsync("TraderOne");
        Assert.Equal("TraderOne", saved.LinkedUsername);
        Assert.Equal("pending", Assert.Single(saved.Grants).Actual);
        Assert.Equal("Synced", (await stub.Api.ResyncTradingViewAsync()).SyncStatus);
        Assert.Null((await stub.Api.RemoveTradingViewUsernameAsync()).LinkedUsername);
        // Once the username is removed, a resync is refused and surfaces as an ApiException.
        await Assert.ThrowsAsync<ApiException>(() => stub.Api.ResyncTradingViewAsync());
    }

    [Fact]
    public async Task Install_log_reads_the_launcher_log_and_filters_warnings()
    {
        // One temp folder holds both the log and the database. The template writes a timestamp and
        // a three-letter level per entry, which is the form LogReader then reads back.
        var dir = Directory.CreateTempSubdirectory("seltavex-log-").FullName;
        // The logger is disposed at the end of this block, so the file is flushed and closed
        // before LogReader opens it.
        using (var log = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(dir, "launcher.log"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger())
        {
            log.Information("Control Center started");
            using var db = new LocalDb(Path.Combine(dir, "launcher.db"));
            var installer = new PackageInstaller(db, new Nt8Detector(dir, () => false), new Mt5Detector(() => [dir], () => null, () => false),
                new ChecksumService(), new ManifestValidator(), new BackupService(Path.Combine(dir, "backups")), log: log);
            // Installing a missing zip fails. The installer logs a warning with the
            // FileNotFoundException, which becomes the log's second entry.
            Assert.False((await installer.InstallAsync(Path.Combine(dir, "missing.zip"))).Success);
        }

        var viewModel = new InstallLogViewModel(new LogReader(dir));
        // The two entries are the Information line written at startup and the install warning.
        Assert.Equal(2, viewModel.Entries.Count);
        // Filtering on Warn leaves only the install failure, whose message carries the exception
        // text after a newline.
        viewModel.SetFilterCommand.Execute("Warn");
        var warning = Assert.Single(viewModel.Entries);
        Assert.StartsWith("Package install failed; restoring\n", warning.Message);
        Assert.Contains("FileNotFoundException", warning.Message);
        Directory.Delete(dir, true);
    }
}
