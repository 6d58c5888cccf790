/*
 * Entry point and UI-thread bridge for the desktop shell. Main lets Velopack act on installer
 * arguments first and then runs Avalonia's classic desktop lifetime, which blocks until the app
 * exits. Any exception escaping either step is written to the crash log and, on Windows, shown in
 * a native message box. AvaloniaUiDispatcher implements IUiDispatcher so Core code can reach the
 * UI thread.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SolnoNix.Encoder.Core.Platform;
using Velopack;

namespace SolnoNix.Encoder.Desktop;

/// <summary>
/// Runs UI work on Avalonia's dispatcher. Calls already on the UI thread run directly; others are
/// marshalled onto it. <see cref="IUiDispatcher"/> exists so Core and the ViewModels never name a
/// UI framework; this is the Avalonia implementation of that contract.
/// </summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public void Invoke(Action action)
    {
        // On the UI thread the action runs inline; from any other thread the caller blocks until
        // the UI thread has run it.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Invoke(action);
    }

    public T Invoke<T>(Func<T> func) =>
        Dispatcher.UIThread.CheckAccess() ? func() : Dispatcher.UIThread.Invoke(func);

    /// <summary>
    /// Always queued, even from the UI thread, so the action runs later and the caller never waits.
    /// </summary>
    public void Post(Action action) => Dispatcher.UIThread.Post(action);

    /// <summary>
    /// Returning true keeps the timer repeating until the returned handle is disposed, and each
    /// tick runs on the UI thread.
    /// </summary>
    public IDisposable StartTimer(TimeSpan interval, Action tick) =>
        DispatcherTimer.Run(() => { tick(); return true; }, interval);
}

internal static class Program
{
    // Built as a GUI app there is no console, so a start-up failure is reported through the OS.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    [STAThread]
    public static void Main(string[] args)
    {
        // A crash before the shell is up is otherwise invisible: built as an Avalonia exe there is no
        // console, so the CLR's own failure report goes nowhere and the encoder just never appears.
        // Written beside the app's other files and shown via the OS, since that window is the only UI
        // that can exist this early.
        try
        {
            // Velopack handles its install and update arguments before anything else runs.
            VelopackApp.Build().Run();

            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            AppEnvironment.WriteCrashLog(ex);

            // The native call is reached only on Windows, where user32 exists; a P/Invoke is bound
            // on its first call, so other systems never try to load it.
            if (OperatingSystem.IsWindows())
                MessageBoxW(default, ex.Message, "Encoder failed to start",
                    MB_OK | MB_ICONERROR);
        }
    }

    private const uint
        MB_OK = 0x0,
        MB_ICONERROR = 0x10;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
