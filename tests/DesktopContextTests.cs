using System.Reflection;
using Microsoft.Win32;

namespace TDAi.Desktop.Tests;

/// <summary>
/// What the program offers, a test each, through DesktopContext as Program starts it, on the
/// 1920×1040 test screen. Each starts with no saved settings and ends with ExitThread.
/// </summary>
public sealed class DesktopContextTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can end the context even when an assertion fails mid-test.
    /// </summary>
    DesktopContext? _context;

    public DesktopContextTests() => AppSettingsTests.Reset();

    public void Dispose()
    {
        // Ending the thread closes its forms; otherwise the next test's Single() lookups would see
        // two launchers.
        _context?.ExitThread();
        AppSettingsTests.Reset();
    }

    /// <summary>
    /// Single() fails if zero or several launchers are open, which also catches a context left
    /// running.
    /// </summary>
    static BubbleForm Bubble => Application.OpenForms.OfType<BubbleForm>().Single();
    static ChatForm Chat => Application.OpenForms.OfType<ChatForm>().Single();

    /// <summary>
    /// Items are found by their shown text, so relabelling a menu entry breaks these lookups.
    /// </summary>
    static ToolStripMenuItem Item(string text) =>
        Bubble.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text);

    void Start() => _context = new DesktopContext();

    /// <summary>
    /// The protected mouse handlers are invoked directly with a left-button event so drags run
    /// without real input; coordinates are client-relative.
    /// </summary>
    internal static void Raise(Control control, string name, int x, int y) =>
        typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(control, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);

    [Fact]
    public void StartPlacesLauncherInCornerOrAtSavedSpot()
    {
        Start();
        Assert.Equal(new Point(1836, 930), Bubble.Location);
        // Must exit before restarting, or two launchers are open.
        _context!.ExitThread();
        new AppSettings { BubbleX = 100, BubbleY = 200 }.Save();
        Start();
        Assert.Equal(new Point(100, 200), Bubble.Location);
    }

    [Fact]
    public void OpenCollapseAndReopenTheSameChat()
    {
        Start();
        Item("Открыть SOLNOZO-Ai").PerformClick();
        var chat = Chat;
        Assert.True(chat.Visible);
        Assert.False(Bubble.Visible);
        Assert.Equal(new Size(440, 650), chat.ClientSize);
        // The chat's bottom-right sits 60 px past the launcher's top-left: 1896, 990.
        Assert.Equal(new Point(1836 + 60, 930 + 60), new Point(chat.Right, chat.Bottom));
        chat.Close();
        Assert.False(chat.Visible);
        Assert.True(Bubble.Visible);
        Item("Открыть SOLNOZO-Ai").PerformClick();
        Assert.Same(chat, Chat);
        Assert.True(chat.Visible);
    }

    [Fact]
    public void FullWindowFillsWorkingAreaAndReturnsToCompact()
    {
        Start();
        Item("Полное окно").PerformClick();
        // A 12-px margin on every side: 1920 − 24 = 1896 wide, 1040 − 24 = 1016 high.
        Assert.Equal(new Rectangle(12, 12, 1896, 1016), Chat.Bounds);
        Chat.SetFullWindow(false);
        Assert.Equal(new Size(440, 650), Chat.ClientSize);
    }

    [Fact]
    public void PinMakesLauncherAndChatTopMostAndIsSaved()
    {
        Start();
        Item("Открыть SOLNOZO-Ai").PerformClick();
        Item("Поверх окон").PerformClick();
        Assert.True(Bubble.TopMost);
        Assert.True(Chat.TopMost);
        Assert.True(Item("Поверх окон").Checked);
        Assert.True(AppSettings.Load().Pinned);
    }

    [Fact]
    public void EdgeStyleMovesLauncherToRightEdgeAndIsSaved()
    {
        Start();
        Item("Вид значка").DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "Боковой язычок").PerformClick();
        // The 20×72 tab hugs the right edge at 1920 − 20 = 1900 and keeps the launcher's Y.
        Assert.Equal(new Rectangle(1900, 930, 20, 72), Bubble.Bounds);
        var saved = AppSettings.Load();
        Assert.Equal(("edge", 1900, 930), (saved.LauncherStyle, saved.BubbleX, saved.BubbleY));
    }

    [Fact]
    public void SecondHotkeyBecomesCheckedAndIsSaved()
    {
        Start();
        var choices = Item("Горячая клавиша").DropDownItems.Cast<ToolStripMenuItem>().ToList();
        choices[1].PerformClick();
        // Choices are exclusive: checking one unchecks the others.
        Assert.Equal([false, true], choices.Select(choice => choice.Checked));
        Assert.Equal("ctrl-shift-space", AppSettings.Load().Hotkey);
    }

    [Fact]
    public void AutostartWritesAndRemovesRunEntry()
    {
        Start();
        static object? RunValue() => Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("SOLNOZO-Ai");
        Item("Запускать с Windows").PerformClick();
        Assert.True(Item("Запускать с Windows").Checked);
        Assert.NotNull(RunValue());
        Item("Запускать с Windows").PerformClick();
        Assert.False(Item("Запускать с Windows").Checked);
        Assert.Null(RunValue());
    }

    [Fact]
    public void HotkeyMessageOpensChat()
    {
        Start();
        // 0x0312 is WM_HOTKEY; zero parameters show any hotkey message opens the chat.
        var message = Message.Create(Bubble.Handle, 0x0312, IntPtr.Zero, IntPtr.Zero);
        typeof(BubbleForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Bubble, [message]);
        Assert.True(Chat.Visible);
    }

    [Fact]
    public void DragSavesLauncherSpotAndClickOpensChat()
    {
        Start();
        var bubble = Bubble;
        Raise(bubble, "OnMouseDown", 10, 10);
        Raise(bubble, "OnMouseMove", -90, -190);
        Raise(bubble, "OnMouseUp", -90, -190);
        // A drag by (−100, −200) from 1836, 930 gives 1736, 730.
        Assert.Equal(new Point(1736, 730), bubble.Location);
        Assert.Equal((1736, 730), (AppSettings.Load().BubbleX, AppSettings.Load().BubbleY));
        // A drag must not open the chat.
        Assert.Empty(Application.OpenForms.OfType<ChatForm>());
        Raise(bubble, "OnMouseDown", 10, 10);
        // A 1-px move still counts as a click.
        Raise(bubble, "OnMouseUp", 11, 10);
        Assert.True(Chat.Visible);
    }

    [Fact]
    public void ChatShowsItsErrorPanelWithoutBrowserRuntime()
    {
        Start();
        Item("Открыть SOLNOZO-Ai").PerformClick();
        // The error panel appears only after queued work runs, so messages are pumped up to 20
        // times.
        for (var i = 0; i < 20 && !Visible(Chat, "Попробовать снова"); i++) Application.DoEvents();
        Assert.True(Visible(Chat, "Попробовать снова"));
        Assert.True(Visible(Chat, "Установить Microsoft WebView2"));
    }

    /// <summary>
    /// Searches nested controls; &amp;&amp; binds before ||, so any visible descendant with the
    /// text matches.
    /// </summary>
    static bool Visible(Control parent, string text) =>
        parent.Controls.Cast<Control>().Any(control => control.Text == text && control.Visible || Visible(control, text));

    [Fact]
    public void ExitSavesLauncherSpot()
    {
        Start();
        Bubble.Location = new Point(300, 400);
        Item("Выйти").PerformClick();
        // Exit already ended the context; clearing it stops Dispose from ending it twice.
        _context = null;
        Assert.Empty(Application.OpenForms.OfType<BubbleForm>());
        Assert.Equal((300, 400), (AppSettings.Load().BubbleX, AppSettings.Load().BubbleY));
    }
}
