// Stand-in for Microsoft.Web.WebView2 (Core and WinForms) where the Edge WebView2 runtime, a browser
// engine, does not exist (Mono). Only the members that src/ calls, named as in the real SDK. It runs no
// script: it fetches pages over HTTP, paints the current address, and takes the page's side from the
// console. A line on standard input that is a JSON object arrives as WebMessageReceived (what the
// page's window.chrome.webview.postMessage sends); any other line is a link the page follows.
// PostWebMessageAsJson and ExecuteScriptAsync write their argument to standard output.
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2PermissionKind { UnknownPermission = 0, Notifications = 4, ClipboardRead = 6 }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown = 0, Timeout = 7, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14 }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        // There is no native loader to look up here.
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // The real CreateAsync throws WebView2RuntimeNotFoundException when no runtime is
            // installed. Here it always succeeds and ignores browserExecutableFolder and options.
            // Its only side effect is creating the user data folder, which throws if a file
            // already holds that path.
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>
        /// parentWindow is ignored. The core made here has no view, so navigating through it
        /// repaints nothing, unlike the real controller, which hosts the browser in that window.
        /// </summary>
        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow) => Task.FromResult(new CoreWebView2Controller(new CoreWebView2(null)));

        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();
    }

    public class CoreWebView2Controller
    {
        internal CoreWebView2Controller(CoreWebView2 core) { CoreWebView2 = core; }
        public CoreWebView2 CoreWebView2 { get; }
    }

    public class CoreWebView2PrintSettings { public string PrinterName { get; set; } = ""; }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        readonly Control view;
        string document = "";

        internal CoreWebView2(Control view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>
        /// NewWindowRequested, PermissionRequested and ProcessFailed are never raised by this stub,
        /// while the real CoreWebView2 raises them for pop-ups, permission prompts and browser
        /// process crashes.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public async void Navigate(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            Source = uri;
            view?.Invalidate();
            var error = await Task.Run(() => Fetch(uri));
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(error == null, error ?? CoreWebView2WebErrorStatus.Unknown));
        }

        // null for a 2xx answer, else the error.
        static CoreWebView2WebErrorStatus? Fetch(string uri)
        {
            // Only the response status matters here: the body is never read or rendered, unlike a
            // real page load.
            try { using (WebRequest.Create(uri).GetResponse()) return null; }
            catch (WebException e)
            {
                switch (e.Status)
                {
                    case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                    case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                    case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                    default: return CoreWebView2WebErrorStatus.Unknown;
                }
            }
            catch (Exception) { return CoreWebView2WebErrorStatus.Unknown; }
        }

        public void Reload() => Navigate(Source);

        public async void NavigateToString(string htmlContent)
        {
            document = htmlContent;
            await Task.Yield();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown));
        }

        // The document's text, tags removed, printed on the named printer ("" is the default one).
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            // Unlike the real PrintAsync, which prints the rendered page, this one prints only the
            // stored HTML with its tags replaced by spaces and its entities decoded. All of it is
            // drawn into the first page's margins.
            string name = printSettings.PrinterName ?? "", text = WebUtility.HtmlDecode(Regex.Replace(document, "<[^>]*>", " ")).Trim();
            return Task.Run(() =>
            {
                if (name != "" && !PrinterSettings.InstalledPrinters.Cast<string>().Contains(name)) return CoreWebView2PrintStatus.PrinterUnavailable;
                try
                {
                    using (var doc = new PrintDocument { PrintController = new StandardPrintController() })
                    using (var font = new Font(FontFamily.GenericSansSerif, 10f))
                    {
                        if (name != "") doc.PrinterSettings.PrinterName = name;
                        doc.PrintPage += (s, e) => e.Graphics.DrawString(text, font, Brushes.Black, e.MarginBounds);
                        doc.Print();
                    }
                    return CoreWebView2PrintStatus.Succeeded;
                }
                catch (Exception) { return CoreWebView2PrintStatus.OtherError; }
            });
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine(javaScript);
            // The real method runs the script in the page and returns its JSON result. Here
            // nothing runs, the script goes to standard output, and the result is always "null".
            return Task.FromResult("null");
        }

        // No script runs here; the id is all the caller gets back.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(Guid.NewGuid().ToString());

        /// <summary>
        /// The real call delivers the message to the page's script. Here it only goes to standard
        /// output, where tests read it back.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) => Console.WriteLine(webMessageAsJson);

        // The page's side: a JSON object is a message it posts, any other text a link it follows.
        public void FromPage(string line)
        {
            line = line.Trim();
            if (line.StartsWith("{")) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(line));
            else if (line != "") Navigate(line);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2() { SetStyle(ControlStyles.ResizeRedraw, true); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        /// <summary>
        /// environment is ignored and there is no runtime check. The first call also starts one
        /// background thread that reads standard input and marshals each line to this control's UI
        /// thread as page input. Later calls return at once, so only one reader ever exists.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return Task.CompletedTask;
            var core = CoreWebView2 = new CoreWebView2(this);
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) { var l = line; BeginInvoke((Action)(() => core.FromPage(l))); }
            }) { IsBackground = true }.Start();
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The control paints the current address as wrapped black text instead of any page
            // content.
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source, Font, ClientRectangle, Color.Black, TextFormatFlags.WordBreak);
        }
    }
}
