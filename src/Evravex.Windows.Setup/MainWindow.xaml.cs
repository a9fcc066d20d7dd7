/*
 * Drives an interactive install: shows the fixed target folder, runs InstallAsync with the
 * desktop-shortcut choice, mirrors its status text and then turns the button into a launcher.
 */
using System.Diagnostics;
using System.Windows;

namespace Evravex.Windows.Setup;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        InstallPathLabel.Text = InstallerOperations.InstallDirectory;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = false;
        InstallProgress.Visibility = Visibility.Visible;
        StatusLabel.Text = "Instalando arquivos…";
        try
        {
            await InstallerOperations.InstallAsync(DesktopShortcutBox.IsChecked == true,
                status => Dispatcher.Invoke(() => StatusLabel.Text = status));
            InstallProgress.Visibility = Visibility.Collapsed;
            StatusLabel.Text = "EVRAVEX instalado com sucesso.";
            InstallButton.Content = "Abrir EVRAVEX";
            InstallButton.IsEnabled = true;
            // The install handler is detached before the launch handler is attached, so the next
            // click opens the app and closes the window.
            InstallButton.Click -= Install_Click;
            InstallButton.Click += (_, _) =>
            {
                Process.Start(new ProcessStartInfo(InstallerOperations.AppExecutable) { UseShellExecute = true });
                Close();
            };
        }
        catch (Exception ex)
        {
            InstallProgress.Visibility = Visibility.Collapsed;
            StatusLabel.Text = "A instalação não foi concluída.";
            // The install handler remains attached, so clicking again retries the whole install.
            InstallButton.IsEnabled = true;
            MessageBox.Show(ex.Message, "EVRAVEX", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
