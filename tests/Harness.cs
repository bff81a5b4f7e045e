using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belridex.Tests
{
    // The merchant server on loopback: serves the bodies a test puts in Files and logs each path asked for.
    class Server : IDisposable
    {
        readonly HttpListener http = new HttpListener();
        public readonly Dictionary<string, string> Files = new Dictionary<string, string> { { "/orders/", "<p>orders</p>" } };
        public readonly List<string> Hits = new List<string>();
        public readonly string Origin = "http://127.0.0.1:" + FreePort();

        public Server()
        {
            http.Prefixes.Add(Origin + "/");
            http.Start();
            new Thread(() =>
            {
                while (http.IsListening)
                {
                    var c = http.GetContext();
                    string path = c.Request.Url.AbsolutePath, body;
                    lock (Hits) Hits.Add(path);
                    c.Response.StatusCode = Files.TryGetValue(path, out body) ? 200 : 404;
                    var b = Encoding.GetEncoding(28591).GetBytes(body ?? "");
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public int Count(string path) { lock (Hits) return Hits.Count(h => h == path); }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() => http.Close();
    }

    // OrdersForm run as App.Main runs it, with the page side of the WebView2 stand-in and what the
    // program opens in the system browser (a recording xdg-open). One UI thread runs every test's
    // form in turn: Mono posts every UI thread's continuations to the first one.
    class Ui : IDisposable
    {
        public static readonly string Opened = Path.Combine(Path.GetTempPath(), "belridex-opened.txt");
        static readonly BlockingCollection<Action> runs = new BlockingCollection<Action>();
        static readonly Thread ui;
        public readonly Server Server = new Server();
        public readonly StringWriter Out = new StringWriter();
        public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();
        public OrdersForm Form;

        static Ui()
        {
            var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belridex-bin")).FullName;
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + Opened + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + bin + "/xdg-open").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            ui = new Thread(() => { foreach (var run in runs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        // before runs after the settings are reset and before the form is made. Settings are
        // written on the UI thread only, as in the program.
        public Ui(Action<Server> before = null, bool waitLoad = true)
        {
            File.Delete(Opened);
            Console.SetOut(TextWriter.Synchronized(Out));
            var loaded = new ManualResetEventSlim();
            runs.Add(() =>
            {
                Application.DoEvents();   // drops a quit message that the last Quit left behind
                foreach (var k in new[] { "px", "py", "pw", "ph", "printer", "collapsed", "tabAlways", "hintShown" }) App.Set(k, "");
                App.Set("origin", Server.Origin);
                before?.Invoke(Server);
                Form = new OrdersForm();
                Form.Load += (o, e) => loaded.Set();
                var web = Form.Controls.OfType<WebView2>().First();
                Application.Run(Form);
                // The process would end here; in this one the timers and late page events would go on.
                foreach (var f in typeof(OrdersForm).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(System.Windows.Forms.Timer)))
                    ((IDisposable)f.GetValue(Form)).Dispose();
                var core = web.CoreWebView2;
                if (core != null) foreach (var f in typeof(CoreWebView2).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
                    f.SetValue(core, null);
                Ended.Set();
            });
            if (waitLoad) Assert.True(loaded.Wait(10000));
            else Wait(() => Form != null);
        }

        // Mono's Invoke runs the call on a pool thread itself; BeginInvoke does reach the UI thread.
        public T On<T>(Func<T> f) => Thread.CurrentThread == ui ? f() : (T)Form.EndInvoke(Form.BeginInvoke(f));
        public void On(Action a) => On(() => { a(); return 0; });
        public WebView2 Web => On(() => Form.Controls.OfType<WebView2>().First());
        // A line from the page: a JSON message, or a link it follows.
        public void Page(string line) => On(() => Web.CoreWebView2.FromPage(line));
        public T Field<T>(string name) => (T)typeof(OrdersForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        public ToolStripMenuItem Menu(string text) => On(() => Field<NotifyIcon>("tray").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text));
        public void Raise(object c, string on, EventArgs e) => On(() => c.GetType().GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e }));
        public bool Parked => On(() => Form.Location.X == -32000 && Form.Opacity == 0);
        public string OpenedText => File.Exists(Opened) ? File.ReadAllText(Opened) : "";

        public static void Wait(Func<bool> done, int ms = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!done()) { Assert.True(DateTime.Now < end, "timed out"); Thread.Sleep(50); }
        }

        public void Dispose()
        {
            if (!Ended.IsSet) On(() => Form.Quit());
            Ended.Wait(10000);
            Server.Dispose();
        }
    }
}
