/*
 * Shows a platform heading whose name and logo reach the markup through element bindings, while a
 * change callback pushes Folder into the Location text and Open button.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SELTAVEX.ControlCenter.Views;

public partial class PlatformHeading : UserControl
{
    public static readonly DependencyProperty PlatformNameProperty =
        DependencyProperty.Register("PlatformName", typeof(string), typeof(PlatformHeading));

    public static readonly DependencyProperty LogoProperty =
        DependencyProperty.Register("Logo", typeof(Uri), typeof(PlatformHeading));

    public static readonly DependencyProperty FolderProperty =
        DependencyProperty.Register("Folder", typeof(string), typeof(PlatformHeading), new PropertyMetadata(null, FolderChanged));

    public PlatformHeading()
    {
        InitializeComponent();
    }

    public string PlatformName
    {
        get { return (string)GetValue(PlatformNameProperty); }
        set { SetValue(PlatformNameProperty, value); }
    }

    public Uri Logo
    {
        get { return (Uri)GetValue(LogoProperty); }
        set { SetValue(LogoProperty, value); }
    }

    public string Folder
    {
        get { return (string)GetValue(FolderProperty); }
        set { SetValue(FolderProperty, value); }
    }

    private static void FolderChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        var v = (PlatformHeading)obj;
        var folder = (string)e.NewValue;
        // Null hides the line, but an empty string shows the "No local folder detected." message.
        v.Location.Visibility = folder == null ? Visibility.Collapsed : Visibility.Visible;
        v.Location.Text = string.IsNullOrEmpty(folder) ? "No local folder detected." : folder;
        // Directory.Exists returns false for null or empty paths, so Open stays hidden then.
        v.Open.Visibility = Directory.Exists(folder) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Checked again because the folder may have vanished since it was set.
        if (Directory.Exists(Folder))
        {
            // Shell execution opens the directory with its default handler rather than running it
            // as a program.
            Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
        }
    }
}
