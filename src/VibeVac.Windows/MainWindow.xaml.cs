/*
 * Main window of a disk-usage cleaner. It asks the core client to scan a folder, then draws the
 * result three ways: a treemap of folders, a summary of free and scanned space, and a list of
 * cleanup recommendations that can be ticked and moved to the Recycle Bin. Long operations go
 * through RunAsync, which sets busy, and dialogs go through ShowDialogAsync or the picker, which
 * set popupOpen; the two flags stop a scan, a cleanup, a rules check and a dialog from
 * overlapping. The scan result, the breadcrumb trail and the set of selected item ids are shared
 * state, and RenderAll redraws every panel from them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using Windows.UI.ViewManagement;

namespace VibeVac.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Read once when the type is initialised, so a UI culture change after startup does not switch
    /// the language of any label.
    /// </summary>
    private static readonly bool French = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr";
    /// <summary>
    /// Monospace font for byte figures, so digits line up between rows and metrics.
    /// </summary>
    private static readonly FontFamily TabularFont = new("Consolas");
    private static readonly global::Windows.UI.Text.FontWeight SemiBold = Microsoft.UI.Text.FontWeights.SemiBold;
    /// <summary>
    /// Map colours are packed as 0xRRGGBB and split into channels by Brush. Safe marks paths under
    /// a safe, cleanable item, review marks paths under any other item, and neutral marks unmarked
    /// paths and unknown categories.
    /// </summary>
    private const uint SafeMapColor = 0x246747;
    private const uint ReviewMapColor = 0x805019;
    private const uint NeutralMapColor = 0x535262;
    /// <summary>
    /// AddMapTile reads HighContrast from this to decide whether to keep system brushes instead of
    /// custom tile colours.
    /// </summary>
    private readonly AccessibilitySettings accessibility = new();
    private readonly CoreClient core = new();
    /// <summary>
    /// Ids of ticked recommendations. Ids that are not cleanable items of the current scan are
    /// ignored by Selected, and every new scan clears the set.
    /// </summary>
    private readonly HashSet<string> selection = new(StringComparer.Ordinal);
    /// <summary>
    /// Rebuilt by each RenderRecommendations call. UpdateSelection and UpdateCommandStates use it
    /// to push checked and enabled state to the visible checkboxes.
    /// </summary>
    private readonly Dictionary<string, CheckBox> itemCheckboxes = new(StringComparer.Ordinal);
    /// <summary>
    /// Path from the scan root down to the folder shown in the map; the last entry is
    /// CurrentFolder, and the list is empty when there is no scan.
    /// </summary>
    private readonly List<ScanNode> trail = [];
    private readonly DispatcherQueueTimer ruleTimer;
    /// <summary>
    /// Null before the first successful scan, after a connection error in RunAsync, and after a
    /// failed rescan following a cleanup.
    /// </summary>
    private ScanResult? scan;
    /// <summary>
    /// Root string sent with the last successful scan request; the home commands send the empty
    /// string. Rescan and the rescan after cleanup reuse it.
    /// </summary>
    private string scanRoot = "";
    /// <summary>
    /// Highest rules version any rules reply has reported. CanUseScanForCleanup compares the scan's
    /// rules version against it.
    /// </summary>
    private long offeredRulesVersion;
    /// <summary>
    /// Guards OnLoaded, so a second Loaded event does not start another timer and scan.
    /// </summary>
    private bool started;
    private bool busy;
    /// <summary>
    /// True only while the clean request runs; the AppWindow.Closing handler cancels closing while
    /// it is set.
    /// </summary>
    private bool cleaning;
    /// <summary>
    /// True while a ContentDialog or the folder picker is up. RunAsync, the rules timer,
    /// ShowDialogAsync and the picker itself refuse to start while it is set, so a second popup
    /// never opens over the first.
    /// </summary>
    private bool popupOpen;
    /// <summary>
    /// Set by the Closed handler. Code that resumes after an await checks it before touching the UI
    /// or showing feedback.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Set while UpdateSelection writes IsChecked, so the Checked and Unchecked handlers do not
    /// feed back into SetSelected.
    /// </summary>
    private bool refreshingSelections;
    /// <summary>
    /// Null until the first ResizeWorkspace call, so the first call always builds the grid. True
    /// means stacked layout and false means side by side.
    /// </summary>
    private bool? compact;

    public MainWindow()
    {
        InitializeComponent();
        ResizeInitialWindow();
        // Cancels closing while a Recycle Bin move is in progress, so the clean request is not
        // interrupted.
        AppWindow.Closing += (_, args) => args.Cancel = cleaning;
        // The icon is optional; the window keeps the default icon when the file is not beside the
        // executable.
        var icon = Path.Combine(AppContext.BaseDirectory, "VibeVac.ico");
        if (File.Exists(icon)) AppWindow.SetIcon(icon);
        SetLabels();
        // Default tabs are set before the SelectionChanged handlers are attached, so these
        // assignments trigger no render before the window has loaded.
        RecommendationTabs.SelectedItem = CachesTab;
        ColorTabs.SelectedItem = CategoryTab;
        RecommendationTabs.SelectionChanged += (_, _) => RenderRecommendations();
        ColorTabs.SelectionChanged += (_, _) => RenderMap();
        // Tile colours depend on the theme only through high-contrast handling, but the map is
        // redrawn on any theme change so its brushes follow the new theme.
        Root.ActualThemeChanged += (_, _) => RenderMap();
        // Scanning and the first render wait for Loaded, because the map and layout code read
        // measured sizes that are zero before then.
        Root.Loaded += OnLoaded;
        PageScroll.SizeChanged += (_, _) => ResizeWorkspace();
        // The timer is created here but started only in OnLoaded. The Closed handler stops it
        // before disposing the core client.
        ruleTimer = DispatcherQueue.CreateTimer();
        ruleTimer.Interval = TimeSpan.FromHours(1);
        ruleTimer.Tick += OnRulesTimer;
        Closed += (_, _) =>
        {
            // Set first, so any request still awaiting sees the window as closed when it resumes
            // after the client is disposed.
            closed = true;
            ruleTimer.Stop();
            core.Dispose();
        };
    }

    /// <summary>
    /// Picks the French or English text according to the culture read at startup.
    /// </summary>
    private static string L(string english, string french) => French ? french : english;
    private static string RequestLabel => L("Request App Cleanup Support…", "Demander la prise en charge du nettoyage d’une application…");

    /// <summary>
    /// Returns the DPI of the given window handle; 96 corresponds to 100 % scaling.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetDpiForWindow(nint window);

    /// <summary>
    /// Sizes the window to 1220 × 810 at 96 DPI, scaled by the window's DPI and clamped to the
    /// monitor's work area. At 144 DPI the scale is 1.5, giving 1830 × 1215 before clamping.
    /// Math.Max(96, …) keeps a zero DPI result from shrinking the window below the base size.
    /// </summary>
    private void ResizeInitialWindow()
    {
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var scale = Math.Max(96, GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this))) / 96d;
        AppWindow.Resize(new SizeInt32(
            Math.Min((int)(1220 * scale), work.Width),
            Math.Min((int)(810 * scale), work.Height)));
    }

    private void SetLabels()
    {
        FileMenu.Title = L("File", "Fichier");
        HelpMenu.Title = L("Help", "Aide");
        ScanHomeMenu.Text = L("Scan Home Folder", "Analyser le dossier personnel");
        ScanFolderMenu.Text = L("Scan Folder…", "Analyser un dossier…");
        RescanMenu.Text = L("Rescan", "Relancer l’analyse");
        RequestCleanupMenu.Text = RequestLabel;
        CheckRulesMenu.Text = L("Check for New Rules", "Vérifier les nouvelles règles");
        // The buttons reuse the menu texts, so these lines must stay after the menu labels are
        // set.
        FolderButton.Content = ScanFolderMenu.Text;
        RescanButton.Content = RescanMenu.Text;
        ExplorerTitle.Text = L("Explorer", "Explorateur");
        CategoryTab.Text = L("Category", "Catégorie");
        CleanupTab.Text = L("Cleanup", "Nettoyage");
        FolderListButton.Content = L("Folder list", "Liste des dossiers");
        RecommendationsTitle.Text = L("Recommendations", "Recommandations");
        CachesTab.Text = L("Caches", "Caches");
        ProjectsTab.Text = L("Projects", "Projets");
        SelectSafeButton.Content = L("Select safe", "Choisir sans risque");
        ClearButton.Content = L("Clear", "Effacer");
        CleanButton.Content = L("Clean up…", "Nettoyer…");
    }

    /// <summary>
    /// Runs once: lays out the workspace, draws the empty state, starts the hourly rules check and
    /// scans the home folder.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        if (started) return;
        started = true;
        // Runs before RenderAll so compact is known when RenderSummary picks its column count.
        ResizeWorkspace();
        RenderAll();
        ruleTimer.Start();
        await ScanAsync("");
    }

    /// <summary>
    /// Background rules check that never updates rules itself (update = false) and only reports a
    /// status of "updated". It skips a tick while work or a dialog is active, and core errors are
    /// swallowed because no user action started the check.
    /// </summary>
    private async void OnRulesTimer(DispatcherQueueTimer sender, object args)
    {
        if (busy || popupOpen || closed) return;
        try
        {
            var rules = await core.CallAsync<RulesResult>(new { op = "rules", update = false });
            // The window may have closed while the request was pending.
            if (!closed && rules.Status == "updated") ShowRulesStatus(rules);
        }
        catch (Exception error) when (error is CoreRequestException or CoreConnectionException) { }
    }

    /// <summary>
    /// Base dialog with a Close button. Callers change the button texts and add a primary button
    /// where needed.
    /// </summary>
    private ContentDialog Dialog(string title, object content) => new()
    {
        XamlRoot = Root.XamlRoot,
        Title = title,
        Content = content,
        CloseButtonText = L("Close", "Fermer")
    };

    /// <summary>
    /// Shows a dialog only when nothing else is running or open; otherwise it returns None without
    /// showing anything, which every caller treats like a cancel. The finally block resets
    /// popupOpen even when ShowAsync throws.
    /// </summary>
    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        if (busy || popupOpen || closed) return ContentDialogResult.None;
        popupOpen = true;
        try { return await dialog.ShowAsync(); }
        finally { popupOpen = false; }
    }

    /// <summary>
    /// Detail dialog for one recommendation: its note, safety and size, a hint when it cannot be
    /// cleaned here, then each entry's name, size and selectable path.
    /// </summary>
    private async Task ShowItemAsync(CleanupItem item)
    {
        var content = new StackPanel { Spacing = 8, MaxWidth = 490 };
        content.Children.Add(Wrapped(item.Note));
        // Any safety other than "safe" is worded as "review first".
        content.Children.Add(Wrapped((item.Safety == "safe" ? L("Safe to remove", "Suppression sans risque")
            : L("Review first", "À vérifier")) + " · " + FormatBytes(item.Bytes)));
        if (!item.Cleanable)
            content.Children.Add(Wrapped(L("Review this data in the tool that created it.", "Vérifie ces données dans l’outil qui les a créées.")));
        // Entries may be null; that is treated as an empty list.
        foreach (var entry in item.Entries ?? [])
        {
            var path = new TextBlock { Text = entry.Path, TextWrapping = TextWrapping.WrapWholeWords, IsTextSelectionEnabled = true };
            content.Children.Add(Wrapped(entry.Name + " · " + FormatBytes(entry.Bytes)));
            content.Children.Add(path);
        }
        // Caps the dialog height, so items with many entries scroll inside the dialog.
        var scroll = new ScrollViewer { Content = content, MaxHeight = 390, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        await ShowDialogAsync(Dialog(item.Title, scroll));
    }

    /// <summary>
    /// Does nothing when there is no scan, because CurrentFolder is then null.
    /// </summary>
    private async void FolderListClicked(object sender, RoutedEventArgs args)
    {
        if (CurrentFolder is { } folder) await ShowFolderListAsync(folder);
    }

    /// <summary>
    /// Lists the subfolders of folder, largest first, below a button that opens the folder itself
    /// in File Explorer. Each button hides the dialog and then navigates, so the map behind it
    /// updates after the popup closes.
    /// </summary>
    private async Task ShowFolderListAsync(ScanNode folder)
    {
        var content = new StackPanel { Spacing = 5 };
        var scroll = new ScrollViewer { Content = content, MaxHeight = 370, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var dialog = Dialog(folder.Name, scroll);
        var shell = new Button { Content = L("Open in File Explorer", "Ouvrir dans l’Explorateur de fichiers") };
        shell.Click += (_, _) =>
        {
            dialog.Hide();
            OpenInExplorer(folder.Path);
        };
        content.Children.Add(shell);
        foreach (var node in folder.Folders.OrderByDescending(node => node.Bytes))
        {
            var button = new Button
            {
                Content = node.Name + " · " + FormatBytes(node.Bytes),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            ToolTipService.SetToolTip(button, node.Path);
            button.Click += (_, _) =>
            {
                dialog.Hide();
                // folder is passed as the parent so OpenNodeFromTile can push it onto the trail
                // when the list was opened from a nested "Other data" tile whose parent is not yet
                // the current folder.
                OpenNodeFromTile(node, folder);
            };
            content.Children.Add(button);
        }
        await ShowDialogAsync(dialog);
    }

    /// <summary>
    /// Confirms and runs a move to the Recycle Bin of the ticked items. The selection and scan are
    /// captured before the dialog; afterwards the move goes ahead only if the window is open, the
    /// rules check still allows cleanup and the scan id is unchanged, so the ids sent always belong
    /// to the scan the list was built from.
    /// </summary>
    private async void CleanClicked(object sender, RoutedEventArgs args)
    {
        var selected = Selected;
        if (!CanUseScanForCleanup || scan is not { } previous || selected.Count == 0) return;
        var content = new StackPanel { Spacing = 10, MaxWidth = 500 };
        content.Children.Add(Wrapped(L($"Move {selected.Count} recommendations ({FormatBytes(selected.Sum(item => item.Bytes))}) to the Recycle Bin?",
                                      $"Placer {selected.Count} recommandations ({FormatBytes(selected.Sum(item => item.Bytes))}) dans la Corbeille ?")));
        content.Children.Add(Wrapped(L("Disk space becomes available when you empty the Recycle Bin.",
                                      "L’espace sera libéré lorsque tu videras la Corbeille.")));
        var list = new StackPanel { Spacing = 7 };
        foreach (var item in selected.OrderByDescending(item => item.Bytes))
        {
            list.Children.Add(Wrapped(item.Title + " · " + FormatBytes(item.Bytes)));
            foreach (var entry in item.Entries ?? [])
            {
                var path = Wrapped(entry.Path);
                path.IsTextSelectionEnabled = true;
                path.Margin = new Thickness(10, 0, 0, 0);
                list.Children.Add(path);
            }
        }
        content.Children.Add(new ScrollViewer { Content = list, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var dialog = Dialog(L("Confirm Cleanup", "Confirmer le nettoyage"), content);
        dialog.PrimaryButtonText = L("Move to Recycle Bin", "Placer dans la Corbeille");
        dialog.CloseButtonText = L("Cancel", "Annuler");
        // Close is the default button, so pressing Enter cancels instead of moving files.
        dialog.DefaultButton = ContentDialogButton.Close;
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary || closed || !CanUseScanForCleanup || scan?.ScanId != previous.ScanId) return;

        await RunAsync(L("Moving files to the Recycle Bin…", "Déplacement des fichiers vers la Corbeille…"), async () =>
        {
            // Set inside RunAsync, so the window is kept from closing only while the request is
            // actually running.
            cleaning = true;
            try { await MoveSelectedAsync(previous, selected); }
            finally { cleaning = false; }
        });
    }
    /// <summary>
    /// Sends the scan id and item ids, builds a summary from the reply, then rescans the same root
    /// while busy is still set. Example: 5 moved and 2 failed gives "5 moved to the Recycle Bin. 2
    /// could not be moved." followed by one "path: error" line for each failure.
    /// </summary>
    private async Task MoveSelectedAsync(ScanResult previous, List<CleanupItem> selected)
    {
        var result = await core.CallAsync<CleanupResult>(new { op = "clean", id = previous.ScanId, items = selected.Select(item => item.Id).ToArray() });
        if (closed) return;
        // Failed may be null; that counts as no failures.
        var failures = result.Failed ?? [];
        var message = L($"{result.Moved} moved to the Recycle Bin.",
                        result.Moved == 1 ? "1 élément a été placé dans la Corbeille." : $"{result.Moved} éléments ont été placés dans la Corbeille.");
        if (failures.Count > 0)
        {
            message += " " + L($"{failures.Count} could not be moved.",
                              failures.Count == 1 ? "1 élément n’a pas pu être déplacé." : $"{failures.Count} éléments n’ont pas pu être déplacés.");
            // At most three failures are listed, so a large failure set does not flood the info
            // bar.
            var details = string.Join("\n", failures.Take(3).Select(failure => failure.Path + ": " + failure.Error));
            if (!string.IsNullOrWhiteSpace(details)) message += "\n" + details;
        }
        // selectSafe is false, so after a cleanup nothing is ticked again automatically.
        try { await ReadScanAsync(scanRoot, selectSafe: false); }
        catch (Exception error) when (error is CoreConnectionException or CoreRequestException)
        {
            // The rescan error is handled here instead of in RunAsync, so the move summary is
            // still shown. The scan taken before the move is dropped because it lists files that
            // may be gone.
            scan = null;
            trail.Clear();
            selection.Clear();
            RenderAll();
            ShowFeedback(InfoBarSeverity.Warning, message + " " + ErrorText(error));
            return;
        }
        if (!closed) ShowFeedback(failures.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning, message);
    }

    private async void SuggestionClicked(object sender, RoutedEventArgs args) => await ShowSuggestionAsync(null);

    /// <summary>
    /// Dialog asking the core client to log a request for cleanup support of an app. With a folder
    /// from a map tile it offers to attach the folder's home-relative path and size; from the menu,
    /// folder is null and no attachment is offered.
    /// </summary>
    private async Task ShowSuggestionAsync(ScanNode? folder)
    {
        var content = new StackPanel { Spacing = 9, MaxWidth = 450 };
        content.Children.Add(Wrapped(L("Which app or tool should VibeVac support for cleaning up caches and other files?",
                                      "Pour quelle application ou quel outil VibeVac devrait-il pouvoir nettoyer les caches et autres fichiers ?")));
        var name = new TextBox { Header = L("App name", "Nom de l’application"), MaxLength = 120 };
        content.Children.Add(name);
        // Major.minor.build of the OS version, shown to the user and sent with the request.
        var osVersion = Environment.OSVersion.Version.ToString(3);
        content.Children.Add(Wrapped(L("Operating system", "Système d’exploitation") + " · Windows (" + osVersion + ")"));

        CheckBox? attach = null;
        // Folder details are offered only when the folder lies inside the user profile and
        // RelativeToHome accepts it.
        var relative = folder is null ? null : RelativeToHome(folder.Path);
        if (relative is not null && folder is not null)
        {
            attach = new CheckBox { Content = L("Include folder details", "Joindre les détails du dossier") };
            content.Children.Add(attach);
            var info = Wrapped(relative + " · " + FormatBytes(folder.Bytes));
            info.Visibility = Visibility.Collapsed;
            attach.Checked += (_, _) => info.Visibility = Visibility.Visible;
            attach.Unchecked += (_, _) => info.Visibility = Visibility.Collapsed;
            content.Children.Add(info);
        }
        var error = Wrapped("");
        error.Visibility = Visibility.Collapsed;
        content.Children.Add(error);

        var dialog = Dialog(L("Request App Cleanup Support", "Demander la prise en charge du nettoyage d’une application"), content);
        dialog.PrimaryButtonText = L("Send Request", "Envoyer la demande");
        dialog.CloseButtonText = L("Cancel", "Annuler");
        dialog.DefaultButton = ContentDialogButton.Primary;
        // Stays disabled until the name passes ValidName; the TextChanged handler below
        // re-evaluates it on each edit.
        dialog.IsPrimaryButtonEnabled = false;
        dialog.Opened += (_, _) => name.Focus(FocusState.Programmatic);
        name.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = ValidName(name.Text);

        // The request id is kept across retries. A resend with the same name and attach choice
        // reuses the id, and a change to either gets a new one.
        Guid? requestId = null;
        string? lastName = null;
        bool lastAttach = false;
        var sending = false;
        // The dialog cannot be dismissed while a request is in flight.
        dialog.Closing += (_, args) => args.Cancel = sending;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            if (sending || !ValidName(name.Text)) { args.Cancel = true; return; }
            // The deferral keeps the dialog open until the async handler finishes. On failure
            // args.Cancel keeps it open with the error shown; on success it closes with a Primary
            // result.
            var deferral = args.GetDeferral();
            var trimmed = name.Text.Trim();
            var attachFolder = attach?.IsChecked == true && folder is not null;
            if (requestId is null || lastName != trimmed || lastAttach != attachFolder)
            {
                requestId = Guid.NewGuid();
                lastName = trimmed;
                lastAttach = attachFolder;
            }
            var id = requestId.Value.ToString("D");
            sending = true;
            error.Visibility = Visibility.Collapsed;
            name.IsEnabled = false;
            if (attach is not null) attach.IsEnabled = false;
            dialog.IsPrimaryButtonEnabled = false;
            try
            {
                var reply = await core.CallAsync<SuggestionReply>(new
                {
                    op = "suggest",
                    name = trimmed,
                    id,
                    os = osVersion,
                    path = attachFolder ? folder!.Path : null,
                    bytes = attachFolder ? folder!.Bytes : (long?)null
                });
                // The reply must echo the id that was sent; any other id is reported as an
                // unconfirmed request.
                if (reply.Id != id) throw new CoreRequestException(L("The server did not confirm the request.", "Le serveur n’a pas confirmé la demande."));
            }
            catch (Exception suggestionError) when (suggestionError is CoreRequestException or CoreConnectionException)
            {
                args.Cancel = true;
                error.Text = ErrorText(suggestionError);
                error.Visibility = Visibility.Visible;
            }
            finally
            {
                sending = false;
                name.IsEnabled = true;
                if (attach is not null) attach.IsEnabled = true;
                dialog.IsPrimaryButtonEnabled = ValidName(name.Text);
                deferral.Complete();
            }
        };
        // Primary is returned only after a confirmed send, because every failure path cancels the
        // close.
        if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary && !closed)
            ShowFeedback(InfoBarSeverity.Success, L("Request sent. Thank you!", "Demande envoyée. Merci !"));
    }

    /// <summary>
    /// Accepts 1 to 120 characters after trimming, with no control characters below space and no
    /// DEL. "  Foo  " passes, a lone tab trims to empty and fails, and "a\tb" fails on the inner
    /// tab.
    /// </summary>
    private static bool ValidName(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length is > 0 and <= 120 && !trimmed.Any(character => character < ' ' || character == 127);
    }

    private static string? RelativeToHome(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(home)) return null;
        var relative = Path.GetRelativePath(home, path);
        if (relative is "." or ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            Path.IsPathRooted(relative) ||
            relative.Length > 510 ||
            relative.Any(char.IsControl)) return null;
        return "~/" + relative.Replace(Path.DirectorySeparatorChar, '/');
    }

    private static TextBlock Wrapped(string text) => new() { Text = text, TextWrapping = TextWrapping.WrapWholeWords };

    private void MapSizeChanged(object sender, SizeChangedEventArgs args) => RenderMap();

    /// <summary>
    /// Rebuilds the breadcrumb with one button per trail entry, separated by "›". Clicking a button
    /// truncates the trail to that depth.
    /// </summary>
    private void RenderBreadcrumb()
    {
        Breadcrumb.Children.Clear();
        for (var index = 0; index < trail.Count; index++)
        {
            // Copy of the loop index for the click lambda; a for-loop variable is shared across
            // iterations, so capturing index would make every button use the final value.
            var depth = index;
            var node = trail[depth];
            if (depth > 0)
                Breadcrumb.Children.Add(new TextBlock { Text = "›", VerticalAlignment = VerticalAlignment.Center });
            var button = new Button
            {
                Content = node.Name,
                Padding = new Thickness(8, 4, 8, 4),
                MaxWidth = 220,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Only the last crumb, the current folder, carries its size in its accessible name.
            if (depth == trail.Count - 1)
                AutomationProperties.SetName(button, node.Name + " · " + FormatBytes(node.Bytes));
            ToolTipService.SetToolTip(button, node.Path + " · " + FormatBytes(node.Bytes));
            button.Click += (_, _) => NavigateTo(depth);
            Breadcrumb.Children.Add(button);
        }
    }

    /// <summary>
    /// Ignores the current crumb and out-of-range depths. With four trail entries and depth 1, two
    /// entries are removed, leaving the root and entry 1.
    /// </summary>
    private void NavigateTo(int depth)
    {
        if (depth < 0 || depth >= trail.Count - 1) return;
        trail.RemoveRange(depth + 1, trail.Count - depth - 1);
        RenderBreadcrumb();
        RenderMap();
    }

    /// <summary>
    /// A folder without subfolders opens in File Explorer instead of the map. Otherwise the folder
    /// is pushed onto the trail, and focus moves to its new crumb so keyboard users keep their
    /// place.
    /// </summary>
    private void OpenNode(ScanNode node)
    {
        if (node.Folders.Count == 0) { OpenInExplorer(node.Path); return; }
        trail.Add(node);
        RenderBreadcrumb();
        RenderMap();
        if (Breadcrumb.Children.LastOrDefault() is Button button) button.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Redraws the treemap for CurrentFolder inside a 2-pixel margin. Each child tile large enough
    /// and with subfolders also shows its own children as nested tiles. With no scan, an empty
    /// folder or a zero-sized area it shows a message instead.
    /// </summary>
    private void RenderMap()
    {
        MapCanvas.Children.Clear();
        RenderMapLegend();
        var parent = CurrentFolder;
        var width = MapArea.ActualWidth;
        var height = MapArea.ActualHeight;
        var content = new TileRect(2, 2, width - 4, height - 4);
        if (parent is null || parent.Bytes <= 0 || content.Width <= 0 || content.Height <= 0)
        {
            MapEmpty.Text = parent is null ? L("The disk map appears after a scan.", "La carte du disque s’affiche après une analyse.")
                                           : L("This folder has no measured files.", "Aucun fichier mesuré dans ce dossier.");
            MapEmpty.Visibility = Visibility.Visible;
            return;
        }
        MapEmpty.Visibility = Visibility.Collapsed;
        // Built once per redraw and shared by every tile for cleanup colouring.
        var safetyByPath = BuildSafetyIndex();
        // The top 40 subfolders plus one remainder tile, laid out by byte count.
        foreach (var (entry, tile) in TreemapLayout.Arrange(MapEntries(parent, 40), static child => child.Bytes, content))
        {
            var background = tile.Inset(2);
            // Tiles under 4 pixels after the inset are not drawn.
            if (background.Width < 4 || background.Height < 4) continue;
            // Children are nested only in tiles of at least 126 × 90. The nested area starts 28
            // pixels down, below the parent tile's label, with 4-pixel side margins.
            var nested = entry.Node is { Folders.Count: > 0 } && background.Width >= 126 && background.Height >= 90;
            AddMapTile(entry, background, safetyByPath, parent, nested);
            if (nested && entry.Node is { } node)
            {
                var nestedContent = new TileRect(background.X + 4, background.Y + 28, background.Width - 8, background.Height - 32);
                foreach (var (child, childTile) in TreemapLayout.Arrange(MapEntries(node, 20), static item => item.Bytes, nestedContent))
                {
                    var childBackground = childTile.Inset(1);
                    if (childBackground.Width < 8 || childBackground.Height < 8) continue;
                    // Nested tiles are never nested again, so the map shows at most two levels at
                    // once.
                    AddMapTile(child, childBackground, safetyByPath, node, false);
                }
            }
        }
    }

    /// <summary>
    /// Yields the largest subfolders up to limit, then one tile for bytes not covered by them.
    /// Example: a 100 GB parent with limit 2 and folders of 50, 30 and 10 GB gives 50, 30 and a 20
    /// GB "Other data" tile; with only the 50 and 30 GB folders, the 20 GB remainder is labelled
    /// "Files". Math.Max keeps the remainder from going negative when the children add up to more
    /// than the parent.
    /// </summary>
    private static IEnumerable<MapEntry> MapEntries(ScanNode parent, int limit)
    {
        var folders = parent.Folders.OrderByDescending(folder => folder.Bytes).Take(limit).ToList();
        foreach (var folder in folders)
            yield return new MapEntry(folder, folder.Name, folder.Bytes, folder.Category);
        var remainder = Math.Max(0, parent.Bytes - folders.Sum(folder => folder.Bytes));
        if (remainder > 0)
        {
            var overflow = parent.Folders.Count > limit;
            yield return new MapEntry(null, overflow ? L("Other data", "Autres données") : L("Files", "Fichiers"), remainder, parent.Category, overflow);
        }
    }

    /// <summary>
    /// Node is null for the remainder tile. OtherFolders marks a remainder that includes folders
    /// cut off by the limit.
    /// </summary>
    private sealed record MapEntry(ScanNode? Node, string Title, long Bytes, string Category, bool OtherFolders = false);

    /// <summary>
    /// Creates one clickable tile button on the canvas. The label adds the size only on large
    /// top-level tiles, and text is hidden below 44 × 22. Folder tiles open the folder and get a
    /// context menu, "Other data" opens the folder list, and "Files" opens the parent in File
    /// Explorer.
    /// </summary>
    private void AddMapTile(MapEntry entry, TileRect tile, Dictionary<string, string> safetyByPath, ScanNode parent, bool nested)
    {
        // A remainder tile has no node of its own, so in cleanup mode it takes its colour from the
        // parent's path.
        var color = ColorByCleanup ? CleanupColor(entry.Node?.Path ?? parent.Path, safetyByPath) : CategoryColor(entry.Category);
        var label = tile.Width >= 106 && tile.Height >= 48 && !nested
            ? entry.Title + "\n" + FormatBytes(entry.Bytes) : entry.Title;
        var text = new TextBlock
        {
            Text = label,
            MaxWidth = Math.Max(0, tile.Width - 12),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Visibility = tile.Width < 44 || tile.Height < 22 ? Visibility.Collapsed : Visibility.Visible
        };
        var button = new Button
        {
            Width = tile.Width,
            Height = tile.Height,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(tile.Width > 50 ? 6 : 0, tile.Height > 24 ? 3 : 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(nested ? 6 : 4),
            Content = text
        };
        // In high contrast the tile keeps the system foreground and background instead of the map
        // colours.
        if (!accessibility.HighContrast)
        {
            button.Foreground = new SolidColorBrush(Colors.White);
            button.Background = Brush(color);
        }
        var description = entry.Title + " · " + FormatBytes(entry.Bytes);
        var path = entry.Node?.Path;
        AutomationProperties.SetName(button, description);
        ToolTipService.SetToolTip(button, path is null ? description : description + "\n" + path);
        if (entry.Node is { } node)
        {
            button.Click += (_, _) => OpenNodeFromTile(node, parent);
            var flyout = new MenuFlyout();
            var openItem = new MenuFlyoutItem { Text = L("Open in File Explorer", "Ouvrir dans l’Explorateur de fichiers") };
            openItem.Click += (_, _) => OpenInExplorer(node.Path);
            flyout.Items.Add(openItem);
            // The support request is offered only for folders that are neither marked Known nor
            // inside any recommendation's entry path.
            if (!node.Known && !IsRecognizedPath(node.Path))
            {
                var requestItem = new MenuFlyoutItem { Text = RequestLabel };
                requestItem.Click += async (_, _) => await ShowSuggestionAsync(node);
                flyout.Items.Add(requestItem);
            }
            button.ContextFlyout = flyout;
        }
        else if (entry.OtherFolders)
            button.Click += async (_, _) => await ShowFolderListAsync(parent);
        else
            button.Click += (_, _) => OpenInExplorer(parent.Path);
        Canvas.SetLeft(button, tile.X);
        Canvas.SetTop(button, tile.Y);
        MapCanvas.Children.Add(button);
    }

    /// <summary>
    /// Leaf folders open in File Explorer. A nested tile's parent is a child of the current folder
    /// that is not yet on the trail, so it is pushed first to keep the trail an unbroken path from
    /// the root.
    /// </summary>
    private void OpenNodeFromTile(ScanNode node, ScanNode parent)
    {
        if (node.Folders.Count == 0)
        {
            OpenInExplorer(node.Path);
            return;
        }
        if (parent != CurrentFolder) trail.Add(parent);
        OpenNode(node);
    }

    /// <summary>
    /// True when path equals, or lies under, any entry path of the current scan, compared without
    /// case. Example: entry "C:\a\cache\" is trimmed to "C:\a\cache" and "\" is appended, so
    /// "C:\a\cache\x" matches but "C:\a\cache2" does not.
    /// </summary>
    private bool IsRecognizedPath(string path)
    {
        return Items.Any(item => item.Entries?.Any(entry =>
            string.Equals(path, entry.Path, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(Path.TrimEndingDirectorySeparator(entry.Path) + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase)) == true);
    }

    /// <summary>
    /// Maps each entry path, trailing separator removed, to "safe" or "review". Safe, cleanable
    /// items are written first, so a path shared with any other item ends as "review".
    /// </summary>
    private Dictionary<string, string> BuildSafetyIndex()
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Items.OrderBy(item => item.Safety == "safe" && item.Cleanable ? 0 : 1))
            foreach (var entry in item.Entries ?? [])
                index[Path.TrimEndingDirectorySeparator(entry.Path)] = item.Safety == "safe" && item.Cleanable ? "safe" : "review";
        return index;
    }

    /// <summary>
    /// Walks from path up through its ancestors, and the first one found in the index decides the
    /// colour. Example: C:\a\cache\sub with C:\a\cache marked safe gets the safe colour.
    /// GetDirectoryName returns null at the drive root, which ends the loop with neutral.
    /// </summary>
    private static uint CleanupColor(string path, Dictionary<string, string> safetyByPath)
    {
        for (var current = Path.TrimEndingDirectorySeparator(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (!safetyByPath.TryGetValue(current, out var safety)) continue;
            return safety == "safe" ? SafeMapColor : ReviewMapColor;
        }
        return NeutralMapColor;
    }

    /// <summary>
    /// The legend follows the current colour mode: the three safety colours, or the seven category
    /// colours, where "other" falls through to neutral.
    /// </summary>
    private void RenderMapLegend()
    {
        MapLegend.Children.Clear();
        var colors = ColorByCleanup
            ? new[] { (L("Safe", "Sans risque"), SafeMapColor), (L("Review", "À vérifier"), ReviewMapColor), (L("Unmarked", "Non classé"), NeutralMapColor) }
            : new[] { (L("Code", "Code"), CategoryColor("code")), (L("SDKs", "SDK"), CategoryColor("sdks")),
                     (L("AI", "IA"), CategoryColor("ai")), (L("Packages", "Paquets"), CategoryColor("packages")),
                     (L("Containers", "Conteneurs"), CategoryColor("containers")), (L("Media", "Médias"), CategoryColor("media")),
                     (L("Other", "Autres"), CategoryColor("other")) };
        foreach (var (label, color) in colors)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            row.Children.Add(new Border
            {
                Height = 8,
                Width = 8,
                Background = Brush(color),
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(Subtle(label));
            MapLegend.Children.Add(row);
        }
    }

    /// <summary>
    /// Any category not listed here, including "other", is drawn in the neutral colour.
    /// </summary>
    private static uint CategoryColor(string category) => category switch
    {
        "code" => 0x345CAD,
        "sdks" => 0x3D658F,
        "ai" => 0x7751A5,
        "packages" => 0x39685D,
        "containers" => 0x5966A4,
        "media" => 0x963F64,
        _ => NeutralMapColor
    };

    /// <summary>
    /// Splits 0xRRGGBB into its red, green and blue bytes, with full opacity.
    /// </summary>
    private static SolidColorBrush Brush(uint color) => new(ColorHelper.FromArgb(255, (byte)(color >> 16), (byte)(color >> 8), (byte)color));

    /// <summary>
    /// Opens the folder in File Explorer, or the containing folder when the path is not a
    /// directory. ArgumentList passes the path as a single argument. The process handle is disposed
    /// at once, which does not end File Explorer. Start failures show an error instead of throwing.
    /// </summary>
    private void OpenInExplorer(string path)
    {
        try
        {
            var target = Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? throw new IOException();
            using var process = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
            { UseShellExecute = false, ArgumentList = { target } });
        }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception or ArgumentException)
        {
            ShowFeedback(InfoBarSeverity.Error, L("Couldn’t open this folder.", "Impossible d’ouvrir ce dossier."));
        }
    }

    /// <summary>
    /// Empty when there is no scan, so callers need no null checks.
    /// </summary>
    private IReadOnlyList<CleanupItem> Items => scan?.Items ?? [];
    /// <summary>
    /// False without a scan, and false once a rules reply reports a version newer than the one the
    /// scan used, so cleanup waits for a rescan.
    /// </summary>
    private bool CanUseScanForCleanup => scan is { } current && current.RulesVersion >= offeredRulesVersion;
    /// <summary>
    /// Ticked ids reduced to cleanable items of the current scan, in scan order.
    /// </summary>
    private List<CleanupItem> Selected => Items.Where(item => item.Cleanable && selection.Contains(item.Id)).ToList();
    private ScanNode? CurrentFolder => trail.Count > 0 ? trail[^1] : null;
    private bool ShowProjects => ReferenceEquals(RecommendationTabs.SelectedItem, ProjectsTab);
    private bool ColorByCleanup => ReferenceEquals(ColorTabs.SelectedItem, CleanupTab);

    /// <summary>
    /// Below 880 pixels wide, the recommendations card moves under the map; otherwise it sits in a
    /// 380-pixel right column. The grid is rebuilt only when the mode changes, and RenderSummary
    /// runs again because its column count depends on compact.
    /// </summary>
    private void ResizeWorkspace()
    {
        if (PageScroll.ActualWidth <= 0) return;
        var stacked = PageScroll.ActualWidth < 880;
        if (compact != stacked)
        {
            compact = stacked;
            Workspace.RowDefinitions.Clear();
            Workspace.ColumnDefinitions.Clear();
            Workspace.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (stacked) Workspace.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            else Workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
            Workspace.RowSpacing = stacked ? 16 : 0;
            Workspace.ColumnSpacing = stacked ? 0 : 16;
            Grid.SetColumn(RecommendationsCard, stacked ? 0 : 1);
            Grid.SetRow(RecommendationsCard, stacked ? 1 : 0);
            RenderSummary();
        }
        // Stacked mode uses a fixed 840-pixel height and lets the page scroll. Side by side, it
        // fills the viewport minus 122 pixels, at least 390: a 700-pixel viewport gives 578.
        Workspace.Height = stacked ? 840 : Math.Max(390, PageScroll.ActualHeight - 122);
    }

    private async void ScanHomeClicked(object sender, RoutedEventArgs args) => await ScanAsync("");
    private async void RescanClicked(object sender, RoutedEventArgs args) => await ScanAsync(scanRoot);
    /// <summary>
    /// popupOpen is held while the picker is up, so no scan or dialog starts meanwhile. It is
    /// released before ScanAsync, because RunAsync refuses to run while it is set.
    /// </summary>
    private async void ScanFolderClicked(object sender, RoutedEventArgs args)
    {
        if (busy || popupOpen) return;
        popupOpen = true;
        string? path = null;
        try
        {
            var picker = new Microsoft.Windows.Storage.Pickers.FolderPicker(AppWindow.Id)
            { CommitButtonText = L("Scan Folder", "Analyser le dossier") };
            path = (await picker.PickSingleFolderAsync())?.Path;
        }
        catch (COMException)
        {
            ShowFeedback(InfoBarSeverity.Error, L("Couldn’t open the folder picker.", "Impossible d’ouvrir le sélecteur de dossiers."));
        }
        finally { popupOpen = false; }
        if (path is not null) await ScanAsync(path);
    }

    /// <summary>
    /// A scan started by the user ticks every safe, cleanable item of the new result.
    /// </summary>
    private async Task ScanAsync(string root) => await RunAsync(L("Scanning…", "Analyse en cours…"), () => ReadScanAsync(root, true));
    /// <summary>
    /// Replaces the scan and keeps the user's place. When the new root path matches the old one
    /// without case, the old trail is walked again by path through the new tree, stopping at the
    /// first missing folder. Example: root › A › B where B is gone gives root › A.
    /// </summary>
    private async Task ReadScanAsync(string root, bool selectSafe)
    {
        var result = await core.CallAsync<ScanResult>(new { op = "scan", path = root });
        if (closed) return;
        var old = trail.Select(folder => folder.Path).ToArray();
        var sameRoot = string.Equals(scan?.Root.Path, result.Root.Path, StringComparison.OrdinalIgnoreCase);
        // scanRoot changes only after a successful request, so Rescan keeps the last root that
        // worked.
        scanRoot = root;
        scan = result;
        trail.Clear();
        trail.Add(result.Root);
        if (sameRoot)
        {
            foreach (var path in old.Skip(1))
            {
                var folder = trail[^1].Folders.FirstOrDefault(folder => string.Equals(folder.Path, path, StringComparison.OrdinalIgnoreCase));
                if (folder is null) break;
                trail.Add(folder);
            }
        }
        selection.Clear();
        if (selectSafe) selection.UnionWith(Items.Where(item => item.Cleanable && item.Safety == "safe").Select(item => item.Id));
        RenderAll();
    }

    /// <summary>
    /// Asks the core client to update the rules (update = true) and reports the result.
    /// </summary>
    private async void RefreshRulesClicked(object sender, RoutedEventArgs args)
        => await RunAsync(L("Checking for new rules…", "Vérification des nouvelles règles…"), async () =>
        {
            var rules = await core.CallAsync<RulesResult>(new { op = "rules", update = true });
            if (!closed) ShowRulesStatus(rules);
        });

    /// <summary>
    /// Math.Max keeps an older reply from lowering the offered version. UpdateCommandStates then
    /// disables cleanup if the current scan now uses older rules.
    /// </summary>
    private void ShowRulesStatus(RulesResult rules)
    {
        offeredRulesVersion = Math.Max(offeredRulesVersion, rules.Version);
        UpdateCommandStates();
        var message = rules.Status == "updated"
            ? L($"Rules {rules.Version} will be used on the next scan.", $"Les règles {rules.Version} seront utilisées à la prochaine analyse.")
            : L($"Rules {rules.Version} are up to date.", $"Les règles {rules.Version} sont à jour.");
        ShowFeedback(InfoBarSeverity.Success, message);
    }

    /// <summary>
    /// Single entry point for long operations. It refuses silently when busy, a popup is open or
    /// the window has closed, then shows the status text and busy bar and disables commands. Core
    /// errors become an error message; a connection error also drops the scan and resets every
    /// panel to the empty state.
    /// </summary>
    private async Task RunAsync(string status, Func<Task> operation)
    {
        if (busy || popupOpen || closed) return;
        busy = true;
        Feedback.IsOpen = false;
        ScanStatus.Text = status;
        AutomationProperties.SetName(BusyBar, status);
        BusyBar.Visibility = Visibility.Visible;
        UpdateCommandStates();
        try { await operation(); }
        catch (Exception error) when (error is CoreRequestException or CoreConnectionException)
        {
            if (!closed)
            {
                ShowFeedback(InfoBarSeverity.Error, ErrorText(error));
                if (error is CoreConnectionException && scan is not null)
                {
                    scan = null;
                    trail.Clear();
                    selection.Clear();
                    RenderAll();
                }
            }
        }
        finally
        {
            busy = false;
            if (!closed)
            {
                BusyBar.Visibility = Visibility.Collapsed;
                UpdateScanStatus();
                UpdateCommandStates();
            }
        }
    }

    /// <summary>
    /// Connection errors get fixed advice text; request errors show their own message.
    /// </summary>
    private static string ErrorText(Exception error)
        => error is CoreConnectionException
            ? L("The scan engine is unavailable. Keep the files from the VibeVac folder together, then rescan.",
                "Le moteur d’analyse est indisponible. Garde les fichiers de VibeVac dans le même dossier, puis relance l’analyse.")
            : error.Message;
    private void ShowFeedback(InfoBarSeverity severity, string message) { Feedback.Severity = severity; Feedback.Message = message; Feedback.IsOpen = true; }

    /// <summary>
    /// Shows the scanned root, rules version and skipped count, or a prompt when there is no scan.
    /// The tooltip repeats the text because it may be trimmed.
    /// </summary>
    private void UpdateScanStatus()
    {
        if (scan is not { } current)
        {
            ScanStatus.Text = L("Choose a folder to analyze its disk usage.", "Choisis un dossier pour analyser son utilisation du disque.");
            return;
        }
        ScanStatus.Text = L($"{current.Root.Path} · Rules {current.RulesVersion} · {current.Skipped} skipped",
                            $"{current.Root.Path} · Règles {current.RulesVersion} · {current.Skipped} ignorés");
        ToolTipService.SetToolTip(ScanStatus, ScanStatus.Text);
    }

    /// <summary>
    /// Scan, rescan, rules and request commands need only idle. Selection and cleanup commands also
    /// need a scan that CanUseScanForCleanup accepts, and each checkbox needs its item to be
    /// cleanable.
    /// </summary>
    private void UpdateCommandStates()
    {
        var idle = !busy && CanUseScanForCleanup;
        FolderButton.IsEnabled = ScanFolderMenu.IsEnabled = ScanHomeMenu.IsEnabled = !busy;
        RescanButton.IsEnabled = RescanMenu.IsEnabled = RequestCleanupMenu.IsEnabled = CheckRulesMenu.IsEnabled = !busy;
        FolderListButton.IsEnabled = !busy && CurrentFolder is not null;
        SelectSafeButton.IsEnabled = idle && Items.Any(item => item.Cleanable && item.Safety == "safe");
        ClearButton.IsEnabled = CleanButton.IsEnabled = idle && selection.Count > 0;
        foreach (var item in Items)
            if (itemCheckboxes.TryGetValue(item.Id, out var check)) check.IsEnabled = idle && item.Cleanable;
    }

    /// <summary>
    /// RenderRecommendations rebuilds the checkboxes before UpdateCommandStates sets their enabled
    /// state, so this order matters.
    /// </summary>
    private void RenderAll() { UpdateScanStatus(); RenderSummary(); RenderRecommendations(); RenderBreadcrumb(); RenderMap(); UpdateCommandStates(); }
    /// <summary>
    /// Shows four metrics, "—" without a scan, in a 2 × 2 grid when compact, and a disk bar split
    /// into free, selected, other scanned and unscanned space. "Safe to remove" counts safe,
    /// cleanable items and "Needs review" counts items whose safety is "review", so a safe item
    /// that is not cleanable is in neither total.
    /// </summary>
    private void RenderSummary()
    {
        Metrics.Children.Clear();
        DiskBar.Children.Clear();
        DiskBar.ColumnDefinitions.Clear();
        var values = new (string Title, long? Value)[]
        {
            (L("Free space", "Espace libre"), scan?.FreeBytes),
            (L("Safe to remove", "Suppression sans risque"), scan is null ? null : Items.Where(item => item.Safety == "safe" && item.Cleanable).Sum(item => item.Bytes)),
            (L("Needs review", "À vérifier"), scan is null ? null : Items.Where(item => item.Safety == "review").Sum(item => item.Bytes)),
            (L("Scanned", "Espace analysé"), scan?.ScannedBytes)
        };
        var columns = compact == true ? 2 : 4;
        for (var i = 0; i < values.Length; i++)
        {
            var (title, value) = values[i];
            var cell = new StackPanel { Spacing = 3 };
            cell.Children.Add(Subtle(title));
            cell.Children.Add(new TextBlock { Text = value is { } amount ? FormatBytes(amount) : "—", FontSize = 24, FontWeight = SemiBold, FontFamily = TabularFont, TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(cell, i % columns);
            Grid.SetRow(cell, i / columns);
            Metrics.Children.Add(cell);
        }

        // Example: total 500 GB with 100 GB free gives 400 GB used. Scanned 250 GB is clamped to
        // at most 400 and selected 30 GB to at most 250, giving segments of 100, 30, 220 and 150
        // GB, which add up to 500.
        if (scan is { TotalBytes: > 0 } current)
        {
            var used = Math.Max(0, current.TotalBytes - current.FreeBytes);
            var scanned = Math.Clamp(current.ScannedBytes, 0, used);
            var selectedBytes = Math.Clamp(Selected.Sum(item => item.Bytes), 0, scanned);
            AddDiskSegment(Math.Clamp(current.FreeBytes, 0, current.TotalBytes), 0x4C927D, L("Free space", "Espace libre"));
            AddDiskSegment(selectedBytes, 0x6FBF58, L("Selected", "Sélection"));
            AddDiskSegment(scanned - selectedBytes, 0x5489C6, L("Other scanned files", "Autres fichiers analysés"));
            AddDiskSegment(used - scanned, 0x8A8792, L("Space outside the scan", "Espace hors analyse"));
        }
    }
    /// <summary>
    /// Adds a bar segment whose star width is its share of the total disk. Sizes of zero or less
    /// add nothing. It is reached only when TotalBytes is positive, so the divisor is never zero.
    /// </summary>
    private void AddDiskSegment(long bytes, uint color, string title)
    {
        if (bytes <= 0) return;
        var index = DiskBar.ColumnDefinitions.Count;
        DiskBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(bytes / (double)scan!.TotalBytes, GridUnitType.Star) });
        var segment = new Border { Background = Brush(color) };
        ToolTipService.SetToolTip(segment, title + " · " + FormatBytes(bytes));
        Grid.SetColumn(segment, index);
        DiskBar.Children.Add(segment);
    }
    /// <summary>
    /// The Projects tab shows items of kind "project" and the Caches tab shows all others, each
    /// split into a safe, cleanable section and a review section. UpdateSelection then syncs the
    /// checkboxes and totals.
    /// </summary>
    private void RenderRecommendations()
    {
        Recommendations.Children.Clear();
        itemCheckboxes.Clear();
        var visible = Items.Where(item => ShowProjects ? item.Kind == "project" : item.Kind != "project").ToList();
        if (visible.Count == 0) Recommendations.Children.Add(Subtle(scan is null
            ? L("Recommendations appear after a scan.", "Les recommandations s’affichent après une analyse.")
            : L("Nothing to review in this view.", "Aucun élément à vérifier dans cette vue.")));
        AddRecommendationSection(L("Safe to remove", "Suppression sans risque"), visible.Where(item => item.Safety == "safe" && item.Cleanable));
        AddRecommendationSection(L("Review first", "À vérifier"), visible.Where(item => item.Safety != "safe" || !item.Cleanable));
        UpdateSelection();
    }
    /// <summary>
    /// Largest items first, under a header with the section total. An empty section adds nothing.
    /// </summary>
    private void AddRecommendationSection(string title, IEnumerable<CleanupItem> items)
    {
        var ordered = items.OrderByDescending(item => item.Bytes).ToList();
        if (ordered.Count == 0) return;
        var header = new TextBlock { Text = title + " · " + FormatBytes(ordered.Sum(item => item.Bytes)), FontSize = 12, FontWeight = SemiBold, Margin = new Thickness(0, 10, 0, 3) };
        AutomationProperties.SetHeadingLevel(header, AutomationHeadingLevel.Level3);
        Recommendations.Children.Add(header);
        foreach (var item in ordered)
        {
            var grid = new Grid { ColumnSpacing = 5, MinHeight = 36 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var check = new CheckBox
            {
                IsChecked = selection.Contains(item.Id),
                MinWidth = 0,
                Padding = new Thickness(0),
                IsEnabled = !busy && item.Cleanable
            };
            AutomationProperties.SetName(check, L("Select " + item.Title, "Sélectionner " + item.Title));
            if (!item.Cleanable) ToolTipService.SetToolTip(check, L("Review this data in its application.", "Vérifie ces données dans leur application."));
            check.Checked += (_, _) => SetSelected(item.Id, true);
            check.Unchecked += (_, _) => SetSelected(item.Id, false);
            // Both sections write to the same dictionary, so an id appearing twice in one view
            // would make Add throw.
            itemCheckboxes.Add(item.Id, check);
            var titleText = new TextBlock { Text = item.Title, TextTrimming = TextTrimming.CharacterEllipsis };
            var details = new Button
            {
                Content = titleText,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(7, 5, 7, 5)
            };
            ToolTipService.SetToolTip(details, item.Title);
            AutomationProperties.SetName(details, L("Details for " + item.Title, "Détails de " + item.Title));
            details.Click += async (_, _) => await ShowItemAsync(item);
            var bytes = Subtle(FormatBytes(item.Bytes));
            bytes.VerticalAlignment = VerticalAlignment.Center;
            bytes.FontFamily = TabularFont;
            grid.Children.Add(check);
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);
            Grid.SetColumn(bytes, 2);
            grid.Children.Add(bytes);
            Recommendations.Children.Add(grid);
        }
    }
    /// <summary>
    /// Ignored while UpdateSelection is syncing checkboxes and while an operation runs.
    /// </summary>
    private void SetSelected(string id, bool active) { if (refreshingSelections || busy) return; if (active) selection.Add(id); else selection.Remove(id); UpdateSelection(); }
    /// <summary>
    /// Adds every safe, cleanable item without unticking anything already ticked.
    /// </summary>
    private void SelectSafeClicked(object sender, RoutedEventArgs args) { selection.UnionWith(Items.Where(item => item.Cleanable && item.Safety == "safe").Select(item => item.Id)); UpdateSelection(); }
    private void ClearClicked(object sender, RoutedEventArgs args) { selection.Clear(); UpdateSelection(); }
    /// <summary>
    /// Updates the selection text from Selected, not from the raw id set, then syncs the checkboxes
    /// under refreshingSelections and refreshes the disk bar and commands. The French text uses a
    /// singular form for exactly one item.
    /// </summary>
    private void UpdateSelection()
    {
        var selected = Selected;
        var count = selected.Count == 1 ? "1 élément sélectionné" : $"{selected.Count} éléments sélectionnés";
        SelectionStatus.Text = L($"{selected.Count} selected · {FormatBytes(selected.Sum(item => item.Bytes))}",
                                 count + " · " + FormatBytes(selected.Sum(item => item.Bytes)));
        refreshingSelections = true;
        foreach (var (id, check) in itemCheckboxes)
            check.IsChecked = selection.Contains(id);
        refreshingSelections = false;
        RenderSummary();
        UpdateCommandStates();
    }
    private TextBlock Subtle(string value) => new() { Text = value, FontSize = 12, Opacity = 0.78, TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// Decimal units, stepping by 1000 up to petabytes; negative values show as zero. Bytes use
    /// grouped whole numbers and larger units one optional decimal: 999 gives "999 B", and
    /// 1,234,567 becomes 1.234567 MB, shown as "1.2 MB".
    /// </summary>
    internal static string FormatBytes(long value)
    {
        string[] units = French ? ["o", "Ko", "Mo", "Go", "To", "Po"] : ["B", "KB", "MB", "GB", "TB", "PB"];
        double size = Math.Max(0, value);
        var unit = 0;
        while (size >= 1000 && unit < units.Length - 1)
        {
            size /= 1000;
            unit++;
        }
        return size.ToString(unit == 0 ? "N0" : "0.#", CultureInfo.CurrentCulture) + " " + units[unit];
    }
}
