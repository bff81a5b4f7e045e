using System;
using System.IO;
using System.Net;

namespace Belridex
{
    // Automatic update: the manifest update.txt under App.Origin holds the newest version on its
    // first line and the installer's address (absolute, or relative to App.Origin) on its second.
    static class Updater
    {
        // The downloaded installer's path when the server has a newer version, else null.
        public static string Check()
        {
            try
            {
                using (var web = new WebClient())
                {
                    var lines = web.DownloadString(App.Origin + "/update.txt").Split('\n');
                    if (new Version(lines[0].Trim()) <= typeof(Updater).Assembly.GetName().Version) return null;
                    var url = new Uri(new Uri(App.Origin + "/"), lines[1].Trim());
                    var dir = Path.Combine(App.Home, "update");
                    Directory.CreateDirectory(dir);
                    var file = Path.Combine(dir, Path.GetFileName(url.LocalPath));
                    web.DownloadFile(url, file);
                    return file;
                }
            }
            catch { return null; }
        }
    }
}
