/*
 * Hosts the web orders page in a borderless, always-on-top WebView2 window and connects that page
 * to desktop features through an injected script bridge and JSON web messages. Page messages
 * arrive in OnMessage and drive the pending counter, collapse and expand, window height fitting,
 * printer selection and silent printing; replies go back as JSON carrying the same id. Collapsing
 * parks the window off-screen instead of hiding it, so the page keeps running, while the side tab
 * and the tray icon stay available. Window bounds and options are stored through App settings
 * keys, and timers handle reload retries and background updates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Belridex
{
    // النافذة الطافية: أقصى يمين الشاشة، دايمًا فوق باقي النوافذ، ما تاخذ التركيز
    // وما تطلع بالتاسك بار. لما تصغّر: تختفي تمامًا،
    // لسانة العداد الجانبية على الشاشة + أيقونة جنب الساعة يبقون حاضرين.
    class OrdersForm : Form
    {
        /// <summary>
        /// Frame thickness in unscaled pixels. It is scaled for DPI when used for the side and
        /// bottom padding and in Fit's height sum.
        /// </summary>
        const int Border = 5;
        // الجسر بين الصفحة والبرنامج: عداد الطلبات + الطباعة الصامتة.
        const string Bridge =
@"(function(){ if (window.snDesktop) return; var P = {}, k = 0;
 function send(o){ try { window.chrome.webview.postMessage(o); } catch(e){} }
 window.snDesktop = { version: '1.0.7',
  pending: function(n){ send({t:'pending', n: +n || 0}); },
  collapse: function(){ send({t:'collapse'}); }, expand: function(){ send({t:'expand'}); }, dashboard: function(){ send({t:'dashboard'}); }, fit: function(h){ send({t:'fit', h: +h || 0}); },
  print: function(html){ return new Promise(function(res){ var id = ++k; P[id] = res; send({t:'print', id:id, html:String(html)});
    setTimeout(function(){ if (P[id]) { delete P[id]; res({ok:false, err:'timeout'}); } }, 45000); }); },
  printers: function(){ return new Promise(function(res){ var id = ++k; P[id] = res; send({t:'printers', id:id}); setTimeout(function(){ if (P[id]) { delete P[id]; res(null); } }, 8000); }); },
  setPrinter: function(name, silent){ send({t:'setPrinter', name:String(name || ''), silent: silent !== false}); } };
 window.chrome.webview.addEventListener('message', function(e){ var d = e.data || {}; if (d.t === 'printed' && P[d.id]) { P[d.id]({ok: !!d.ok, err: d.err || ''}); delete P[d.id]; }
  if (d.t === 'printers' && P[d.id]) { P[d.id]({list: d.list || [], cur: d.cur || '', silent: !!d.silent, device: 'win'}); delete P[d.id]; } });
})();";

        /// <summary>
        /// The page view. InitWeb fills its CoreWebView2 later, so every handler checks for null or
        /// wraps its call in try.
        /// </summary>
        readonly WebView2 web = new WebView2();
        readonly Panel head;
        readonly Label title;
        readonly NotifyIcon tray = new NotifyIcon();
        readonly SideTab tab = new SideTab();
        readonly Timer retry = new Timer();
        readonly Timer upd = new Timer();
        readonly Timer applyLater = new Timer();
        CoreWebView2Environment env;
        PrintHost printHost;
        /// <summary>
        /// Latest order count reported by the page. Update code applies only while it is zero.
        /// </summary>
        int pending;
        bool quitting, collapsed;
        /// <summary>
        /// Path returned by Updater.Check. While it is not null, CheckUpdate skips further checks.
        /// </summary>
        string readyUpdate;
        bool checking;
        // النقل خارج الشاشة بدل Hide: عشان WebView2 يبقى يعمل بالخلفية
        // (الإشعارات + الطباعة الصامتة ما يتقيّدوا بحالة الرؤية)
        bool parked;
        /// <summary>
        /// Bounds the window had before its first park. Expand restores them.
        /// </summary>
        Rectangle home;

        public OrdersForm()
        {
            Text = "سنابل التاجر";
            Icon = App.AppIcon;
            // بدون إطار ويندوز
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // The minimum size and the default 430-wide geometry are scaled for DPI, so at larger
            // scales the window keeps the same apparent size.
            MinimumSize = new Size(App.ScaleForDpi(340), App.ScaleForDpi(360));
            BackColor = App.TealDark;          // إطار متساوي الثخانة حول المحتوى
            Padding = new Padding(App.ScaleForDpi(Border), 0, App.ScaleForDpi(Border), App.ScaleForDpi(Border));
            var area = App.WorkArea;
            // Saved position and size (px, py, pw, ph) are used when present. The defaults place
            // the window 8 scaled pixels from the right edge of the work area and 16 below its
            // top.
            var b = new Rectangle(App.GetInt("px", area.Right - App.ScaleForDpi(438)), App.GetInt("py", area.Top + App.ScaleForDpi(16)),
                App.GetInt("pw", App.ScaleForDpi(430)), App.GetInt("ph", Math.Min(App.ScaleForDpi(860), area.Height - App.ScaleForDpi(32))));
            // If the saved rectangle is no longer on a screen, for example after a monitor was
            // unplugged, the default right-edge rectangle is used.
            if (!App.OnScreen(b)) b = new Rectangle(area.Right - App.ScaleForDpi(438), area.Top + App.ScaleForDpi(16), App.ScaleForDpi(430),
                Math.Min(App.ScaleForDpi(860), area.Height - App.ScaleForDpi(32)));
            Bounds = b;

            head = new Panel { Dock = DockStyle.Top, Height = App.ScaleForDpi(36), BackColor = App.TealDark, RightToLeft = RightToLeft.Yes };
            title = new Label { Text = "سنابل — الطلبات", ForeColor = Color.White, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                Padding = new Padding(0, 0, App.ScaleForDpi(8), 0) };
            head.Controls.Add(title);
            HeadBtn("—", "تصغير إلى الجانب", (o, e) => Collapse());
            HeadBtn("⟳", "إعادة تحميل", (o, e) => { if (web.CoreWebView2 != null) web.CoreWebView2.Reload(); });
            HeadBtn("⧉", "فتح لوحة التاجر في المتصفح", (o, e) => App.Open(App.Dashboard));
            // Fill docking takes whatever space is left after the other docked controls only when
            // the filling control is at the front of the z-order. That is why title and, later,
            // web are brought to front after their siblings are added.
            title.BringToFront();
            // The window has no caption, so dragging the header or title moves it through
            // Native.Drag.
            MouseEventHandler drag = (s, e) => { if (e.Button == MouseButtons.Left) Native.Drag(this); };
            head.MouseDown += drag; title.MouseDown += drag;
            title.DoubleClick += (o, e) => Collapse();

            // الإطار من نفس لون الشريط والخلفية — ما يلفت نظر، وثخانته = Border
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.FromArgb(229, 247, 247);
            Controls.Add(web); Controls.Add(head);
            web.BringToFront();

            // تصغير = تختفي تمامًا (zero-click): لا أيقونة تاسك بار ولا نافذة ولا لانشر
            // على الشاشة — بس لسانة العداد الجانبية + أيقونة جنب الساعة يضلّون حاضرين.
            tab.Open = () => Expand(true);
            // The tray icon is shown from the start and stays until Quit, so a collapsed window
            // can always be reopened.
            tray.Icon = App.AppIcon; tray.Text = "سنابل — الطلبات"; tray.Visible = true;
            tray.DoubleClick += (o, e) => Expand(true);
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Expand(true); };
            BuildMenu();

            retry.Interval = 6000;
            // One-shot retry: it stops itself and then renavigates to App.Url. Each new failure
            // restarts it, so attempts repeat every 6 seconds while the page keeps failing.
            retry.Tick += (o, e) =>
            {
                retry.Stop();
                if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(App.Url);
            };

            Move += (o, e) => SaveBounds();
            ResizeEnd += (o, e) => SaveBounds();
            // With opacity at zero, the window does not flash on screen before Load parks it.
            if (App.StartHidden) Opacity = 0;
            // Parking happens inside Load, where a handle exists. InitWeb starts after that.
            Load += (o, e) => { if (App.StartHidden) { Park(); collapsed = true; SyncTab(); } InitWeb(); };
            // تحديث تلقائي: فحص بعد دقيقة من الفتح ثم كل ٦ ساعات، والتثبيت بالخلفية
            upd.Interval = 60000;
            // The first tick comes one minute after start. The tick then stretches the interval to
            // six hours for every later check.
            upd.Tick += (o, e) => { upd.Interval = 6 * 3600 * 1000; CheckUpdate(); };
            // بدون تحديث في وضع التطوير
            if (!App.Dev) upd.Start();
            applyLater.Interval = 30000;
            // Polls every 30 seconds and applies the waiting update only once no orders are
            // pending.
            applyLater.Tick += (o, e) => { if (pending == 0 && readyUpdate != null) ApplyUpdate(); };
            // Read last, so InitWeb can restore the saved collapsed state after the page view is
            // ready.
            collapsed = App.Get("collapsed", "0") == "1";
        }

        /// <summary>
        /// Buttons are docked left inside a right-to-left header. Each one adds its own ToolTip.
        /// </summary>
        void HeadBtn(string t, string tip, EventHandler click)
        {
            // زر مسطّح بلون الشريط
            var b = new Button { Text = t, Dock = DockStyle.Left, Width = App.ScaleForDpi(38), FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White, BackColor = App.TealDark, Font = new Font("Segoe UI Symbol", 11f, FontStyle.Bold),
                TabStop = false, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = App.Teal;
            b.Click += click;
            new ToolTip().SetToolTip(b, tip);
            head.Controls.Add(b);
        }

        /// <summary>
        /// Rebuilds the whole tray menu. It is called again after the page changes the printer, so
        /// that checkmarks reflect the new settings.
        /// </summary>
        void BuildMenu()
        {
            var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes, ShowImageMargin = false };
            menu.Items.Add("عرض الطلبات", null, (o, e) => Expand(true));
            menu.Items.Add("تصغير إلى الجانب", null, (o, e) => Collapse());
            menu.Items.Add("فتح لوحة التاجر في المتصفح", null, (o, e) => App.Open(App.Dashboard));
            menu.Items.Add(new ToolStripSeparator());
            var pr = new ToolStripMenuItem("الطابعة");
            // Printer items are rebuilt each time the submenu opens, so newly installed printers
            // appear. An empty "printer" value stands for the Windows default.
            pr.DropDownOpening += (o, e) =>
            {
                pr.DropDownItems.Clear();
                string cur = App.Get("printer", "");
                var def = new ToolStripMenuItem("الطابعة الافتراضية في ويندوز") { Checked = cur == "" };
                def.Click += (oo, ee) => App.Set("printer", "");
                pr.DropDownItems.Add(def);
                foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    var pi = new ToolStripMenuItem(p) { Checked = cur == p };
                    pi.Click += (oo, ee) => App.Set("printer", p);
                    pr.DropDownItems.Add(pi);
                }
            };
            // Placeholder entry that gives the item a submenu to open. DropDownOpening replaces
            // it.
            pr.DropDownItems.Add("…");
            menu.Items.Add(pr);
            var fitIt = new ToolStripMenuItem("حجم النافذة حسب عدد الطلبات") { Checked = App.Get("autofit", "1") == "1", CheckOnClick = true };
            fitIt.CheckedChanged += (o, e) =>
            {
                App.Set("autofit", fitIt.Checked ? "1" : "0");
                // شغّلها: احسب الارتفاع من الحالة الحالية فوراً بدل ما ينتظر تحديث الصفحة
                if (fitIt.Checked && web.CoreWebView2 != null)
                    web.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('resize'))");
            };
            menu.Items.Add(fitIt);
            var always = new ToolStripMenuItem("إظهار الزر الجانبي دائمًا") { Checked = App.Get("tabAlways", "0") == "1", CheckOnClick = true };
            always.CheckedChanged += (o, e) => { App.Set("tabAlways", always.Checked ? "1" : "0"); SyncTab(); };
            menu.Items.Add(always);
            var auto = new ToolStripMenuItem("التشغيل مع ويندوز") { Checked = App.Get("autostart", "1") == "1", CheckOnClick = true };
            auto.CheckedChanged += (o, e) => App.SetAutostart(auto.Checked);
            menu.Items.Add(auto);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("إعادة تحميل", null, (o, e) => { if (web.CoreWebView2 != null) web.CoreWebView2.Reload(); });
            menu.Items.Add("الإصدار 1.0.7").Enabled = false;
            menu.Items.Add("خروج", null, (o, e) => Quit());
            // The previous menu is disposed before replacement, so repeated rebuilds do not pile
            // up strips.
            if (tray.ContextMenuStrip != null) tray.ContextMenuStrip.Dispose();
            tray.ContextMenuStrip = menu;
        }

        async void InitWeb()
        {
            try
            {
                // The WebView2 loader DLL is looked up in App.Home, and user data is kept under
                // App.Home\WebView2.
                CoreWebView2Environment.SetLoaderDllFolderPath(App.Home);
                // These browser flags keep timers, rendering and autoplay running while the window
                // is hidden, occluded or parked off-screen.
                var opts = new CoreWebView2EnvironmentOptions(
                    "--autoplay-policy=no-user-gesture-required --disable-background-timer-throttling " +
                    "--disable-renderer-backgrounding --disable-backgrounding-occluded-windows " +
                    "--disable-features=CalculateNativeWinOcclusion");
                env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(App.Home, "WebView2"), opts);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show("هذا الجهاز يحتاج «Microsoft Edge WebView2» (مجاني من مايكروسوفت). نفتح صفحة التنزيل الآن؟",
                    "سنابل التاجر", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    App.Open("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // Without a usable runtime the window cannot work, so both failure paths end the
                // program after informing the user.
                Quit();
                return;
            }
            catch (Exception exInit)
            {
                MessageBox.Show("تعذّر تشغيل البرنامج: " + exInit.Message, "سنابل التاجر");
                Quit();
                return;
            }
            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = App.Dev;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            // Runs in each new document before its own scripts. The bridge's snDesktop guard stops
            // it from installing twice in the same window.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(Bridge);
            core.WebMessageReceived += OnMessage;
            core.NewWindowRequested += (s, e) => { e.Handled = true; App.Open(e.Uri); }; // روابط النافذة الجديدة → متصفح النظام
            // Only URLs under App.Origin, about: and data: stay inside the window. Any other
            // navigation is cancelled and handed to App.Open.
            core.NavigationStarting += (s, e) =>
            {
                if (!e.Uri.StartsWith(App.Origin, StringComparison.OrdinalIgnoreCase) &&
                    !e.Uri.StartsWith("about:") && !e.Uri.StartsWith("data:"))
                { e.Cancel = true; App.Open(e.Uri); }
            };
            // Notifications and clipboard reads are granted without a prompt. Other permission
            // kinds keep their default handling.
            core.PermissionRequested += (s, e) =>
            { if (e.PermissionKind == CoreWebView2PermissionKind.Notifications ||
                  e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
                    e.State = CoreWebView2PermissionState.Allow; };
            // A cancelled navigation, such as one stopped by the filter above, does not trigger a
            // retry.
            core.NavigationCompleted += (s, e) => { if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) retry.Start(); };
            core.ProcessFailed += (o, e) => retry.Start();
            core.Navigate(App.Url);
            // Created only after the environment exists. A print request that arrives before this
            // becomes an error reply through DoPrint's catch.
            printHost = new PrintHost(env);
            if (collapsed && !App.StartHidden) Collapse();
        }

        // ===== رسائل من الصفحة =====
        void OnMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> m;
            // Messages are parsed as a JSON object. Anything that fails to parse, or lacks a "t"
            // key, is dropped silently, and unknown "t" values fall through the switch.
            try { m = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }
            if (m == null || !m.ContainsKey("t")) return;
            switch (Convert.ToString(m["t"]))
            {
                case "pending": SetPending(m.ContainsKey("n") ? Convert.ToInt32(m["n"]) : 0); break;
                case "collapse": Collapse(); break;
                case "expand": Expand(true); break;
                case "dashboard": App.Open(App.Dashboard); break;
                case "fit": Fit(m.ContainsKey("h") ? Convert.ToInt32(m["h"]) : 0); break;
                // The id is echoed back untouched so the bridge can resolve the matching promise
                // in its P table.
                case "print": DoPrint(m.ContainsKey("id") ? m["id"] : 0, m.ContainsKey("html") ? Convert.ToString(m["html"]) : ""); break;
                case "printers":
                {
                    var names = new List<string>();
                    try { foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) names.Add(p); }
                    catch { }
                    // The reply shape matches the bridge's 'printers' listener. If none arrives
                    // within 8 seconds, the page's promise resolves with null.
                    var reply = new Dictionary<string, object>
                    {
                        { "t", "printers" }, { "id", m.ContainsKey("id") ? m["id"] : 0 }, { "list", names },
                        { "cur", App.Get("printer", "") }, { "silent", App.Get("silent", "1") == "1" }
                    };
                    try { web.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(reply)); } catch { }
                    break;
                }
                case "setPrinter":
                    App.Set("printer", m.ContainsKey("name") ? Convert.ToString(m["name"]) : "");
                    // "silent" is stored only when the page sends it. The bridge always includes
                    // it and defaults it to true.
                    if (m.ContainsKey("silent")) App.Set("silent", Convert.ToBoolean(m["silent"]) ? "1" : "0");
                    BuildMenu();
                    break;
            }
        }

        /// <summary>
        /// An empty error string means success. Any exception, including one thrown by Print,
        /// becomes the error text, so the page always gets a "printed" reply unless posting fails.
        /// The bridge's own 45-second timeout covers a reply that never arrives.
        /// </summary>
        async void DoPrint(object id, string html)
        {
            string err;
            try { err = await printHost.Print(html, true, App.Get("printer", "")); }
            catch (Exception ex) { err = ex.Message; }
            var reply = new Dictionary<string, object> { { "t", "printed" }, { "id", id }, { "ok", err == "" }, { "err", err } };
            try { web.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(reply)); } catch { }
        }

        // ===== التحديث التلقائي =====
        void CheckUpdate()
        {
            // Prevents overlapping checks, and prevents a new check while an update is already
            // waiting.
            if (checking || readyUpdate != null) return;
            checking = true;
            // Updater.Check runs on a worker thread. The continuation runs on the UI
            // synchronization context, so fields and timers are touched on the UI thread.
            System.Threading.Tasks.Task.Factory.StartNew(() => Updater.Check())
                .ContinueWith(t =>
                {
                    checking = false;
                    if (t.Result == null) return;
                    readyUpdate = t.Result;
                    if (pending == 0) ApplyUpdate();          // ما فيه طلبات: طبّق حالاً
                    else applyLater.Start();                  // فيه طلبات: طبّق لمّا تخلص
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        void ApplyUpdate()
        {
            applyLater.Stop();
            // The field is cleared before launching, so a later applyLater tick or CheckUpdate
            // call does not run the same installer twice.
            string exe = readyUpdate; readyUpdate = null;
            if (exe == null || !File.Exists(exe)) return;
            try { tray.ShowBalloonTip(4000, "سنابل التاجر", "جارٍ تحديث البرنامج… بيرجع يفتح خلال ثوانٍ.", ToolTipIcon.Info); } catch { }
            try { System.Diagnostics.Process.Start(exe); } catch { }
        }

        // محتوى اللوحة يبلّغ كم بكسل CSS يحتاج من أعلاه — الـ DIP الحقيقي = ×(DPI/96)
        void Fit(int cssH)
        {
            // Fitting is skipped for non-positive heights, while parked, when the window is
            // minimized or maximized, or when autofit is off.
            if (cssH <= 0 || parked || WindowState != FormWindowState.Normal || App.Get("autofit", "1") != "1") return;
            float sc = 1f;
            try { sc = DeviceDpi / 96f; } catch { }
            var wa = Screen.FromControl(this).WorkingArea;
            // Example at 144 DPI: sc is 1.5, so cssH 600 becomes 900. Adding a header height of 54
            // and a frame of 8 (if ScaleForDpi scales by the same factor) plus 2 gives 964. That
            // is then clamped between 240 scaled and the space from Top to 8 above the work-area
            // bottom.
            int want = (int)Math.Round(cssH * sc) + head.Height + App.ScaleForDpi(Border) + 2;
            int h = Math.Max(App.ScaleForDpi(240), Math.Min(want, wa.Bottom - Top - App.ScaleForDpi(8)));
            // Changes of 4 pixels or less are ignored to avoid jitter from repeated reports.
            if (Math.Abs(h - Height) > 4) Height = h;
        }

        void SetPending(int n)
        {
            int old = pending;
            pending = n;
            tab.SetCount(n);
            tray.Text = n > 0 ? "سنابل — " + n + " طلب بانتظار ردّك" : "سنابل — الطلبات";
            // Only an increase counts as a new order. For example, 2→3 brings the window forward
            // without taking focus and flashes it, while 3→1 only updates the tab and tray text.
            if (n > old)
            {   // طلب جديد: طلّع اللانشر لقدّام + فلاش بالتاسك بار والسايدبار
                if (collapsed || !Visible || WindowState == FormWindowState.Minimized) Expand(false);
                else Native.TopNoActivate(Handle);
                Native.Flash(Handle, true);
            }
            // Flashing stops only when the count reaches zero.
            if (n == 0) Native.Flash(Handle, false);
            SyncTab();   // تحديث طبيعي للسانة الجانبية
        }

        // لسانة العداد الجانبية: تظهر لما نغلق بوجود طلبات (أو دائمًا لو الخيار مفعّل)،
        // وتختفي تلقائي لما نفتح، أو (بدون طلبات + خيار العرض الدائم مطفّي)
        void SyncTab()
        {
            // Example: when collapsed with 0 pending and "tabAlways" off, the tab hides. With 1
            // pending, it shows.
            bool want = collapsed && (pending > 0 || App.Get("tabAlways", "0") == "1");
            if (want && !tab.Visible) tab.ShowSide();
            else if (!want && tab.Visible) tab.Hide();
        }
        public void Expand(bool focus)
        {
            collapsed = false; App.Set("collapsed", "0");
            tab.Hide();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // Restores the pre-park rectangle and makes the window opaque again.
            if (parked) { parked = false; Bounds = home; Opacity = 1; }
            // Focus is taken only for user-initiated opens. New-order pops use the non-activating
            // path so typing in other apps is not interrupted.
            if (focus) { Show(); Activate(); }
            else { Native.ShowWindow(Handle, 4); Visible = true; Native.TopNoActivate(Handle); }
        }

        // تصغير = انصراف: اللانشر يختفي كليًا — بس لسانة العداد الجانبية + أيقونة
        // جنب الساعة ضلّوا حاضرين. أول مرة بس: تلميح صغير عن أيقونة الساعة.
        void Park()
        {
            // The home bounds are captured only on the first park, so a repeated park cannot
            // overwrite them with off-screen coordinates. Because parked is set before Location
            // changes, the Move handler's SaveBounds ignores the jump.
            if (!parked) { home = Bounds; parked = true; }
            // The window must stay shown, though invisible, for the page to keep running, so a
            // hidden window is shown first.
            if (!Visible) { Native.ShowWindow(Handle, 4); Visible = true; }
            Opacity = 0;
            Location = new Point(-32000, -32000);
        }
        public void Collapse()
        {
            collapsed = true; App.Set("collapsed", "1");
            Park();
            tab.SetCount(pending);
            SyncTab();
            // The tray hint appears once ever, and only when no side tab is visible to show where
            // the app went.
            if (!tab.Visible && App.Get("hintShown", "0") != "1")
            {
                App.Set("hintShown", "1");
                try { tray.ShowBalloonTip(6000, "سنابل شغّال بالخلفية", "بيظهر لحاله أول ما يوصل طلب جديد. لفتحه: اضغط أيقونة سنابل جنب الساعة.", ToolTipIcon.Info); } catch { }
            }
        }

        public void Quit()
        {
            // Lets OnFormClosing allow the close instead of turning it into a collapse.
            quitting = true;
            // The tray icon is hidden before exit so it does not linger in the notification area.
            tray.Visible = false;
            try { tab.Close(); } catch { }
            Application.Exit();
        }

        void SaveBounds()
        {
            // Maximized, minimized, invisible or parked geometry is never saved, so the next start
            // restores a usable rectangle.
            if (WindowState != FormWindowState.Normal || !Visible || parked) return;
            App.Set("px", Left.ToString()); App.Set("py", Top.ToString());
            App.Set("pw", Width.ToString()); App.Set("ph", Height.ToString());
        }

        /// <summary>
        /// Showing the window never activates it. Expand calls Activate explicitly when focus is
        /// wanted.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only collapses the window. Other close reasons, or a close after Quit,
            // proceed.
            if (!quitting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Collapse(); return; }
            base.OnFormClosing(e);
        }

        // أطراف قابلة للسحب تغيير الحجم (بدون إطار ويندوز)
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x84) // WM_NCHITTEST
            {
                base.WndProc(ref m);
                // The cursor position arrives in LParam as two signed 16-bit screen coordinates.
                // The short casts keep negative values from monitors left of or above the primary
                // one.
                int v = unchecked((int)m.LParam.ToInt64());
                var p = PointToClient(new Point((short)(v & 0xFFFF), (short)((v >> 16) & 0xFFFF)));
                int b = App.ScaleForDpi(8);
                // Side and bottom grab zones are 8 scaled pixels wide, while the top zone is only
                // 3 pixels so it does not take the header buttons. For example, with a width of
                // 430 and b of 8, X at 425 is treated as the right edge.
                bool L = p.X <= b, R = p.X >= Width - b, B = p.Y >= Height - b, T = p.Y <= 3;
                // Corners are tested before single edges, so a point in both zones resizes
                // diagonally. Points in no zone keep the base result.
                if (B && L) m.Result = (IntPtr)16; // حافة سفلى يسار (HTBOTTOMLEFT)
                else if (B && R) m.Result = (IntPtr)17; // حافة سفلى يمين (HTBOTTOMRIGHT)
                else if (T && L) m.Result = (IntPtr)13; // حافة علوية يسار (HTTOPLEFT)
                else if (T && R) m.Result = (IntPtr)14; // حافة علوية يمين (HTTOPRIGHT)
                else if (L) m.Result = (IntPtr)10;  // HTLEFT
                else if (R) m.Result = (IntPtr)11; // HTRIGHT
                else if (B) m.Result = (IntPtr)15; // HTBOTTOM
                else if (T) m.Result = (IntPtr)12; // HTTOP
                return;
            }
            base.WndProc(ref m);
        }
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // The frame is sizable while the caption bar is removed, giving a borderless
                // window that Windows still treats as resizable.
                cp.Style |= 0x00040000;                 // WS_SIZEBOX: تغيير الحجم بالسحب (بدون إطار ظاهر)
                cp.Style &= ~0x00C00000;                // بدون شريط عنوان ويندوز (WS_CAPTION)
                return cp;
            }
        }
    }
}
