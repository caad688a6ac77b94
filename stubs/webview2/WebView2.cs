// Stands in for Microsoft.Web.WebView2.WinForms.WebView2 (the browser control) on non-Windows builds:
// the control itself draws nothing; its CoreWebView2 serves the page to a browser on a loopback port.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2? CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        // Events from the server's threads are raised on this control's UI thread, as the real control does.
        CoreWebView2 ??= new CoreWebView2(a =>
        {
            if (IsDisposed || !IsHandleCreated) return false;
            BeginInvoke(a);
            return true;
        });
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Stop();
        base.Dispose(disposing);
    }
}
