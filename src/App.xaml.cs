using System.Windows;
using AlleVan.WowLauncher.Core;

namespace AlleVan.WowLauncher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Started by ScheduleReplacement: this copy has put itself in place and started the new
        // launcher, so it only has to leave.
        if (LauncherUpdateService.TryRunReplacement(e.Args))
        {
            Shutdown(0);
            return;
        }
        LauncherUpdateService.CleanupPendingCopy();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
