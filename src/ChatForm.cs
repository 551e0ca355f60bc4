/*
 * Hosts the chat page in a WebView2 control inside a resizable window that switches between a
 * compact size and a near-full-screen size, and hides itself instead of closing. InitializeBrowser
 * creates the browser lazily on the first Shown event and sets _initialized only after every
 * handler is attached. Until then, and whenever a navigation or the browser process fails, the
 * _error panel covers the page with a status text and optional retry and install buttons.
 * Top-level navigation, frames, new windows, sub-resource requests, permissions, certificate
 * errors and downloads are all intercepted, and UrlPolicy decides which addresses pass. A close by
 * the user, Escape and the collapse button all call the owner's collapse callback; only
 * ExitApplication lets the form really close.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TDAi.Desktop;

sealed class ChatForm : Form
{
    readonly WebView2 _web = new() { Dock = DockStyle.Fill, AllowExternalDrop = true };
    readonly Action _collapse;
    readonly Action _togglePin;
    readonly Label _status;
    readonly Panel _error;
    readonly Button _retry;
    readonly Button _runtime;
    readonly Button _pin;
    /// <summary>
    /// The client size restored when leaving full-window mode, starting at 440 by 650. It is
    /// updated after a user resize in compact mode and when full mode is entered.
    /// </summary>
    Size _compactSize = new(440, 650);
    bool _initialized;
    /// <summary>
    /// Blocks a second concurrent InitializeBrowser, such as a retry click while the call from
    /// Shown is still awaiting.
    /// </summary>
    bool _initializing;
    /// <summary>
    /// Set by ExitApplication so that FormClosing lets the close go through instead of collapsing.
    /// </summary>
    bool _exit;
    /// <summary>
    /// True in full-window mode; it also chooses which address the page is loaded with.
    /// </summary>
    bool _full;

    internal ChatForm(Action collapse, Action togglePin, Icon icon)
    {
        _collapse = collapse;
        _togglePin = togglePin;
        Text = "SOLNOZO-Ai — VALVONOR";
        Icon = icon;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = _compactSize;
        MinimumSize = new Size(340, 420);
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.Sizable;
        BackColor = Color.White;
        // Lets the form's KeyDown see Escape before the focused child control does.
        KeyPreview = true;

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 44,
            BackColor = Color.FromArgb(28, 94, 170)
        };
        var title = new Label
        {
            Dock = DockStyle.Fill,
            Text = "  SOLNOZO-Ai  ·  VALVONOR",
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        };
        // Only a left-button press releases mouse capture and sends the native message to this
        // window's handle; other buttons do nothing here.
        title.MouseDown += (_, e) =>
        {
            if (e.Button is MouseButtons.Left)
            {
                NativeMethods.ReleaseCapture();
                NativeMethods.SendMessageW(Handle, 0xA1, 2, 0);
            }
        };
        _pin = HeaderButton("●", "Поверх окон", (_, _) => _togglePin());
        var fullButton = HeaderButton("↗", "Полное окно", (_, _) => SetFullWindow(!_full));
        var collapseButton = HeaderButton("—", "Свернуть в Ai", (_, _) => _collapse());
        header.Controls.Add(title);
        header.Controls.Add(_pin);
        header.Controls.Add(fullButton);
        header.Controls.Add(collapseButton);

        _error = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(28) };
        _status = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 110,
            Text = "Открываю SOLNOZO-Ai…",
            Font = new Font("Segoe UI", 11),
            ForeColor = Color.FromArgb(35, 58, 83)
        };
        _retry = new Button
        {
            Dock = DockStyle.Top,
            Height = 42,
            Text = "Попробовать снова",
            Visible = false
        };
        _runtime = new Button
        {
            Dock = DockStyle.Top,
            Height = 42,
            Text = "Установить Microsoft WebView2",
            Visible = false
        };
        // Once the browser exists, a retry only hides the panel and reloads. Before that, it
        // reruns InitializeBrowser, which ignores the call while an initialization is in progress.
        _retry.Click += async (_, _) =>
        {
            if (_initialized) { _error.Hide(); _web.Reload(); }
            else await InitializeBrowser();
        };
        _runtime.Click += (_, _) => OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/#download-section");
        _error.Controls.Add(_runtime);
        _error.Controls.Add(_retry);
        _error.Controls.Add(_status);

        Controls.Add(_web);
        Controls.Add(_error);
        Controls.Add(header);
        // The error panel sits above the browser and the header above both, so the status covers
        // the page but the header buttons stay usable.
        _error.BringToFront();
        header.BringToFront();

        FormClosing += (_, e) =>
        {
            // A close started by the user becomes a collapse; a close after ExitApplication or for
            // any other reason goes ahead.
            if (_exit || e.CloseReason is not CloseReason.UserClosing) return;
            e.Cancel = true;
            _collapse();
        };
        Shown += async (_, _) => await InitializeBrowser();
        KeyDown += (_, e) =>
        {
            if (e.KeyCode is not Keys.Escape) return;
            e.Handled = true;
            _collapse();
        };
        // Gives the browser control its own Escape handler, so Escape also collapses while the
        // page has focus.
        _web.KeyDown += (_, e) =>
        {
            if (e.KeyCode is not Keys.Escape) return;
            e.Handled = true;
            _collapse();
        };
        ResizeEnd += (_, _) =>
        {
            // Only user resizes in compact mode with a normal window state are remembered as the
            // compact size.
            if (!_full && WindowState == FormWindowState.Normal) _compactSize = ClientSize;
        };
        // Runs on every handle creation, so a recreated handle gets RoundWindow again.
        HandleCreated += (_, _) => NativeMethods.RoundWindow(Handle);
    }

    static Button HeaderButton(string text, string accessible, EventHandler action)
    {
        var button = new Button
        {
            Dock = DockStyle.Right,
            Width = 42,
            Text = text,
            AccessibleName = accessible,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(28, 94, 170),
            TabStop = true
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += action;
        return button;
    }

    internal void UpdatePinned(bool value)
    {
        TopMost = value;
        _pin.Text = value ? "●" : "○";
        _pin.AccessibleName = value ? "Отключить поверх окон" : "Закрепить поверх окон";
    }

    /// <summary>
    /// Shows the chat next to point, which is the launcher's location. In compact mode it first
    /// shrinks the minimum size and the size to the screen's working area, then places the
    /// bottom-right corner 60 pixels right of and below point. For example, point (1800, 900) with
    /// a 440×650 window gives (1420, 310) before Clamp.
    /// </summary>
    internal void ExpandAt(Point point, bool full = false)
    {
        if (full != _full) SetFullWindow(full);
        if (!_full)
        {
            var area = Screen.FromPoint(point).WorkingArea;
            // MinimumSize is lowered before Size is set, otherwise the minimum would hold the size
            // above the working area.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
            Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
            Location = BubbleForm.Clamp(new Point(point.X + 60 - Width, point.Y + 60 - Height), Size);
        }
        if (WindowState is FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        if (_initialized) _web.Focus();
    }

    /// <summary>
    /// Switches between compact and full-window mode; a call with the current mode does nothing.
    /// Entering full mode saves the compact size and fills the current screen's working area, minus
    /// a 12-pixel margin, with at least 340 by 420 but never more than the area. For example, a
    /// 1920×1040 area gives a 1896×1016 window placed 12 pixels in from the area's corner.
    /// </summary>
    internal void SetFullWindow(bool full)
    {
        if (full == _full) return;
        _full = full;
        if (full)
        {
            _compactSize = ClientSize;
            var area = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
            Bounds = new Rectangle(area.Left + 12, area.Top + 12, Math.Min(area.Width, Math.Max(340, area.Width - 24)), Math.Min(area.Height, Math.Max(420, area.Height - 24)));
        }
        else
        {
            ClientSize = _compactSize;
            Location = BubbleForm.Clamp(Location, Size);
        }
        // Before initialization, InitializeBrowser picks the address from _full instead.
        if (_initialized)
            _web.CoreWebView2.Navigate(full ? "https://assistant.example/?desktop=1&widget=0" : "https://assistant.example/?desktop=1&widget=1");
    }

    /// <summary>
    /// Returns early when the browser is already initialized, when initialization is running, or
    /// when the form is disposed. Any exception leaves _initialized false and shows the panel with
    /// retry and install buttons, so a retry can run it again.
    /// </summary>
    async Task InitializeBrowser()
    {
        if (_initialized || _initializing || IsDisposed) return;
        _initializing = true;
        ShowStatus("Открываю SOLNOZO-Ai…", false);
        try
        {
            // Called for its exception: without an installed runtime it throws
            // WebView2RuntimeNotFoundException before any folder or environment is created.
            _ = CoreWebView2Environment.GetAvailableBrowserVersionString();

            Directory.CreateDirectory(AppSettings.ProfileDirectory);
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: AppSettings.ProfileDirectory);
            // The form can be disposed during the await, so the method stops before it touches the
            // control.
            if (IsDisposed) return;
            await _web.EnsureCoreWebView2Async(environment);
            var core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            core.Settings.UserAgent += " SOLNOZO-AiDesktop/0.2.0";
            core.NavigationStarting += (_, e) =>
            {
                // Top-level navigation continues only for addresses that pass TrustedSite or
                // OwnBlob. Any other address is cancelled and, only when the user started the
                // navigation, handed to OpenExternal.
                if (UrlPolicy.TrustedSite(e.Uri) || UrlPolicy.OwnBlob(e.Uri)) return;
                e.Cancel = true;
                if (e.IsUserInitiated) OpenExternal(e.Uri);
            };
            core.FrameNavigationStarting += (_, e) => { if (!UrlPolicy.TrustedResource(e.Uri)) e.Cancel = true; };
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (e.IsUserInitiated) OpenExternal(e.Uri);
            };
            // The "*" filter over all contexts sends every request through WebResourceRequested.
            // There, a URI that fails TrustedResource gets an empty 403 response.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                if (!UrlPolicy.TrustedResource(e.Request.Uri))
                    e.Response = environment.CreateWebResourceResponse(Stream.Null, 403, "Blocked", "Content-Type: text/plain\r\n");
            };
            core.PermissionRequested += (_, e) =>
            {
                // Every permission request is denied without a prompt.
                e.State = CoreWebView2PermissionState.Deny;
                e.Handled = true;
            };
            core.ServerCertificateErrorDetected += (_, e) => e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            // The app takes over each download: the save dialog suggests a cleaned name, OK sets
            // the target path, and any other result cancels the download.
            core.DownloadStarting += (_, e) =>
            {
                e.Handled = true;
                using var dialog = new SaveFileDialog
                {
                    FileName = SafeFilename(e.ResultFilePath),
                    Title = "Сохранить файл из SOLNOZO-Ai",
                    OverwritePrompt = true,
                    RestoreDirectory = true,
                    AddExtension = true
                };
                if (dialog.ShowDialog(this) is DialogResult.OK) e.ResultFilePath = dialog.FileName;
                else e.Cancel = true;
            };
            core.NavigationCompleted += (_, e) =>
            {
                // A navigation cancelled in NavigationStarting (an external link) leaves the
                // current page in place, so it is not a connection error.
                if (e.WebErrorStatus is CoreWebView2WebErrorStatus.OperationCanceled) return;
                // A failed navigation shows the connection error with retry; a successful one
                // hides the panel, including after a retry reload.
                if (!e.IsSuccess) ShowStatus("Не удалось открыть SOLNOZO-Ai. Проверьте подключение к интернету.", true);
                else _error.Hide();
            };
            // Because _initialized is already true here, the retry button shown after a process
            // failure reloads the page.
            core.ProcessFailed += (_, _) => ShowStatus("Окно SOLNOZO-Ai нужно обновить. Ваши диалоги сохранены на сервере.", true);
            // Set only after every handler is attached; from this point, retry reloads and
            // SetFullWindow navigates directly.
            _initialized = true;
            core.Navigate(_full ? "https://assistant.example/?desktop=1&widget=0" : "https://assistant.example/?desktop=1&widget=1");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowStatus("Для SOLNOZO-Ai нужен компонент Microsoft WebView2. Установите его с сайта Microsoft и попробуйте снова.", true, true);
        }
        catch (Exception)
        {
            ShowStatus("Не удалось открыть SOLNOZO-Ai. Попробуйте снова или обновите Microsoft WebView2.", true, true);
        }
        finally { _initializing = false; }
    }

    /// <summary>
    /// The one place that fills the error panel and raises it over the browser. It does nothing
    /// once the form is disposed, because async code can still call it after that.
    /// </summary>
    void ShowStatus(string text, bool retry, bool runtime = false)
    {
        if (IsDisposed) return;
        _status.Text = text;
        _retry.Visible = retry;
        _runtime.Visible = runtime;
        _error.Show();
        _error.BringToFront();
    }

    /// <summary>
    /// Keeps only the last path segment and replaces each invalid file-name character with an
    /// underscore, so "C:\dl\report?.pdf" becomes "report_.pdf". An empty or blank result falls
    /// back to a fixed default name.
    /// </summary>
    static string SafeFilename(string value)
    {
        var name = Path.GetFileName(value);
        foreach (var item in Path.GetInvalidFileNameChars()) name = name.Replace(item, '_');
        return string.IsNullOrWhiteSpace(name) ? "SOLNOZO-Ai-file.bin" : name;
    }

    /// <summary>
    /// Opens only values that pass ExternalLink, as an absolute URI with the shell's default
    /// handler. A parse or launch exception shows a message instead of propagating.
    /// </summary>
    static void OpenExternal(string value)
    {
        if (!UrlPolicy.ExternalLink(value)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new Uri(value, UriKind.Absolute).AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { MessageBox.Show("Не удалось открыть ссылку. Проверьте браузер по умолчанию.", "SOLNOZO-Ai"); }
    }

    internal void ExitApplication()
    {
        // Must come before Close so that the FormClosing handler lets this close through.
        _exit = true;
        Close();
    }
}
