/*
 * A global hotkey registered on the program's window is handled in WndProc on the UI thread.
 * WndProc reads the enabled flag and the active shortcuts there, then hands the rest to
 * ExpandAsync on a pool thread. ExpandAsync gets up to ContextLength characters before the caret
 * from ReadBeforeCaretAsync and asks ShortcutMatcher.BeforeCaret for a match. It waits for the
 * trigger keys to be let go, then sends one batch of Backspaces followed by the phrase. SetHotkey
 * swaps between two hotkey ids so the trigger can change while running, and Dispose releases the
 * current id and the window hook.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Interop;
using ExpansorDeTexto.Models;

namespace ExpansorDeTexto.Services;

// Expands the shortcut before the caret when the global trigger is pressed: reads the focused
// field with UI Automation, erases the shortcut and types its phrase with SendInput.
public sealed class TextExpander : IDisposable
{
    /// <summary>
    /// WM_HOTKEY message; the only hotkey ids ever used are FirstHotkeyId and FirstHotkeyId + 1.
    /// </summary>
    private const int WmHotkey = 0x0312, FirstHotkeyId = 0xA110;
    /// <summary>
    /// RegisterHotKey modifier flags; ModNoRepeat is added to every registration so holding the
    /// trigger down does not send repeated hotkey messages.
    /// </summary>
    private const uint ModAlt = 1, ModControl = 2, ModShift = 4, ModWin = 8, ModNoRepeat = 0x4000;
    /// <summary>
    /// Most characters read before the caret on each trigger, used both when moving the range start
    /// back and when reading its text.
    /// </summary>
    private const int ContextLength = 256;
    private readonly IntPtr _window;
    /// <summary>
    /// The window's HwndSource, through which _hook receives the window's messages.
    /// </summary>
    private readonly HwndSource _source;
    /// <summary>
    /// Kept in a field so Dispose hands RemoveHook the same delegate instance that AddHook
    /// received.
    /// </summary>
    private readonly HwndSourceHook _hook;
    /// <summary>
    /// Called on the UI thread on each trigger; the list it returns is handed to the pool thread as
    /// it stands.
    /// </summary>
    private readonly Func<List<ShortcutItem>> _activeItems;
    private readonly Func<bool> _isEnabled;
    /// <summary>
    /// Called from a pool thread after a successful send, with the item and the saved characters:
    /// phrase length minus shortcut length, never below 0.
    /// </summary>
    private readonly Action<ShortcutItem, int> _expanded;
    /// <summary>
    /// Called from both the UI thread and pool threads.
    /// </summary>
    private readonly Action<string> _diagnostic;
    /// <summary>
    /// Id of the registration now in force; it alternates between the two ids on each accepted
    /// SetHotkey.
    /// </summary>
    private int _hotkeyId = FirstHotkeyId;
    /// <summary>
    /// Trigger in force, compared by SetHotkey and captured by WndProc for the release wait.
    /// </summary>
    private uint _modifiers, _key;

    /// <summary>
    /// Throws if the handle has no HwndSource or the trigger cannot be registered; registration
    /// comes before the hook is added, so a refused trigger leaves no hook behind.
    /// </summary>
    public TextExpander(IntPtr windowHandle, Func<List<ShortcutItem>> activeItems, Func<bool> isEnabled, Action<ShortcutItem, int> expanded, Action<string> diagnostic, uint modifiers, uint key)
    {
        _window = windowHandle;
        _activeItems = activeItems;
        _isEnabled = isEnabled;
        _expanded = expanded;
        _diagnostic = diagnostic;
        _source = HwndSource.FromHwnd(windowHandle) ?? throw new InvalidOperationException("Janela do programa indisponível para o gatilho.");
        Register(_hotkeyId, modifiers, key);
        _modifiers = modifiers; _key = key;
        _hook = WndProc;
        _source.AddHook(_hook);
        diagnostic("Sistema iniciado. Gatilho: " + GetHotkeyDisplay(modifiers, key));
    }

    /// <summary>
    /// The new trigger is registered under the other id before the old one is released, so a
    /// refused trigger throws and leaves the old one working.
    /// </summary>
    public void SetHotkey(uint modifiers, uint key)
    {
        // An unchanged trigger returns early and keeps the current id.
        if (modifiers == _modifiers && key == _key) return;
        // Example: with the current id FirstHotkeyId the new one is FirstHotkeyId + 1, and the
        // next change goes back to FirstHotkeyId.
        var id = _hotkeyId == FirstHotkeyId ? FirstHotkeyId + 1 : FirstHotkeyId;
        Register(id, modifiers, key);
        // Runs only after the new registration succeeded; from here on WndProc ignores any message
        // carrying the old id.
        UnregisterHotKey(_window, _hotkeyId);
        _hotkeyId = id; _modifiers = modifiers; _key = key;
    }

    /// <summary>
    /// Modifiers in the order Ctrl, Shift, Alt, Win, then the key as the settings list names it.
    /// </summary>
    public static string GetHotkeyDisplay(uint modifiers, uint key)
    {
        var parts = new List<string>();
        if ((modifiers & ModControl) != 0) parts.Add("Ctrl");
        if ((modifiers & ModShift) != 0) parts.Add("Shift");
        if ((modifiers & ModAlt) != 0) parts.Add("Alt");
        if ((modifiers & ModWin) != 0) parts.Add("Win");
        // F keys: 0x70 gives F1 and 0x7B gives F12. Digit and letter codes equal their ASCII
        // characters, so 0x41 shows as A. Any other code shows in two-digit hex, as 0x05 gives
        // Tecla 0x05.
        parts.Add(key switch
        {
            0x20 => "Espaço", 0x0D => "Enter", 0x09 => "Tab", 0x1B => "Esc", 0x08 => "Backspace",
            0x2D => "Insert", 0x2E => "Delete", 0x24 => "Home", 0x23 => "End", 0x21 => "Page Up", 0x22 => "Page Down",
            0x2C => "Print Screen", 0x13 => "Pause", 0x91 => "Scroll Lock",
            >= 0x70 and <= 0x7B => $"F{key - 0x6F}",
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)key).ToString(),
            _ => $"Tecla 0x{key:X2}"
        });
        // With no modifiers only the key name comes back, as Page Down.
        return string.Join(" + ", parts);
    }

    public void Dispose()
    {
        // Releases whichever of the two ids is current; SetHotkey already released the other.
        UnregisterHotKey(_window, _hotkeyId);
        _source.RemoveHook(_hook);
    }

    private void Register(int id, uint modifiers, uint key)
    {
        // ModNoRepeat is added here only, so _modifiers and the displayed trigger never include
        // it.
        if (!RegisterHotKey(_window, id, modifiers | ModNoRepeat, key))
            throw new InvalidOperationException($"Não foi possível usar o gatilho {GetHotkeyDisplay(modifiers, key)}: ele já está em uso por outro programa. Escolha outro nas Configurações.");
    }

    /// <summary>
    /// Other messages and other ids return with handled left as it was, so the window still
    /// processes them.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmHotkey || wParam.ToInt32() != _hotkeyId) return IntPtr.Zero;
        // Marks the message consumed so later hooks and the window procedure do not see it.
        handled = true;
        _diagnostic("GATILHO DETECTADO: " + GetHotkeyDisplay(_modifiers, _key));
        // The window's state is read here, on the UI thread; the rest runs off it.
        if (!_isEnabled())
        {
            _diagnostic("Expansor está desativado.");
            return IntPtr.Zero;
        }
        // Taken on the UI thread before the hop; the pool thread works only with this list and the
        // captured trigger.
        var items = _activeItems();
        // Copied so that a SetHotkey running meanwhile does not change which keys WaitForRelease
        // waits for.
        var (modifiers, key) = (_modifiers, _key);
        // Not awaited: the window returns from the message at once, and ExpandAsync reports its
        // own failures.
        _ = Task.Run(() => ExpandAsync(items, modifiers, key));
        return IntPtr.Zero;
    }

    private async Task ExpandAsync(List<ShortcutItem> items, uint modifiers, uint key)
    {
        try
        {
            // Null when the field is unreadable or the read timed out, empty when the caret is at
            // the start of the field; both cases end here.
            var context = await ReadBeforeCaretAsync();
            if (string.IsNullOrEmpty(context))
            {
                _diagnostic("Nenhum termo encontrado antes do cursor.");
                return;
            }
            var item = ShortcutMatcher.BeforeCaret(context, items);
            if (item is null)
            {
                _diagnostic("NENHUM ATALHO corresponde ao texto antes do cursor.");
                return;
            }
            _diagnostic("ATALHO ENCONTRADO: " + item.Shortcut);
            // Held modifiers would turn Backspace into Ctrl+Backspace and the like.
            if (!WaitForRelease(modifiers, key)) _diagnostic("Aviso: algumas teclas do gatilho continuam pressionadas.");
            var inputs = new List<Input>();
            // One Backspace per UTF-16 unit of the shortcut, queued before the phrase so
            // everything goes in one SendInput call; att with phrase Oi gives 3 + 2 keys, which is
            // 10 events.
            for (var i = 0; i < item.Shortcut.Length; i++) AddKey(inputs, 0x08, default);
            // Line endings become a single '\n' first, so \r\n gives one Enter, not two.
            foreach (var c in item.Phrase.Replace("\r\n", "\n").Replace('\r', '\n'))
            {
                if (c == '\n') AddKey(inputs, 0x0D, default);
                else AddKey(inputs, 0, c);
            }
            var array = inputs.ToArray();
            // SendInput returns how many events it inserted; fewer than queued raises the last
            // Win32 error, which is caught below and reported, and _expanded is then not called.
            if (SendInput((uint)array.Length, array, Marshal.SizeOf<Input>()) != array.Length) throw new Win32Exception(Marshal.GetLastWin32Error());
            _diagnostic("SUBSTITUIÇÃO CONCLUÍDA.");
            // Example: att expanding to Atenciosamente reports 14 − 3 = 11 saved characters.
            _expanded(item, Math.Max(0, item.Phrase.Length - item.Shortcut.Length));
        }
        catch (Exception ex)
        {
            // Every failure of the pass ends here as a diagnostic; nothing reaches the discarded
            // task.
            _diagnostic("ERRO: " + ex.Message);
        }
    }

    /// <summary>
    /// The text before the caret of the focused control, or null where there is none to read.
    /// </summary>
    private async Task<string?> ReadBeforeCaretAsync()
    {
        // UI Automation runs on its own pool thread so that a control that does not answer can be
        // abandoned by the timeout below.
        var read = Task.Run(() =>
        {
            var focused = AutomationElement.FocusedElement;
            // No focused element, or one without TextPattern, gives null, which is reported as an
            // unsupported field.
            if (focused is null || !focused.TryGetCurrentPattern(TextPattern.Pattern, out var pattern)) return null;
            var text = (TextPattern)pattern;
            var selection = text.GetSelection();
            // An empty selection array leaves no caret position to read from.
            if (selection.Length == 0) return null;
            // Collapses the selection to its start, the caret, then widens it back over the text
            // before it.
            var range = selection[0].Clone();
            range.MoveEndpointByRange(TextPatternRangeEndpoint.End, range, TextPatternRangeEndpoint.Start);
            // Moves the start back up to ContextLength characters, fewer when the field holds less
            // text before the caret.
            range.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -ContextLength);
            // The cap matches the move, so at most ContextLength characters come back.
            return range.GetText(ContextLength);
        });
        string? context;
        // WaitAsync only stops waiting after two seconds; the read itself keeps running, and its
        // result is dropped.
        try { context = await read.WaitAsync(TimeSpan.FromSeconds(2)); }
        catch (TimeoutException)
        {
            _diagnostic("LEITURA: consulta cancelada");
            return null;
        }
        _diagnostic(context is null ? "LEITURA: campo sem suporte" : "LEITURA: texto no cursor");
        return context;
    }

    /// <summary>
    /// Polls every 15 ms for up to 1.5 s; false means some key was still down at the deadline, and
    /// the caller sends the input regardless.
    /// </summary>
    private static bool WaitForRelease(uint modifiers, uint key)
    {
        // Ctrl, Shift and Alt use their generic key codes; Win adds both the left and the right
        // Windows key, since either may be the one held.
        var keys = new List<int> { (int)key };
        if ((modifiers & ModControl) != 0) keys.Add(0x11);
        if ((modifiers & ModShift) != 0) keys.Add(0x10);
        if ((modifiers & ModAlt) != 0) keys.Add(0x12);
        if ((modifiers & ModWin) != 0) keys.AddRange([0x5B, 0x5C]);
        var deadline = Environment.TickCount64 + 1500;
        // The high bit of GetAsyncKeyState is set while a key is down.
        while (keys.Any(k => (GetAsyncKeyState(k) & 0x8000) != 0))
        {
            if (Environment.TickCount64 > deadline) return false;
            Thread.Sleep(15);
        }
        return true;
    }

    /// <summary>
    /// A key press and release: a virtual key, or with vk 0 a Unicode character.
    /// </summary>
    private static void AddKey(List<Input> inputs, ushort vk, char character)
    {
        // With KEYEVENTF_UNICODE the character travels in Scan and Vk must be 0; for a virtual key
        // Scan stays 0.
        var flags = vk == 0 ? KeyEventUnicode : 0;
        inputs.Add(new Input { Type = InputKeyboard, Data = new InputUnion { Keyboard = new KeyboardInput { Vk = vk, Scan = character, Flags = flags } } });
        // Each key is a down event followed by an up event with the same fields plus
        // KeyEventKeyUp.
        inputs.Add(new Input { Type = InputKeyboard, Data = new InputUnion { Keyboard = new KeyboardInput { Vk = vk, Scan = character, Flags = flags | KeyEventKeyUp } } });
    }

    /// <summary>
    /// Values of INPUT_KEYBOARD, KEYEVENTF_KEYUP and KEYEVENTF_UNICODE.
    /// </summary>
    private const uint InputKeyboard = 1, KeyEventKeyUp = 2, KeyEventUnicode = 4;

    /// <summary>
    /// Mirrors the native INPUT; its marshalled size, union padding included, is what SendInput
    /// receives as cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion Data; }

    // The union must be as large as its largest member, MOUSEINPUT, or SendInput refuses the size.
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }

    /// <summary>
    /// Mirrors MOUSEINPUT; it is never filled and only gives the union its full size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy; public uint MouseData, Flags, Time; public IntPtr ExtraInfo; }

    /// <summary>
    /// Mirrors KEYBDINPUT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr ExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// SetLastError is what lets the Win32Exception in ExpandAsync carry SendInput's error code.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, Input[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
}
