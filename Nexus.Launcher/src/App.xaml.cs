using System.Windows;

namespace Nexus.Launcher;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // SelfUpdater.HandOffAsync starts the helper copy with --apply-update, and ApplyAsync starts
        // the new build with --update-health-check; neither shows a window.
        if (e.Args is ["--apply-update", var plan])
        {
            Shutdown(await SelfUpdater.ApplyAsync(plan));
            return;
        }
        if (e.Args is ["--update-health-check"])
        {
            Shutdown(0);
            return;
        }
        new MainWindow().Show();
    }
}
