using Avalonia;
using System;

namespace LOLRLCG;

class Program
{
    // Starts the app with the desktop lifetime; App opens the main window.
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    /// <summary>
    /// Kept public and static: the Avalonia designer finds the app configuration through this
    /// method's name.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
