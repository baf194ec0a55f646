/*
 * Shows a fixed-size donation dialog with a gradient banner, an explanatory text, the donation
 * address as a clickable link and buttons to open or copy it. The link and the donate button share
 * the static OpenDonationPage, and the close button acts as the dialog's cancel button.
 */
using System; using System.Drawing; using System.Diagnostics; using System.Windows.Forms;
namespace ForgeRegistryCleanerPRO {
    public class SupportDialog : Form {
        public const string DonationUrl = "https://donate.example/support";
        public const string DonationText = "Helft mir dabei, einen stärkeren PC zu finanzieren. So kann ich Ollama und lokale KI-Modelle laufen lassen und für euch in Zukunft noch bessere Tools und Erweiterungen bauen. Jeder Beitrag zählt, danke euch!";
        public SupportDialog() { InitializeUi(); }
        private void InitializeUi() {
            this.Text = "Projekt unterstützen - Forge Registry Cleaner PRO";
            Size = new Size(600, 340); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; this.Font = new Font("Segoe UI", 9.5f); this.BackColor = Theme.BlackBg; this.ForeColor = Theme.TextWhite; ShowIcon = false;
            Panel banner = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(18, 12, 18, 10) };
            // Paints the banner from black to deep blue from left to right and draws a two-pixel
            // gold line along its bottom edge on every repaint.
            banner.Paint += delegate(object sender, PaintEventArgs e) { Rectangle r = banner.ClientRectangle; using (System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(r, Theme.BlackBg, Theme.BlueDeep, System.Drawing.Drawing2D.LinearGradientMode.Horizontal)) e.Graphics.FillRectangle(b, r); using (Pen p = new Pen(Theme.YellowGold, 2f)) e.Graphics.DrawLine(p, 0, r.Height - 1, r.Width, r.Height - 1); };
            Label lbl = new Label { Text = "Projekt & Weiterentwicklung unterstützen", ForeColor = Theme.YellowGold, BackColor = Color.Transparent, Font = new Font("Segoe UI", 12.5f, FontStyle.Bold), AutoSize = true, Location = new Point(18, 18) };
            banner.Controls.Add(lbl);
            Label desc = new Label { Text = DonationText, ForeColor = Theme.TextWhite, Location = new Point(22, 82), Size = new Size(540, 88), Font = new Font("Segoe UI", 10.5f) };
            LinkLabel link = new LinkLabel { Text = DonationUrl, Location = new Point(22, 176), AutoSize = true, LinkColor = Theme.BlueSky, ActiveLinkColor = Theme.YellowGold, VisitedLinkColor = Theme.BlueSky, Font = new Font("Consolas", 10f, FontStyle.Bold) };
            link.LinkClicked += delegate { OpenDonationPage(); }; 
            Button btnDonate = new Button { Text = "BuyMeACoffee öffnen & unterstützen", Location = new Point(22, 224), Size = new Size(270, 44), Font = new Font("Segoe UI", 10f, FontStyle.Bold) }; Theme.StyleButton(btnDonate, Theme.OrangeAction, Theme.YellowSoft, Theme.YellowGold); btnDonate.Click += delegate { OpenDonationPage(); }; 
            // After a successful copy the button text changes to confirm it. Clipboard errors are
            // ignored, so the text stays the same when copying fails.
            Button btnCopy = new Button { Text = "Link kopieren", Location = new Point(304, 224), Size = new Size(130, 44), Font = new Font("Segoe UI", 9.5f) }; Theme.StyleButton(btnCopy, Theme.BlueDeep, Theme.BlueSky, Theme.BluePrimary); btnCopy.Click += delegate { try { Clipboard.SetText(DonationUrl); btnCopy.Text = "Kopiert!"; } catch { } }; 
            // DialogResult.Cancel closes the dialog when the button is clicked. Together with
            // CancelButton below, the Escape key closes it as well.
            Button btnClose = new Button { Text = "Schließen", Location = new Point(446, 224), Size = new Size(116, 44), DialogResult = DialogResult.Cancel }; Theme.StyleButton(btnClose, Theme.CardDark, Theme.TextWhite, Theme.BluePrimary);
            Controls.Add(desc); Controls.Add(link); Controls.Add(btnDonate); Controls.Add(btnCopy); Controls.Add(btnClose); Controls.Add(banner); CancelButton = btnClose;
        }
        /// <summary>
        /// UseShellExecute hands the address to the shell, which opens it in the default browser.
        /// If that fails, a message box shows the address so it can be opened by hand. The method
        /// is static, so it can be called without creating the dialog.
        /// </summary>
        public static void OpenDonationPage() { try { Process.Start(new ProcessStartInfo { FileName = DonationUrl, UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show("Link konnte nicht im Browser geöffnet werden:\r\n" + DonationUrl + "\r\n\r\n" + ex.Message, "Hinweis", MessageBoxButtons.OK, MessageBoxIcon.Information); } }
    }
}
