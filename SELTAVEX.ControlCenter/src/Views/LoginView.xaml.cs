/*
 * The sign-in screen over LoginViewModel; the password box cannot bind, so its text is handed on here.
 */
using System.Windows;
using System.Windows.Controls;
using SELTAVEX.ControlCenter.ViewModels;

namespace SELTAVEX.ControlCenter.Views;

public partial class LoginView : UserControl
{
    public LoginView() => InitializeComponent();

    private void PasswordChanged(object sender, RoutedEventArgs e) => ((LoginViewModel)DataContext).Password = ((PasswordBox)sender).Password;
}
