/*
 * Loads the app's theme and shared brushes, then builds the encoder once the desktop lifetime is
 * ready: the OS services, the engine, its view model and the main window bound to that model. The
 * window itself activates the model when it opens and shuts it down when it closes.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SolnoNix.Encoder.Core;
using SolnoNix.Encoder.Desktop.ViewModels;
using SolnoNix.Encoder.Desktop.Views;

namespace SolnoNix.Encoder.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Old files are moved first, so the engine reads the user's settings from the new
            // data folder.
            AppEnvironment.MigrateLegacyFiles();
            var platform = DesktopPlatform.Create();
            var encoder = new EncoderController(
                AppEnvironment.Endpoints,
                AppEnvironment.Paths,
                platform.Audio,
                platform.Secrets,
                platform.Browser,
                new AvaloniaUiDispatcher());
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainViewModel(encoder, platform.Browser),
            };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
