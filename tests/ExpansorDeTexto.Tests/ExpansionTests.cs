/*
 * Checks ShortcutMatcher.BeforeCaret, which picks the active shortcut ending at the caret, and the
 * trigger names that TextExpander.GetHotkeyDisplay produces.
 */
using ExpansorDeTexto.Models;
using ExpansorDeTexto.Services;

namespace ExpansorDeTexto.Tests;

public class ExpansionTests
{
    private static readonly ShortcutItem Abc = new() { Shortcut = "abc", Phrase = "alfabeto" };
    private static readonly ShortcutItem Bc = new() { Shortcut = "bc", Phrase = "bom caminho" };
    /// <summary>
    /// Off is inactive, so it never matches, even when standing alone before the caret.
    /// </summary>
    private static readonly ShortcutItem Off = new() { Shortcut = "off", Phrase = "desligado", IsActive = false };

    [Fact]
    public void TheLongestActiveShortcutAtTheCaretWins()
    {
        ShortcutItem[] items = [Bc, Abc, Off];

        Assert.Same(Abc, ShortcutMatcher.BeforeCaret("Olá abc", items));
        // Matching ignores case.
        Assert.Same(Abc, ShortcutMatcher.BeforeCaret("ABC", items));
        // A line break before the shortcut counts as a word boundary.
        Assert.Same(Bc, ShortcutMatcher.BeforeCaret("linha\nbc", items));
    }

    [Fact]
    public void AShortcutInsideAWordOrInactiveDoesNotFire()
    {
        ShortcutItem[] items = [Abc, Off];

        // Here the shortcut is the tail of a longer word.
        Assert.Null(ShortcutMatcher.BeforeCaret("xabc", items));
        // A trailing space puts the caret after the word, so no shortcut ends at the caret.
        Assert.Null(ShortcutMatcher.BeforeCaret("abc ", items));
        Assert.Null(ShortcutMatcher.BeforeCaret("vou off", items));
    }

    [Fact]
    public void TriggerIsShownInSettingsOrder()
    {
        // 6 is Ctrl (2) plus Shift (4).
        Assert.Equal("Ctrl + Shift + Espaço", TextExpander.GetHotkeyDisplay(6, 0x20));
        // 11 is Alt (1), Ctrl (2) and Win (8), shown in the order Ctrl, Alt, Win; 0x7B is F12.
        Assert.Equal("Ctrl + Alt + Win + F12", TextExpander.GetHotkeyDisplay(11, 0x7B));
        Assert.Equal("Page Down", TextExpander.GetHotkeyDisplay(0, 0x22));
    }
}
