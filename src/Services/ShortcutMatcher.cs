using ExpansorDeTexto.Models;

namespace ExpansorDeTexto.Services;

// Matching is positional: an expansion fires only if the shortcut sits at the
// caret (preceded by a space/boundary), so typing a longer word never fires an
// expansion hidden in it.
internal static class ShortcutMatcher
{
    /// <summary>
    /// Longest shortcut wins, so "abc" is tried before "bc". For context "x abc", "abc" fires
    /// because a space precedes it. For "xabc" it does not.
    /// </summary>
    internal static ShortcutItem? BeforeCaret(string context, IEnumerable<ShortcutItem> items) =>
        items.Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.Shortcut))
             .OrderByDescending(x => x.Shortcut.Length)
             .FirstOrDefault(x => context.EndsWith(x.Shortcut, StringComparison.OrdinalIgnoreCase) &&
                 (context.Length == x.Shortcut.Length || char.IsWhiteSpace(context[context.Length - x.Shortcut.Length - 1])));
}
