namespace TDAi.Desktop;

/// <summary>
/// Entry point. The application lives in the tray through DesktopContext, so no main form is run.
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new DesktopContext());
    }

    /// <summary>
    /// A new icon from the embedded app.ico on each call, because DesktopContext disposes the one it
    /// gets on exit.
    /// </summary>
    internal static Icon LoadIcon()
    {
        using var stream = typeof(Program).Assembly.GetManifestResourceStream("TDAi.Desktop.app.ico")!;
        return new Icon(stream);
    }
}
