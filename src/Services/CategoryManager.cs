using ExpansorDeTexto.Models;

namespace ExpansorDeTexto.Services;

public static class CategoryManager
{
    public static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null oldName creates newName, a null newName deletes oldName, both rename oldName in the
    /// list and in every shortcut of that category. Changes the given list in place.
    /// </summary>
    public static void Change(List<string> categories, IEnumerable<ShortcutItem> items, string? oldName, string? newName)
    {
        var name = newName?.Trim();
        if (newName is not null)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Informe o nome da categoria.");
            // Renaming a category to another spelling of itself is allowed.
            if (categories.Any(x => Same(x, name) && !Same(x, oldName))) throw new InvalidOperationException($"Já existe uma categoria chamada ‘{name}’.");
        }
        if (oldName is not null) categories.RemoveAll(x => Same(x, oldName));
        if (name is null) return;
        categories.Add(name);
        categories.Sort(StringComparer.OrdinalIgnoreCase);
        if (oldName is null) return;
        foreach (var item in items.Where(x => Same(x.Category, oldName))) item.Category = name;
    }
}
