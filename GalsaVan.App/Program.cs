/*
 * Runs the app as a single instance that handles galsavan: links. Velopack hooks run first and
 * register or remove the per-user URL scheme. A named mutex picks the first instance. A later
 * launch sends its link over a named pipe and exits. The first instance registers the scheme,
 * creates the window and starts a background pipe server that passes each received line to
 * MainForm.OpenLink.
 */
using System.IO;
using System.IO.Pipes;
using Velopack;

namespace GalsaVan.App;

internal static class Program
{
    public const string Scheme = "galsavan";
    private const string PipeName = "GALSAVAN-links";
    /// <summary>
    /// Held in a static field for the whole run, so the mutex stays owned and later launches find
    /// it taken.
    /// </summary>
    private static Mutex? _single;

    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack's hooks (install / update / uninstall) run before anything else - when they
        // fire this process only applies the update or removes the app, then exits.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => RegisterScheme())
            .OnAfterUpdateFastCallback(_ => RegisterScheme())
            .OnBeforeUninstallFastCallback(_ => UnregisterScheme())
            .Run();

        // Takes the first argument starting with the scheme and a colon, ignoring case; a shell
        // launch passes the whole link as one argument through the quoted %1 registered below.
        var link = args.FirstOrDefault(a => a.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase));
        _single = new Mutex(true, "GALSAVAN-single-instance", out bool first);
        if (!first)
        {
            // A second launch with no link simply exits.
            if (link != null) Forward(link);
            return;
        }
        RegisterScheme();
        ApplicationConfiguration.Initialize();
        var form = new MainForm(link);
        StartLinkServer(form);
        Application.Run(form);
    }

    private static void RegisterScheme()
    {
        // Per-user registration — no elevation needed. Re-run from the update hooks too, so the
        // pointer always names the current install folder.
        try
        {
            var exe = Environment.ProcessPath!;
            // Written under the current user's classes key, which Windows reads as a URL protocol
            // handler.
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            k.SetValue("", "URL:GALSAVAN");
            k.SetValue("URL Protocol", "");
            using var icon = k.CreateSubKey("DefaultIcon");
            icon.SetValue("", $"\"{exe}\",0");
            using var cmd = k.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch { }
    }

    private static void UnregisterScheme()
    {
        // false means no error if the key is already gone.
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + Scheme, false); }
        catch { }
    }

    private static void Forward(string link)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to three seconds for the first instance's server; on any failure the link
            // is silently dropped.
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(link);
        }
        catch { }
    }

    private static void StartLinkServer(MainForm form)
    {
        // A background thread, so it does not keep the process alive once the window closes.
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // Only one server instance at a time; each connection carries one line, then
                    // the pipe is disposed and a new one waits for the next launch. After an error
                    // the loop pauses half a second and retries.
                    using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                    pipe.WaitForConnection();
                    using var reader = new StreamReader(pipe);
                    // Empty lines and a closed stream are ignored.
                    if (reader.ReadLine() is { Length: > 0 } l) form.OpenLink(l);
                }
                catch { Thread.Sleep(500); }
            }
        }) { IsBackground = true, Name = "LinkServer" };
        thread.Start();
    }
}
