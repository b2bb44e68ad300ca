/*
 * Gates entry to the workspace on an Entra sign-in held by the shared AppSession's Auth object. On
 * opening, the window tries a silent token request, then rebuilds its buttons for either the
 * signed-in or the not-signed-in state. Sign-in, account switching and sign-out each lock the
 * buttons through SetBusy, call Auth, then run RefreshAsync again without the silent attempt to
 * redraw. Continue hands the same session to a new MainWindow, makes it the desktop lifetime's
 * main window, and closes this one.
 */
using AzureDevOpsCockpit.UI.Theme;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace AzureDevOpsCockpit.UI;

/// <summary>
/// Entra sign-in gate shown before the workspace. Tries a silent (cached) login first so a returning
/// user goes straight through; otherwise offers an interactive sign-in in the browser, a way to switch
/// accounts, or sign-out.
/// </summary>
public sealed class LoginWindow : Window
{
    private readonly AppSession _session;
    private readonly TextBlock _accountText;
    private readonly StackPanel _actions;
    private readonly TextBlock _status;
    /// <summary>
    /// Set by SetBusy; while it is true, SignInAsync and SignOutAsync return at once, so extra
    /// clicks during a browser flow are ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Latches on the first Continue so that a repeated click creates no second MainWindow.
    /// </summary>
    private bool _navigated;

    public LoginWindow(AppSession session)
    {
        _session = session;
        Title = "Azure DevOps Cockpit — Sign in";
        Icon = Icons.App;
        Width = 460;
        Height = 380;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _accountText = new TextBlock { FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        _actions = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        _status = Ui.Muted("", 12);

        Ui.Dyn(this, BackgroundProperty, GithubTheme.Canvas);
        Ui.Dyn(_accountText, TextBlock.ForegroundProperty, GithubTheme.Fg);

        var panel = new StackPanel { Spacing = 16, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(32) };
        panel.Children.Add(Ui.Dyn(new TextBlock { Text = "Azure DevOps Cockpit", FontSize = 22, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center }, TextBlock.ForegroundProperty, GithubTheme.Fg));
        panel.Children.Add(Ui.Muted($"Organization: {_session.Config.OrgUrl}", 12).Center());
        panel.Children.Add(_accountText);
        panel.Children.Add(_actions);
        panel.Children.Add(_status.Center());

        Content = Zoom.Wrap(panel);
        // Only this first refresh tries the cache; later refreshes follow an explicit action that
        // has just changed the auth state.
        Opened += async (_, _) => await RefreshAsync(trySilent: true);
    }

    /// <summary>
    /// Re-evaluates the auth state: tries a silent sign-in (when idle and configured) and renders either
    /// the "signed in as ... / Continue" state or the "not signed in" state.
    /// </summary>
    private async Task RefreshAsync(bool trySilent)
    {
        // Returns before any Auth call, so an unconfigured app never tries a silent token and just
        // shows the sign-in button with guidance text.
        if (!_session.Auth.IsConfigured)
        {
            _accountText.Text = "The Entra app is not configured.";
            _status.Text = "Set the Client/Tenant id in Settings (from the main window after signing in).";
            RenderActions(signedIn: false);
            return;
        }

        if (trySilent)
        {
            SetBusy(true, "Checking for an existing session…");
            // Any failure is swallowed here, because the outcome is read from SignedInAccount
            // below rather than from the token.
            try { await _session.Auth.GetAccessTokenAsync(interactive: false); }
            catch { /* fall through to the not-signed-in state */ }
            SetBusy(false, "");
        }

        // A null or empty account both count as not signed in.
        var account = _session.Auth.SignedInAccount;
        if (!string.IsNullOrEmpty(account))
        {
            _accountText.Text = "Signed in as\n" + account;
            RenderActions(signedIn: true);
        }
        else
        {
            _accountText.Text = "Sign in with your Microsoft account to continue.";
            RenderActions(signedIn: false);
        }
    }

    private void RenderActions(bool signedIn)
    {
        // Buttons are rebuilt on every refresh, so their click handlers are discarded along with
        // them; the new buttons start enabled.
        _actions.Children.Clear();
        if (signedIn)
        {
            var proceed = Ui.Primary("Continue →");
            proceed.MinWidth = 240;
            proceed.HorizontalAlignment = HorizontalAlignment.Center;
            proceed.Click += (_, _) => GoToMain();

            var another = SecondaryButton("Use a different account");
            another.Click += async (_, _) => await SignInAsync(switchAccount: true);

            var signOut = SecondaryButton("Sign out");
            signOut.Click += async (_, _) => await SignOutAsync();

            _actions.Children.Add(proceed);
            _actions.Children.Add(another);
            _actions.Children.Add(signOut);
        }
        else
        {
            var signIn = Ui.Primary("Sign in with Microsoft");
            signIn.MinWidth = 240;
            signIn.HorizontalAlignment = HorizontalAlignment.Center;
            signIn.Click += async (_, _) => await SignInAsync(switchAccount: false);
            _actions.Children.Add(signIn);
        }
    }

    private async Task SignInAsync(bool switchAccount)
    {
        if (_busy) return;
        SetBusy(true, switchAccount ? "Choose an account in your browser…" : "Opening your browser to sign in…");
        try
        {
            if (switchAccount)
                await _session.Auth.SignOutAsync(); // clear the cached account so the next token uses a fresh interactive flow

            var token = await _session.Auth.GetAccessTokenAsync(interactive: true);
            // An empty or null token means the flow ended without a token. The message survives
            // the refresh below, which only writes _status in the unconfigured case.
            SetBusy(false, string.IsNullOrEmpty(token) ? "Sign-in did not complete." : "");
            await RefreshAsync(trySilent: false);
        }
        catch (Exception ex)
        {
            // SetBusy runs before the refresh so that _busy is cleared even when the interactive
            // flow throws.
            SetBusy(false, "Sign-in failed: " + ex.Message);
            await RefreshAsync(trySilent: false);
        }
    }

    private async Task SignOutAsync()
    {
        if (_busy) return;
        SetBusy(true, "Signing out…");
        // Errors are ignored; the refresh then shows whatever account Auth still reports.
        try { await _session.Auth.SignOutAsync(); } catch { /* best effort */ }
        SetBusy(false, "Signed out.");
        await RefreshAsync(trySilent: false);
    }

    /// <summary>Toggles the buttons while a request is in flight (so a slow system-browser flow isn't double-driven).</summary>
    private void SetBusy(bool busy, string status)
    {
        _busy = busy;
        _status.Text = status;
        // Only Button children are toggled. Buttons created later by RenderActions are not
        // touched, so a refresh during a busy state would show enabled buttons.
        foreach (var child in _actions.Children)
            if (child is Button button)
                button.IsEnabled = !busy;
    }

    /// <summary>Swaps this window for the main workspace as the application's main window.</summary>
    private void GoToMain()
    {
        if (_navigated) return;
        _navigated = true;

        var main = new MainWindow(_session);
        // The new window becomes the lifetime's main window before this one closes, so closing the
        // login window is not taken as closing the main window.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime classic)
            classic.MainWindow = main;
        main.Show();
        // Closing is posted to the UI dispatcher, so it runs after the current click handler
        // returns and after the new window is shown.
        Dispatcher.UIThread.Post(Close);
    }

    private static Button SecondaryButton(string text) => new()
    {
        Content = text,
        MinWidth = 240,
        Padding = new Thickness(14, 6),
        HorizontalAlignment = HorizontalAlignment.Center,
        HorizontalContentAlignment = HorizontalAlignment.Center
    };
}

internal static class LayoutExtensions
{
    /// <summary>
    /// Returns the same control so the call can be chained inline inside Children.Add.
    /// </summary>
    public static T Center<T>(this T c) where T : Control
    {
        c.HorizontalAlignment = HorizontalAlignment.Center;
        return c;
    }
}
