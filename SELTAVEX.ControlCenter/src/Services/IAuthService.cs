/*
 * Defines the sign-in contract: the current stored tokens, a machine-limit warning flag, the
 * password, magic-link and Whop OAuth flows, setting a password, and sign-out. The overloads that
 * take stayLoggedIn forward to the plain versions by default, so an implementation that doesn't
 * override them ignores the flag. Password reset and change default to a failed result that
 * carries a message.
 */
namespace SELTAVEX.ControlCenter.Services;

public interface IAuthService
{
    StoredTokens? Current { get; }

    bool LastMachineLimitWarning { get; }

    Task<SignInResult> SignInAsync(string email, string password);
    Task<SignInResult> SignInAsync(string email, string password, bool stayLoggedIn)
        => SignInAsync(email, password);
    Task<MagicLinkStartResult> StartMagicLinkAsync(string email);
    Task<MagicLinkPollResult> PollMagicLinkAsync(string sessionId);
    Task<MagicLinkPollResult> PollMagicLinkAsync(string sessionId, bool stayLoggedIn)
        => PollMagicLinkAsync(sessionId);
    Task<PasswordResetLinkResult> RequestPasswordResetAsync(string email) =>
        Task.FromResult(new PasswordResetLinkResult(false, "Password reset is unavailable."));
    Task<PasswordResetLinkResult> RequestPasswordChangeLinkAsync() =>
        Task.FromResult(new PasswordResetLinkResult(false, "Password change is unavailable."));
    Task<WhopOAuthStartResult> StartWhopOAuthAsync();
    Task<WhopOAuthPollResult> PollWhopOAuthAsync(string sessionId);
    Task<WhopOAuthPollResult> PollWhopOAuthAsync(string sessionId, bool stayLoggedIn)
        => PollWhopOAuthAsync(sessionId);
    Task<SetPasswordResult> SetPasswordAsync(string password);
    void SignOut();
}
