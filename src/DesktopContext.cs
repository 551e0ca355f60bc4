/*
 * Runs the app from a tray icon and a floating launcher window instead of a main form, and builds
 * the chat window on the first expand. One context menu, shared by the launcher and the tray,
 * drives opening, full-window mode, pinning, launcher style, hotkey choice and Windows autostart.
 * Pin, style and hotkey changes are saved through the loaded AppSettings at once. Expand and
 * Collapse swap visibility between the launcher and the chat. ExitThreadCore saves the launcher
 * position and disposes the windows, tray icon, menu and icon.
 */
namespace TDAi.Desktop;

sealed class DesktopContext : ApplicationContext
{
    readonly NotifyIcon _tray;
    readonly ContextMenuStrip _menu = new();
    readonly ToolStripMenuItem _pin;
    readonly ToolStripMenuItem _startup;
    readonly BubbleForm _bubble;
    readonly AppSettings _settings = AppSettings.Load();
    readonly Dictionary<string, ToolStripMenuItem> _hotkeyChoices = [];
    readonly Dictionary<string, ToolStripMenuItem> _styleChoices = [];
    readonly Icon _icon = Program.LoadIcon();
    ChatForm? _chat;

    internal DesktopContext()
    {
        // The third callback stores each point the launcher reports as its saved position and
        // writes the settings at once.
        _bubble = new BubbleForm(() => Expand(), Toggle, point =>
        {
            _settings.BubbleX = point.X;
            _settings.BubbleY = point.Y;
            _settings.Save();
        }, _icon);

        _menu.Items.Add("Открыть SOLNOZO-Ai", null, (_, _) => Expand());
        _menu.Items.Add("Полное окно", null, (_, _) => Expand(true));
        _pin = new ToolStripMenuItem("Поверх окон", null, (_, _) => SetPinned(!_settings.Pinned)) { Checked = _settings.Pinned };
        _menu.Items.Add(_pin);
        var appearance = new ToolStripMenuItem("Вид значка");
        // Each style id is kept with its menu item in _styleChoices so that UpdateStyleChecks can
        // tick the item for the saved style.
        foreach (var (style, title) in (IEnumerable<(string Id, string Title)>)
                 [("bubble", "Кнопка Ai"), ("edge", "Боковой язычок")])
        {
            var item = new ToolStripMenuItem(title, null, (_, _) => ChangeStyle(style));
            _styleChoices[style] = item;
            appearance.DropDownItems.Add(item);
        }
        _menu.Items.Add(appearance);
        var shortcut = new ToolStripMenuItem("Горячая клавиша");
        // The hotkey ids are mapped to their items the same way, for UpdateHotkeyChecks.
        foreach (var (id, hotkey) in AppSettings.Hotkeys)
        {
            var choice = new ToolStripMenuItem(hotkey.Title, null, (_, _) => ChangeHotkey(id));
            _hotkeyChoices[id] = choice;
            shortcut.DropDownItems.Add(choice);
        }
        _menu.Items.Add(shortcut);
        _startup = new ToolStripMenuItem("Запускать с Windows", null, (_, _) => ToggleAutostart());
        // An exception while reading the autostart state leaves the item unchecked instead of
        // stopping startup.
        try { _startup.Checked = AppSettings.AutostartEnabled(); }
        catch (Exception) { }
        _menu.Items.Add(_startup);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("О программе", null, (_, _) => MessageBox.Show("SOLNOZO-Ai 0.2.0 beta\nИИ-лаборатория VALVONOR\nСоздатель — Ivan Petrov\n\nЛичный вход выполняется через SOLNOZO-Ai.\nПриложение не содержит данных аккаунта ChatGPT.", "SOLNOZO-Ai", MessageBoxButtons.OK, MessageBoxIcon.Information));
        _menu.Items.Add("Выйти", null, (_, _) => ExitThread());
        _bubble.ContextMenuStrip = _menu;

        _tray = new NotifyIcon
        {
            Icon = _icon,
            Text = "SOLNOZO-Ai — помощник VALVONOR",
            ContextMenuStrip = _menu,
            Visible = true
        };
        _tray.MouseClick += (_, e) => { if (e.Button is MouseButtons.Left) Toggle(); };

        // Without a primary screen, a 1280×720 area is assumed. With no saved position, the
        // launcher starts 84 pixels left of the right edge and 110 above the bottom, such as
        // (1836, 930) on a 1920×1040 area, before Clamp.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
        _bubble.Location = BubbleForm.Clamp(new Point(_settings.BubbleX ?? area.Right - 84, _settings.BubbleY ?? area.Bottom - 110), _bubble.Size);
        _bubble.TopMost = _settings.Pinned;
        _bubble.Show();
        _bubble.SetLauncherStyle(_settings.LauncherStyle);
        UpdateStyleChecks();
        _bubble.SetHotkey(_settings.Hotkey);
        UpdateHotkeyChecks();
    }

    void Expand(bool full = false)
    {
        // The chat window is created once and reused; each expand refreshes its pinned state and
        // places it at the launcher.
        _chat ??= new ChatForm(Collapse, () => SetPinned(!_settings.Pinned), _icon);
        _chat.UpdatePinned(_settings.Pinned);
        _chat.ExpandAt(_bubble.Location, full);
        _bubble.Hide();
    }

    void Collapse()
    {
        _chat?.Hide();
        _bubble.Location = BubbleForm.Clamp(_bubble.Location, _bubble.Size);
        _bubble.Show();
    }

    void Toggle()
    {
        // Collapses only when the chat is visible and holds focus. A visible but unfocused chat is
        // expanded and activated instead.
        if (_chat is { Visible: true } chat && chat.ContainsFocus) Collapse();
        else Expand();
    }

    void SetPinned(bool pinned)
    {
        _settings.Pinned = pinned;
        _settings.Save();
        _pin.Checked = pinned;
        _bubble.TopMost = pinned;
        _chat?.UpdatePinned(pinned);
    }

    void ChangeStyle(string style)
    {
        _settings.LauncherStyle = style;
        _bubble.SetLauncherStyle(style);
        // Saves the launcher position as it stands after the new style is applied.
        _settings.BubbleX = _bubble.Left;
        _settings.BubbleY = _bubble.Top;
        _settings.Save();
        UpdateStyleChecks();
    }

    void UpdateStyleChecks()
    {
        foreach (var (style, item) in _styleChoices) item.Checked = style == _settings.LauncherStyle;
    }

    void ChangeHotkey(string name)
    {
        // If the new hotkey cannot be set, the saved one is set again and the stored setting stays
        // unchanged.
        if (!_bubble.SetHotkey(name))
        {
            _bubble.SetHotkey(_settings.Hotkey);
            MessageBox.Show("Эта горячая клавиша уже используется. Выберите другую.", "SOLNOZO-Ai");
            return;
        }
        _settings.Hotkey = name;
        _settings.Save();
        UpdateHotkeyChecks();
    }

    void UpdateHotkeyChecks()
    {
        foreach (var (id, item) in _hotkeyChoices) item.Checked = id == _settings.Hotkey;
    }

    void ToggleAutostart()
    {
        try
        {
            // Flips the state shown by the check mark, then reads the real state back. On an
            // exception the mark stays as it was and a message is shown.
            AppSettings.SetAutostart(!_startup.Checked);
            _startup.Checked = AppSettings.AutostartEnabled();
        }
        catch (Exception) { MessageBox.Show("Не удалось изменить автозапуск Windows.", "SOLNOZO-Ai"); }
    }

    /// <summary>
    /// Saves the launcher position, hides and disposes the tray icon, and closes the chat through
    /// ExitApplication so it really closes. It then releases the launcher, menu and icon before the
    /// message loop ends.
    /// </summary>
    protected override void ExitThreadCore()
    {
        _settings.BubbleX = _bubble.Left;
        _settings.BubbleY = _bubble.Top;
        _settings.Save();
        _tray.Visible = false;
        _tray.Dispose();
        _chat?.ExitApplication();
        _chat?.Dispose();
        _bubble.Close();
        _bubble.Dispose();
        _menu.Dispose();
        _icon.Dispose();
        base.ExitThreadCore();
    }
}
