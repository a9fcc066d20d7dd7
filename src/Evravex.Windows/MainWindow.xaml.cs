/*
 * Builds every page of the main window in code: each navigation action clears the shared PageHost
 * panel and fills it with headings, media shelves, poll cards, detail sections and forms created
 * from API results. Most page loads go through NavigateAsync, which calls BeginPage to cancel the
 * previous page's token source and replace it, shows the busy overlay, runs a page-building
 * delegate with the new token, and swaps in an error view with a retry button if the delegate
 * fails. Search is the exception: it calls BeginPage directly and runs each query later from its
 * own handler. Handlers for votes, lists, reviews and playback read _pageCancellation when
 * clicked, so they always use the token of the page currently shown. Playback records history and
 * then opens a modal PlayerWindow.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Evravex.Windows.Core.Models;
using Evravex.Windows.Core.Services;

namespace Evravex.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every remote read and every change (lists, votes, reviews, history, session deletion) made
    /// by this window goes through this client.
    /// </summary>
    private readonly EvravexApiClient _api;
    /// <summary>
    /// Supplies a locally stored nickname. When it returns one, that nickname is used instead of
    /// the server user's nickname in both the header label and the profile heading.
    /// </summary>
    private readonly InstallationSessionStore _sessionStore;
    /// <summary>
    /// The window never reads this store itself; it only hands it to each PlayerWindow it opens.
    /// </summary>
    private readonly PlaybackProgressStore _progressStore;
    /// <summary>
    /// Token source for the page currently shown. BeginPage cancels, disposes and replaces it on
    /// every page change, so loads started for an earlier page see cancellation. It is initialized
    /// here so the first BeginPage has a source to cancel.
    /// </summary>
    private CancellationTokenSource _pageCancellation = new();
    /// <summary>
    /// Null until the first SetActiveNavigation call, which is why that method checks for null
    /// before restoring the previous button's look.
    /// </summary>
    private Button? _activeNavigationButton;

    public MainWindow(
        EvravexApiClient api,
        InstallationSessionStore sessionStore,
        PlaybackProgressStore progressStore)
    {
        _api = api;
        _sessionStore = sessionStore;
        _progressStore = progressStore;
        // InitializeComponent must run before anything touches named XAML elements such as
        // PageHost or the navigation buttons, and before the title bar helper receives the window.
        InitializeComponent();
        WindowChromeHelper.EnableDarkTitleBar(this);

        // The start page loads on Loaded rather than in the constructor, so the visual tree and
        // the resources found by FindResource are available first. NavigateAsync catches failures
        // while the page is built, so this async lambda only waits for it.
        Loaded += async (_, _) =>
        {
            SetActiveNavigation(HomeNavButton);
            await OpenHomeAsync();
        };

        Closed += (_, _) =>
        {
            // Cancelling on close signals every pending page load and click handler that still
            // holds the current page token.
            _pageCancellation.Cancel();
            _pageCancellation.Dispose();
        };
    }

    /// <summary>
    /// Each navigation handler highlights its button first and then rebuilds the page. They are
    /// async void because WPF click handlers must return void.
    /// </summary>
    private async void Home_Click(object sender, RoutedEventArgs e)
    {
        SetActiveNavigation(HomeNavButton);
        await OpenHomeAsync();
    }

    private async void Explore_Click(object sender, RoutedEventArgs e)
    {
        SetActiveNavigation(ExploreNavButton);
        await OpenExploreAsync();
    }

    /// <summary>
    /// Search needs no await because opening it only builds the search form; network work starts
    /// when a query is submitted.
    /// </summary>
    private void Search_Click(object sender, RoutedEventArgs e)
    {
        SetActiveNavigation(SearchNavButton);
        OpenSearch();
    }

    private async void Library_Click(object sender, RoutedEventArgs e)
    {
        SetActiveNavigation(LibraryNavButton);
        await OpenLibraryAsync();
    }

    private async void Profile_Click(object sender, RoutedEventArgs e)
    {
        SetActiveNavigation(ProfileNavButton);
        await OpenProfileAsync();
    }

    /// <summary>
    /// The health check and the session label refresh start alongside the home feed request. The
    /// feed is awaited first, so a failing GetHomeAsync sends the page to NavigateAsync's error
    /// view before the other two results are read.
    /// </summary>
    private async Task OpenHomeAsync() =>
        await NavigateAsync("Início", "Preparando seu catálogo…", async token =>
        {
            var healthTask = _api.IsHealthyAsync(token);
            var sessionTask = RefreshSessionLabelAsync(token);
            var home = await _api.GetHomeAsync(token);
            // healthTask is awaited twice. Awaiting a completed task again returns the same bool,
            // so both the text and the color come from one result.
            ConnectionLabel.Text = await healthTask ? "● Tudo pronto" : "● Conexão instável";
            ConnectionLabel.Foreground = await healthTask ? new SolidColorBrush(Color.FromRgb(88, 210, 138)) : FindBrush("AmberBrush");
            // RefreshSessionLabelAsync catches its own failures, so awaiting it here only waits
            // for the label to update and cannot fail the page.
            await sessionTask;

            // The first trending item becomes the large hero. An empty trending list means no
            // hero, and the page begins with the eyebrow text.
            var featured = home.Trending.FirstOrDefault();
            if (featured is not null) PageHost.Children.Add(CreateHero(featured));
            PageHost.Children.Add(CreateEyebrow("SEU CATÁLOGO, DO SEU JEITO"));
            PageHost.Children.Add(CreateHeading("Descubra o que assistir hoje", 30));
            PageHost.Children.Add(CreateParagraph("Filmes e séries organizados para você encontrar sua próxima história."));
            // Polls sit between the intro text and the shelves. AddHomePollsAsync swallows its own
            // failures, so a community service that is unavailable leaves this spot empty instead
            // of breaking the page.
            await AddHomePollsAsync(token);
            AddShelf("Em alta", home.Trending);
            AddShelf("Filmes populares", home.PopularMovies);
            AddShelf("Séries populares", home.PopularTv);
        });

    /// <summary>
    /// Explore uses the same home feed as the start page, regrouped into two feature banners and
    /// one merged shelf.
    /// </summary>
    private async Task OpenExploreAsync() =>
        await NavigateAsync("Explorar", "Organizando universos…", async token =>
        {
            var home = await _api.GetHomeAsync(token);
            PageHost.Children.Add(CreateEyebrow("EXPLORE SEM SE PERDER"));
            PageHost.Children.Add(CreateHeading("Muitos universos. Uma só coleção.", 32));
            PageHost.Children.Add(CreateParagraph("Escolha um universo e comece sua próxima descoberta."));
            AddFeatureBanner("Filmes", "Grandes histórias para uma sessão.", home.PopularMovies.Take(5).ToArray());
            AddFeatureBanner("Séries", "Temporadas que viram obsessão.", home.PopularTv.Take(5).ToArray());
            // Merges trending, popular movies and popular series, keeps only the first entry for
            // each (MediaType, Id) pair, and takes 24. For example, 20 + 20 + 20 items with 10
            // repeats give 50 unique titles, of which the first 24 in list order remain.
            AddShelf("Descobertas do dia", home.Trending.Concat(home.PopularMovies).Concat(home.PopularTv)
                .DistinctBy(item => (item.MediaType, item.Id)).Take(24).ToArray());
        });

    /// <summary>
    /// Search does not use NavigateAsync. It builds the form at once, and each query later runs
    /// inside DoSearchAsync, which has its own busy state and shows errors inline under the search
    /// box.
    /// </summary>
    private void OpenSearch()
    {
        BeginPage("Pesquisa");
        PageHost.Children.Add(CreateEyebrow("ENCONTRE SUA PRÓXIMA HISTÓRIA"));
        PageHost.Children.Add(CreateHeading("Pesquisa", 34));
        PageHost.Children.Add(CreateParagraph("Busque por filmes, séries, animes e doramas."));

        // The grid has two columns: the text box fills the star column and the button takes only
        // its natural width in the auto column.
        var searchRow = new Grid { Margin = new Thickness(0, 18, 0, 24), MaxWidth = 780 };
        searchRow.ColumnDefinitions.Add(new ColumnDefinition());
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var searchBox = new TextBox { MinWidth = 440, Height = 44, VerticalContentAlignment = VerticalAlignment.Center };
        var searchButton = new Button { Content = "Pesquisar", Style = FindResource("PrimaryButton") as Style, Margin = new Thickness(12, 0, 0, 0), MinWidth = 120 };
        Grid.SetColumn(searchButton, 1);
        searchRow.Children.Add(searchBox);
        searchRow.Children.Add(searchButton);
        PageHost.Children.Add(searchRow);

        var results = new StackPanel();
        PageHost.Children.Add(results);

        // A local function, so the button click and the Enter key share one search routine that
        // captures searchBox and results.
        async Task DoSearchAsync()
        {
            var query = searchBox.Text.Trim();
            // Queries shorter than two characters after trimming never reach the API. For example,
            // " a " trims to "a" and shows the hint instead.
            if (query.Length < 2)
            {
                ShowInlineMessage(results, "Digite pelo menos dois caracteres.");
                return;
            }
            SetBusy(true, "Pesquisando…");
            // The token is read when the query runs, so leaving the page cancels the search. The
            // filtered catch below ignores only that cancellation; any other failure becomes a
            // friendly inline message.
            var token = _pageCancellation.Token;
            try
            {
                var items = await _api.SearchAsync(query, token);
                // Results are cleared only after the response arrives, so earlier results stay in
                // place behind the busy overlay.
                results.Children.Clear();
                if (items.Count == 0)
                    ShowInlineMessage(results, "Nenhum título encontrado. Tente outro nome.");
                else
                {
                    // The heading counts every item returned, while CreateCardGrid draws at most
                    // 40 cards.
                    results.Children.Add(CreateHeading($"{items.Count} resultados", 23));
                    results.Children.Add(CreateCardGrid(items));
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception)
            {
                ShowInlineMessage(results, FriendlyMessage(exception));
            }
            finally { SetBusy(false); }
        }

        searchButton.Click += async (_, _) => await DoSearchAsync();
        searchBox.KeyDown += async (_, eventArgs) =>
        {
            // Only Enter starts a search; other keys are left to the text box.
            if (eventArgs.Key == Key.Enter) await DoSearchAsync();
        };
        // Focus goes to the box so the user can type a query without clicking first.
        searchBox.Focus();
    }

    /// <summary>
    /// The session is ensured before anything else so the three list requests run against a
    /// session. Favorites, watchlist and history then load together, and each raw page is enriched
    /// into media items in a second parallel round, with 12 passed as the limit argument.
    /// </summary>
    private async Task OpenLibraryAsync() =>
        await NavigateAsync("Minha lista", "Carregando sua coleção…", async token =>
        {
            await _api.EnsureSessionAsync(token);
            var favoritesTask = _api.GetListAsync("favorites", token);
            var watchlistTask = _api.GetListAsync("watchlist", token);
            var historyTask = _api.GetHistoryAsync(token);
            // WhenAll throws if any of the three requests fails, which sends the page to the error
            // view. After it, the separate awaits below return results that are already complete.
            await Task.WhenAll(favoritesTask, watchlistTask, historyTask);
            var favoriteItemsTask = _api.EnrichAsync((await favoritesTask).Data, 12, token);
            var watchlistItemsTask = _api.EnrichAsync((await watchlistTask).Data, 12, token);
            var historyItemsTask = _api.EnrichAsync((await historyTask).Data, 12, token);
            // All three enrichments must finish before any shelf is added, so the shelves appear
            // together in a fixed order.
            await Task.WhenAll(favoriteItemsTask, watchlistItemsTask, historyItemsTask);

            PageHost.Children.Add(CreateEyebrow("ORGANIZE DO SEU JEITO"));
            PageHost.Children.Add(CreateHeading("Sua coleção", 34));
            PageHost.Children.Add(CreateParagraph("Favoritos, o que você quer assistir e os títulos vistos recentemente."));
            AddShelf("Favoritos", await favoriteItemsTask);
            AddShelf("Quero ver", await watchlistItemsTask);
            AddShelf("Histórico", await historyItemsTask);
        });

    /// <summary>
    /// Polls are optional. Nothing is added when the community config disables the feature or
    /// polls, and when no polls come back even the section heading is skipped.
    /// </summary>
    private async Task AddHomePollsAsync(CancellationToken token)
    {
        try
        {
            var config = await _api.GetCommunityConfigAsync(token);
            if (!config.Enabled || !config.Features.Polls) return;
            var polls = (await _api.GetPollsAsync(token)).Data;
            if (polls.Count == 0) return;

            PageHost.Children.Add(CreateEyebrow("A SUA OPINIÃO MOVE O EVRAVEX"));
            PageHost.Children.Add(CreateHeading("Enquete em destaque", 27));
            PageHost.Children.Add(CreateParagraph("Vote sem cadastro e acompanhe o resultado mudar em tempo real."));
            // The start page shows at most two polls.
            foreach (var poll in polls.Take(2))
                PageHost.Children.Add(CreatePollCard(poll));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { } // Enquetes não devem impedir a tela inicial de abrir.
    }

    /// <summary>
    /// Builds a poll card whose option buttons keep a reference to the card itself, so a vote can
    /// replace the whole card with one rebuilt from the updated poll the server returns.
    /// </summary>
    private Border CreatePollCard(Poll poll)
    {
        // Featured polls get a dark amber background and the amber border; other polls use the
        // theme surface brush and a grey border.
        var border = new Border
        {
            Background = poll.Featured ? new SolidColorBrush(Color.FromRgb(34, 27, 13)) : FindBrush("SurfaceBrush"),
            BorderBrush = poll.Featured ? FindBrush("AmberBrush") : new SolidColorBrush(Color.FromRgb(43, 47, 57)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18),
            Padding = new Thickness(22), Margin = new Thickness(0, 18, 0, 0), MaxWidth = 920,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var root = new StackPanel();
        // A type of "battle" changes only the eyebrow label; any other value shows the regular
        // poll label.
        root.Children.Add(CreateEyebrow(poll.Type == "battle" ? "BATALHA EVRAVEX" : "ENQUETE EVRAVEX"));
        root.Children.Add(CreateHeading(poll.Question, 25));
        if (!string.IsNullOrWhiteSpace(poll.Description)) root.Children.Add(CreateParagraph(poll.Description));

        var optionsHost = new StackPanel { Margin = new Thickness(0, 14, 0, 6) };
        foreach (var option in poll.Options)
            optionsHost.Children.Add(CreatePollOption(poll, option, border, optionsHost));
        root.Children.Add(optionsHost);
        // The singular "voto" is used only for exactly one vote; zero uses the plural.
        root.Children.Add(new TextBlock
        {
            Text = $"{poll.TotalVotes} {(poll.TotalVotes == 1 ? "voto" : "votos")} • você pode mudar seu voto",
            Foreground = FindBrush("MutedBrush"), FontSize = 12, Margin = new Thickness(2, 8, 0, 0)
        });
        border.Child = root;
        return border;
    }

    private Button CreatePollOption(Poll poll, PollOption option, Border card, StackPanel optionsHost)
    {
        // An option counts as selected when its id matches the viewer's recorded choice. A tick
        // prefix and amber colors mark it.
        var selected = poll.MyOptionId == option.Id;
        var button = new Button
        {
            Content = $"{(selected ? "✓  " : "")}{option.Label}     {option.Percentage:0.#}%",
            HorizontalContentAlignment = HorizontalAlignment.Left,
            MinHeight = 46,
            Margin = new Thickness(0, 0, 0, 9),
            Padding = new Thickness(15, 9, 15, 9),
            Background = selected ? new SolidColorBrush(Color.FromRgb(76, 57, 14)) : new SolidColorBrush(Color.FromRgb(25, 28, 34)),
            BorderBrush = selected ? FindBrush("AmberBrush") : new SolidColorBrush(Color.FromRgb(57, 61, 71)),
            BorderThickness = new Thickness(1),
            Foreground = FindBrush("TextBrush"),
            FontWeight = FontWeights.SemiBold
        };
        button.Click += async (_, _) =>
        {
            SetBusy(true, "Registrando seu voto…");
            try
            {
                // The vote response is a complete Poll with new totals and percentages, and it is
                // rendered as a new card.
                var result = await _api.VotePollAsync(poll.Id, option.Id, _pageCancellation.Token);
                var replacement = CreatePollCard(result);
                // The old card is found by reference in PageHost. If the user has left the page,
                // PageHost has been cleared, the index is -1 and the new card is dropped.
                var index = PageHost.Children.IndexOf(card);
                if (index >= 0)
                {
                    PageHost.Children.RemoveAt(index);
                    // Removing and inserting at the same index keeps the new card at the old
                    // card's position among the page elements.
                    PageHost.Children.Insert(index, replacement);
                }
            }
            catch (Exception exception)
            {
                // On failure the old card stays as it is and the message appears in a warning
                // dialog.
                System.Windows.MessageBox.Show(FriendlyMessage(exception), "Não foi possível votar", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { SetBusy(false); }
        };
        return button;
    }

    /// <summary>
    /// Builds a bordered notice with a heading and a muted paragraph. It is styled like the poll
    /// cards but narrower, at 760 wide.
    /// </summary>
    private Border CreateCommunityNotice(string title, string message)
    {
        var stack = new StackPanel();
        stack.Children.Add(CreateHeading(title, 22));
        stack.Children.Add(CreateParagraph(message));
        return new Border
        {
            Background = FindBrush("SurfaceBrush"),
            BorderBrush = new SolidColorBrush(Color.FromRgb(43, 47, 57)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(22),
            Margin = new Thickness(0, 20, 0, 0), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left, Child = stack
        };
    }

    /// <summary>
    /// The session is ensured first. The stored nickname, when present, replaces the server's and
    /// is also written to the header label so the header and the heading agree.
    /// </summary>
    private async Task OpenProfileAsync() =>
        await NavigateAsync("Perfil", "Carregando seu perfil…", async token =>
        {
            var user = await _api.EnsureSessionAsync(token);
            var nickname = await _sessionStore.GetNicknameAsync(token) ?? user.Nickname;
            SessionLabel.Text = nickname;
            PageHost.Children.Add(CreateEyebrow("PRIVACIDADE PRIMEIRO"));
            PageHost.Children.Add(CreateHeading(nickname, 36));
            PageHost.Children.Add(CreateParagraph("Você pode organizar suas escolhas sem precisar criar uma conta."));
            var card = new Border
            {
                Background = FindBrush("SurfaceBrush"), CornerRadius = new CornerRadius(14), BorderBrush = new SolidColorBrush(Color.FromRgb(48, 51, 60)),
                BorderThickness = new Thickness(1), Padding = new Thickness(22), Margin = new Thickness(0, 22, 0, 22), MaxWidth = 760,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var stack = new StackPanel();
            stack.Children.Add(CreateHeading("Seus dados", 21));
            stack.Children.Add(CreateParagraph("O EVRAVEX não pede nome, e-mail ou telefone para você começar."));
            // Each link button opens its address in the default browser through shell execute.
            var links = new WrapPanel { Margin = new Thickness(0, 14, 0, 8) };
            links.Children.Add(CreateLinkButton("Política de Privacidade", "https://catalog.example/privacidade/"));
            links.Children.Add(CreateLinkButton("Termos de Uso", "https://catalog.example/termos/"));
            links.Children.Add(CreateLinkButton("Suporte", "https://catalog.example/suporte/"));
            stack.Children.Add(links);
            var delete = new Button { Content = "Excluir perfil e dados", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0), BorderBrush = new SolidColorBrush(Color.FromRgb(180, 63, 63)) };
            // Deletion needs an explicit Yes; any other dialog result returns before a request is
            // sent.
            delete.Click += async (_, _) =>
            {
                var choice = System.Windows.MessageBox.Show("Excluir definitivamente este perfil, listas, histórico e avaliações?", "Excluir dados", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (choice != MessageBoxResult.Yes) return;
                SetBusy(true, "Excluindo seus dados…");
                try
                {
                    // After a successful delete the header label is reset and the profile page
                    // reloads. The reload calls EnsureSessionAsync again, so it shows whatever
                    // profile the server returns at that point.
                    await _api.DeleteSessionAsync(_pageCancellation.Token);
                    SessionLabel.Text = "Perfil anônimo";
                    System.Windows.MessageBox.Show("Dados excluídos. Você poderá começar novamente no próximo acesso.", "EVRAVEX", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reopening the profile runs BeginPage, which replaces the token source. This
                    // happens only after the delete request has finished.
                    await OpenProfileAsync();
                }
                catch (Exception exception)
                {
                    System.Windows.MessageBox.Show(FriendlyMessage(exception), "EVRAVEX", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally { SetBusy(false); }
            };
            stack.Children.Add(delete);
            card.Child = stack;
            PageHost.Children.Add(card);
        });

    /// <summary>
    /// Details, reviews and, for movies only, the player config all start together. Only details
    /// are required: reviews fall back to an empty page and the player config to null, so a failure
    /// in either still renders the page.
    /// </summary>
    private async Task OpenDetailsAsync(MediaItem reference) =>
        await NavigateAsync("Detalhes", "Carregando detalhes…", async token =>
        {
            // NormalizedMediaType decides every branch below. Only "movie" gets the playback panel
            // and only "tv" gets the season section. Any value other than "movie" shows the series
            // eyebrow.
            var mediaType = reference.NormalizedMediaType;
            var detailsTask = _api.GetDetailsAsync(reference.Id, mediaType, token);
            var reviewsTask = _api.GetReviewsAsync(reference.Id, mediaType, token);
            // Series have no title-level config request because each episode checks its own
            // availability on demand.
            var playerTask = mediaType == "movie" ? _api.GetPlayerConfigAsync(reference.Id, mediaType, cancellationToken: token) : null;
            var details = await detailsTask;
            BackendPage<Review> reviews;
            try { reviews = await reviewsTask; }
            catch { reviews = new BackendPage<Review>(); }
            PlayerConfig? playerConfig = null;
            if (playerTask is not null)
            {
                try { playerConfig = await playerTask; }
                catch { playerConfig = null; }
            }

            PageHost.Children.Add(CreateHero(details, true));
            PageHost.Children.Add(CreateEyebrow(mediaType == "movie" ? "FILME" : "SÉRIE"));
            PageHost.Children.Add(CreateHeading(details.DisplayTitle, 38));
            PageHost.Children.Add(CreateParagraph(details.Overview ?? "Sinopse indisponível."));
            PageHost.Children.Add(new TextBlock
            {
                Text = details.VoteAverage is > 0 ? $"★ {details.VoteAverage:0.0} / 10" : "Sem nota",
                Foreground = FindBrush("AmberBrush"), FontSize = 16, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 8, 0, 16)
            });

            var actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 24) };
            // Both list buttons start with their plain labels; the saved state appears only after
            // a toggle response comes back.
            actions.Children.Add(CreateListButton("Favoritar", "favorites", details));
            actions.Children.Add(CreateListButton("Quero ver", "watchlist", details));
            PageHost.Children.Add(actions);
            // Only the first video that is on YouTube, has type Trailer (both matched
            // case-insensitively) and has a non-blank key qualifies. With no match there is no
            // trailer button.
            var trailer = details.Videos?.Results.FirstOrDefault(video =>
                string.Equals(video.Site, "YouTube", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(video.Type, "Trailer", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(video.Key));
            if (trailer is not null)
            {
                var trailerButton = new Button
                {
                    Content = "▶  Ver trailer oficial",
                    Style = FindResource("PrimaryButton") as Style,
                    Margin = new Thickness(0, 0, 0, 24),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // The key is escaped before it goes into the query string, and shell execute opens
                // the page in the default browser.
                trailerButton.Click += (_, _) => Process.Start(new ProcessStartInfo($"https://www.youtube.com/watch?v={Uri.EscapeDataString(trailer.Key)}") { UseShellExecute = true });
                PageHost.Children.Add(trailerButton);
            }

            // The movie panel receives the config fetched earlier. A null config renders the
            // unavailable state with a re-check button.
            if (mediaType == "movie") PageHost.Children.Add(CreateMoviePlaybackPanel(details, playerConfig));
            // The season section captures this page's token, so season requests stop once the user
            // leaves the page.
            if (mediaType == "tv") PageHost.Children.Add(CreateSeriesSection(details, token));
            // Providers, cast and reviews each add their own headings, and each skips or adapts
            // when its data is missing.
            AddProviders(details);
            AddCast(details);
            AddReviews(details, reviews.Data);
            var recommendations = details.Recommendations?.Results;
            // Unlike AddShelf's empty message for other lists, the recommendations shelf appears
            // only when the list exists and has items.
            if (recommendations is not null && recommendations.Count > 0) AddShelf("Você também pode gostar", recommendations);
        });

    /// <summary>
    /// Builds a season picker and an episode list that fills in for whichever season is selected.
    /// </summary>
    private FrameworkElement CreateSeriesSection(MediaItem details, CancellationToken token)
    {
        var container = new StackPanel { Margin = new Thickness(0, 26, 0, 18) };
        container.Children.Add(CreateHeading("Temporadas e episódios", 25));
        // Seasons numbered zero or below are excluded. If none remain, only a message is shown and
        // no picker is built.
        var seasons = details.Seasons.Where(season => season.SeasonNumber > 0).ToArray();
        if (seasons.Length == 0)
        {
            container.Children.Add(CreateParagraph("Nenhuma temporada disponível."));
            return container;
        }

        // The picker binds directly to the Season objects and shows each one's Name, so
        // SelectedItem is the Season itself.
        var selector = new ComboBox { Width = 320, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = seasons, DisplayMemberPath = nameof(Season.Name), Margin = new Thickness(0, 10, 0, 18) };
        var episodeHost = new StackPanel();
        container.Children.Add(selector);
        container.Children.Add(episodeHost);

        // The handler is attached before SelectedIndex is set, so the assignment at the end of the
        // method fires it and loads the first season.
        selector.SelectionChanged += async (_, _) =>
        {
            if (selector.SelectedItem is not Season season) return;
            // A loading message replaces the previous season's episodes right away, before the
            // request finishes.
            episodeHost.Children.Clear();
            episodeHost.Children.Add(CreateParagraph("Carregando episódios…"));
            try
            {
                var loadedSeason = await _api.GetSeasonAsync(details.Id, season.SeasonNumber, token);
                // The reference check drops responses for a season that is no longer selected, so
                // a slow earlier response cannot overwrite a later choice.
                if (!ReferenceEquals(selector.SelectedItem, season)) return;
                episodeHost.Children.Clear();
                foreach (var episode in loadedSeason.Episodes)
                    episodeHost.Children.Add(CreateEpisodeRow(details, episode, token));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception)
            {
                // Errors are also shown only for the season that is still selected, for the same
                // reason.
                if (!ReferenceEquals(selector.SelectedItem, season)) return;
                episodeHost.Children.Clear();
                episodeHost.Children.Add(CreateParagraph(FriendlyMessage(exception)));
            }
        };
        // Selecting index 0 triggers the first load through the handler above.
        selector.SelectedIndex = 0;
        return container;
    }

    /// <summary>
    /// Builds one episode row with a still, a title and synopsis, and an availability check that
    /// runs only when its button is clicked.
    /// </summary>
    private FrameworkElement CreateEpisodeRow(MediaItem series, Episode episode, CancellationToken token)
    {
        var row = new Border
        {
            Background = FindBrush("SurfaceBrush"), BorderBrush = new SolidColorBrush(Color.FromRgb(44, 47, 55)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10), MaxWidth = 940,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The still is 160 wide inside a 170 column, which leaves a gap before the text column.
        var still = CreateRemoteImage(episode.StillPath, "w300", 160, 90);
        grid.Children.Add(still);
        var text = new StackPanel { Margin = new Thickness(15, 0, 20, 0) };
        // The "00" format pads episode numbers, so episode 3 shows as "03".
        text.Children.Add(new TextBlock { Text = $"{episode.EpisodeNumber:00}. {episode.Name}", FontWeight = FontWeights.Bold, FontSize = 16 });
        text.Children.Add(new TextBlock { Text = episode.Overview ?? "Sinopse indisponível.", Foreground = FindBrush("MutedBrush"), TextWrapping = TextWrapping.Wrap, MaxWidth = 520, MaxHeight = 58, Margin = new Thickness(0, 6, 0, 0) });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var actionHost = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MinWidth = 138 };
        var checkButton = new Button { Content = "Ver disponibilidade", Padding = new Thickness(12, 8, 12, 8) };
        actionHost.Children.Add(checkButton);
        checkButton.Click += async (_, _) =>
        {
            // The button is disabled while the check runs to prevent duplicate requests. On
            // success the whole action area is replaced, so the check button is gone.
            checkButton.IsEnabled = false;
            checkButton.Content = "Verificando...";
            try
            {
                var config = await _api.GetPlayerConfigAsync(series.Id, "tv", episode.SeasonNumber, episode.EpisodeNumber, token);
                actionHost.Children.Clear();
                // The config must be enabled and its embed URL must be absolute https. Otherwise
                // the row shows an unavailable label, and with the button removed there is no
                // further check for that episode.
                if (config.Enabled && TryValidPlayerUri(config.EmbedUrl, out var uri))
                {
                    actionHost.Children.Add(CreatePlayerButton("Assistir episodio", series, uri, episode.SeasonNumber, episode.EpisodeNumber));
                }
                else
                {
                    actionHost.Children.Add(new TextBlock { Text = "Indisponivel", Foreground = FindBrush("MutedBrush"), HorizontalAlignment = HorizontalAlignment.Right });
                }
            }
            catch (Exception exception)
            {
                // On failure the button is enabled again for another try, and the error text is
                // placed in its tooltip.
                checkButton.Content = "Tentar novamente";
                checkButton.IsEnabled = true;
                checkButton.ToolTip = FriendlyMessage(exception);
            }
        };
        Grid.SetColumn(actionHost, 2);
        grid.Children.Add(actionHost);
        row.Child = grid;
        return row;
    }

    /// <summary>
    /// Season and episode are null when playing a movie and set when playing a series episode.
    /// </summary>
    private Button CreatePlayerButton(string label, MediaItem media, Uri playerUri, int? season, int? episode)
    {
        var button = new Button
        {
            Content = $"▶  {label}",
            Style = FindResource("PrimaryButton") as Style,
            Margin = new Thickness(0, 0, 10, 10)
        };
        button.Click += async (_, _) =>
        {
            // History recording is attempted first and any failure is ignored, so playback still
            // opens when history cannot be saved.
            try { await _api.RecordHistoryAsync(media.Id, media.NormalizedMediaType, _pageCancellation.Token); } catch { }
            var playerWindow = new PlayerWindow(_api, _progressStore, playerUri, media, season, episode) { Owner = this };
            // ShowDialog blocks this window until the player closes, and Owner ties the player
            // window to this one.
            playerWindow.ShowDialog();
        };
        return button;
    }

    /// <summary>
    /// Builds the movie playback panel. Its right column is redrawn in place by RenderConfig
    /// whenever a config is checked.
    /// </summary>
    private Border CreateMoviePlaybackPanel(MediaItem media, PlayerConfig? initialConfig)
    {
        var border = new Border
        {
            Background = new LinearGradientBrush(Color.FromRgb(31, 26, 15), Color.FromRgb(17, 19, 24), 0),
            BorderBrush = new SolidColorBrush(Color.FromRgb(73, 59, 28)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20, 17, 20, 17), Margin = new Thickness(0, 0, 0, 28), MaxWidth = 940,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { FontSize = 19, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 5, 0, 0) };
        var description = new TextBlock { Foreground = FindBrush("MutedBrush"), FontSize = 12, Margin = new Thickness(0, 5, 24, 0), TextWrapping = TextWrapping.Wrap };
        text.Children.Add(new TextBlock { Text = "ASSISTA NO EVRAVEX", Foreground = FindBrush("AmberBrush"), FontSize = 10, FontWeight = FontWeights.Bold });
        text.Children.Add(title);
        text.Children.Add(description);
        grid.Children.Add(text);

        var actionHost = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MinWidth = 178 };
        Grid.SetColumn(actionHost, 1);
        grid.Children.Add(actionHost);

        // RenderConfig clears and refills the action area. It is called once with the initial
        // config and again from the refresh button after each re-check.
        void RenderConfig(PlayerConfig? config)
        {
            actionHost.Children.Clear();
            // The property pattern also handles a null config, which falls through to the
            // unavailable state.
            if (config is { Enabled: true } && TryValidPlayerUri(config.EmbedUrl, out var playerUri))
            {
                title.Text = "Disponível para assistir";
                description.Text = "Abra o vídeo sem sair do EVRAVEX.";
                actionHost.Children.Add(CreatePlayerButton("Assistir agora", media, playerUri, null, null));
                return;
            }

            title.Text = "Vídeo indisponível neste momento";
            description.Text = "Tente novamente em instantes.";
            var refresh = new Button { Content = "↻  Verificar novamente", Style = FindResource("QuietButton") as Style, HorizontalAlignment = HorizontalAlignment.Stretch };
            refresh.Click += async (_, _) =>
            {
                refresh.IsEnabled = false;
                refresh.Content = "Verificando…";
                // A successful re-check calls RenderConfig again, which replaces this refresh
                // button with a watch button or a new refresh button. Only a thrown error keeps
                // this button for another try.
                try { RenderConfig(await _api.GetPlayerConfigAsync(media.Id, media.NormalizedMediaType, cancellationToken: _pageCancellation.Token)); }
                catch (Exception exception)
                {
                    refresh.Content = "Tentar novamente";
                    refresh.ToolTip = FriendlyMessage(exception);
                    refresh.IsEnabled = true;
                }
            };
            actionHost.Children.Add(refresh);
        }

        RenderConfig(initialConfig);
        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Each click toggles the title in the named list on the server. The response's Saved flag
    /// decides the label, so removing the title brings the original label back.
    /// </summary>
    private Button CreateListButton(string label, string list, MediaItem media)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 10, 10) };
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try
            {
                var response = await _api.ToggleListAsync(list, media.Id, media.NormalizedMediaType, _pageCancellation.Token);
                // For example, a first click on "Quero ver" that returns Saved true shows "✓
                // Adicionado", and a second click that returns false shows "Quero ver" again.
                button.Content = response.Saved ? "✓ Adicionado" : label;
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show(FriendlyMessage(exception), "EVRAVEX", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>
    /// Shows up to eight reviews, followed by a form for posting a new one; the form is added even
    /// when there are no reviews yet.
    /// </summary>
    private void AddReviews(MediaItem media, IReadOnlyList<Review> reviews)
    {
        PageHost.Children.Add(CreateHeading("Opiniões da comunidade", 25));
        if (reviews.Count == 0)
        {
            PageHost.Children.Add(CreateParagraph("Ainda não há avaliações para este título."));
        }
        else
        {
            foreach (var review in reviews.Take(8))
            {
                var row = new Border
                {
                    Background = FindBrush("SurfaceBrush"), CornerRadius = new CornerRadius(11), Padding = new Thickness(16),
                    Margin = new Thickness(0, 0, 0, 10), MaxWidth = 840,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = $"★ {review.Rating:0.0}   {review.Title ?? "Avaliação"}",
                    Foreground = FindBrush("AmberBrush"), FontWeight = FontWeights.Bold
                });
                // Spoiler reviews start with a placeholder. The reveal button swaps in the real
                // content and collapses itself.
                var reviewText = new TextBlock
                {
                    Text = review.ContainsSpoiler
                        ? "Conteúdo oculto para proteger você de spoilers."
                        : review.Content,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = FindBrush("MutedBrush"),
                    Margin = new Thickness(0, 7, 0, 0)
                };
                stack.Children.Add(reviewText);
                if (review.ContainsSpoiler)
                {
                    var reveal = new Button { Content = "Revelar spoiler", Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
                    reveal.Click += (_, _) =>
                    {
                        reviewText.Text = review.Content;
                        reveal.Visibility = Visibility.Collapsed;
                    };
                    stack.Children.Add(reveal);
                }
                row.Child = stack;
                PageHost.Children.Add(row);
            }
        }

        var composer = new Border
        {
            Background = FindBrush("SurfaceRaisedBrush"), CornerRadius = new CornerRadius(13), Padding = new Thickness(18),
            Margin = new Thickness(0, 15, 0, 26), MaxWidth = 840,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var form = new StackPanel();
        form.Children.Add(CreateHeading("Publique sua opinião", 19));
        // Values 1 to 20 are halved into 0.5 to 10 in half steps and reversed, so 10 comes first
        // and is selected by default. For example, 7 becomes 3.5.
        var rating = new ComboBox
        {
            Width = 150, HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = Enumerable.Range(1, 20).Select(value => value / 2.0).Reverse().ToArray(),
            SelectedIndex = 0, Margin = new Thickness(0, 10, 0, 9)
        };
        // MaxLength limits typing in the box itself: 120 characters for the title and 3000 for the
        // body.
        var title = new TextBox { Margin = new Thickness(0, 0, 0, 9), MaxLength = 120, ToolTip = "Título opcional" };
        var body = new TextBox { MinHeight = 92, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 3000 };
        var spoiler = new CheckBox { Content = "Contém spoiler", Margin = new Thickness(0, 10, 0, 10) };
        var submit = new Button { Content = "Publicar avaliação", Style = FindResource("PrimaryButton") as Style, HorizontalAlignment = HorizontalAlignment.Left };
        form.Children.Add(rating);
        form.Children.Add(title);
        form.Children.Add(body);
        form.Children.Add(spoiler);
        form.Children.Add(submit);
        submit.Click += async (_, _) =>
        {
            // The trimmed body must have at least 10 characters, checked here before any request
            // is sent.
            if (body.Text.Trim().Length < 10)
            {
                System.Windows.MessageBox.Show("Escreva pelo menos 10 caracteres.", "EVRAVEX");
                return;
            }
            submit.IsEnabled = false;
            try
            {
                await _api.CreateReviewAsync(new ReviewRequest
                {
                    TmdbId = media.Id, MediaType = media.NormalizedMediaType, Rating = rating.SelectedItem is double selected ? selected : 10,
                    Title = string.IsNullOrWhiteSpace(title.Text) ? null : title.Text.Trim(), Content = body.Text.Trim(), ContainsSpoiler = spoiler.IsChecked == true
                }, _pageCancellation.Token);
                System.Windows.MessageBox.Show("Avaliação publicada.", "EVRAVEX", MessageBoxButton.OK, MessageBoxImage.Information);
                // After publishing, the details page reloads so the new review appears. The submit
                // button is not enabled again because the page is rebuilt.
                await OpenDetailsAsync(media);
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show(FriendlyMessage(exception), "EVRAVEX", MessageBoxButton.OK, MessageBoxImage.Error);
                // Only a failure enables the button again, leaving the form as it was so the user
                // can retry.
                submit.IsEnabled = true;
            }
        };
        composer.Child = form;
        PageHost.Children.Add(composer);
    }

    private void AddProviders(MediaItem details)
    {
        // Only the "BR" region is read. The null-conditional chain with "?? false" treats missing
        // providers data the same as a missing region, and both add nothing.
        if (!(details.WatchProviders?.Results.TryGetValue("BR", out var region) ?? false))
            return;
        // Subscription providers come first, then rental, then purchase. DistinctBy keeps the
        // first entry for each ProviderId, so a provider offering both subscription and rental
        // appears once, and at most 10 remain.
        var providers = region.Flatrate.Concat(region.Rent).Concat(region.Buy).DistinctBy(provider => provider.ProviderId).Take(10).ToArray();
        if (providers.Length == 0) return;
        PageHost.Children.Add(CreateHeading("Onde assistir legalmente", 22));
        PageHost.Children.Add(CreateParagraph(string.Join("  •  ", providers.Select(provider => provider.ProviderName))));
    }

    private void AddCast(MediaItem details)
    {
        // Null credits or a null cast list count as empty. Only the first eight members are shown,
        // and an empty list adds no heading.
        var cast = (details.Credits?.Cast ?? new List<CastMember>()).Take(8).ToArray();
        if (cast.Length == 0)
            return;

        PageHost.Children.Add(CreateHeading("Elenco", 22));
        var panel = new WrapPanel { Margin = new Thickness(0, 10, 0, 26) };
        foreach (var member in cast)
        {
            var card = new StackPanel { Width = 132, Margin = new Thickness(0, 0, 14, 14) };
            card.Children.Add(CreateRemoteImage(member.ProfilePath, "w185", 118, 154));
            card.Children.Add(new TextBlock { Text = member.Name, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 7, 0, 0) });
            card.Children.Add(new TextBlock { Text = member.Character ?? "", TextWrapping = TextWrapping.Wrap, Foreground = FindBrush("MutedBrush"), FontSize = 11 });
            panel.Children.Add(card);
        }
        PageHost.Children.Add(panel);
    }

    /// <summary>
    /// The full hero, 360 tall, has a text overlay and a details button. The compact one used on
    /// details pages is 280 tall, dimmer, and has image only.
    /// </summary>
    private Border CreateHero(MediaItem media, bool compact = false)
    {
        var height = compact ? 280 : 360;
        var grid = new Grid { Height = height };
        // The backdrop is preferred, with the poster as fallback. When both are null the branded
        // placeholder is shown.
        var image = CreateRemoteImage(media.BackdropPath ?? media.PosterPath, "original", 1000, height);
        image.Opacity = compact ? 0.72 : 0.82;
        grid.Children.Add(image);
        // The 90-degree gradient runs top to bottom, from alpha 8 to fully opaque dark, so the
        // bottom is darkest where the overlay text sits.
        grid.Children.Add(new Border
        {
            Background = new LinearGradientBrush(Color.FromArgb(8, 8, 9, 11), Color.FromArgb(255, 7, 8, 10), 90)
        });

        if (!compact)
        {
            var text = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(36, 0, 36, 38), MaxWidth = 760,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            text.Children.Add(CreateEyebrow("DESTAQUE EVRAVEX"));
            text.Children.Add(CreateHeading(media.DisplayTitle, 46));
            text.Children.Add(new TextBlock
            {
                Text = $"{(media.NormalizedMediaType == "tv" ? "SÉRIE" : "FILME")}   •   ★ {media.VoteAverage.GetValueOrDefault():0.0}",
                Foreground = FindBrush("AmberBrush"), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8)
            });
            text.Children.Add(new TextBlock { Text = media.Overview ?? "Descubra esta história.", Foreground = FindBrush("TextBrush"), FontSize = 15, TextWrapping = TextWrapping.Wrap, MaxHeight = 68, Margin = new Thickness(0, 8, 0, 14) });
            var button = new Button { Content = "Ver detalhes", Style = FindResource("PrimaryButton") as Style, HorizontalAlignment = HorizontalAlignment.Left };
            // The button captures the list item, so the details page loads fresh data for that id
            // and type instead of reusing this object's fields.
            button.Click += async (_, _) => await OpenDetailsAsync(media);
            text.Children.Add(button);
            grid.Children.Add(text);
        }

        return new Border
        {
            Child = grid, CornerRadius = new CornerRadius(22), ClipToBounds = true,
            Margin = new Thickness(0, 0, 0, 28), Background = FindBrush("SurfaceBrush")
        };
    }

    /// <summary>
    /// Builds a banner with text in a fixed 240 column and up to five 118-wide poster cards aligned
    /// right.
    /// </summary>
    private void AddFeatureBanner(string title, string subtitle, IReadOnlyList<MediaItem> items)
    {
        var banner = new Border
        {
            Background = FindBrush("SurfaceBrush"), CornerRadius = new CornerRadius(16), Margin = new Thickness(0, 18, 0, 10), Padding = new Thickness(24)
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(CreateEyebrow("COLEÇÃO"));
        text.Children.Add(CreateHeading(title, 30));
        text.Children.Add(CreateParagraph(subtitle));
        grid.Children.Add(text);
        var posters = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var media in items.Take(5))
        {
            var button = CreateMediaCard(media, 118);
            button.Margin = new Thickness(8, 0, 0, 0);
            posters.Children.Add(button);
        }
        Grid.SetColumn(posters, 1);
        grid.Children.Add(posters);
        banner.Child = grid;
        PageHost.Children.Add(banner);
    }

    /// <summary>
    /// The heading is always added. An empty list gets a message, and otherwise at most 20 cards go
    /// into a horizontal scroller.
    /// </summary>
    private void AddShelf(string title, IReadOnlyList<MediaItem> items)
    {
        PageHost.Children.Add(CreateHeading(title, 24));
        if (items.Count == 0)
        {
            PageHost.Children.Add(CreateParagraph("Nenhum título autorizado disponível agora."));
            return;
        }

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var media in items.Take(20))
            row.Children.Add(CreateMediaCard(media));
        // Vertical scrolling is disabled so the shelf does not take up page scrolling, and touch
        // panning is limited to the horizontal axis.
        var scroller = new ScrollViewer
        {
            Content = row,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 10, 0, 28),
            PanningMode = System.Windows.Controls.PanningMode.HorizontalOnly
        };
        PageHost.Children.Add(scroller);
    }

    /// <summary>
    /// Used by search results. It shows at most 40 cards, wrapping to the window width.
    /// </summary>
    private WrapPanel CreateCardGrid(IReadOnlyList<MediaItem> items)
    {
        var panel = new WrapPanel();
        foreach (var media in items.Take(40))
            panel.Children.Add(CreateMediaCard(media));
        return panel;
    }

    /// <summary>
    /// The poster height is width × 1.48 and the image is 2 narrower than the card. The default 176
    /// gives 174 × 260.48, and 118 gives 116 × 174.64.
    /// </summary>
    private Button CreateMediaCard(MediaItem media, double width = 176)
    {
        var content = new StackPanel { Width = width };
        content.Children.Add(CreateRemoteImage(media.PosterPath, "w342", width - 2, width * 1.48));
        content.Children.Add(new TextBlock
        {
            Text = media.DisplayTitle, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
            FontSize = 13.5, MaxHeight = 42, Margin = new Thickness(1, 8, 1, 0)
        });
        content.Children.Add(new TextBlock
        {
            Text = $"{(media.MediaType == "tv" ? "Série" : "Filme")}  •  ★ {media.VoteAverage.GetValueOrDefault():0.0}",
            Foreground = FindBrush("MutedBrush"), FontSize = 11, Margin = new Thickness(1, 4, 1, 0)
        });

        var button = new Button
        {
            Content = content, Style = FindResource("MediaCardButton") as Style,
            Margin = new Thickness(0, 0, 10, 12)
        };
        // Every card opens the details page for its item, whichever page it sits on.
        button.Click += async (_, _) => await OpenDetailsAsync(media);
        return button;
    }

    /// <summary>
    /// A blank path gives a branded placeholder. Otherwise the TMDB image address is built from the
    /// size segment and the path, and if building the Uri or image throws, the placeholder is used
    /// instead.
    /// </summary>
    private FrameworkElement CreateRemoteImage(string? path, string size, double width, double height)
    {
        var border = new Border { Width = width, Height = height, Background = new SolidColorBrush(Color.FromRgb(27, 29, 35)), CornerRadius = new CornerRadius(9), ClipToBounds = true };
        if (string.IsNullOrWhiteSpace(path))
        {
            border.Child = new TextBlock { Text = "EVRAVEX", Foreground = FindBrush("AmberBrush"), FontWeight = FontWeights.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            return border;
        }
        try
        {
            border.Child = new System.Windows.Controls.Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri($"https://image.tmdb.org/t/p/{size}{path}")), Stretch = Stretch.UniformToFill };
        }
        catch
        {
            border.Child = new TextBlock { Text = "EVRAVEX", Foreground = FindBrush("AmberBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        return border;
    }

    private Button CreateLinkButton(string label, string url)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 10, 8), Padding = new Thickness(11, 7, 11, 7) };
        button.Click += (_, _) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return button;
    }

    /// <summary>
    /// Small text helpers share one type scale. The theme brushes come from FindBrush, so a missing
    /// resource key throws while the page is being built.
    /// </summary>
    private TextBlock CreateEyebrow(string text) => new()
    {
        Text = text, Foreground = FindBrush("AmberBrush"), FontSize = 11,
        FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 7)
    };

    private TextBlock CreateHeading(string text, double size) => new()
    {
        Text = text, FontSize = size, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 9)
    };

    private TextBlock CreateParagraph(string text) => new()
    {
        Text = text, Foreground = FindBrush("MutedBrush"), FontSize = 14,
        TextWrapping = TextWrapping.Wrap, LineHeight = 21, MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 0, 0, 10)
    };

    /// <summary>
    /// The central page loader. It resets the page, shows the busy text, and passes the new page's
    /// token to the delegate that adds content to PageHost.
    /// </summary>
    private async Task NavigateAsync(string title, string busyText, Func<CancellationToken, Task> content)
    {
        BeginPage(title);
        SetBusy(true, busyText);
        // The token is read after BeginPage, so it belongs to this page and is cancelled once
        // another page begins.
        var token = _pageCancellation.Token;
        try
        {
            await content(token);
            // The page scrolls to the top again once content is in place.
            PageScroll.ScrollToTop();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Whatever part of the content was already added is removed, so the error view stands
            // alone.
            PageHost.Children.Clear();
            PageHost.Children.Add(CreateEyebrow("NÃO FOI POSSÍVEL CARREGAR"));
            PageHost.Children.Add(CreateHeading("Algo saiu do esperado", 30));
            PageHost.Children.Add(CreateParagraph(FriendlyMessage(exception)));
            var retry = new Button { Content = "Tentar novamente", Style = FindResource("PrimaryButton") as Style, HorizontalAlignment = HorizontalAlignment.Left };
            // Retry runs the whole NavigateAsync again with the same delegate, so it gets a fresh
            // BeginPage and a new token.
            retry.Click += async (_, _) => await NavigateAsync(title, busyText, content);
            PageHost.Children.Add(retry);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Cancellation comes first so earlier page work stops before its source is disposed and
    /// replaced. Then the title is set, the host is cleared and the page scrolls to the top.
    /// </summary>
    private void BeginPage(string title)
    {
        _pageCancellation.Cancel();
        _pageCancellation.Dispose();
        _pageCancellation = new CancellationTokenSource();
        PageTitle.Text = title;
        PageHost.Children.Clear();
        PageScroll.ScrollToTop();
    }

    /// <summary>
    /// ClearValue removes the local values so the previous button returns to its style's look,
    /// instead of being set to fixed colors.
    /// </summary>
    private void SetActiveNavigation(Button button)
    {
        if (_activeNavigationButton is not null)
        {
            _activeNavigationButton.ClearValue(BackgroundProperty);
            _activeNavigationButton.ClearValue(BorderBrushProperty);
            _activeNavigationButton.ClearValue(ForegroundProperty);
        }

        _activeNavigationButton = button;
        button.Background = new SolidColorBrush(Color.FromRgb(38, 32, 19));
        button.BorderBrush = new SolidColorBrush(Color.FromRgb(91, 68, 19));
        button.Foreground = FindBrush("AmberBrush");
    }

    /// <summary>
    /// A null text keeps the previous busy text, which is why hiding the overlay needs no message.
    /// </summary>
    private void SetBusy(bool busy, string? text = null)
    {
        BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (text is not null) BusyText.Text = text;
    }

    /// <summary>
    /// Any failure, including cancellation, leaves the header showing the anonymous profile label.
    /// </summary>
    private async Task RefreshSessionLabelAsync(CancellationToken cancellationToken)
    {
        try
        {
            var user = await _api.EnsureSessionAsync(cancellationToken);
            SessionLabel.Text = await _sessionStore.GetNicknameAsync(cancellationToken) ?? user.Nickname;
        }
        catch { SessionLabel.Text = "Perfil anônimo"; }
    }

    private void ShowInlineMessage(Panel host, string message)
    {
        host.Children.Clear();
        host.Children.Add(CreateParagraph(message));
    }

    /// <summary>
    /// Accepts only absolute https URIs; http, other schemes and relative strings return false.
    /// Each tuple assigns the out parameter and then returns its bool element.
    /// </summary>
    private static bool TryValidPlayerUri(string value, out Uri uri) =>
        Uri.TryCreate(value, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps
            ? (uri = parsed, true).Item2
            : (uri = default!, false).Item2;

    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws when the resource is not a
    /// Brush.
    /// </summary>
    private Brush FindBrush(string key) => (Brush)FindResource(key);

    /// <summary>
    /// API exceptions show their own message. TaskCanceledException maps to a took-too-long
    /// message, and everything else gets a generic connection hint.
    /// </summary>
    private static string FriendlyMessage(Exception exception) => exception switch
    {
        EvravexApiException api => api.Message,
        TaskCanceledException => "A operação demorou demais.",
        _ => "Não foi possível concluir a operação. Verifique sua conexão e tente novamente."
    };
}
