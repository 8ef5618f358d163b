/*
 * Code-behind for the main window of a text expansion tool. It loads settings and shortcuts from
 * DataStore into `_items`, the one in-memory list bound to the grid, and writes the whole list
 * back through Save after every change. Once the window handle exists, a TextExpander reads the
 * active shortcuts and an enabled check through delegates, and it reports each expansion to
 * OnExpanded, which updates the usage figures. ILicenseService decides whether expansion may run,
 * and a one-minute timer revalidates the license and runs automatic backups. Closing the window
 * only hides it to the tray; the app exits only after AllowExit or ExitApplication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Data;
using ExpansorDeTexto.Models;
using ExpansorDeTexto.Services;
namespace ExpansorDeTexto;

public partial class MainWindow
{
    private readonly DataStore _store = new(null);
    /// <summary>
    /// Kept newest first by CreationOrder and bound to ItemsGrid. Handlers change it in place so
    /// the binding and the filtered default view stay attached.
    /// </summary>
    private readonly ObservableCollection<ShortcutItem> _items;
    private AppSettings _settings;
    private readonly BackupService _backups;
    /// <summary>
    /// Category names the user has created or saved in settings, trimmed and sorted. A name can be
    /// listed here even when no shortcut uses it.
    /// </summary>
    private readonly List<string> _categories;
    /// <summary>
    /// Stays null until SourceInitialized creates it, and also stays null if that creation threw.
    /// All later calls use `?.`, so they do nothing in that case.
    /// </summary>
    private TextExpander? _expander;
    /// <summary>
    /// Set while code assigns check boxes itself, so their change handlers don't treat the
    /// assignment as a user edit and save it.
    /// </summary>
    private bool _loadingSettings;
    /// <summary>
    /// True while a license validation is running. The timer and the manual check button share it
    /// so that only one of them calls ValidateOnlineAsync at a time.
    /// </summary>
    private bool _checkingTrial;
    /// <summary>
    /// Environment.TickCount64 value, in milliseconds, of the last timer-driven validation. It
    /// starts at 0, so the first tick validates an activated license unless the machine has been up
    /// less than ten minutes.
    /// </summary>
    private long _lastPaidCheck;
    private readonly ILicenseService _licenseService;
    private readonly DispatcherTimer _licenseDisplayTimer;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private System.Drawing.Icon? _brandIcon;
    /// <summary>
    /// Only when this is true does the Closing handler let the window actually close instead of
    /// hiding it to the tray.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// AddDiagnostic can be called by the expander from outside the UI thread; this lock serializes
    /// rotating and appending the log file.
    /// </summary>
    private readonly object _diagnosticLock = new();
    /// <summary>
    /// Set by CheckForUpdateAsync; null means no update is offered and the update button is hidden.
    /// </summary>
    private UpdateService.Release? _availableUpdate;
    private bool _updating;

    public MainWindow(ILicenseService licenseService)
    {
        _licenseService = licenseService;
        InitializeComponent();
        InitializeTrayIcon();
        // Settings are loaded before the backup service is created. Enabled is then forced on and
        // saved, so each start begins with expansion switched on.
        _settings = _store.LoadSettings();
        _backups = new BackupService(_store, null);
        _backups.Automatic();
        _settings.Enabled = true;
        _store.SaveSettings(_settings);
        _items = new ObservableCollection<ShortcutItem>(_store.LoadShortcuts());
        // Shortcuts without a CreationOrder get negative values counting up from minus the item
        // count. For example, three such items get -3, -2 and -1. After the descending sort, -1
        // comes first, so among them the last one loaded ends up on top.
        var fallbackOrder = -_items.Count;
        foreach (var item in _items)
            if (item.CreationOrder == null)
                item.CreationOrder = fallbackOrder++;
        var orderedShortcuts = _items.OrderByDescending(x => x.CreationOrder).ToList();
        _items.Clear();
        foreach (var item in orderedShortcuts)
            _items.Add(item);
        // Saves the list so the CreationOrder values assigned above are written out and stay
        // stable on later starts.
        Save();
        _categories = NormalizeCategories(_settings.Categories);
        ItemsGrid.ItemsSource = _items;
        SettingsEnabledCheck.IsChecked = _settings.Enabled;
        UpdateEnabledToggleVisual();
        StartWindowsCheck.IsChecked = StartupManager.IsEnabled();
        _settings.StartWithWindows = StartWindowsCheck.IsChecked == true;
        // Typing speed is clamped to at least 1 here as well, because RefreshMetrics divides by
        // it.
        WpmBox.Text = Math.Max(1, _settings.TypingWordsPerMinute).ToString();
        // The hourly cost is shown with two decimals in pt-BR format, the same culture
        // SaveSettings_Click uses to parse it back, for example "45,50".
        HourlyCostBox.Text = _settings.HourlyLaborCost.ToString("F2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        PopulateTriggerKeys();
        LoadTriggerControls();
        RefreshCategories();
        RefreshMetrics();
        UpdateSummary();
        RefreshLicenseInfo();
        RefreshTriggerSummary();
        Loaded += (_, _) =>
        {
            ShowExpiryReminder();
        };

        // Fires once a minute on the UI thread. Each tick runs the automatic backup, revalidates
        // the license if needed, and refreshes the license, summary and reminder displays.
        _licenseDisplayTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _licenseDisplayTimer.Tick += async (_, _) =>
        {
            _backups.Automatic();
            RefreshBackupStatus();
            // Validation runs on every tick while the license isn't activated, and at most once
            // every 600,000 ms (ten minutes) once it is. The flag check skips the tick if a manual
            // check is already running.
            if (!_checkingTrial && (!_licenseService.IsActivated || Environment.TickCount64 - _lastPaidCheck >= 600_000))
            {
                _checkingTrial = true;
                _lastPaidCheck = Environment.TickCount64;
                try { await _licenseService.ValidateOnlineAsync(); }
                finally { _checkingTrial = false; }
            }
            RefreshLicenseInfo();
            UpdateSummary();
            if (StatsView.Visibility == Visibility.Visible) RefreshStatistics();
            ShowExpiryReminder();
        };
        _licenseDisplayTimer.Start();

        // The expander needs the native window handle, which exists only from SourceInitialized
        // on. The two lambdas are evaluated on every use, so edits to `_items`, `_settings` or the
        // license take effect without recreating the expander.
        SourceInitialized += (_, _) =>
        {
            var helper = new WindowInteropHelper(this);
            try { _expander = new TextExpander(helper.Handle,
                () => _items.Where(x => x.IsActive).ToList(),
                () => _settings.Enabled && (_licenseService.IsActivated || _licenseService.IsTrialActive),
                OnExpanded, AddDiagnostic, _settings.TriggerModifiers, _settings.TriggerKey); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Abrevio", MessageBoxButton.OK, MessageBoxImage.Error); }
        };
        // The close button and Alt+F4 hide the window to the tray. Only ExitApplication, or the
        // restore failure path that sets `_exitRequested`, let Closing go through.
        Closing += (_, e) =>
        {
            if (_exitRequested) return;
            e.Cancel = true;
            HideToTray();
        };
        // Stops the timer and disposes the expander, tray icon, its menu and the icon. The menu is
        // read before the tray icon is disposed, and the icon is hidden first so it leaves the
        // notification area.
        Closed += (_, _) => { _licenseDisplayTimer.Stop(); _expander?.Dispose(); if (_trayIcon != null) { var menu = _trayIcon.ContextMenuStrip; _trayIcon.Visible = false; _trayIcon.Dispose(); menu?.Dispose(); } _brandIcon?.Dispose(); };
    }

    private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    /// <summary>
    /// Lets the next Close or Shutdown pass the Closing handler instead of hiding to the tray.
    /// </summary>
    internal void AllowExit() => _exitRequested = true;

    private void ExitApplication()
    {
        AllowExit();
        Application.Current.Shutdown();
    }

    private void InitializeTrayIcon()
    {
        // Loads the application icon from the assembly resources at 32×32. The app fails to start
        // with InvalidOperationException if the resource is missing.
        var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/abrevio.ico"))
            ?? throw new InvalidOperationException("Ícone do Abrevio não encontrado.");
        using (resource.Stream)
        using (var originalIcon = new System.Drawing.Icon(resource.Stream, 32, 32))
            _brandIcon = (System.Drawing.Icon)originalIcon.Clone();

        var menu = new System.Windows.Forms.ContextMenuStrip();
        // Menu and double-click handlers go through Dispatcher.Invoke so that window methods run
        // on the window's dispatcher.
        menu.Items.Add("Abrir Abrevio", null, (_, _) => Dispatcher.Invoke(RestoreFromTray));
        menu.Items.Add("Sair", null, (_, _) => Dispatcher.Invoke(ExitApplication));
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = _brandIcon,
            Text = "Abrevio",
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(RestoreFromTray);
    }

    private void HideToTray()
    {
        // Keeps the tray icon visible while the window is hidden, so the user can still reach the
        // app.
        if (_trayIcon != null) _trayIcon.Visible = true;
        ShowInTaskbar = false;
        Hide();
    }

    /// <summary>
    /// Undoes HideToTray and also restores a minimized window before bringing it to the front.
    /// </summary>
    internal void RestoreFromTray()
    {
        ShowInTaskbar = true;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void Maximize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Custom title bar: a drag on empty space moves the window and a double click toggles
    /// maximize. Presses on buttons inside the bar are left to those buttons.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (FindVisualParent<Button>(e.OriginalSource as DependencyObject) != null) return;
        if (e.ClickCount == 2) Maximize_Click(sender, e);
        else try { DragMove(); } catch (InvalidOperationException) { }
    }

    private static T? FindVisualParent<T>(DependencyObject? element) where T : DependencyObject
    {
        // Walks up the visual tree; a non-Visual source such as a Run ends the walk.
        while (element is Visual)
        {
            if (element is T match) return match;
            element = VisualTreeHelper.GetParent(element);
        }
        return null;
    }

    private void NavShortcuts_Click(object sender, RoutedEventArgs e) => ShowView("Atalhos", "Gerencie suas frases rápidas e atalhos.", ShortcutsView);

    private void NavCategories_Click(object sender, RoutedEventArgs e)
    {
        // The categories dialog gets a function rather than a list, so it can reload names and
        // per-category shortcut counts after each change it makes through ChangeCategory.
        new CategoriesWindow(this, () => GetCategories().Select(c => new CategoriesWindow.CategoryRow(c, _items.Count(x => CategoryManager.Same(x.Category, c)))).ToList(), ChangeCategory).ShowDialog();
    }

    /// <summary>
    /// Applies a category change from the categories dialog and rolls everything back if saving
    /// fails. The list passed to CategoryManager.Change is afterwards stored as the category set in
    /// settings and in `_categories`.
    /// </summary>
    private void ChangeCategory(string? oldName, string? newName)
    {
        var originalCategories = GetCategories();
        // Snapshots are taken by index. The rollback loop restores each shortcut's category by
        // position, which relies on `_items` keeping the same order and count during Change.
        var originalShortcutCategories = _items.Select(x => x.Category).ToList();
        var originalDefaults = _settings.Categories.ToList();
        var selected = CategoryFilter.SelectedItem as string;
        try
        {
            CategoryManager.Change(originalCategories, _items, oldName, newName);
            _settings.Categories = originalCategories.ToList();
            Save();
            _store.SaveSettings(_settings);
        }
        catch
        {
            for (var i = 0; i < _items.Count; i++) _items[i].Category = originalShortcutCategories[i];
            _settings.Categories = originalDefaults;
            try
            {
                Save();
                _store.SaveSettings(_settings);
            }
            catch
            {
                // The original failure is more useful than masking it with a recovery failure.
            }
            // Rethrows to the dialog after the rollback, so the caller still sees the failure.
            throw;
        }
        _categories.Clear();
        _categories.AddRange(originalCategories);
        ItemsGrid.Items.Refresh();
        // Keeps the category filter on the renamed category. For example, with the filter on
        // "Vendas", renaming "Vendas" to "Comercial" selects "Comercial"; otherwise the previous
        // selection is kept.
        RefreshCategories(oldName is not null && selected is not null && CategoryManager.Same(oldName, selected) ? newName : selected);
    }

    private void NavStats_Click(object sender, RoutedEventArgs e) { RefreshStatistics(); ShowView("Estatísticas", "Veja o impacto real do Abrevio no seu tempo.", StatsView); }
    private void NavSettings_Click(object sender, RoutedEventArgs e) { LoadSettingsControls(); ShowView("Configurações", "Personalize o comportamento do Abrevio.", SettingsView); }
    private void NavAbout_Click(object sender, RoutedEventArgs e) => ShowOther("Sobre", "Abrevio 1.0", "Digite menos. Faça mais.\n\nVersão 1.0\nExpansão rápida de frases e atalhos para Windows.");
    private void Settings_Click(object sender, RoutedEventArgs e) => NavSettings_Click(sender, e);
    private void ShowView(string title, string subtitle, UIElement view)
    {
        PageTitle.Text = title; PageSubtitle.Text = subtitle;
        ShortcutsView.Visibility = Visibility.Collapsed; StatsView.Visibility = Visibility.Collapsed; SettingsView.Visibility = Visibility.Collapsed; OtherView.Visibility = Visibility.Collapsed;
        view.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Shows the generic page with fixed text and removes any controls left in OtherControls from
    /// an earlier use.
    /// </summary>
    private void ShowOther(string title, string subtitle, string body) { PageTitle.Text = title; PageSubtitle.Text = subtitle; ShortcutsView.Visibility = Visibility.Collapsed; StatsView.Visibility = Visibility.Collapsed; SettingsView.Visibility = Visibility.Collapsed; OtherView.Visibility = Visibility.Visible; OtherTitle.Text = title; OtherDescription.Text = subtitle; OtherBody.Text = body; OtherControls.Children.Clear(); }
    private void NewShortcut_Click(object sender, RoutedEventArgs e)
    {
        // Makes sure the default category exists in the remembered list before the editor offers
        // its category choices.
        RememberCategory("Geral");
        // The editor gets a duplicate test that compares the trimmed shortcut text of existing
        // items, ignoring case.
        var window = new ShortcutEditorWindow(this, null, GetCategories(), word => _items.Any(x => x.Shortcut.Trim().Equals(word, StringComparison.OrdinalIgnoreCase)));
        window.CategoryAdded += RememberCategory;
        if (window.ShowDialog() == true && window.ResultItem != null)
        {
            // New shortcuts get the current highest CreationOrder plus one, with missing orders
            // counted as 0. For example, orders 5, null and 3 give 6, and an empty list gives 1.
            // This keeps the newest shortcut at the top after a restart.
            window.ResultItem.CreationOrder = _items.Select(x => x.CreationOrder ?? 0).DefaultIfEmpty().Max() + 1;
            _items.Insert(0, window.ResultItem);
            ItemsGrid.SelectedItem = window.ResultItem;
            Save();
            // Clears search, sorting and the category filter so the new item is guaranteed to be
            // visible when it is scrolled into view.
            SearchBox.Clear(); ItemsGrid.Items.SortDescriptions.Clear();
            RefreshCategories("Todas as categorias");
            ItemsGrid.ScrollIntoView(window.ResultItem);
            RefreshMetrics();
            UpdateSummary();
        }
    }
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsGrid.SelectedItem is not ShortcutItem item)
        {
            MessageBox.Show("Selecione um atalho primeiro.", "Editar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Same duplicate test as for a new shortcut, except the edited item itself is excluded so
        // keeping its own shortcut text is allowed.
        var window = new ShortcutEditorWindow(this, item, GetCategories(), word => _items.Any(x => !ReferenceEquals(x, item) && x.Shortcut.Trim().Equals(word, StringComparison.OrdinalIgnoreCase)));
        window.CategoryAdded += RememberCategory;
        if (window.ShowDialog() == true && window.ResultItem != null)
        {
            // Copies the edited fields into the existing object instead of replacing it. Usage
            // counts, CreationOrder and the item's position in the list stay as they were.
            var updated = window.ResultItem;
            item.Shortcut = updated.Shortcut;
            item.Phrase = updated.Phrase;
            item.Category = updated.Category;
            item.IsActive = updated.IsActive;
            ItemsGrid.Items.Refresh(); Save(); RefreshCategories(item.Category); RefreshMetrics(); UpdateSummary();
        }
    }
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsGrid.SelectedItem is not ShortcutItem item)
        {
            MessageBox.Show("Selecione um atalho primeiro.", "Excluir", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show($"Excluir o atalho {item.Shortcut}?", "Confirmar exclusão", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _items.Remove(item);
            Save(); RefreshCategories(); RefreshMetrics(); UpdateSummary();
        }
    }
    /// <summary>
    /// Merges remembered categories with those used by shortcuts, trimmed and without
    /// case-insensitive duplicates. The remembered list comes first, so its spelling wins when the
    /// two differ only in case.
    /// </summary>
    private List<string> GetCategories() => NormalizeCategories(_categories.Concat(_items.Select(x => x.Category)
        .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Drops blank names, trims, removes duplicates ignoring case (keeping the first one), and
    /// sorts case-insensitively. Null input gives an empty list.
    /// </summary>
    private static List<string> NormalizeCategories(IEnumerable<string>? categories) =>
        (categories ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

    private void RememberCategory(string category)
    {
        // Blank names and names already remembered, compared ignoring case, are ignored, so
        // settings are only saved when a new name is added.
        if (string.IsNullOrWhiteSpace(category) || _categories.Any(x => x.Equals(category, StringComparison.OrdinalIgnoreCase))) return;
        _categories.Add(category.Trim());
        _categories.Sort(StringComparer.OrdinalIgnoreCase);
        _settings.Categories = _categories.ToList();
        _store.SaveSettings(_settings);
        // Rebuilds the filter list but keeps the current filter selection.
        RefreshCategories(CategoryFilter.SelectedItem as string);
    }

    private void ItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

    private void ShortcutActive_Click(object sender, RoutedEventArgs e)
    {
        // Handles the active check box inside a grid row; the row's DataContext is the shortcut it
        // belongs to.
        if (sender is not CheckBox box || box.DataContext is not ShortcutItem item) return;
        item.IsActive = box.IsChecked == true;
        Save();
        ItemsGrid.Items.Refresh();
    }

    /// <summary>
    /// Rebuilds the category filter with the "Todas as categorias" entry first, then selects
    /// `preferred` if present (ignoring case), otherwise the first entry when nothing is selected,
    /// and reapplies the filter.
    /// </summary>
    private void RefreshCategories(string? preferred = null)
    {
        // Returns early if the combo box hasn't been created yet.
        if (CategoryFilter == null) return;
        var categories = GetCategories();
        var all = new List<string> { "Todas as categorias" };
        all.AddRange(categories);
        CategoryFilter.ItemsSource = all;
        if (preferred != null && all.Any(x => x.Equals(preferred, StringComparison.OrdinalIgnoreCase)))
            CategoryFilter.SelectedItem = all.First(x => x.Equals(preferred, StringComparison.OrdinalIgnoreCase));
        else if (CategoryFilter.SelectedIndex < 0)
            CategoryFilter.SelectedIndex = 0;
        ApplyFilter();
    }
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();
    /// <summary>
    /// Selection events can fire while the XAML is still loading, before the other controls exist;
    /// IsInitialized skips those.
    /// </summary>
    private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsInitialized) ApplyFilter(); }
    private void ApplyFilter()
    {
        // Filters the default collection view of `_items`, which is the view ItemsGrid shows, so
        // filtering never removes items from the list itself.
        var view = CollectionViewSource.GetDefaultView(_items);
        if (view == null) return;
        var q = SearchBox?.Text?.Trim() ?? "";
        var cat = CategoryFilter?.SelectedItem as string ?? "Todas as categorias";
        // The search text and category are read once into the closure; assigning Filter again is
        // what refreshes the view. An item is shown when the search text appears in its shortcut
        // or phrase, ignoring case, and its category matches or "Todas as categorias" is selected.
        view.Filter = o => o is ShortcutItem x && (string.IsNullOrEmpty(q) || x.Shortcut.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Phrase.Contains(q, StringComparison.OrdinalIgnoreCase)) && (cat == "Todas as categorias" || x.Category.Equals(cat, StringComparison.OrdinalIgnoreCase));
    }
    private void EnabledToggle_Click(object sender, RoutedEventArgs e)
    {
        // Without an activated license or an active trial, the switch can't turn expansion on, so
        // the click only explains why.
        if (!_licenseService.IsActivated && !_licenseService.IsTrialActive)
        {
            MessageBox.Show("A expansão está pausada. Ative ou renove sua licença em Configurações. Seus atalhos continuam disponíveis para consulta, cópia e exportação.",
                "Licença", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _settings.Enabled = !_settings.Enabled;
        SettingsEnabledCheck.IsChecked = _settings.Enabled;
        UpdateEnabledToggleVisual();
        _store.SaveSettings(_settings);
    }

    private void UpdateEnabledToggleVisual()
    {
        if (EnabledToggleTrack == null || EnabledToggleText == null || EnabledToggleKnob == null || EnabledStatusLabel == null) return;
        // The toggle shows the effective state, meaning the setting and a valid license or trial,
        // so it reads OFF while the license blocks expansion even if the setting is on.
        var enabled = _settings.Enabled && (_licenseService.IsActivated || _licenseService.IsTrialActive);
        var color = enabled ? "#079FE3" : "#D9534F";
        var brush = (Brush)new BrushConverter().ConvertFromString(color)!;
        EnabledToggleButton.Background = Brushes.Transparent;
        EnabledToggleTrack.Background = brush;
        EnabledToggleText.Text = enabled ? "ON" : "OFF";
        // The text margin moves to the side opposite the knob, which sits on the right when on and
        // on the left when off.
        EnabledToggleText.Margin = enabled ? new Thickness(6, 0, 22, 0) : new Thickness(24, 0, 4, 0);
        EnabledToggleKnob.HorizontalAlignment = enabled ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        EnabledStatusLabel.Text = enabled ? "Abrevio Ativo" : "Abrevio Desativado";
        EnabledStatusLabel.Foreground = brush;
        EnabledToggleButton.ToolTip = enabled ? "Abrevio está ativo. Clique para desativar os recursos." : "Abrevio está desativado. Clique para ativar os recursos.";
    }

    private void RefreshTriggerSummary()
    {
        if (TriggerSummaryText == null) return;
        TriggerSummaryText.Text = TextExpander.GetHotkeyDisplay(_settings.TriggerModifiers, _settings.TriggerKey);
    }

    /// <summary>
    /// Fills the license panel from one of three states: activated license, active trial, or
    /// neither. The enable toggle is redrawn first, because a license change also changes its
    /// effective state.
    /// </summary>
    private void RefreshLicenseInfo()
    {
        if (LicenseStatusText == null) return;
        UpdateEnabledToggleVisual();
        if (_licenseService.IsActivated && _licenseService.CurrentLicense != null)
        {
            LicenseStatusText.Text = "Licença Ativada";
            LicenseStatusText.Foreground = Brushes.SeaGreen;
            LicenseCustomerText.Text = string.IsNullOrWhiteSpace(_licenseService.CurrentLicense.CustomerName) ? "" : $"Cliente: {_licenseService.CurrentLicense.CustomerName}";
            var licenseExpiry = _licenseService.CurrentLicense.ExpiresAtUtc;
            // A license without an expiry date is shown as a lifetime license.
            LicensePlanText.Text = licenseExpiry.HasValue ? "Licença anual • 12 meses a partir da compra" : "Licença vitalícia (existente)";
            LicenseExpiryText.Text = licenseExpiry.HasValue ? $"Válida até {licenseExpiry.Value.ToLocalTime():dd/MM/yyyy HH:mm}. Renovação opcional nos últimos 30 dias." : "";
            LicenseExpiryText.TextWrapping = TextWrapping.Wrap;
            // When 30 days or fewer remain on an annual license, the summary offers renewal with
            // the days rounded up and at least 1. For example, 2.3 days gives 3 and 0.2 days gives
            // 1.
            if (LicenseSummaryText != null) LicenseSummaryText.Text = licenseExpiry.HasValue && _licenseService.LicenseRemaining.TotalDays <= 30
                ? $"Renovação disponível • vence em {Math.Max(1, Math.Ceiling(_licenseService.LicenseRemaining.TotalDays)):0} dia(s)"
                : licenseExpiry.HasValue ? $"Licença anual • até {licenseExpiry.Value.ToLocalTime():dd/MM/yyyy}" : "Licença Ativada";
        }
        else if (_licenseService.IsTrialActive && _licenseService.CurrentTrial != null)
        {
            var remaining = _licenseService.TrialRemaining;
            LicenseStatusText.Text = "Teste grátis ativo";
            LicenseStatusText.Foreground = Brushes.SeaGreen;
            LicenseCustomerText.Text = "";
            LicensePlanText.Text = "Teste gratuito • 7 dias";
            LicenseExpiryText.Text = $"Sua Licença Expira em: {FormatLicenseRemaining(remaining)}";
            if (LicenseSummaryText != null) LicenseSummaryText.Text = $"Sua Licença Expira em: {FormatLicenseRemaining(remaining)}";
        }
        else
        {
            // Anything that is neither activated nor trial counts as expired only when the stored
            // license has an expiry date that has already passed; otherwise it reads as not
            // validated.
            var expired = _licenseService.CurrentLicense?.ExpiresAtUtc != null && _licenseService.LicenseRemaining <= TimeSpan.Zero;
            LicenseStatusText.Text = expired ? "Licença vencida — expansão pausada" : "Expansão pausada — licença não validada";
            LicenseStatusText.Foreground = Brushes.IndianRed;
            LicenseCustomerText.Text = _licenseService.CurrentLicense?.CustomerName ?? "";
            LicensePlanText.Text = "Seus atalhos estão preservados: consulte, copie e exporte normalmente.";
            LicensePlanText.TextWrapping = TextWrapping.Wrap;
            LicenseExpiryText.Text = _licenseService.CurrentLicense?.ExpiresAtUtc is { } exp ? $"Vencimento: {exp.ToLocalTime():dd/MM/yyyy HH:mm}. A renovação mantém sua chave e seus dados." : "Ative uma licença para habilitar a expansão.";
            LicenseExpiryText.TextWrapping = TextWrapping.Wrap;
            if (LicenseSummaryText != null) LicenseSummaryText.Text = expired ? "Licença vencida • atalhos preservados • renove em Configurações" : "Expansão pausada • consulta, cópia e exportação disponíveis";
        }
    }

    /// <summary>
    /// The license service decides whether a reminder is due; TakeExpiryReminder is called on load
    /// and on every timer tick.
    /// </summary>
    private void ShowExpiryReminder()
    {
        if (!_licenseService.TakeExpiryReminder()) return;
        // Remaining days are rounded up and clamped to 0. Zero selects the expired message; any
        // other value selects the renewal reminder with that day count. The balloon shows for
        // 10,000 ms.
        var days = Math.Max(0, (int)Math.Ceiling(_licenseService.LicenseRemaining.TotalDays));
        _trayIcon?.ShowBalloonTip(10000,
            days == 0 ? "Abrevio — licença vencida" : "Abrevio — lembrete de renovação",
            days == 0
                ? "A expansão foi pausada. Seus atalhos continuam disponíveis para consulta, cópia e exportação."
                : $"Sua licença vence em {days} dia(s). Veja as opções em Configurações. A renovação mantém a mesma chave.",
            System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Uses the same in-progress flag as the timer, so a click is ignored while any validation is
    /// running, and the timer skips its turn while this one runs.
    /// </summary>
    private async void CheckLicense_Click(object sender, RoutedEventArgs e)
    {
        if (_checkingTrial) return;
        _checkingTrial = true;
        try
        {
            var result = await _licenseService.ValidateOnlineAsync();
            RefreshLicenseInfo();
            MessageBox.Show(result.Message, "Verificar licença", MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally { _checkingTrial = false; }
    }

    private void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        new LicenseActivationWindow(_licenseService) { Owner = this }.ShowDialog();
        RefreshLicenseInfo();
    }

    private void RenewalInfo_Click(object sender, RoutedEventArgs e)
        => MessageBox.Show(
            "Renovação opcional por 12 meses, na mesma chave, disponível nos últimos 30 dias ou após o vencimento.\n\nAntes de vencer, o período é somado ao vencimento atual. Após vencer, conta do novo pagamento.\n\nO preço reduzido de renovação será definido após as vendas piloto. O pagamento da renovação ainda não está disponível.\n\nSuporte: suporte@atendimento.example",
            "Renovação anual", MessageBoxButton.OK, MessageBoxImage.Information);

    private void CopyPhrase_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsGrid.SelectedItem is not ShortcutItem item) return;
        try { Clipboard.SetText(item.Phrase ?? ""); } catch { MessageBox.Show("Não foi possível copiar agora. Tente novamente.", "Copiar frase"); }
    }

    /// <summary>
    /// Reports the largest whole unit, rounded down. For example, 1.9 days gives "1 dias", 5 h 30
    /// min gives "5 horas", and 20 seconds gives "1 minutos", because minutes never go below 1.
    /// Zero or less gives "expirado".
    /// </summary>
    private static string FormatLicenseRemaining(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero)
            return "expirado";
        if (remaining.TotalDays >= 1)
            return $"{Math.Floor(remaining.TotalDays):0} dias";
        if (remaining.TotalHours >= 1)
            return $"{Math.Floor(remaining.TotalHours):0} horas";
        return $"{Math.Max(1, Math.Floor(remaining.TotalMinutes)):0} minutos";
    }

    private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
    {
        var answer = MessageBox.Show(
            "Deseja desativar a licença deste computador?\n\nO Abrevio será fechado e será necessário ativar novamente para utilizá-lo.",
            "Desativar licença", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;
        // The app exits only after the server accepts the deactivation. Any exception keeps the
        // app open with the license untouched.
        try
        {
            await _licenseService.DeactivateOnlineAsync();
            ExitApplication();
        }
        catch
        {
            MessageBox.Show("Não foi possível liberar a licença no servidor. Verifique a internet e tente novamente. Sua licença foi preservada.",
                "Desativar licença", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SettingsEnabledChanged(object sender, RoutedEventArgs e)
    {
        // Skips changes made by LoadSettingsControls; only user clicks are saved.
        if (_loadingSettings) return;
        _settings.Enabled = SettingsEnabledCheck.IsChecked == true;
        UpdateEnabledToggleVisual();
        _store.SaveSettings(_settings);
    }

    private void StartWindowsChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        // Applies the startup choice straight away, separately from the Save button.
        var requested = StartWindowsCheck.IsChecked == true;
        try
        {
            StartupManager.SetEnabled(requested);
            _settings.StartWithWindows = requested;
            _store.SaveSettings(_settings);
        }
        catch (Exception ex)
        {
            // Puts the check box back to its previous state under the loading guard, so the revert
            // doesn't call this handler and try again.
            _loadingSettings = true;
            StartWindowsCheck.IsChecked = !requested;
            _loadingSettings = false;
            MessageBox.Show("Não foi possível alterar a inicialização com o Windows.\n\n" + ex.Message, "Configurações", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void LoadSettingsControls()
    {
        RefreshBackupStatus();
        HourlyCostBox.Text = _settings.HourlyLaborCost.ToString("F2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        // The guard covers only the check box assignments, whose change handlers would otherwise
        // save; the text boxes have no such handlers here.
        _loadingSettings = true;
        SettingsEnabledCheck.IsChecked = _settings.Enabled;
        UpdateEnabledToggleVisual();
        // Reads the real startup state from StartupManager rather than the stored setting, so the
        // box matches what the system has.
        StartWindowsCheck.IsChecked = StartupManager.IsEnabled();
        WpmBox.Text = Math.Max(1, _settings.TypingWordsPerMinute).ToString();
        LoadTriggerControls();
        _loadingSettings = false;
    }

    /// <summary>
    /// Modifier bit values as used by the Win32 RegisterHotKey API; they are combined with `|` into
    /// TriggerModifiers.
    /// </summary>
    private const uint ModAlt = 1, ModControl = 2, ModShift = 4, ModWin = 8;

    private sealed record KeyOption(string Name, uint Value);

    /// <summary>
    /// Fills the trigger key list with Windows virtual-key codes. F1 through F12 are 0x70 through
    /// 0x7B, so F1 is 0x6F + 1, and letters and digits use the code of their uppercase character,
    /// for example 'A' = 0x41.
    /// </summary>
    private void PopulateTriggerKeys()
    {
        var keys = new List<KeyOption>
        {
            new("Espaço", 0x20), new("Enter", 0x0D), new("Tab", 0x09), new("Esc", 0x1B), new("Backspace", 0x08),
            new("Insert", 0x2D), new("Delete", 0x2E), new("Home", 0x24), new("End", 0x23), new("Page Up", 0x21), new("Page Down", 0x22),
            new("Print Screen", 0x2C), new("Pause", 0x13), new("Scroll Lock", 0x91)
        };
        for (var f = 1; f <= 12; f++) keys.Add(new($"F{f}", (uint)(0x6F + f)));
        for (var c = 'A'; c <= 'Z'; c++) keys.Add(new(c.ToString(), c));
        for (var d = '0'; d <= '9'; d++) keys.Add(new(d.ToString(), d));
        TriggerKeyBox.ItemsSource = keys;
        TriggerKeyBox.DisplayMemberPath = "Name";
        TriggerKeyBox.SelectedValuePath = "Value";
    }

    /// <summary>
    /// Sets one check box per modifier bit. For example, TriggerModifiers 6 checks Ctrl (2) and
    /// Shift (4). A stored key that isn't in the list leaves the key box with no selection.
    /// </summary>
    private void LoadTriggerControls()
    {
        TriggerCtrlCheck.IsChecked = (_settings.TriggerModifiers & ModControl) != 0;
        TriggerShiftCheck.IsChecked = (_settings.TriggerModifiers & ModShift) != 0;
        TriggerAltCheck.IsChecked = (_settings.TriggerModifiers & ModAlt) != 0;
        TriggerWinCheck.IsChecked = (_settings.TriggerModifiers & ModWin) != 0;
        TriggerKeyBox.SelectedValue = _settings.TriggerKey;
        CurrentTriggerText.Text = "Gatilho atual: " + TextExpander.GetHotkeyDisplay(_settings.TriggerModifiers, _settings.TriggerKey);
    }

    /// <summary>
    /// Validates the hourly cost, typing speed and trigger key first; any invalid field shows a
    /// warning and nothing is changed.
    /// </summary>
    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // Parses in pt-BR with only a decimal point allowed, so the comma is the decimal
        // separator: "45,50" parses to 45.50. A sign is rejected, and the value must be between 0
        // and 1,000,000.
        if (!decimal.TryParse(HourlyCostBox.Text.Trim(), System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out var hourlyCost)
            || hourlyCost < 0 || hourlyCost > 1_000_000)
        {
            MessageBox.Show("Informe um custo por hora entre 0,00 e 1.000.000,00 (use vírgula para os centavos).", "Configurações", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!int.TryParse(WpmBox.Text.Trim(), out var wpm) || wpm is < 1 or > 300)
        {
            MessageBox.Show("Informe uma velocidade entre 1 e 300 palavras por minuto.", "Configurações", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // SelectedValue is the KeyOption Value, a uint; no selection or a key of 0 is rejected.
        if (TriggerKeyBox.SelectedValue is not uint key || key == 0)
        {
            MessageBox.Show("Escolha a tecla final do gatilho.", "Configurações", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        uint mods = 0;
        if (TriggerCtrlCheck.IsChecked == true) mods |= ModControl;
        if (TriggerShiftCheck.IsChecked == true) mods |= ModShift;
        if (TriggerAltCheck.IsChecked == true) mods |= ModAlt;
        if (TriggerWinCheck.IsChecked == true) mods |= ModWin;
        // An unmodified letter (0x41–0x5A) or digit (0x30–0x39) is refused, because the hotkey
        // would take that key away from normal typing. For example, "A" alone is refused but
        // Ctrl+A is accepted.
        if (mods == 0 && ((key is >= 0x30 and <= 0x39) || (key is >= 0x41 and <= 0x5A)))
        {
            MessageBox.Show("Evite usar letras ou números sozinhos como gatilho, pois essa tecla deixaria de funcionar normalmente ao digitar. Use uma tecla de função ou uma combinação.", "Configurações", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _settings.TypingWordsPerMinute = wpm;
        _settings.Enabled = SettingsEnabledCheck.IsChecked == true;
        UpdateEnabledToggleVisual();
        try
        {
            // The expander's hotkey is changed before the settings. If it throws, the rest of the
            // block is skipped: the stored trigger, hourly cost and startup choice keep their old
            // values and nothing is saved in this call.
            _expander?.SetHotkey(mods, key);
            _settings.TriggerModifiers = mods;
            _settings.TriggerKey = key;
            CurrentTriggerText.Text = "Gatilho atual: " + TextExpander.GetHotkeyDisplay(mods, key);
            var requestedStartWithWindows = StartWindowsCheck.IsChecked == true;
            StartupManager.SetEnabled(requestedStartWithWindows);
            _settings.StartWithWindows = requestedStartWithWindows;
            _settings.HourlyLaborCost = hourlyCost;
            _store.SaveSettings(_settings);
            RefreshMetrics();
            UpdateSummary();
            RefreshStatistics();
            RefreshLicenseInfo();
            RefreshTriggerSummary();
            MessageBox.Show("Configurações salvas.", "Configurações", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("As configurações foram atualizadas, mas houve um problema ao configurar a inicialização do Windows.\n\n" + ex.Message,
                "Configurações", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Recomputes each shortcut's estimated seconds saved per use from the characters it avoids
    /// typing and the configured speed. For example, a 45-character phrase behind a 5-character
    /// shortcut at 40 wpm saves 40 characters, which is 40×60/(40×5) = 12 seconds.
    /// </summary>
    private void RefreshMetrics()
    {
        var wpm = Math.Max(1, _settings.TypingWordsPerMinute);
        foreach (var item in _items)
        {
            // A phrase shorter than its shortcut counts as 0 saved characters, never as negative.
            var savedCharacters = Math.Max(0, item.Phrase.Length - item.Shortcut.Length);
            // Five characters are one standard typing word.
            item.EstimatedSecondsPerUse = (savedCharacters * 60d) / (wpm * 5d);
        }
        // Refreshes the grid so it shows the recomputed values.
        ItemsGrid.Items.Refresh();
    }

    private double GetSavedSeconds() => _items.Sum(x => x.TotalEstimatedSeconds);
    private double GetSavedMinutes() => GetSavedSeconds() / 60d;

    /// <summary>
    /// Picks a unit by size. For example, 42 gives "42 s", 170 gives "3 min" (rounded), 3725 gives
    /// "1 h 02 min", and 7200 gives "2 h". Values under one second keep one decimal.
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        if (seconds < 1) return $"{seconds:0.0} s";
        if (seconds < 60) return $"{seconds:0.#} s";
        if (seconds < 3600) return $"{Math.Round(seconds / 60):0} min";
        var time = TimeSpan.FromSeconds(seconds);
        return time.Minutes == 0 ? $"{(int)time.TotalHours} h" : $"{(int)time.TotalHours} h {time.Minutes:00} min";
    }

    /// <summary>
    /// Fills the header cards with all-time totals and the current month's gain. Both use
    /// UsageSummary with today's local date, and money is valued at the configured hourly cost in
    /// pt-BR currency format.
    /// </summary>
    private void UpdateSummary()
    {
        if (_items == null || _settings == null) return;
        var today = DateOnly.FromDateTime(DateTime.Now);
        var all = UsageSummary.Calculate(_items, UsagePeriod.All, today);
        TotalShortcutsText.Text = _items.Count.ToString("N0");
        TotalUsesText.Text = all.Uses.ToString("N0");
        TotalCharsText.Text = all.Characters.ToString("N0");
        SavedTimeCard.Text = FormatDuration(all.Seconds);
        MoneySavedCard.Text = all.Value(_settings.HourlyLaborCost).ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        var culture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        var monthly = UsageSummary.Calculate(_items, UsagePeriod.Month, today);
        MonthlyGainText.Text = $"Neste mês: {FormatDuration(monthly.Seconds)} recuperados • {monthly.Value(_settings.HourlyLaborCost).ToString("C2", culture)} estimados";
        ValueExplanationText.Text = "Estimativa do valor do tempo recuperado: minutos economizados ÷ 60 × custo da hora (" + _settings.HourlyLaborCost.ToString("C2", culture) + ", definido em Configurações). Não representa dinheiro recebido.";
    }

    private void PeriodFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_items != null && _settings != null) RefreshStatistics();
    }

    private void RefreshStatistics()
    {
        // Maps the period box to a range: index 0 is today, 1 is this month, and anything else,
        // including no selection, is all time.
        var period = PeriodFilter.SelectedIndex switch { 0 => UsagePeriod.Today, 1 => UsagePeriod.Month, _ => UsagePeriod.All };
        var today = DateOnly.FromDateTime(DateTime.Now);
        var totals = UsageSummary.Calculate(_items, period, today);
        StatsShortcutsText.Text = _items.Count.ToString("N0");
        StatsUsesText.Text = totals.Uses.ToString("N0");
        StatsCharsText.Text = totals.Characters.ToString("N0");
        StatsTimeText.Text = FormatDuration(totals.Seconds);
        StatsMoneyText.Text = totals.Value(_settings.HourlyLaborCost).ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

        CategorySavingsPanel.Children.Clear();
        // Groups shortcuts by category ignoring case and keeps the six categories with the most
        // seconds saved in the period; categories with none are left out.
        var categories = _items.GroupBy(x => x.Category, StringComparer.OrdinalIgnoreCase)
            .Select(g => new { Name = g.Key, Seconds = UsageSummary.Calculate(g, period, today).Seconds })
            .Where(x => x.Seconds > 0).OrderByDescending(x => x.Seconds).Take(6).ToList();
        if (categories.Count == 0) CategorySavingsPanel.Children.Add(new TextBlock { Text = "Nenhuma economia registrada neste período.", Foreground = (Brush)FindResource("Muted") });
        foreach (var c in categories)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            // The share is this category's seconds over the period total. The divisor is at least
            // 1, which avoids dividing by zero when the total is 0.
            row.Children.Add(new TextBlock { Text = $"{c.Name} — {FormatDuration(c.Seconds)} ({c.Seconds / Math.Max(1, totals.Seconds):P0})", TextWrapping = TextWrapping.Wrap });
            // Each bar's maximum is the top category's seconds, so the leading category fills its
            // bar and the others are scaled against it.
            row.Children.Add(new ProgressBar { Minimum = 0, Maximum = categories[0].Seconds, Value = c.Seconds, Height = 10, Margin = new Thickness(0, 5, 0, 0), Foreground = (Brush)FindResource("BrandGradient"), Background = (Brush)FindResource("Line") });
            CategorySavingsPanel.Children.Add(row);
        }

        StatsSummaryText.Text = $"Você já realizou {totals.Uses:N0} expansões.\n\n" +
            $"Isso representa {totals.Characters:N0} caracteres que não precisaram ser digitados manualmente.\n\n" +
            $"Tempo estimado economizado: {FormatDuration(totals.Seconds)}.\n\n" +
            $"Valor do tempo economizado: {totals.Value(_settings.HourlyLaborCost).ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}.\n\n" +
            $"Velocidade considerada: {_settings.TypingWordsPerMinute} palavras por minuto.";
        StatsBarsPanel.Children.Clear();
        // Totals are computed for each shortcut on its own, and the six with uses in the period
        // are ranked by seconds saved.
        var topShortcuts = _items.Select(x => new { x.Shortcut, Totals = UsageSummary.Calculate(new[] { x }, period, today) })
            .Select(x => new { x.Shortcut, x.Totals.Uses, x.Totals.Seconds })
            .Where(x => x.Uses > 0).OrderByDescending(x => x.Seconds).Take(6).ToList();
        var maxSeconds = topShortcuts.Count == 0 ? 1 : Math.Max(1, topShortcuts.Max(x => x.Seconds));
        if (topShortcuts.Count == 0)
        {
            StatsBarsPanel.Children.Add(new TextBlock { Text = "Ainda não há usos suficientes para exibir o gráfico.", Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(0, 8, 0, 0) });
            return;
        }
        foreach (var item in topShortcuts)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };

            var title = new Grid();
            title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var shortcutName = new TextBlock
            {
                Text = item.Shortcut,
                Foreground = (Brush)FindResource("DarkText"),
                FontWeight = FontWeights.SemiBold
            };
            var shortcutValue = new TextBlock
            {
                Text = FormatDuration(item.Seconds),
                Foreground = (Brush)FindResource("Muted")
            };
            Grid.SetColumn(shortcutValue, 1);
            title.Children.Add(shortcutName);
            title.Children.Add(shortcutValue);

            var track = new Border
            {
                Height = 9,
                Background = new SolidColorBrush(Color.FromRgb(232, 238, 242)),
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 5, 0, 0)
            };
            var fill = new Border
            {
                Height = 9,
                Background = (Brush)FindResource("Accent"),
                CornerRadius = new CornerRadius(5),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = Math.Max(8, 430 * item.Seconds / maxSeconds)
            };
            track.Child = fill;

            row.Children.Add(title);
            row.Children.Add(track);
            StatsBarsPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Writes only a fixed event code and a timestamp to the diagnostic log. The code is chosen
    /// from the expander's message text in the order listed, and the first match wins, so "ERRO" is
    /// checked last. Messages that match nothing are dropped.
    /// </summary>
    private void AddDiagnostic(string message)
    {
        // Publico e anônimo: nunca grava texto digitado, frases ou conteúdo do contexto.
        var step = message.StartsWith("Sistema iniciado.") ? "monitor_iniciado"
            : message == "LEITURA: texto no cursor" ? "leitura_cursor_ok"
            : message == "LEITURA: campo sem suporte" ? "leitura_cursor_indisponivel"
            : message == "LEITURA: consulta cancelada" ? "leitura_cursor_cancelada"
            : message.StartsWith("GATILHO DETECTADO:") ? "gatilho_recebido"
            : message == "Expansor está desativado." ? "expansor_desativado"
            : message.StartsWith("Nenhum termo") ? "termo_nao_capturado"
            : message.StartsWith("NENHUM ATALHO") ? "sem_correspondencia"
            : message.StartsWith("ATALHO ENCONTRADO:") ? "atalho_encontrado"
            : message.StartsWith("Aviso: algumas teclas") ? "teclas_ainda_pressionadas"
            : message == "SUBSTITUIÇÃO CONCLUÍDA." ? "substituicao_concluida"
            : message.StartsWith("ERRO") ? "erro_substituicao" : null;
        if (step == null) return;
        try
        {
            lock (_diagnosticLock)
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExpansorDeTexto");
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, "diagnostico-eventos.log");
                // The log is rotated once it passes 256 KB: the current file replaces any older
                // ".anterior" copy and a new file is started.
                if (File.Exists(file) && new FileInfo(file).Length > 256 * 1024)
                    File.Move(file, file + ".anterior", true);
                File.AppendAllText(file, $"{DateTimeOffset.Now:O} {step}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>
    /// Called by the expander after a replacement, possibly from another thread. Dispatcher.Invoke
    /// runs the update on the UI thread and waits for it, since `_items` and the grid belong to
    /// that thread.
    /// </summary>
    private void OnExpanded(ShortcutItem item, int savedCharacters)
    {
        Dispatcher.Invoke(() =>
        {
            item.Uses++; item.SavedCharacters += savedCharacters;
            // Records the use against today's date and the current typing speed, which the period
            // figures in UsageSummary are built from.
            UsageSummary.Record(item, DateOnly.FromDateTime(DateTime.Now), savedCharacters, _settings.TypingWordsPerMinute);
            RefreshMetrics(); Save(); UpdateSummary();
            if (StatsView.Visibility == Visibility.Visible) RefreshStatistics();
        });
    }

    /// <summary>
    /// Writes the whole collection each time; there is no partial update.
    /// </summary>
    private void Save()
    {
        _store.SaveShortcuts(_items);
    }

    private void RefreshBackupStatus()
    {
        // Shows the last backup error, or the active message, followed by the last verified backup
        // time and the backup folder. The text turns red when there is an error.
        BackupStatusText.Text = (_backups.LastError ?? "Backup automático ativo.") +
            (_backups.LastSuccessfulBackup is { } backupAt ? $"\nÚltima cópia verificada: {backupAt.LocalDateTime:g}" : "") +
            "\nPasta: " + _backups.BackupFolder;
        BackupStatusText.Foreground = _backups.LastError == null ? Brushes.SteelBlue : Brushes.Firebrick;
    }

    private void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Create returns the backup's location, which the confirmation message shows.
            var backup = _backups.Create("manual");
            RefreshBackupStatus();
            MessageBox.Show("Backup criado e verificado:\n" + backup, "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show("Não foi possível criar o backup.\n" + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void BackupFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pasta de backups do Abrevio"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // After switching folders, an automatic backup runs right away so the new folder gets
            // a copy.
            _backups.SetFolder(dialog.FolderName);
            _backups.Automatic();
            RefreshBackupStatus();
        }
        catch (Exception ex) { MessageBox.Show("Não foi possível usar essa pasta.\n" + ex.Message, "Backup", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Restores shortcuts and settings from a backup file after showing a preview and asking for
    /// confirmation. A safety backup is made first. The license is never touched.
    /// </summary>
    private void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Backup Abrevio|*.abrevio-backup", InitialDirectory = _backups.BackupFolder };
        if (dialog.ShowDialog(this) != true) return;
        var changedData = false;
        try
        {
            var preview = BackupService.Read(dialog.FileName);
            // The category count in the preview combines saved categories and those used by
            // shortcuts, without duplicates ignoring case.
            var categoryCount = preview.Data.Settings.Categories.Concat(preview.Data.Shortcuts.Select(x => x.Category))
                .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            var answer = MessageBox.Show($"Backup de {preview.File.CreatedAt.LocalDateTime:g}\n{preview.Data.Shortcuts.Count} atalhos • {categoryCount} categorias\n\nSubstituir os dados atuais? Será criada uma cópia de segurança antes. A licença, a pasta de backups e a inicialização com o Windows não serão alteradas.", "Restaurar backup", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            _backups.Create("antes-restaurar");
            // Keeps the machine's real startup setting instead of the value stored in the backup,
            // because restoring doesn't change system startup.
            preview.Data.Settings.StartWithWindows = StartupManager.IsEnabled();
            // Set just before the stored data is replaced, so any failure from here on shuts the
            // app down instead of leaving memory and files out of step.
            changedData = true;
            _store.Restore(preview.Data);
            _settings = preview.Data.Settings;
            _items.Clear(); foreach (var item in preview.Data.Shortcuts.OrderByDescending(x => x.CreationOrder)) _items.Add(item);
            _categories.Clear(); _categories.AddRange(NormalizeCategories(_settings.Categories));
            // The restored trigger may fail to register; in that case expansion is switched off
            // and the user is asked to choose another trigger.
            try { _expander?.SetHotkey(_settings.TriggerModifiers, _settings.TriggerKey); }
            catch { _settings.Enabled = false; MessageBox.Show("Dados restaurados. O gatilho está indisponível: escolha outro nas Configurações. A expansão foi pausada.", "Backup"); }
            // Reloads every view from the restored state: settings page, categories, metrics,
            // summary, statistics and trigger text.
            LoadSettingsControls(); RefreshCategories(); RefreshMetrics(); UpdateSummary(); RefreshStatistics(); RefreshTriggerSummary();
            MessageBox.Show("Backup restaurado. Sua licença foi preservada.", "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível concluir a restauração.\n" + ex.Message + (changedData ? "\nO Abrevio será encerrado para preservar os arquivos. Abra novamente para concluir a recuperação." : "\nOs dados atuais não foram substituídos."), "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            if (changedData) { _exitRequested = true; Application.Current.Shutdown(); }
        }
    }

    /// <summary>
    /// Merges shortcuts from a JSON array into the current list. The data is validated together
    /// with the current settings and a safety backup is made before anything changes.
    /// </summary>
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Arquivo JSON|*.json" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var json = File.ReadAllText(dialog.FileName);
            var data = JsonSerializer.Deserialize<List<ShortcutItem>>(json)
                ?? throw new InvalidDataException("Arquivo de importação inválido.");
            BackupService.Validate(new BackupData { Shortcuts = data, Settings = _settings });
            _backups.Create("antes-importar");
            var merged = _items.ToList();
            // Imported shortcuts whose text already exists, compared ignoring case, are skipped.
            // Each new one gets the highest order plus one and goes to the top. For example, with
            // a highest order of 10, importing X then Y gives X 11 and Y 12, and Y ends up first.
            foreach (var item in data)
                if (!merged.Any(x => x.Shortcut.Equals(item.Shortcut, StringComparison.OrdinalIgnoreCase)))
                { item.CreationOrder = merged.Select(x => x.CreationOrder ?? 0).DefaultIfEmpty().Max() + 1; merged.Insert(0, item); }
            // The merged list is saved before the bound collection is replaced, so a save failure
            // leaves the list on screen as it was.
            _store.SaveShortcuts(merged);
            _items.Clear(); foreach (var item in merged) _items.Add(item);
            RefreshCategories(); RefreshMetrics(); UpdateSummary();
            MessageBox.Show("Atalhos importados com sucesso.", "Importar", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível importar o arquivo.\n" + ex.Message, "Importar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Arquivo JSON|*.json", FileName = "atalhos.json" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Exports every shortcut in `_items`, whatever the current filter shows.
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true }));
            MessageBox.Show("Atalhos exportados com sucesso.", "Exportar", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível exportar o arquivo.\n" + ex.Message, "Exportar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void PrintShortcuts_Click(object sender, RoutedEventArgs e)
    {
        // ItemsGrid.Items is the filtered and sorted view, so only the shortcuts currently visible
        // are printed, in their on-screen order.
        var rows = ItemsGrid.Items.OfType<ShortcutItem>()
            .Select(x => new ShortcutPrintWindow.PrintRow(x.Shortcut, x.Phrase, x.Category)).ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show(this, "Não há atalhos na seleção atual para imprimir.", "Abrevio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new ShortcutPrintWindow(this, rows, CategoryFilter.SelectedItem as string ?? "Todas as categorias").ShowDialog();
    }

    private void ReportProblem_Click(object sender, RoutedEventArgs e)
        => new ProblemReportWindow(this, _licenseService).ShowDialog();

    /// <summary>
    /// Shows the update button only when UpdateService reports a newer release, and puts its
    /// version in the tooltip.
    /// </summary>
    internal async Task CheckForUpdateAsync()
    {
        _availableUpdate = await UpdateService.CheckAsync();
        UpdateButton.Visibility = _availableUpdate == null ? Visibility.Collapsed : Visibility.Visible;
        UpdateButton.ToolTip = _availableUpdate == null ? null :
            $"Versão {_availableUpdate.Version}. Clique para baixar, instalar e reabrir o Abrevio.";
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (_updating || _availableUpdate == null) return;
        // Does nothing while a dialog owned by this window is open.
        if (OwnedWindows.Count > 0) return;
        // The window is disabled during the install, and progress text is shown on the update
        // button.
        _updating = true; IsEnabled = false;
        try
        {
            var progress = new Progress<string>(text => UpdateButton.Content = text);
            var started = await UpdateService.InstallAsync(_availableUpdate, progress);
            // The app exits only once the installer has started; otherwise the current version
            // keeps running and a warning is shown.
            if (started) ExitApplication();
            else MessageBox.Show(this, "Não foi possível concluir a atualização. A versão atual foi mantida. Tente novamente mais tarde.", "Atualização", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _updating = false; IsEnabled = true; UpdateButton.Content = "Atualizar"; }
    }
}
