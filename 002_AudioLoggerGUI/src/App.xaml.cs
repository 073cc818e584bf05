using System.Windows;
using System.Windows.Controls;

namespace AudioLogger.GUI
{
    public partial class App : Application
    {
        private System.Windows.Forms.NotifyIcon? _trayIcon;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var window = new MainWindow();
            MainWindow = window;
            window.Show();

            // Icône de la zone de notification : un clic ouvre le menu de la fenêtre
            // (Afficher, Démarrer tous les flux, Arrêter tous les flux, Quitter).
            var trayMenu = (ContextMenu)window.FindResource("TrayContextMenu");
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "AudioLogger",
                Visible = true
            };
            _trayIcon.MouseUp += (_, _) => trayMenu.IsOpen = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _trayIcon?.Dispose();
            base.OnExit(e);
        }
    }
}
