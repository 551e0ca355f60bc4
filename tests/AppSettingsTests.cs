using Microsoft.Win32;

namespace TDAi.Desktop.Tests;

/// <summary>
/// Constructor and Dispose both reset, so every test starts and ends with no saved settings and no
/// Run value under the current user's registry.
/// </summary>
public sealed class AppSettingsTests : IDisposable
{
    const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public AppSettingsTests() => Reset();

    public void Dispose() => Reset();

    /// <summary>No saved settings and no Run value.</summary>
    internal static void Reset()
    {
        // Passing false makes a missing key a no-op instead of an exception.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\SOLNOZO-Ai", false);
        // CreateSubKey opens or creates the Run key so DeleteValue always has a key, and false
        // ignores an absent value.
        Registry.CurrentUser.CreateSubKey(RunPath).DeleteValue("SOLNOZO-Ai", false);
    }

    [Fact]
    public void SaveThenLoadGivesBackEveryValue()
    {
        // Every value differs from its default, so a round trip that silently fell back to
        // defaults fails here.
        new AppSettings { BubbleX = -5, BubbleY = 7, Pinned = true, LauncherStyle = "edge", Hotkey = "ctrl-shift-space" }.Save();
        var loaded = AppSettings.Load();
        Assert.Equal((-5, 7, true, "edge", "ctrl-shift-space"),
            (loaded.BubbleX, loaded.BubbleY, loaded.Pinned, loaded.LauncherStyle, loaded.Hotkey));
    }

    [Fact]
    public void MissingOrUnknownValuesLoadAsDefaults()
    {
        var empty = AppSettings.Load();
        Assert.Equal((null, null, false, "bubble", "ctrl-alt-space"),
            (empty.BubbleX, empty.BubbleY, empty.Pinned, empty.LauncherStyle, empty.Hotkey));
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\SOLNOZO-Ai"))
        {
            // Values outside the known choices must load as defaults, not as written.
            key.SetValue("LauncherStyle", "square");
            key.SetValue("Hotkey", "f12");
        }
        var unknown = AppSettings.Load();
        Assert.Equal(("bubble", "ctrl-alt-space"), (unknown.LauncherStyle, unknown.Hotkey));
    }

    [Fact]
    public void AutostartCountsOnlyARunValueNamingThisProgram()
    {
        AppSettings.SetAutostart(true);
        Assert.True(AppSettings.AutostartEnabled());
        // Same value name, other program's path: the name alone must not count as enabled.
        Registry.CurrentUser.CreateSubKey(RunPath).SetValue("SOLNOZO-Ai", "\"C:\\Other\\Other.exe\"");
        Assert.False(AppSettings.AutostartEnabled());
    }
}
