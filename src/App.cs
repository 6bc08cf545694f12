/*
 * Runs the WPF app in one of two modes. With a --replace argument, the running executable copies
 * itself to the given path, starts that copy and shuts down without opening a window. Otherwise a
 * named mutex allows a single instance to open the main window, and that mutex is released on
 * exit.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Linq;
using System.Windows;

namespace BravaNex;

public partial class App : Application
{
    private static Mutex _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        if (e.Args != null && e.Args.Any(a => a.StartsWith("--replace", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                string dst = null;
                for (int i = 0; i < e.Args.Length; i++)
                {
                    string arg = e.Args[i];
                    if (arg.Equals("--replace", StringComparison.OrdinalIgnoreCase) && i + 1 < e.Args.Length)
                    {
                        dst = e.Args[i + 1].Trim('"');
                    }
                    else if (arg.StartsWith("--replace=", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("--replace:", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first '=' or ':' ends the switch, so in --replace:C:\a.exe the drive
                        // colon stays part of the path.
                        int idx = arg.IndexOfAny(new[] { '=', ':' });
                        dst = arg.Substring(idx + 1).Trim('"');
                    }
                }

                if (string.IsNullOrEmpty(dst))
                {
                    Shutdown();
                    return;
                }

                string currentExe = Process.GetCurrentProcess().MainModule.FileName;
                Thread.Sleep(300);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(currentExe, dst, overwrite: true);
                Process.Start(new ProcessStartInfo { FileName = dst, WorkingDirectory = Path.GetDirectoryName(dst) });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Shutdown();
            }
            return;
        }

        bool createdNew;
        // createdNew is false when another process already has this mutex, so this instance exits.
        _singleInstance = new Mutex(true, "BravaNex_SingleInstance", out createdNew);
        if (!createdNew)
        {
            Shutdown();
            return;
        }

        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex throws if this thread does not own the mutex, and the empty catch ignores
        // that. In replace mode the field is null and both calls are skipped.
        try { _singleInstance?.ReleaseMutex(); } catch { }
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
