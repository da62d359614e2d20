/*
 * Declares sign-in stages and update platform choices as enums numbered by declaration order, and
 * the sign-in screen's view model that walks the stages: password, e-mailed magic link or Whop
 * sign-in in the browser, each polled until signed in or expired.
 */
using System.Net.Http;
using System.Security.Cryptography;
using SELTAVEX.ControlCenter.Services;
using SELTAVEX.ControlCenter.Services.Login;
using SELTAVEX.ControlCenter.Platforms;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SELTAVEX.ControlCenter.ViewModels
{
    /// <summary>
    /// The screen's stages: EmailEntry is the start, AwaitingLink and AwaitingWhop are set while a
    /// poll runs, and Finish moves to LinkExpired or WhopExpired when that flow's session expires.
    /// </summary>
    public enum LoginMode { EmailEntry, AwaitingLink, LinkExpired, AwaitingWhop, WhopExpired }

    /// <summary>
    /// An unset value defaults to Cancel, the first member.
    /// </summary>
    public enum UpdatePlatform { Cancel, NinjaTrader, AtasX }

    public partial class LoginViewModel : ObservableObject
    {
        private readonly IAuthService _auth;
        private readonly IBrowserLauncher _browser;
        /// <summary>
        /// Token source of the running poll; PollAsync replaces it on each start and Cancel
        /// triggers it.
        /// </summary>
        private CancellationTokenSource? _poll;

        [ObservableProperty] private LoginMode _mode = LoginMode.EmailEntry;
        [ObservableProperty] private string _email = "";
        [ObservableProperty] private string _password = "";
        [ObservableProperty] private bool _stayLoggedIn = true;
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private string? _statusMessage;

        public LoginViewModel(IAuthService auth, IBrowserLauncher browser)
        {
            _auth = auth;
            _browser = browser;
        }

        /// <summary>Raised once the tokens are stored; the start then shows the main window.</summary>
        public event EventHandler? SignedIn;

        /// <summary>
        /// IsBusy brackets only the password call; when the service gives no error text, a generic
        /// message is shown instead.
        /// </summary>
        [RelayCommand]
        private async Task SignInWithPasswordAsync()
        {
            IsBusy = true;
            StatusMessage = null;
            var result = await _auth.SignInAsync(Email.Trim(), Password, StayLoggedIn);
            IsBusy = false;
            if (result.Success) SignedIn?.Invoke(this, EventArgs.Empty);
            else StatusMessage = result.ErrorMessage ?? "Sign-in failed.";
        }

        [RelayCommand]
        private async Task SendMagicLinkAsync()
        {
            if (string.IsNullOrWhiteSpace(Email)) { StatusMessage = "Enter your email first."; return; }
            StatusMessage = null;
            var start = await _auth.StartMagicLinkAsync(Email.Trim());
            // A successful start without a session id counts as failure, since polling needs that
            // id.
            if (!start.Success || start.SessionId is null) { StatusMessage = start.ErrorMessage ?? "Could not send the sign-in link."; return; }
            Mode = LoginMode.AwaitingLink;
            // The lambda casts the status to int so PollAsync can serve both flows; the value is
            // cast back to MagicLinkPollStatus, which depends on the shared member order.
            var status = await PollAsync(start.PollIntervalSeconds, start.ExpiresInSeconds,
                async () => { var r = await _auth.PollMagicLinkAsync(start.SessionId, StayLoggedIn); return ((int)r.Status, r.ErrorMessage); });
            Finish(status, LoginMode.LinkExpired);
        }

        [RelayCommand]
        private async Task SignInWithWhopAsync()
        {
            StatusMessage = null;
            var start = await _auth.StartWhopOAuthAsync();
            // The authorization URL is also required, because the browser is opened with it before
            // the mode switches and polling starts.
            if (!start.Success || start.SessionId is null || start.AuthorizationUrl is null) { StatusMessage = start.ErrorMessage ?? "Could not start Whop sign-in."; return; }
            _browser.Open(start.AuthorizationUrl);
            Mode = LoginMode.AwaitingWhop;
            var status = await PollAsync(start.PollIntervalSeconds, start.ExpiresInSeconds,
                async () => { var r = await _auth.PollWhopOAuthAsync(start.SessionId, StayLoggedIn); return ((int)r.Status, r.ErrorMessage); });
            Finish(status, LoginMode.WhopExpired);
        }

        /// <summary>
        /// Shows whatever message the service returns; unlike the magic link, an empty email is
        /// passed on without a local check.
        /// </summary>
        [RelayCommand]
        private async Task ForgotPasswordAsync()
            => StatusMessage = (await _auth.RequestPasswordResetAsync(Email.Trim())).Message;

        /// <summary>Stops a running poll and returns to email entry.</summary>
        [RelayCommand]
        private void Cancel()
        {
            // Cancelling ends Task.Delay with OperationCanceledException, or trips the check after
            // a poll reply, so PollAsync returns null and Finish leaves EmailEntry as set here.
            _poll?.Cancel();
            Mode = LoginMode.EmailEntry;
        }

        /// <summary>
        /// Polls until the session is no longer pending or its expiry passes; both poll enums share
        /// the order Pending, SignedIn, Expired, Failed. Null means cancelled.
        /// </summary>
        private async Task<(MagicLinkPollStatus, string?)?> PollAsync(int intervalSeconds, int expiresInSeconds, Func<Task<(int, string?)>> poll)
        {
            // Stops any earlier loop so only one poll updates Mode at a time.
            _poll?.Cancel();
            var cts = _poll = new CancellationTokenSource();
            var deadline = DateTime.UtcNow.AddSeconds(expiresInSeconds);
            try
            {
                while (true)
                {
                    // Each round waits before it asks, and the interval is clamped to at least one
                    // second, so an interval of 0 or -3 still waits 1 s.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, intervalSeconds)), cts.Token);
                    var (status, error) = await poll();
                    // The poll call itself gets no token, so a reply that arrives after
                    // cancellation is dropped here.
                    if (cts.IsCancellationRequested) return null;
                    if ((MagicLinkPollStatus)status != MagicLinkPollStatus.Pending) return ((MagicLinkPollStatus)status, error);
                    // The deadline is checked only after a Pending reply; with expiresIn 60 and
                    // interval 5, roughly twelve polls run before this local Expired result, whose
                    // message text is the same for both flows.
                    if (DateTime.UtcNow >= deadline) return (MagicLinkPollStatus.Expired, "The sign-in link has expired. Request a new one.");
                }
            }
            catch (OperationCanceledException) { return null; }
        }

        private void Finish((MagicLinkPollStatus Status, string? Error)? result, LoginMode expired)
        {
            // Null means the poll was cancelled, so Mode and StatusMessage are left as they are.
            if (result is null) return;
            switch (result.Value.Status)
            {
                // The mode is reset before SignedIn is raised, so the screen is back at email
                // entry if it is shown again.
                case MagicLinkPollStatus.SignedIn:
                    Mode = LoginMode.EmailEntry;
                    SignedIn?.Invoke(this, EventArgs.Empty);
                    break;
                case MagicLinkPollStatus.Expired:
                    Mode = expired;
                    StatusMessage = result.Value.Error;
                    break;
                // Failed, or any unexpected value, returns to email entry with the server's error
                // or a fallback.
                default:
                    Mode = LoginMode.EmailEntry;
                    StatusMessage = result.Value.Error ?? "Sign-in failed.";
                    break;
            }
        }
    }
}
