/*
 * Dialog that edits a shared Settings object: it picks a speech model from Whisper.Katalog, can
 * download it, and collects SMTP fields. Layout advances a running y offset, and every size goes
 * through px so it scales by the caller's factor. Apply checks the port and the sender address and
 * only then writes all fields into the settings. Both Save and the test mail go through Apply, so
 * a test mail also commits edits even if the dialog is cancelled afterwards. The download field
 * marks a running model download; while it is set, UpdateModel leaves the label alone and the load
 * button cancels instead of starting.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace Diktat
{
    // Zwei Bereiche: Spracherkennung (Modell, offline), E-Mail.
    // Große Schrift, große Tastenfläche.
    internal class SettingsForm : Form
    {
        /// <summary>
        /// Changed in place by Apply, so the caller sees edits without any copy being returned.
        /// </summary>
        readonly Settings settings;

        readonly ComboBox cmbModel;
        readonly Label lblModel;
        readonly ProgressBar bar;
        readonly Button btnLoad;

        readonly TextBox txtHost, txtPort, txtUser, txtPass, txtFrom, txtFromName;
        readonly CheckBox chkTls;

        /// <summary>
        /// Non-null only while a model download runs; the completion callback resets it to null.
        /// </summary>
        WebClient download;

        public SettingsForm(Settings s, float scale)
        {
            settings = s;
            // Scales design pixels by the caller's factor, e.g. scale 1.5 turns 500 into 750 and
            // 16 into 24.
            Func<int, int> px = v => (int)Math.Round(v * scale);

            Text = "Einstellungen";
            Font = new Font("Segoe UI", 10.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(px(500), px(560));

            int pad = px(16);
            // Content width between both paddings; at scale 1 that is 500 - 32 = 468.
            int w = ClientSize.Width - pad * 2;
            int y = pad;

            Func<string, int, Label> Heading = (text, top) => new Label
            {
                Text = text,
                AutoSize = true,
                Location = new Point(pad, top),
                Font = new Font("Segoe UI Semibold", 11f),
            };

            // ---- Spracherkennung ----
            Controls.Add(Heading("Spracherkennung (läuft auf diesem Gerät)", y));
            y += px(30);

            cmbModel = new ComboBox
            {
                Location = new Point(pad, y),
                Width = w,
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            // Each catalog entry's second element is the text shown, and its first is the id
            // stored in settings.
            foreach (var m in Whisper.Katalog)
                cmbModel.Items.Add(m[1]);
            // An unknown or empty stored id gives -1, and the list then falls back to the first
            // entry.
            int idx = Array.FindIndex(Whisper.Katalog, k => k[0] == s.Model);
            cmbModel.SelectedIndex = idx < 0 ? 0 : idx;
            Controls.Add(cmbModel);
            y += px(34);

            lblModel = new Label
            {
                Location = new Point(pad, y),
                Size = new Size(w - px(130), px(40)),
                ForeColor = Color.DimGray,
            };
            // Right-aligned at the content edge; the label beside it is 130 scaled pixels narrower
            // than the width, which leaves a 10-pixel gap.
            btnLoad = new Button
            {
                Text = "Laden",
                Location = new Point(pad + w - px(120), y),
                Size = new Size(px(120), px(32)),
            };
            Controls.Add(lblModel);
            Controls.Add(btnLoad);
            y += px(44);

            bar = new ProgressBar
            {
                Location = new Point(pad, y),
                Size = new Size(w, px(14)),
                Visible = false,
            };
            Controls.Add(bar);
            y += px(30);

            cmbModel.SelectedIndexChanged += (_, _) => UpdateModel();
            btnLoad.Click += (_, _) => LoadModel();

            // ---- E-Mail ----
            Controls.Add(Heading("E-Mail-Versand (SMTP)", y));
            y += px(30);

            // Adds a label and textbox at the current y and moves the captured y down 34 scaled
            // pixels, so rows stack in call order.
            Func<string, string, bool, TextBox> Row = (label, value, pw) =>
            {
                Controls.Add(new Label
                {
                    Text = label,
                    Location = new Point(pad, y + px(4)),
                    Size = new Size(px(150), px(24)),
                });
                var t = new TextBox
                {
                    Text = value,
                    Location = new Point(pad + px(156), y),
                    Width = w - px(156),
                    UseSystemPasswordChar = pw,
                };
                Controls.Add(t);
                y += px(34);
                return t;
            };

            txtFromName = Row("Absender-Name", s.SmtpFromName, false);
            txtFrom = Row("Absender-Adresse", s.SmtpFrom, false);
            txtHost = Row("SMTP-Server", s.SmtpHost, false);
            txtPort = Row("Port", s.SmtpPort.ToString(), false);
            txtUser = Row("Benutzer", s.SmtpUser, false);
            // The password row masks input, and Apply stores it untrimmed, unlike the other
            // fields.
            txtPass = Row("Passwort", s.SmtpPassword, true);

            chkTls = new CheckBox
            {
                Text = "STARTTLS (verschlüsselt, Port 587)",
                Checked = s.SmtpTls,
                Location = new Point(pad + px(156), y),
                AutoSize = true,
            };
            Controls.Add(chkTls);
            y += px(34);

            Controls.Add(new Label
            {
                Text = "Port 465 (SSL) unterstützt Windows hier nicht – bitte 587 verwenden. " +
                       "Das Passwort wird verschlüsselt für dein Windows-Konto gespeichert.",
                Location = new Point(pad, y),
                Size = new Size(w, px(40)),
                ForeColor = Color.DimGray,
                Font = new Font("Segoe UI", 9f),
            });

            // ---- Schalter ----
            var btnTest = new Button
            {
                Text = "Testmail an mich",
                AutoSize = true,
                Location = new Point(pad, ClientSize.Height - pad - px(32)),
            };
            var btnSave = new Button { Text = "Speichern", AutoSize = true };
            var btnCancel = new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel };
            btnCancel.Location = new Point(ClientSize.Width - pad - px(100), ClientSize.Height - pad - px(32));
            // Save sits 108 scaled pixels left of Cancel on the same bottom row.
            btnSave.Location = new Point(btnCancel.Left - px(108), btnCancel.Top);

            btnTest.Click += (_, _) =>
            {
                // If validation fails, nothing is applied and no mail is sent.
                if (!Apply()) return;
                Cursor = Cursors.WaitCursor;
                // Nach FROM – so kommt die Testmail im eigenen Postfach an.
                string ergebnis = Mail.Send(settings, settings.SmtpFrom,
                    "Diktat – Testmail",
                    "Wenn diese Mail ankommt, stimmt der E-Mail-Versand.\r\n\r\nUmlaute-Test: äöüß");
                Cursor = Cursors.Default;
                // A null result is treated as success; any other string is shown as the warning
                // text.
                MessageBox.Show(this, ergebnis == null
                        ? "Gesendet an " + settings.SmtpFrom + ". Bitte Posteingang (und Spam) prüfen."
                        : ergebnis,
                    "Testmail", MessageBoxButtons.OK,
                    ergebnis == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            };
            // Only a successful Apply sets OK, which closes the modal dialog; otherwise it stays
            // open with the error shown.
            btnSave.Click += (_, _) => { if (Apply()) DialogResult = DialogResult.OK; };

            Controls.AddRange(new Control[] { btnTest, btnSave, btnCancel });
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            UpdateModel();
        }

        string SelectedModel
        {
            // A negative SelectedIndex is clamped to 0, so the getter always returns some catalog
            // id.
            get { return Whisper.Katalog[Math.Max(0, cmbModel.SelectedIndex)][0]; }
        }

        void UpdateModel()
        {
            // While downloading, the label shows progress, so the status refresh is skipped.
            if (download != null) return;
            bool da = Whisper.ModelReady(SelectedModel);
            lblModel.Text = da
                ? "✓ Geladen. Ton und Text bleiben auf diesem Gerät."
                : "Noch nicht geladen. Einmaliger Download von Hugging Face (nur das Modell).";
            lblModel.ForeColor = da ? Color.FromArgb(16, 124, 16) : Color.DimGray;
            btnLoad.Text = da ? "Neu laden" : "Laden";
        }

        void LoadModel()
        {
            // A second click on the same button, now labelled Abbrechen, cancels the running
            // download instead of starting another.
            if (download != null)
            {
                download.CancelAsync();
                return;
            }
            string m = SelectedModel;
            bar.Visible = true;
            bar.Value = 0;
            btnLoad.Text = "Abbrechen";
            // The list is locked so the selected model cannot change while its file is loading.
            cmbModel.Enabled = false;
            download = Whisper.Download(m,
                (pct, gesamt) =>
                {
                    // Clamped to 0..100 because ProgressBar rejects values outside its Minimum and
                    // Maximum.
                    bar.Value = Math.Max(0, Math.Min(100, pct));
                    // The total is divided by 1048576 (2^20) to show it in MB.
                    lblModel.Text = "Lädt … " + pct + " % von " + gesamt / 1048576 + " MB";
                },
                err =>
                {
                    // Cleared first so that UpdateModel below is not skipped and the button starts
                    // a new download again; the IsDisposed check keeps a late callback from
                    // touching controls of a closed form.
                    download = null;
                    if (IsDisposed) return;
                    bar.Visible = false;
                    cmbModel.Enabled = true;
                    UpdateModel();
                    // A cancellation reported as "abgebrochen" ends silently; any other error is
                    // shown.
                    if (err != null && err != "abgebrochen")
                        MessageBox.Show(this, "Download: " + err, "Sprachmodell",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
        }

        bool Apply()
        {
            int port;
            // The port must parse as an integer in 1..65535, so "0", "70000" or "abc" are rejected
            // before anything is written.
            if (!int.TryParse(txtPort.Text.Trim(), out port) || port < 1 || port > 65535)
            {
                MessageBox.Show(this, "Port ungültig.");
                return false;
            }
            // An empty sender is allowed; only a non-empty address is checked.
            if (txtFrom.Text.Trim().Length > 0 && !Mail.Valid(txtFrom.Text))
            {
                MessageBox.Show(this, "Absender-Adresse ungültig.");
                return false;
            }
            // Written only after both checks pass, so a failed Apply leaves every setting as it
            // was.
            settings.Model = SelectedModel;
            // A blank sender name falls back to "Diktat".
            settings.SmtpFromName = txtFromName.Text.Trim().Length == 0 ? "Diktat" : txtFromName.Text.Trim();
            settings.SmtpFrom = txtFrom.Text.Trim();
            settings.SmtpHost = txtHost.Text.Trim();
            settings.SmtpPort = port;
            settings.SmtpUser = txtUser.Text.Trim();
            settings.SmtpPassword = txtPass.Text;
            settings.SmtpTls = chkTls.Checked;
            return true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing during a download requests cancellation, and the completion callback's
            // IsDisposed check guards the controls afterwards.
            if (download != null) download.CancelAsync();
            base.OnFormClosing(e);
        }
    }
}
