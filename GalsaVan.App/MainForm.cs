/*
 * Hosts the web UI in WebView2 and bridges it to an AppController. Page messages go to
 * HandleAsync, and the controller calls back through PostEvent, Notify, RequestQuit and
 * PickFolder, each marshalled to the UI thread with BeginInvoke. InitAsync runs on Load: it
 * creates the browser, then the controller, then a one-second publish timer and a 30-second
 * refresh timer. A link that arrives before the controller exists waits in _pendingLink, and the
 * first close waits until the controller has finished disposing.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GalsaVan.App;

/// The window: the web UI in WebView2, from a virtual host mapped to the local ui folder.
public sealed class MainForm : Form
{
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
    /// <summary>
    /// Used only for balloon notifications; clicking a balloon restores and focuses the window.
    /// </summary>
    private readonly NotifyIcon _tray;
    private AppController? _app;
    private bool _compact;
    private Rectangle _fullBounds;
    private string? _pendingLink;
    /// <summary>
    /// Set when the first close is deferred, so the Close() issued after disposal passes straight
    /// through the handler.
    /// </summary>
    private bool _closing;

    public MainForm(string? link = null)
    {
        _pendingLink = link;
        Text = "GALSAVAN";
        Width = 1280; Height = 880; MinimumSize = new Size(420, 560);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(9, 38, 75);
        // Uses the executable's own icon; if extraction fails the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        _tray = new NotifyIcon
        {
            Icon = Icon ?? SystemIcons.Application, Text = "GALSAVAN", Visible = true,
        };
        _tray.BalloonTipClicked += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
        Controls.Add(_web);
        Load += async (_, _) => await InitAsync();
        // The first close is called off until the controller has finished its cleanup; then the
        // window closes for real.
        FormClosing += async (_, e) =>
        {
            if (_closing) return;
            _tick.Stop();
            _tray.Visible = false;
            // If InitAsync never created the controller, for example because WebView2 failed, the
            // window closes at once.
            if (_app == null) return;
            e.Cancel = true; _closing = true;
            await _app.DisposeAsync();
            Close();
        };
    }

    /// A link handed over by another launch. Until the controller exists it is kept as the
    /// pending link and opened once the UI is ready.
    public void OpenLink(string link)
    {
        // Called from the link server's background thread, so the work is posted to the UI thread.
        BeginInvoke(new Action(async () =>
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            if (_app == null) { _pendingLink = link; return; }
            await _app.OpenLinkAsync(link);
        }));
    }

    // ---- compact / Always on Top ----

    private void SetCompact(bool on)
    {
        // Repeated requests for the current state are ignored, which keeps _fullBounds from being
        // overwritten with the compact size.
        if (on == _compact) return;
        _compact = on;
        if (on)
        {
            // Saves the full-size position and size so turning compact off can restore them.
            _fullBounds = Bounds;
            TopMost = true;
            Size = new Size(460, 720);
        }
        else
        {
            TopMost = false;
            if (_fullBounds.Width > 0) Bounds = _fullBounds;
        }
    }

    // ---- AppController → UI bridge ----

    private void PostEvent(string json)
    {
        // The controller may call from any thread. A message sent before CoreWebView2 exists is
        // dropped.
        BeginInvoke(new Action(() =>
        {
            if (_web.CoreWebView2 != null) _web.CoreWebView2.PostWebMessageAsJson(json);
        }));
    }

    private void Notify(string title, string text)
    {
        BeginInvoke(new Action(() =>
        {
            if (ContainsFocus) return; // the pilot is already looking at the window
            // The body is cut to 200 characters plus an ellipsis; a 350-character message shows
            // its first 200.
            _tray.ShowBalloonTip(5000, title, text.Length > 200 ? text[..200] + "…" : text, ToolTipIcon.Info);
        }));
    }

    private void RequestQuit()
    {
        // Close goes through the FormClosing handler, so the controller is disposed as on any
        // other close.
        BeginInvoke(new Action(Close));
    }

    /// The web UI can't browse local folders, so the window shows the folder dialog
    /// and hands the chosen path back (null when cancelled).
    private Task<string?> PickFolder(string? initial)
    {
        // The modal dialog must run on the UI thread. The TaskCompletionSource lets the controller
        // await the choice, or an exception, from any thread.
        var picked = new TaskCompletionSource<string?>();
        BeginInvoke(new Action(() =>
        {
            try
            {
                using var dlg = new FolderBrowserDialog
                {
                    Description = "Choose your MSFS Community folder",
                    UseDescriptionForTitle = true,
                    InitialDirectory = initial != null && Directory.Exists(initial) ? initial : "",
                };
                picked.SetResult(dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null);
            }
            catch (Exception ex) { picked.SetException(ex); }
        }));
        return picked.Task;
    }

    private async void Web_WebMessage(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var json = e.WebMessageAsJson;
        // The compact toggle is found by substring matching on the raw JSON, so the window resizes
        // before the controller sees the same command; this only matches when the page sends these
        // exact character sequences.
        if (json.Contains("\"cmd\":\"compact\""))
            SetCompact(json.Contains("\"on\":true"));
        // Every message, compact included, still goes to the controller.
        await _app!.HandleAsync(json);
    }

    /// <summary>
    /// Once a second the controller pushes its state to the page.
    /// </summary>
    private void Tick_Tick(object? s, EventArgs e) => _app!.Publish();

    private async void Auto_Tick(object? s, EventArgs e) => await _app!.AutoRefreshAsync();

    private async void MainForm_Activated(object? s, EventArgs e) => await _app!.AutoRefreshAsync();

    private async Task InitAsync()
    {
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(AppPaths.Data, "webview"));
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "GALSAVAN needs the Microsoft Edge WebView2 Runtime, which comes with Windows 10 and 11.\n\n" +
                "Install it from https://go.microsoft.com/fwlink/p/?LinkId=2124703 and start GALSAVAN again.\n\n" + ex.Message,
                "GALSAVAN", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // _app is still null here, so the closing handler lets the window close immediately.
            Close();
            return;
        }
        var wv = _web.CoreWebView2;
        // Developer tools are on only while a debugger is attached.
        wv.Settings.AreDevToolsEnabled = System.Diagnostics.Debugger.IsAttached;
        wv.Settings.IsStatusBarEnabled = false;
        wv.Settings.AreDefaultContextMenusEnabled = false;
        wv.Settings.IsGeneralAutofillEnabled = false;
        wv.Settings.AreBrowserAcceleratorKeysEnabled = false;
        wv.Settings.IsPasswordAutosaveEnabled = false;
        wv.SetVirtualHostNameToFolderMapping("app.elvivex", AppPaths.Ui,
            CoreWebView2HostResourceAccessKind.Allow); // the local ui folder, served as https://app.elvivex
        wv.NewWindowRequested += (_, e) =>
        {
            // Handled stops WebView2 opening its own popup. Only http, https and mailto targets
            // reach the shell; anything else is dropped.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true });
        }; // any target=_blank inside the UI opens in the pilot's browser

        // Created only after WebView2 is ready; until this point the handlers above and OpenLink
        // see _app as null.
        _app = new AppController(PostEvent, Notify, RequestQuit, PickFolder);
        // The handler is attached before navigation so the page's first messages are received.
        wv.WebMessageReceived += Web_WebMessage;
        wv.Navigate("https://app.elvivex/index.html");
        _tick.Tick += Tick_Tick;
        _tick.Start();
        // A link from the command line, or one forwarded before now, is opened once without
        // awaiting; clearing the field first stops it being opened again.
        if (_pendingLink is { } pl) { _pendingLink = null; _ = _app.OpenLinkAsync(pl); }

        // periodic refresh, and again whenever the window is activated
        var auto = new System.Windows.Forms.Timer { Interval = 30_000 };
        auto.Tick += Auto_Tick;
        auto.Start();
        Activated += MainForm_Activated;
    }
}
