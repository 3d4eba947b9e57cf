using Avalonia;
using Avalonia.Headless;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: AvaloniaTestApplication(typeof(LOLRLCG.Tests.TestApp))]

namespace LOLRLCG.Tests;

// Builds the real App on the headless platform (with Skia, so portraits really decode) and
// starts the Data Dragon stand-in (stubs/ddragon) on loopback; DDRAGON_URL points the view models at it.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Started before the app builds, so DDRAGON_URL is set before any view model reads it.
        StartDataDragonStandIn();
        return AppBuilder.Configure<App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    // A loopback port that nothing listens on once this returns
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void StartDataDragonStandIn([CallerFilePath] string here = "")
    {
        // CallerFilePath gives this source file's compile-time path; stubs/ddragon is two folders
        // above its directory.
        var folder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "ddragon"));
        var port = FreePort();
        var url = $"http://127.0.0.1:{port}";
        var server = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { "-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", folder },
            RedirectStandardError = true,
        })!;
        // Draining stderr asynchronously keeps the redirected pipe from filling and stalling the
        // server.
        server.BeginErrorReadLine(); // its request log is not needed
        // Killed on exit so the python server does not outlive the test run.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        Environment.SetEnvironmentVariable("DDRAGON_URL", url);

        using var client = new HttpClient();
        // Polls until the server answers: up to 100 retries 100 ms apart, about ten seconds, then
        // the last exception propagates.
        for (var attempt = 0; ; attempt++)
        {
            try { client.GetStringAsync(url + "/api/versions.json").Wait(); return; }
            catch when (attempt < 100) { Thread.Sleep(100); }
        }
    }
}
