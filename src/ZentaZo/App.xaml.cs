using System.IO;
using System.Windows;
using ZentaZo.Services;
using ZentaZo.ViewModels;

namespace ZentaZo;

public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup runs, so OnExit checks it before disposing.
    /// </summary>
    private MainViewModel? _viewModel;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The relative names in AppSettings (cloudflared.exe, mediamtx.exe, mediamtx.yml) live in the data folder.
        Directory.SetCurrentDirectory(AppPaths.DataDir);

        _viewModel = new MainViewModel(new AppConfigService(), new ProcessManagerService(), new MediaMtxConfigWriter());
        MainWindow = new MainWindow { DataContext = _viewModel };
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Dispose releases the camera tiles and the process manager.
        _viewModel?.Dispose();
        base.OnExit(e);
    }
}
