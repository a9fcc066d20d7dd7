/*
 * Shows a splash image when it loads, builds the session and playback-progress stores, wraps a
 * shared HTTP client in the API client along with the session store, then opens the main window
 * with all three.
 */
using System;
using System.Windows;
using Evravex.Windows.Core.Services;

namespace Evravex.Windows;

public partial class App : Application {
    public InstallationSessionStore SessionStore { get; private set; } = null!;
    public PlaybackProgressStore ProgressStore { get; private set; } = null!;
    public EvravexApiClient Api { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);

        try {
            // Show the splash during app initialization
            var splash = new SplashScreen("Assets/splash-fhd.png");
            // The splash closes on its own once startup finishes and does not stay on top of other
            // windows.
            splash.Show(true, false);
        } catch { /* Fallback if image is missing */ }

        SessionStore = new InstallationSessionStore(null);
        ProgressStore = new PlaybackProgressStore(null);
        // Pooled connections are replaced every ten minutes, and no cookies are stored.
        var handler = new System.Net.Http.SocketsHttpHandler {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            UseCookies = false,
        };
        Api = new EvravexApiClient(new System.Net.Http.HttpClient(handler), SessionStore);

        var window = new MainWindow(Api, SessionStore, ProgressStore);
        MainWindow = window;
        window.Show();
    }
}
