using System.IO;
using System.Security.Principal;
using System.Windows;

namespace ValsaZo;

/// <summary>
/// The start: one instance, run from an unpacked folder and elevated, then the main window and
/// the tray icon that keeps the program running while the window is hidden.
/// </summary>
public partial class App : Application
{
    internal Tray? Tray { get; private set; }
    /// <summary>Windows is ending the session, so windows close instead of hiding to the tray.</summary>
    public static bool Ending { get; private set; }
    private Mutex? single;

    private void Start(object sender, StartupEventArgs e)
    {
        // The language must be fixed before the first string is read.
        L.LoadPick();
        // Preview is the window's own mode: no tray, no tunnels, so none of the checks below.
        if (e.Args.Contains("--preview")) { Open(new MainWindow(preview: true)); return; }
        single = new Mutex(true, @"Local\ValsaZo", out var first);
        if (!first) { Refuse(L.AlreadyRunning); return; }
        // Explorer unpacks the file it runs from a ZIP into the temp folder, without the engine
        // files beside it.
        if (AppContext.BaseDirectory.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)) { Refuse(L.RunFromZip); return; }
        // The tunnel services can only be installed and stopped by an elevated process.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) { Refuse(L.AdminNeeded); return; }
        Open(new MainWindow());
        Tray = new Tray(() => (MainWindow as MainWindow)?.Reveal(), Menu);
    }

    private void Refuse(string message)
    {
        MessageBox.Show(message, "ValsaZo", MessageBoxButton.OK, MessageBoxImage.Information);
        Shutdown();
    }

    private void Open(MainWindow window)
    {
        MainWindow = window;
        Follow(window);
        window.Show();
    }

    /// <summary>
    /// Closing hides the window to the tray, so the program ends only when the main window really
    /// closes. After a language switch, ChooseLanguage has already made its successor the main
    /// window, and that one is followed instead.
    /// </summary>
    private void Follow(MainWindow window) =>
        window.Closed += (_, _) => { if (window.Successor is { } next) Follow(next); else Shutdown(); };

    private IReadOnlyList<Tray.Item> Menu()
    {
        var window = (MainWindow)MainWindow;
        return
        [
            new(L.TrayOpen, true, window.Reveal),
            new(window.Connected ? L.DisconnectAction : L.ConnectAction, window.CanToggle, window.ToggleFromTray),
            Tray.Item.Separator,
            new(L.TrayQuit, true, window.Quit),
        ];
    }

    private void EndSession(object sender, SessionEndingCancelEventArgs e) => Ending = true;

    private void End(object sender, ExitEventArgs e)
    {
        Tray?.Dispose();
        single?.Dispose();
    }
}
