/*
 * Checks CategoryManager.Change on a plain list and two shortcut items: creating, renaming and
 * deleting keep the list trimmed and sorted, and a blank or taken name throws before anything
 * changes.
 */
using ExpansorDeTexto.Models;
using ExpansorDeTexto.Services;

namespace ExpansorDeTexto.Tests;

public class CategoryManagerTests
{
    [Fact]
    public void CreateRenameAndDelete()
    {
        var categories = new List<string> { "Geral", "Vendas" };
        // Spelled with other case and a trailing space, yet this still counts as the category
        // Vendas.
        var sale = new ShortcutItem { Shortcut = "prc", Phrase = "Preço", Category = "vendas " };
        var other = new ShortcutItem { Shortcut = "att", Phrase = "Atenciosamente", Category = "Geral" };

        CategoryManager.Change(categories, [sale, other], null, "  Suporte ");
        Assert.Equal(["Geral", "Suporte", "Vendas"], categories);

        // Renames the list entry and sale's category, which matches after trimming and ignoring
        // case; other keeps Geral.
        CategoryManager.Change(categories, [sale, other], "Vendas", "Comercial");
        Assert.Equal(["Comercial", "Geral", "Suporte"], categories);
        Assert.Equal(("Comercial", "Geral"), (sale.Category, other.Category));

        // Deleting matches without regard to case; the items keep their categories.
        CategoryManager.Change(categories, [sale, other], "suporte", null);
        Assert.Equal(["Comercial", "Geral"], categories);
    }

    [Fact]
    public void ABlankOrTakenNameThrowsAndChangesNothing()
    {
        var categories = new List<string> { "Geral", "Vendas" };

        Assert.Throws<InvalidOperationException>(() => CategoryManager.Change(categories, [], null, "   "));
        // VENDAS after trimming matches the existing Vendas, which is not the category being
        // renamed.
        Assert.Throws<InvalidOperationException>(() => CategoryManager.Change(categories, [], "Geral", " VENDAS"));
        // The checks run before RemoveAll, so both failures leave the list as it was.
        Assert.Equal(["Geral", "Vendas"], categories);

        // A respelling of the same category is allowed and replaces the stored spelling.
        CategoryManager.Change(categories, [], "vendas", "VENDAS");
        Assert.Equal(["Geral", "VENDAS"], categories);
    }
}
