/*
 * A borderless, topmost form with no taskbar button, filled by one bold centred label that shows
 * the number given to SetCount. ShowSide pins it flush to the work area's right edge and shows it
 * without taking focus. A click on the label calls whatever Open holds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Belridex
{
    // The side counter tab: stays at the right edge while the window is collapsed; a click opens it.
    class SideTab : Form
    {
        readonly Label count = new Label();
        public Action Open;

        public SideTab()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = App.Teal;
            Size = new Size(App.ScaleForDpi(36), App.ScaleForDpi(72));
            count.Dock = DockStyle.Fill;
            count.ForeColor = Color.White;
            count.TextAlign = ContentAlignment.MiddleCenter;
            count.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            count.Cursor = Cursors.Hand;
            // The label fills the whole form, so it receives every click. The null check means
            // nothing happens until Open is set.
            count.Click += (o, e) => Open?.Invoke();
            Controls.Add(count);
        }

        public void SetCount(int n) => count.Text = n.ToString();

        public void ShowSide()
        {
            var area = App.WorkArea;
            // The tab sits a third of the way down the free space. For example, with a work area
            // of Top 0 and Height 1080 and a tab 72 high, y is (1080 − 72) / 3 = 336.
            Location = new Point(area.Right - Width, area.Top + (area.Height - Height) / 3);
            Show();
        }

        protected override bool ShowWithoutActivation { get { return true; } }
    }
}
