/*
 * Hosts a player page in a WebView2 control and restricts it: resource requests, frame and
 * top-level navigations are checked against PlayerSecurityPolicy, while popups, downloads and
 * permission requests are refused. Loading creates the WebView2 environment once, configures it
 * and sets the player URI. A successful navigation hides the status overlay, starts a 10-second
 * timer that saves the page's video position under ProgressKey, and offers once per load to resume
 * from a saved position. Closing saves progress a final time, then cancels _lifetime and disposes
 * the view.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using Evravex.Windows.Core.Services;
using Microsoft.Web.WebView2.Core;

namespace Evravex.Windows
{
    public partial class PlayerWindow : Window
    {
        private readonly EvravexApiClient _api;
        private readonly PlaybackProgressStore _progressStore;
        private readonly Uri _playerUri;
        private readonly Evravex.Windows.Core.Models.MediaItem _media;
        private readonly int? _season;
        private readonly int? _episode;
        /// <summary>
        /// Cancelled when the window closes, which stops the resume loop and any pending report or
        /// progress lookup.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        private readonly PlayerSecurityPolicy _security;
        private readonly System.Windows.Threading.DispatcherTimer _progressTimer;
        private CoreWebView2Environment? _environment;
        /// <summary>
        /// Set once the environment exists, so Retry only resets Source instead of building a
        /// second environment.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Limits the resume prompt to the first successful navigation; Reload_Click clears it so a
        /// reload prompts again.
        /// </summary>
        private bool _resumeAttempted;
        private bool _fullscreen;
        /// <summary>
        /// Incremented for each blocked resource, frame or popup, but not for cancelled top-level
        /// navigations.
        /// </summary>
        private int _blockedCount;

        public PlayerWindow(EvravexApiClient api, PlaybackProgressStore progressStore,
            Uri playerUri, Evravex.Windows.Core.Models.MediaItem media, int? season, int? episode)
        {
            _api = api;
            _progressStore = progressStore;
            _playerUri = playerUri;
            _media = media;
            _season = season;
            _episode = episode;
            // The policy is built from the player URI, which its allow and block checks use.
            _security = new PlayerSecurityPolicy(playerUri, null);
            _progressTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _progressTimer.Tick += async (_, _) => await CaptureProgressAsync();

            InitializeComponent();
            WindowChromeHelper.EnableDarkTitleBar(this);
            TitleLabel.Text = media.DisplayTitle;
            EpisodeLabel.Text = season.HasValue && episode.HasValue ? $"Temporada {season} • Episódio {episode}" : "Filme";
            Loaded += async (_, _) => await InitializePlayerAsync();
            // Order matters: the timer is stopped so no tick overlaps the final capture, progress
            // is read while PlayerView is still alive, and only then are the token cancelled and
            // the view and token source disposed.
            Closed += async (_, _) =>
            {
                _progressTimer.Stop();
                await CaptureProgressAsync();
                _lifetime.Cancel();
                PlayerView.Dispose();
                _lifetime.Dispose();
            };
        }

        /// <summary>
        /// Example: with NormalizedMediaType "tv", Id 1399, season 2 and episode 3 the key is
        /// "tv:1399:2:3"; a movie with Id 550 gives "movie:550:0:0" because a missing season or
        /// episode becomes 0.
        /// </summary>
        private string ProgressKey => $"{_media.NormalizedMediaType}:{_media.Id}:{_season ?? 0}:{_episode ?? 0}";

        private async Task InitializePlayerAsync()
        {
            StatusOverlay.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Collapsed;
            StatusText.Text = "Preparando o vídeo…";
            try
            {
                // Profile data lives under LocalApplicationData\EVRAVEX\WebView2, which is created
                // first so CreateAsync has a folder to use.
                if (!_initialized)
                {
                    var localData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRAVEX", "WebView2");
                    Directory.CreateDirectory(localData);
                    _environment = await CoreWebView2Environment.CreateAsync(null, localData);
                    await PlayerView.EnsureCoreWebView2Async(_environment);
                    ConfigureWebView();
                    _initialized = true;
                }
                // Setting Source starts navigation, so NavigationStarting and then
                // NavigationCompleted decide what the user sees next.
                PlayerView.Source = _playerUri;
            }
            catch (Exception)
            {
                ShowPlayerError("Não foi possível abrir o vídeo. Atualize o Microsoft Edge e tente novamente.");
            }
        }

        /// <summary>
        /// Turns off menus, dev tools, accelerator keys, host objects, web messages, zoom, autofill
        /// and swipe navigation, then hooks every event the security checks depend on.
        /// </summary>
        private void ConfigureWebView()
        {
            var core = PlayerView.CoreWebView2;
            var settings = core.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPinchZoomEnabled = false;
            settings.IsBuiltInErrorPageEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsSwipeNavigationEnabled = false;

            // The "*" filter across all contexts sends every request through
            // Core_WebResourceRequested.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += Core_WebResourceRequested;
            core.NavigationStarting += Core_NavigationStarting;
            core.FrameNavigationStarting += Core_FrameNavigationStarting;
            core.NewWindowRequested += Core_NewWindowRequested;
            core.DownloadStarting += Core_DownloadStarting;
            core.PermissionRequested += Core_PermissionRequested;
            core.NavigationCompleted += Core_NavigationCompleted;
            core.ProcessFailed += Core_ProcessFailed;
            // The returned task is discarded; the click-guard script is registered to run in each
            // new document.
            _ = core.AddScriptToExecuteOnDocumentCreatedAsync(_security.CreateClickGuardScript());
        }

        private void Core_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs eventArgs)
        {
            if (!_security.IsBlockedResource(eventArgs.Request.Uri)) return;
            // A blocked request gets an empty 403 response instead of reaching the network;
            // _environment is set before ConfigureWebView runs, so it is non-null here.
            eventArgs.Response = _environment!.CreateWebResourceResponse(Stream.Null, 403, "Blocked by EVRAVEX",
                "Content-Type: text/plain\r\nCache-Control: no-store");
            _blockedCount++;
            // The label update is queued on the dispatcher instead of being set directly.
            Dispatcher.BeginInvoke(new Func<string>(() => BlockedLabel.Text = "Proteção ativa"));
        }

        private void Core_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs eventArgs)
        {
            // Only top-level navigations that the policy allows go ahead; anything else is
            // cancelled.
            if (_security.IsAllowedTopLevelNavigation(eventArgs.Uri)) return;
            eventArgs.Cancel = true;
            BlockedLabel.Text = "Proteção ativa";
        }

        private void Core_FrameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs eventArgs)
        {
            // Frames use the block check instead of the top-level allow check, so a frame is
            // cancelled only if its URI is blocked.
            if (!_security.IsBlockedResource(eventArgs.Uri)) return;
            eventArgs.Cancel = true;
            _blockedCount++;
            BlockedLabel.Text = "Proteção ativa";
        }

        private void Core_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs eventArgs)
        {
            // Marking the request handled without supplying a new window suppresses the popup.
            eventArgs.Handled = true;
            _blockedCount++;
            BlockedLabel.Text = "Proteção ativa";
        }

        private static void Core_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs eventArgs)
            => eventArgs.Cancel = true;

        private static void Core_PermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs eventArgs)
        {
            // Every permission request is denied, whatever kind it is.
            eventArgs.State = CoreWebView2PermissionState.Deny;
            eventArgs.Handled = true;
        }

        private async void Core_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs eventArgs)
        {
            // A failed navigation leaves the overlay up and the timer not started.
            if (!eventArgs.IsSuccess)
            {
                ShowPlayerError("O vídeo não carregou. Verifique sua conexão e tente novamente.");
                return;
            }
            StatusOverlay.Visibility = Visibility.Collapsed;
            // Start is called on each success, including after Reload, so progress capture
            // resumes.
            _progressTimer.Start();
            if (!_resumeAttempted)
            {
                _resumeAttempted = true;
                await TryResumeAsync();
            }
        }

        private void Core_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs eventArgs)
            => ShowPlayerError("O vídeo foi interrompido. Tente recarregar.");

        private async Task TryResumeAsync()
        {
            var saved = await _progressStore.GetAsync(ProgressKey, _lifetime.Token);
            // Resume is skipped when there is nothing saved, fewer than 15 seconds were watched,
            // or at least 90 % was watched; for example 20 s of 3000 s is about 0.7 %, so the
            // prompt appears.
            if (saved == null || saved.PositionSeconds < 15 || saved.PositionSeconds / saved.DurationSeconds >= 0.9) return;
            // Positions of an hour or more use h:mm:ss, so 4000 s shows "1:06:40"; shorter ones
            // use mm:ss, so 20 s shows "00:20".
            var resumeText = TimeSpan.FromSeconds(saved.PositionSeconds).ToString(saved.PositionSeconds >= 3600 ? @"h\:mm\:ss" : @"mm\:ss");
            var result = MessageBox.Show($"Continuar de {resumeText}?", "Continuar assistindo",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
            // The video may not have loaded yet, so seeking is retried up to 8 times, 1.2 s apart,
            // until the window closes.
            for (var attempt = 0; attempt < 8 && !_lifetime.IsCancellationRequested; attempt++)
            {
                try
                {
                    var seekScript = "(() => {\n" +
                        "  const video = document.querySelector(\"video\");\n" +
                        "  if (!video || !Number.isFinite(video.duration)) return false;\n" +
                        "  video.currentTime = " + saved.PositionSeconds.ToString(CultureInfo.InvariantCulture) + ";\n" +
                        "  return true;\n" +
                        "})()";
                    // ExecuteScriptAsync returns the JSON result, so the string "true" means the
                    // video had a finite duration and currentTime was set.
                    if (await PlayerView.ExecuteScriptAsync(seekScript) == "true") break;
                    await Task.Delay(1200, _lifetime.Token);
                }
                catch { break; }
            }
        }

        private async Task CaptureProgressAsync()
        {
            // Before the WebView2 core exists there is no page to query.
            if (!_initialized) return;
            try
            {
                var progressScript = "(() => {\n" +
                    "  const video = document.querySelector(\"video\");\n" +
                    "  return video ? [video.currentTime, video.duration] : null;\n" +
                    "})()";
                // The script returns null when there is no video, which deserializes to a null
                // array and fails the pattern check.
                var values = System.Text.Json.JsonSerializer.Deserialize<double?[]>(await PlayerView.ExecuteScriptAsync(progressScript));
                // Saves only a two-element array with finite, positive position and duration,
                // which rules out NaN durations before metadata loads.
                if (values is [double position, double duration] && double.IsFinite(position) && double.IsFinite(duration) && position > 0 && duration > 0)
                    await _progressStore.SaveAsync(ProgressKey, position, duration, CancellationToken.None);
            }
            catch { }
        }

        /// <summary>
        /// Dispatcher.Invoke lets event handlers and catch blocks call this without regard to the
        /// calling thread.
        /// </summary>
        private void ShowPlayerError(string message) => Dispatcher.Invoke(() =>
        {
            StatusText.Text = message;
            StatusOverlay.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Visible;
        });

        private void Back_Click(object sender, RoutedEventArgs e) => Close();
        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            _resumeAttempted = false;
            StatusOverlay.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Collapsed;
            StatusText.Text = "Recarregando o vídeo…";
            // Reload raises NavigationCompleted again, which hides the overlay and offers resume
            // again.
            PlayerView.Reload();
        }

        private async void Report_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PlayerReportDialog { Owner = this };
            // ShowDialog returns a nullable bool; only an explicit true from Send sends a report.
            if (dialog.ShowDialog() != true) return;
            try
            {
                var result = await _api.ReportPlayerAsync(new Evravex.Windows.Core.Models.PlayerReportRequest
                {
                    TmdbId = _media.Id,
                    MediaType = _media.NormalizedMediaType,
                    Season = _season,
                    Episode = _episode,
                    Reason = dialog.Reason,
                    Details = dialog.Details
                }, _lifetime.Token);
                // The API's Duplicate flag chooses between the already-reported and thank-you
                // messages.
                MessageBox.Show(result.Duplicate ? "Esse problema já havia sido registrado." : "Problema enviado. Obrigado por avisar.",
                    "EVRAVEX", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Messages from EvravexApiException are shown as they are; other failures get a
                // generic message.
                MessageBox.Show(ex is EvravexApiException apiEx ? apiEx.Message : "Não foi possível enviar o problema.",
                    "EVRAVEX", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Fullscreen_Click(object sender, RoutedEventArgs e)
        {
            // Entering fullscreen removes the border before maximizing and sets Topmost; leaving
            // clears Topmost first and then restores the border and normal size.
            _fullscreen = !_fullscreen;
            if (_fullscreen)
            {
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                Topmost = true;
            }
            else
            {
                Topmost = false;
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = WindowState.Normal;
            }
        }

        /// <summary>
        /// After the first successful setup this only resets the overlay and sets Source again.
        /// </summary>
        private async void Retry_Click(object sender, RoutedEventArgs e) => await InitializePlayerAsync();
    }
}
