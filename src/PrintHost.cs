using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Belridex
{
    // Silent receipt printing through a WebView2 of its own, made from the page's environment.
    class PrintHost
    {
        readonly CoreWebView2Environment env;
        readonly Form parent = new Form { ShowInTaskbar = false };
        CoreWebView2Controller view;

        public PrintHost(CoreWebView2Environment env) { this.env = env; }

        // Returns "" when the receipt was printed, else a short error text. PrintAsync shows no dialog;
        // OrdersForm only asks for silent printing.
        public async Task<string> Print(string html, bool silent, string printerName)
        {
            if (view == null) view = await env.CreateCoreWebView2ControllerAsync(parent.Handle);
            var core = view.CoreWebView2;
            var loaded = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> done = (s, e) => loaded.TrySetResult(e.IsSuccess);
            core.NavigationCompleted += done;
            core.NavigateToString(html);
            bool ok = await loaded.Task;
            core.NavigationCompleted -= done;
            if (!ok) return "تعذّر تحميل الإيصال";
            var settings = env.CreatePrintSettings();
            settings.PrinterName = printerName;
            var status = await core.PrintAsync(settings);
            if (status == CoreWebView2PrintStatus.Succeeded) return "";
            return status == CoreWebView2PrintStatus.PrinterUnavailable ? "الطابعة غير متاحة" : "تعذّرت الطباعة";
        }
    }
}
