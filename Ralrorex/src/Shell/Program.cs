using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Ralrorex.Flow.App.Services;
using Ralrorex.Monitor.Elevated;
using Ralrorex.X.Core;

namespace Ralrorex.Shell;

/// <summary>The entry point: a helper mode when the arguments ask for one, the app otherwise.</summary>
public static class Program
{
    /// <summary>
    /// WPF and Windows Forms need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The same executable, as the elevated collectors: no UI.
        if (NetCollectorHost.IsCollectorCommand(args)) return NetCollectorHost.Run(args);
        // The first mode whose arguments match wins, so the order of these checks matters.
        if (FpsCollectorHost.IsCollectorCommand(args)) return FpsCollectorHost.Run(args);

        // The same executable can also be the transcription helper.
        if (AsrHelper.IsHelperCommand(args)) return AsrHelper.Run(args);

        // The browser's native messaging host: relays between the browser and the app.
        if (Relay.IsBrowserLaunch(args)) return RunBrowserRelay();

        return RunApp();
    }

    /// <summary>
    /// Relays native messages over standard input and output until the browser is done.
    /// </summary>
    private static int RunBrowserRelay()
    {
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        // Blocks until the relay ends. CancellationToken.None means only RunAsync itself decides
        // when that is.
        return Relay.RunAsync(input, output, StartRalrorex, CancellationToken.None).GetAwaiter().GetResult();

        // Starts this executable again in tray mode.
        static bool StartRalrorex()
        {
            var exe = Environment.ProcessPath;
            // ProcessPath is null when the path cannot be determined; the relay is then told the
            // start failed.
            if (exe is null) return false;
            try
            {
                Process.Start(new ProcessStartInfo(exe, "--tray") { UseShellExecute = true });
                return true;
            }
            catch (Win32Exception)
            {
                // A failed start is reported as false to the relay and does not end the relay
                // process.
                return false;                    // it could not be started
            }
        }
    }


    /// <summary>
    /// The GUI. Kept in a method of its own, so the helper modes never load the UI types.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunApp()
    {
        var app = new RalrorexApp();
        // Loads the application's XAML resources before Run starts the message loop.
        app.InitializeComponent();
        return app.Run();
    }
}
