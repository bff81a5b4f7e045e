using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Belridex
{
    // The start, the settings, and what the window needs of the screen and the server.
    static class App
    {
        public static bool StartHidden, Dev;
        // The program's folder: settings, the WebView2 loader DLL and the WebView2 profile.
        public static readonly string Home = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string SettingsFile = Path.Combine(Home, "settings.txt");
        static readonly Dictionary<string, string> settings = File.Exists(SettingsFile)
            ? File.ReadAllLines(SettingsFile).Where(l => l.Contains('=')).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1))
            : new Dictionary<string, string>();
        static readonly float dpi;

        public static readonly Icon AppIcon = new Icon(typeof(App).Assembly.GetManifestResourceStream("Belridex.app.ico"));
        public static readonly Color Teal = Color.FromArgb(0, 150, 136), TealDark = Color.FromArgb(0, 105, 92);

        static App()
        {
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX;
        }

        [STAThread]
        static void Main(string[] args)
        {
            StartHidden = args.Contains("--hidden");
            Dev = args.Contains("--dev");
            SetAutostart(Get("autostart", "1") == "1");
            Application.Run(new OrdersForm());
        }

        public static int ScaleForDpi(int px) => (int)Math.Round(px * dpi / 96f);

        public static Rectangle WorkArea => Screen.PrimaryScreen.WorkingArea;

        public static bool OnScreen(Rectangle r) => Screen.AllScreens.Any(s => s.Bounds.IntersectsWith(r));

        public static string Get(string key, string def) => settings.TryGetValue(key, out var v) ? v : def;

        public static int GetInt(string key, int def) => int.TryParse(Get(key, ""), out var v) ? v : def;

        public static void Set(string key, string value)
        {
            settings[key] = value;
            File.WriteAllLines(SettingsFile, settings.Select(p => p.Key + "=" + p.Value));
        }

        // Mono's shell execute can't open an address, so elsewhere xdg-open does it.
        public static void Open(string url) => Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false } : new ProcessStartInfo(url));

        // The merchant server: the setting "origin", by default the stand-in server (stubs/server) on this machine.
        public static string Origin => Get("origin", "http://127.0.0.1:8765");
        public static string Url => Origin + "/orders/";
        public static string Dashboard => Origin + "/dashboard/";

        // Start with Windows: the current user's Run entry, which starts hidden.
        public static void SetAutostart(bool on)
        {
            Set("autostart", on ? "1" : "0");
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (on) k.SetValue("Belridex", "\"" + typeof(App).Assembly.Location + "\" --hidden");
                else k.DeleteValue("Belridex", false);
            }
        }
    }
}
