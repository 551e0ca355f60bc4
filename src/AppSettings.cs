using Microsoft.Win32;

namespace TDAi.Desktop;

/// <summary>
/// Settings kept from run to run, one registry value a setting under HKCU\Software\SOLNOZO-Ai, and
/// the Windows autostart entry.
/// </summary>
sealed class AppSettings
{
    const string KeyPath = @"Software\SOLNOZO-Ai";
    const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunName = "SOLNOZO-Ai";

    /// <summary>
    /// The hotkey choices in menu order: id → title, MOD_* flags and virtual key for RegisterHotKey.
    /// MOD_NOREPEAT (0x4000) keeps a held key from toggling the chat over and over.
    /// </summary>
    internal static readonly Dictionary<string, (string Title, uint Modifiers, uint Key)> Hotkeys = new()
    {
        ["ctrl-alt-space"] = ("Ctrl+Alt+Space", 0x4000 | 0x0002 | 0x0001, 0x20),
        ["ctrl-shift-space"] = ("Ctrl+Shift+Space", 0x4000 | 0x0002 | 0x0004, 0x20)
    };

    /// <summary>The WebView2 user data folder, so the browser session survives restarts.</summary>
    internal static string ProfileDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLNOZO-Ai", "WebView2");

    /// <summary>The launcher's saved spot; null until first saved, and DesktopContext then uses its default corner.</summary>
    internal int? BubbleX { get; set; }
    internal int? BubbleY { get; set; }
    internal bool Pinned { get; set; }
    internal string LauncherStyle { get; set; } = "bubble";
    internal string Hotkey { get; set; } = Hotkeys.Keys.First();

    /// <summary>
    /// Never throws: a missing key or value, or an id that is not known, keeps the default, since
    /// DesktopContext would fail at start on an unknown style or hotkey.
    /// </summary>
    internal static AppSettings Load()
    {
        var settings = new AppSettings();
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            if (key is null) return settings;
            settings.BubbleX = key.GetValue("BubbleX") as int?;
            settings.BubbleY = key.GetValue("BubbleY") as int?;
            settings.Pinned = key.GetValue("Pinned") is 1;
            if (key.GetValue("LauncherStyle") is string style && style is "bubble" or "edge") settings.LauncherStyle = style;
            if (key.GetValue("Hotkey") is string hotkey && Hotkeys.ContainsKey(hotkey)) settings.Hotkey = hotkey;
        }
        catch (Exception) { }
        return settings;
    }

    internal void Save()
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        if (BubbleX is int x) key.SetValue("BubbleX", x, RegistryValueKind.DWord);
        if (BubbleY is int y) key.SetValue("BubbleY", y, RegistryValueKind.DWord);
        key.SetValue("Pinned", Pinned ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("LauncherStyle", LauncherStyle);
        key.SetValue("Hotkey", Hotkey);
    }

    /// <summary>
    /// Enabled means the Run value is there and names this program. Errors are left to the caller.
    /// </summary>
    internal static bool AutostartEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunPath);
        return key?.GetValue(RunName) is string command && string.Equals(command, Command, StringComparison.OrdinalIgnoreCase);
    }

    internal static void SetAutostart(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunPath);
        if (enabled) key.SetValue(RunName, Command);
        else key.DeleteValue(RunName, false);
    }

    // Quoted, because the path may hold spaces.
    static string Command => $"\"{Application.ExecutablePath}\"";
}
