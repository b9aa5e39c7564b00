/*
 * Starts the launcher by removing a leftover copy of the executable ending in ".old" and
 * installing two crash handlers. It then builds the main view model and window, and shows any
 * error from building the window in a message box.
 */
using System.IO;
using System.Windows;
using DDO_Launcher.ViewModels;

namespace DDO_Launcher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        var oldFile = Environment.ProcessPath + ".old";
        if (File.Exists(oldFile))
        {
            // Deletion errors are swallowed, so a locked or protected file cannot block startup.
            try { File.Delete(oldFile); } catch { }
        }

        base.OnStartup(e);

        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            var msg = (args.ExceptionObject as Exception)?.ToString() ?? "Unknown native crash";
            // The relative path puts the log in the current working directory. A failed write is
            // ignored so the message box still appears.
            try { File.WriteAllText("launcher_crash.log", msg); } catch { }
            MessageBox.Show(
                "Fatal crash:\n" + ((args.ExceptionObject as Exception)?.Message ?? msg),
                "SyteNor Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Environment.Exit(1);
        };

        DispatcherUnhandledException += (s, args) =>
        {
            MessageBox.Show(
                "An error occurred:\n" + args.Exception.Message,
                "SyteNor Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception handled keeps the dispatcher loop running, so the launcher
            // stays open after the message.
            args.Handled = true;
        };

        var vm = new MainViewModel();
        try
        {
            var win = new MainWindow(vm);
            win.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Failed to start launcher:\n" + ex.Message + "\n\n" + ex.StackTrace,
                "SyteNor Launcher - Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // With no window ever shown, nothing else would end the application.
            Shutdown(1);
        }
    }
}
