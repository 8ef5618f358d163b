/*
 * A dialog for listing, adding, renaming and deleting categories that works only through two
 * callbacks from its owner. read returns the current rows with their shortcut counts, and change
 * applies an edit as (old name, new name). A null old name creates a category and a null new name
 * deletes one. After each successful change the list is re-read through Refresh. Exceptions thrown
 * by the callback are shown in the window rather than passed on.
 */
using System.Windows;
using System.Windows.Controls;
using ExpansorDeTexto.Services;

namespace ExpansorDeTexto;

public partial class CategoriesWindow : Window
{
    private readonly Func<List<CategoryRow>> _read;
    private readonly Action<string?, string?> _change;
    /// <summary>
    /// The name being edited, or null while creating a new category.
    /// </summary>
    private string? _editing;

    public CategoriesWindow(Window owner, Func<List<CategoryRow>> read, Action<string?, string?> change)
    {
        InitializeComponent();
        Owner = owner;
        _read = read;
        _change = change;
        Refresh();
    }

    private void Refresh(string? selected = null)
    {
        var items = _read();
        CategoriesGrid.ItemsSource = items;
        // Reselects the row by name. With no match, or a null name, the selection is cleared.
        CategoriesGrid.SelectedItem = items.FirstOrDefault(x => x.Name == selected);
    }

    /// <summary>
    /// Returns null after showing a prompt when no row is selected, so callers simply stop.
    /// </summary>
    private CategoryRow? Selected()
    {
        if (CategoriesGrid.SelectedItem is CategoryRow row) return row;
        MessageBox.Show(this, "Selecione uma categoria na lista.", "Abrevio", MessageBoxButton.OK, MessageBoxImage.Information);
        return null;
    }

    private void BeginEdit(string? name)
    {
        _editing = name;
        NameBox.Text = name ?? "";
        ErrorText.Text = "";
        EditorTitle.Text = name is null ? "Nova categoria" : "Editar categoria";
        EditorPanel.Visibility = Visibility.Visible;
        NameBox.Focus(); NameBox.SelectAll();
    }
    private void New_Click(object sender, RoutedEventArgs e) => BeginEdit(null);
    private void Edit_Click(object sender, RoutedEventArgs e) { if (Selected() is { } row) BeginEdit(row.Name); }
    private void CancelEdit_Click(object sender, RoutedEventArgs e) => EditorPanel.Visibility = Visibility.Collapsed;
    /// <summary>
    /// On failure, the editor stays open and shows the callback's message in ErrorText.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Passes null for a new category. The raw text goes in, and the
            // callback handles trimming and validation.
            _change(_editing, NameBox.Text);
            // Reselects using the trimmed text, which matches the name the callback stores after
            // trimming.
            Refresh(NameBox.Text.Trim());
            EditorPanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) { ErrorText.Text = ex.Message; }
    }
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row) return;
        // A category that still has shortcuts is refused before the confirmation is ever shown.
        if (row.Count > 0)
        {
            MessageBox.Show(this, "Atribua os atalhos existentes a outra categoria ou exclua os atalhos que pertencem a ela antes de excluir esta categoria.", "Categoria com atalhos", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show(this, $"Excluir a categoria ‘{row.Name}’?", "Abrevio", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Passing null as the new name asks the callback to delete the category.
        try { _change(row.Name, null); Refresh(); EditorPanel.Visibility = Visibility.Collapsed; }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Abrevio", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// One grid row: the category name and its count.
    /// </summary>
    public sealed record CategoryRow(string Name, int Count);
}
