using System;
using System.Threading;
using System.Windows;
using Velopack;

namespace Tordedex;

public static class Program
{
    private static Mutex? _mutex;
    private const string MutexName = "Global\\TordedexVoiceToText";

    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must run BEFORE anything else - handles update hooks
        VelopackApp.Build().Run();

        // Owning the named mutex from creation means a second launch sees isNew false and returns
        // before any window is built; the Global prefix makes the name session-wide.
        _mutex = new Mutex(true, MutexName, out var isNew);
        if (!isNew)
        {
            // Only one instance allowed - exit silently
            return;
        }

        try
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        finally
        {
            // Release runs on the UI thread that created the mutex, after Run returns.
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
        }
    }
}
