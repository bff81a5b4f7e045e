using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace Belridex.Tests
{
    public class OrdersFormTests
    {
        [Fact]
        public void StartPlacesWindowAtRightEdgeLoadsOrdersPageAndAppliesSavedCollapse()
        {
            using (var ui = new Ui())
            {
                // Waiting for the first /orders/ request ensures the initial load has reached the
                // server before placement and settings are checked.
                Ui.Wait(() => ui.Server.Count("/orders/") == 1);
                // With no saved bounds, the window's right edge sits ScaleForDpi(8) inside the
                // work area's right edge and its top ScaleForDpi(16) below the work area's top.
                Assert.Equal(new Point(App.WorkArea.Right - App.ScaleForDpi(8), App.WorkArea.Top + App.ScaleForDpi(16)), ui.On(() => new Point(ui.Form.Right, ui.Form.Top)));
                Assert.Equal(App.Url, ui.On(() => ui.Web.CoreWebView2.Source));
                Assert.False(ui.On(() => ui.Web.CoreWebView2.Settings.AreDevToolsEnabled));
                // The upd timer runs outside dev mode; DevModeTurnsDevToolsOnAndUpdatesOff checks
                // the opposite.
                Assert.True(ui.Field<Timer>("upd").Enabled);
            }
            // A second start with collapsed saved as "1" must come up parked.
            using (var ui = new Ui(s => App.Set("collapsed", "1")))
                Assert.True(ui.Parked);
        }

        [Fact]
        public void SavedBoundsAreUsedOnScreenOnlyAndMovesAreSaved()
        {
            using (var ui = new Ui(s => { App.Set("px", "100"); App.Set("py", "50"); App.Set("pw", "400"); App.Set("ph", "500"); }))
            {
                // The saved px, py, pw and ph map to X, Y, Width and Height in that order.
                Assert.Equal(new Rectangle(100, 50, 400, 500), ui.On(() => ui.Form.Bounds));
                ui.On(() => ui.Form.Location = new Point(120, 60));
                // The new location is saved asynchronously, so the test polls until px and py read
                // back as "120,60".
                Ui.Wait(() => App.Get("px", "") + "," + App.Get("py", "") == "120,60");
                // Dragging by the header goes through Native.Drag.
                ui.Raise(ui.On(() => ui.Form.Controls.OfType<Panel>().First()), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            }
            // At −5000, −5000 the saved spot lies on no screen, so it is dropped and the default
            // right-edge placement from the first fact is used.
            using (var ui = new Ui(s => { App.Set("px", "-5000"); App.Set("py", "-5000"); }))
                Assert.Equal(App.WorkArea.Right - App.ScaleForDpi(8), ui.On(() => ui.Form.Right));
        }

        [Fact]
        public void EdgesHitTestAsResizeBordersWithCornersFirst()
        {
            using (var ui = new Ui())
            {
                var b = ui.On(() => ui.Form.Bounds);
                // WndProc is protected, so it is called through reflection.
                var wndProc = typeof(OrdersForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                Func<int, int, int> hit = (x, y) => ui.On(() =>
                {
                    // lParam carries y in its high 16 bits and x in its low 16 bits. x is masked
                    // so a negative x cannot spill into y; for example, x 100 and y 200 give (200
                    // << 16) | 100 = 13107300.
                    var args = new object[] { Message.Create(ui.Form.Handle, 0x84, IntPtr.Zero, (IntPtr)((y << 16) | (x & 0xFFFF))) };
                    // Message is a struct passed by reference, so reflection writes the handled
                    // copy back into args[0], and Result is read from there.
                    wndProc.Invoke(ui.Form, args);
                    return (int)((Message)args[0]).Result;
                });
                // One pixel in from the left and two up from the bottom lies in both the left and
                // the bottom bands. Expecting 16 proves the corner is tested before either edge.
                Assert.Equal(16, hit(b.Left + 1, b.Bottom - 2));    // bottom left, before bottom or left
                Assert.Equal(10, hit(b.Left + 2, b.Top + 100));     // left
                Assert.NotEqual(12, hit(b.Left + 100, b.Top + 10)); // the header below the 3 px top edge
            }
        }

        [Fact]
        public void HiddenStartIsParkedCollapsedAndSyncsTheTab()
        {
            App.StartHidden = true;
            try
            {
                using (var ui = new Ui(s => App.Set("tabAlways", "1")))
                {
                    Assert.True(ui.Parked);
                    // tabAlways makes the tab visible even though no count is pending.
                    Assert.True(ui.On(() => ui.Field<SideTab>("tab").Visible));
                }
            }
            finally { App.StartHidden = false; }
        }

        [Fact]
        public void PendingOrdersCountOnTabAndTrayAndARisePopsTheWindowUp()
        {
            using (var ui = new Ui())
            {
                var tab = ui.Field<SideTab>("tab");
                ui.Page("{\"t\":\"collapse\"}");
                // A rise from 0 to 2 pending orders pops a parked window back up and puts the
                // count in the tray text.
                ui.Page("{\"t\":\"pending\",\"n\":2}");
                Assert.False(ui.Parked);
                Assert.Contains("2", ui.On(() => ui.Field<NotifyIcon>("tray").Text));
                ui.Page("{\"t\":\"collapse\"}");
                Assert.True(ui.On(() => tab.Visible));
                Assert.Equal("2", ui.On(() => tab.Controls[0].Text));
                // Going from 2 to 1 is a drop, so the window stays parked and only the tab's
                // number changes.
                ui.Page("{\"t\":\"pending\",\"n\":1}");   // a drop does not pop up
                Assert.True(ui.Parked);
                Assert.Equal("1", ui.On(() => tab.Controls[0].Text));
                // At 0 the tab hides, because tabAlways is off, and the tray text returns to the
                // plain title.
                ui.Page("{\"t\":\"pending\",\"n\":0}");
                Assert.False(ui.On(() => tab.Visible));
                Assert.Equal("سنابل — الطلبات", ui.On(() => ui.Field<NotifyIcon>("tray").Text));
            }
        }

        [Fact]
        public void CollapseAndExpandFromButtonCloseTabMenuAndPage()
        {
            using (var ui = new Ui())
            {
                var home = ui.On(() => ui.Form.Bounds);
                // The collapse button is found on the header panel by its dash text.
                ui.On(() => ui.Form.Controls.OfType<Panel>().First().Controls.OfType<Button>().First(b => b.Text == "—").PerformClick());
                Assert.True(ui.Parked);
                Assert.Equal("1", App.Get("collapsed", ""));
                // Collapsing also records that the tray hint has been shown.
                Assert.Equal("1", App.Get("hintShown", ""));   // the tray hint, once
                ui.Raise(ui.Field<SideTab>("tab").Controls[0], "OnClick", EventArgs.Empty);
                Assert.False(ui.Parked);
                // Expanding from the tab restores the exact bounds the window had before
                // collapsing.
                Assert.Equal(home, ui.On(() => ui.Form.Bounds));
                ui.On(() => ui.Form.Close());                  // closing only collapses
                Assert.True(ui.Parked);
                Assert.False(ui.On(() => ui.Form.IsDisposed));
                ui.On(() => ui.Menu("عرض الطلبات").PerformClick());
                Assert.False(ui.Parked);
                ui.Page("{\"t\":\"collapse\"}");
                ui.Page("{\"t\":\"expand\"}");
                Assert.False(ui.Parked);
                // An expand from the page saves collapsed as "0".
                Assert.Equal("0", App.Get("collapsed", ""));
            }
        }

        [Fact]
        public void DashboardOpensInTheSystemBrowser()
        {
            using (var ui = new Ui())
            {
                ui.Page("{\"t\":\"dashboard\"}");
                // The expected text is the dashboard address followed by a newline.
                Ui.Wait(() => ui.OpenedText == App.Dashboard + "\n");
            }
        }

        [Fact]
        public void ReloadFromTheTrayMenuLoadsThePageAgain()
        {
            using (var ui = new Ui())
            {
                Ui.Wait(() => ui.Server.Count("/orders/") == 1);
                ui.On(() => ui.Menu("إعادة تحميل").PerformClick());
                // The count going from 1 to 2 shows that the tray item made a fresh request rather
                // than reusing the loaded page.
                Ui.Wait(() => ui.Server.Count("/orders/") == 2);
            }
        }

        [Fact]
        public void PrintRepliesOkOnTheChosenPrinterAndAnErrorOnAMissingOne()
        {
            // This fact relies on an installed printer named PDF; the printers fact expects it to
            // be the only one.
            using (var ui = new Ui(s => App.Set("printer", "PDF")))
            {
                ui.Page("{\"t\":\"print\",\"id\":7,\"html\":\"<p>Order 12</p>\"}");
                // A real print job can be slow, hence the 30-second wait. The reply echoes id 7
                // with ok true and an empty err.
                Ui.Wait(() => ui.Out.ToString().Contains("{\"t\":\"printed\",\"id\":7,\"ok\":true,\"err\":\"\"}"), 30000);
                ui.Page("{\"t\":\"setPrinter\",\"name\":\"NoSuchPrinter\",\"silent\":true}");
                ui.Page("{\"t\":\"print\",\"id\":8,\"html\":\"<p>Order 12</p>\"}");
                // After a silent switch to a printer that does not exist, print id 8 gets ok false
                // with an error text instead of an exception.
                Ui.Wait(() => ui.Out.ToString().Contains("{\"t\":\"printed\",\"id\":8,\"ok\":false,\"err\":\"الطابعة غير متاحة\"}"));
            }
        }

        [Fact]
        public void PrinterChoiceFromPageAndTraySubmenu()
        {
            using (var ui = new Ui())
            {
                ui.Page("{\"t\":\"setPrinter\",\"name\":\"PDF\",\"silent\":false}");
                // silent false is stored as "0".
                Assert.Equal("0", App.Get("silent", ""));
                ui.Page("{\"t\":\"printers\",\"id\":2}");
                // The printers reply echoes id 2 and lists the installed names, the current choice
                // and the silent flag.
                Assert.Contains("{\"t\":\"printers\",\"id\":2,\"list\":[\"PDF\"],\"cur\":\"PDF\",\"silent\":false}", ui.Out.ToString());
                var pr = ui.Menu("الطابعة");
                // Raising OnDropDownShow rebuilds the submenu: the default-printer entry first,
                // then each installed name, with the current choice checked.
                ui.Raise(pr, "OnDropDownShow", EventArgs.Empty);
                var items = ui.On(() => pr.DropDownItems.Cast<ToolStripItem>().ToList());
                Assert.Equal(new[] { "الطابعة الافتراضية في ويندوز", "PDF" }, items.Select(i => i.Text));
                Assert.True(((ToolStripMenuItem)items[1]).Checked);
                ui.On(() => items[0].PerformClick());
                // Choosing the default-printer entry saves printer as an empty string.
                Assert.Equal("", App.Get("printer", null));
            }
        }

        [Fact]
        public void TrayTogglesShowTheTabAlwaysAndWriteTheAutostartEntry()
        {
            using (var ui = new Ui(s => App.Set("autostart", "1")))
            {
                ui.On(() => ui.Menu("إظهار الزر الجانبي دائمًا").PerformClick());
                ui.Page("{\"t\":\"collapse\"}");
                // With no orders waiting, the tab can only be visible because of the toggle
                // clicked above.
                Assert.True(ui.On(() => ui.Field<SideTab>("tab").Visible));   // no orders wait
                Func<object> entry = () => Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").GetValue("Belridex");
                ui.On(() => ui.Menu("التشغيل مع ويندوز").PerformClick());
                // autostart was saved as "1", so the first click turns it off and removes the Run
                // value. The second click writes the quoted assembly path followed by --hidden.
                Assert.Null(entry());
                Assert.Equal("0", App.Get("autostart", ""));
                ui.On(() => ui.Menu("التشغيل مع ويندوز").PerformClick());
                Assert.Equal("\"" + typeof(App).Assembly.Location + "\" --hidden", entry());
            }
        }

        [Fact]
        public void LinksOutsideTheOriginOpenInTheSystemBrowserAndInsideLoad()
        {
            using (var ui = new Ui(s => s.Files["/dashboard/"] = "dashboard"))
            {
                // A link to another origin is cancelled and handed to the system browser, so
                // Source stays at App.Url.
                ui.Page("https://example.com/help");
                Ui.Wait(() => ui.OpenedText == "https://example.com/help\n");
                Assert.Equal(App.Url, ui.On(() => ui.Web.CoreWebView2.Source));
                Assert.False(ui.Field<Timer>("retry").Enabled);   // a cancelled load is no failure
                // A link inside the origin loads in place and reaches the server.
                ui.Page(ui.Server.Origin + "/dashboard/");
                Ui.Wait(() => ui.Server.Count("/dashboard/") == 1);
                Assert.Equal(ui.Server.Origin + "/dashboard/", ui.On(() => ui.Web.CoreWebView2.Source));
            }
        }

        [Fact]
        public void AFailedLoadIsRetriedAfterSixSeconds()
        {
            // FreePort gives a port nothing listens on, so the first load fails and arms the retry
            // timer.
            using (var ui = new Ui(s => App.Set("origin", "http://127.0.0.1:" + Server.FreePort())))
            {
                Ui.Wait(() => ui.Field<Timer>("retry").Enabled);
                var failed = DateTime.Now;
                // Pointing origin at the live server now means only the retry can produce the
                // /orders/ request.
                ui.On(() => App.Set("origin", ui.Server.Origin));
                Ui.Wait(() => ui.Server.Count("/orders/") == 1);
                // The 5.5 to 7 second window around the six-second retry allows for timer and load
                // jitter.
                Assert.InRange((DateTime.Now - failed).TotalSeconds, 5.5, 7);
            }
        }

        [Fact]
        public void UpdateInstallsOnlyOnceNoOrdersWait()
        {
            // The compiled setup program does nothing but write the marker file, so the marker's
            // existence shows the installer ran.
            string marker = Path.Combine(Path.GetTempPath(), "belridex-installed.txt"), setup = Path.Combine(Path.GetTempPath(), "belridex-setup.exe");
            File.Delete(marker);
            var built = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = setup },
                "class Setup { static void Main() { System.IO.File.WriteAllText(@\"" + marker + "\", \"ran\"); } }");
            Assert.Empty(built.Errors);
            // update.txt gives the version on the first line and the installer path on the second.
            // 1.0.8 counts as an update, while 1.0.7 does not, as the updater fact shows.
            using (var ui = new Ui(s => s.Files["/update.txt"] = "1.0.8\n/setup.exe\n"))
            {
                ui.Server.Files["/setup.exe"] = File.ReadAllText(setup, System.Text.Encoding.GetEncoding(28591));
                ui.Page("{\"t\":\"pending\",\"n\":1}");
                // Shortening applyLater and restarting upd at 100 ms makes the check and the
                // deferred install happen within the test. Stop and Start make the new interval
                // count from now.
                ui.On(() => { ui.Field<Timer>("applyLater").Interval = 200; var upd = ui.Field<Timer>("upd"); upd.Stop(); upd.Interval = 100; upd.Start(); });
                Ui.Wait(() => ui.Server.Count("/setup.exe") == 1);
                // The one-second pause gives applyLater several ticks, which must all hold off
                // while one order is pending.
                System.Threading.Thread.Sleep(1000);
                Assert.False(File.Exists(marker));   // orders wait
                ui.Page("{\"t\":\"pending\",\"n\":0}");
                // Once pending drops to 0, the next tick lets the installer run.
                Ui.Wait(() => File.Exists(marker));
            }
        }

        [Fact]
        public void UpdaterFindsNoUpdateForTheSameVersionOrADownServer()
        {
            using (var server = new Server())
            {
                App.Set("origin", server.Origin);
                server.Files["/update.txt"] = "1.0.7\n/setup.exe\n";
                server.Files["/setup.exe"] = "x";
                // The same version on the server yields null.
                Assert.Null(Updater.Check());
            }
            // With the server disposed, the check fails to connect and also yields null rather
            // than throwing.
            Assert.Null(Updater.Check());
        }

        [Fact]
        public void QuitFromTheTrayMenuEndsTheProgram()
        {
            using (var ui = new Ui())
            {
                ui.On(() => ui.Menu("خروج").PerformClick());
                Assert.True(ui.Ended.Wait(10000));   // Application.Run has returned
                // After quitting, the tray icon must be hidden as well.
                Assert.False(ui.Field<NotifyIcon>("tray").Visible);
            }
        }

        [Fact]
        public void AStartFailureShowsAMessageAndQuits()
        {
            string profile = Path.Combine(App.Home, "WebView2");
            if (Directory.Exists(profile)) Directory.Delete(profile, true);
            // Because a file holds the profile path, creating the folder during environment setup
            // throws, which is the start failure this fact needs.
            File.WriteAllText(profile, "");   // the profile folder can't be made
            try
            {
                // waitLoad is false because the page never loads in this fact.
                using (var ui = new Ui(waitLoad: false))
                {
                    Form box = null;
                    // The message box is found among open forms by its form type's name, polling
                    // until it appears.
                    Ui.Wait(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null);
                    Assert.Equal("سنابل التاجر", box.Text);
                    // Close is marshalled to the box's own thread, and EndInvoke waits until it
                    // has run.
                    box.EndInvoke(box.BeginInvoke((Action)box.Close));
                    Assert.True(ui.Ended.Wait(10000));
                }
            }
            finally { File.Delete(profile); }
        }

        [Fact]
        public void DevModeTurnsDevToolsOnAndUpdatesOff()
        {
            App.Dev = true;
            try
            {
                using (var ui = new Ui())
                {
                    // Dev mode turns DevTools on, which every other fact expects to be off.
                    Assert.True(ui.On(() => ui.Web.CoreWebView2.Settings.AreDevToolsEnabled));
                    Assert.False(ui.Field<Timer>("upd").Enabled);
                }
            }
            finally { App.Dev = false; }
        }
    }
}
