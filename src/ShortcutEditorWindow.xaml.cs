/*
 * Code-behind for a dialog that creates a new shortcut item or edits an existing one. The caller
 * supplies the category names and a duplicate-name predicate. The window keeps a deduplicated,
 * sorted copy of the categories, and a sentinel entry opens an inline panel for adding a category,
 * raising CategoryAdded for each new name. Save validates the input, puts a new ShortcutItem in
 * ResultItem carrying over usage counters from the edited item, and sets DialogResult to true;
 * Cancel and Close set it to false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ExpansorDeTexto.Models;

namespace ExpansorDeTexto;

public partial class ShortcutEditorWindow
{
    /// <summary>
    /// Sentinel appended after the real categories: choosing it opens the add panel instead of
    /// picking a category, and Save refuses it.
    /// </summary>
    private const string AddCategoryOption = "＋ Adicionar categoria...";
    private readonly ShortcutItem? _original;
    private readonly List<string> _categories;
    private readonly Func<string, bool> _isDuplicate;

    public ShortcutItem? ResultItem { get; private set; }
    public event Action<string>? CategoryAdded;

    public ShortcutEditorWindow(Window owner, ShortcutItem? item, List<string> categories, Func<string, bool> isDuplicate)
    {
        // Assigned before InitializeComponent so the predicate is already set if ShortcutBox
        // raises TextChanged while the XAML loads; CheckDuplicate likewise tolerates a
        // DuplicateWarning that does not exist yet.
        _isDuplicate = isDuplicate;
        InitializeComponent();
        Owner = owner;
        _original = item;
        TitleText.Text = item == null ? "Novo atalho" : "Editar atalho";
        // Drops blank names and merges case-insensitive repeats, keeping the first, e.g. ["geral",
        // "Geral", " ", "Vendas"] becomes ["geral", "Vendas"]; the caller's list is not modified.
        _categories = categories
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();
        RefreshCategoryOptions();
        if (item != null)
        {
            // Setting the text raises TextChanged, so the duplicate warning is evaluated right
            // away for the loaded shortcut.
            ShortcutBox.Text = item.Shortcut;
            PhraseBox.Text = item.Phrase;
            // Selects the list's own spelling of the stored category, matched ignoring case, and
            // falls back to "Geral" when nothing matches.
            CategoryBox.SelectedItem = _categories.FirstOrDefault(x => x.Equals(item.Category, StringComparison.OrdinalIgnoreCase)) ?? "Geral";
            EnabledCheck.IsChecked = item.IsActive;
        }
        else
        {
            // When no "Geral" entry exists, nothing is selected, and Save then asks the user to
            // choose a category.
            CategoryBox.SelectedItem = _categories.FirstOrDefault(x => x.Equals("Geral", StringComparison.OrdinalIgnoreCase));
        }
        UpdateCount();
        Loaded += (_, _) => ShortcutBox.Focus();
    }

    private void PhraseBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateCount();
    /// <summary>
    /// N0 groups digits by the current culture, so 1234 shows as "1,234" or "1.234".
    /// </summary>
    private void UpdateCount() => CharacterCountText.Text = $"{PhraseBox.Text.Length:N0} caracteres";

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // CheckDuplicate returns true when the name is a duplicate, so a true result blocks
        // saving.
        if (CheckDuplicate())
        {
            ShortcutBox.Focus();
            return;
        }
        // The shortcut is trimmed but the phrase is kept exactly as typed, including edge spaces
        // and line breaks.
        var shortcut = ShortcutBox.Text.Trim();
        var phrase = PhraseBox.Text;
        var category = CategoryBox.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(category) || category == AddCategoryOption)
        {
            MessageBox.Show("Selecione uma categoria ou adicione uma nova antes de salvar.", "Abrevio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(shortcut) || string.IsNullOrWhiteSpace(phrase))
        {
            MessageBox.Show("Preencha o atalho e a frase.", "Abrevio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Builds a new object instead of changing _original; Uses and SavedCharacters come from
        // the edited item, or 0 for a new one.
        ResultItem = new ShortcutItem
        {
            Shortcut = shortcut,
            Phrase = phrase,
            Category = category,
            IsActive = EnabledCheck.IsChecked != false,
            Uses = _original?.Uses ?? 0,
            SavedCharacters = _original?.SavedCharacters ?? 0
        };
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShortcutBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => CheckDuplicate();

    private bool CheckDuplicate()
    {
        // Runs on each keystroke and again on Save, so the warning always matches the current
        // trimmed text.
        var duplicate = _isDuplicate(ShortcutBox.Text.Trim());
        if (DuplicateWarning != null) DuplicateWarning.Visibility = duplicate ? Visibility.Visible : Visibility.Collapsed;
        return duplicate;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CategoryBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Any selection other than the sentinel, including null, hides the panel.
        if (CategoryBox.SelectedItem as string != AddCategoryOption)
        {
            AddCategoryPanel.Visibility = Visibility.Collapsed;
            return;
        }
        AddCategoryPanel.Visibility = Visibility.Visible;
        NewCategoryBox.Focus();
    }

    private void AddCategory_Click(object sender, RoutedEventArgs e)
    {
        var category = NewCategoryBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(category))
        {
            MessageBox.Show("Informe o nome da nova categoria.", "Abrevio", MessageBoxButton.OK, MessageBoxImage.Warning);
            NewCategoryBox.Focus();
            return;
        }
        // The lookup ignores case, so typing "vendas" when "Vendas" exists selects the existing
        // entry and raises no event.
        var existing = _categories.FirstOrDefault(x => x.Equals(category, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            _categories.Add(category);
            // Sorts ordinally ignoring case, which can order names differently from the
            // culture-based OrderBy in the constructor.
            _categories.Sort(StringComparer.OrdinalIgnoreCase);
            CategoryAdded?.Invoke(category);
            existing = category;
        }
        // Rebuilds the items so the new name appears before the sentinel, and selects it.
        RefreshCategoryOptions(existing);
        NewCategoryBox.Clear();
        AddCategoryPanel.Visibility = Visibility.Collapsed;
    }

    private void RefreshCategoryOptions(string? selectedCategory = null)
    {
        // Works on a copy so the sentinel never enters _categories, and the new list reference
        // makes the combo box rebuild its items.
        var itemsSource = _categories.ToList();
        itemsSource.Add(AddCategoryOption);
        CategoryBox.ItemsSource = itemsSource;
        if (!string.IsNullOrWhiteSpace(selectedCategory)) CategoryBox.SelectedItem = selectedCategory;
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks on title-bar buttons are excluded so those buttons still receive their own click.
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left || e.OriginalSource is System.Windows.Controls.Button) return;
        // DragMove throws when the left button is no longer down; that exception is swallowed.
        try { DragMove(); } catch { }
    }
}
