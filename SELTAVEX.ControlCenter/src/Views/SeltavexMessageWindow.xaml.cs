/*
 * Declares the button layouts, severities and answers used by message dialogs, and the modal
 * message window that shows them: a title, a message, a sound for its severity and OK or Yes/No.
 */
using System.Media;
using System.Windows;
using SELTAVEX.ControlCenter.Platforms;

namespace SELTAVEX.ControlCenter.Views;

public enum SeltavexMessageButtons
{
    Ok,
    YesNo
}

public enum SeltavexMessageKind
{
    Info,
    Warning,
    Error
}

public enum SeltavexMessageChoice
{
    /// <summary>
    /// Default value when a choice is never set.
    /// </summary>
    Cancel,
    Primary,
    Secondary
}

public partial class SeltavexMessageWindow : Window
{
    public SeltavexMessageWindow(string title, string message, SeltavexMessageKind kind, SeltavexMessageButtons buttons)
    {
        InitializeComponent();
        Title = title;
        Message.Text = message;
        Secondary.Visibility = buttons == SeltavexMessageButtons.YesNo ? Visibility.Visible : Visibility.Collapsed;
        Primary.Content = buttons == SeltavexMessageButtons.YesNo ? "Yes" : "OK";
        (kind == SeltavexMessageKind.Info ? SystemSounds.Asterisk : kind == SeltavexMessageKind.Warning ? SystemSounds.Exclamation : SystemSounds.Hand).Play();
    }

    public SeltavexMessageChoice Choice { get; private set; }

    public static SeltavexMessageChoice Show(Window? owner, string title, string message,
        SeltavexMessageKind kind = SeltavexMessageKind.Info, SeltavexMessageButtons buttons = SeltavexMessageButtons.Ok)
    {
        var window = new SeltavexMessageWindow(title, message, kind, buttons) { Owner = owner };
        window.ShowDialog();
        return window.Choice;
    }

    private void PrimaryClick(object sender, RoutedEventArgs e) { Choice = SeltavexMessageChoice.Primary; Close(); }

    private void SecondaryClick(object sender, RoutedEventArgs e) { Choice = SeltavexMessageChoice.Secondary; Close(); }
}
