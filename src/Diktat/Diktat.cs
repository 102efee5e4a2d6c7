/*
 * A WinForms dictation window records from the microphone, hands the finished WAV to a worker
 * thread for Whisper transcription, lets the user check the text in a modal ReviewForm, and then
 * queues it as e-mail through Mail. Control runs from a button or hotkey through ToggleRecording
 * to StartRecording or StopRecording, and then on to Transcribe, Review and Flush. The recorder's
 * state and the transcribing flag are shared by these steps. Together they decide which controls
 * are enabled and what SetIdle shows. Results from background threads reach the controls only
 * through SafeInvoke, and a one-minute timer keeps flushing the outbox while mail is pending.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Diktat;

/// <summary>
/// Builds its whole layout in code, scaling every position and size by the DPI factor; a single
/// Recorder and a single Settings object live as long as the form does.
/// </summary>
internal class MainForm : Form
{
    /// <summary>
    /// Loaded once; SettingsForm edits this same instance, and it is saved after a confirmed
    /// settings dialog and after each sent review.
    /// </summary>
    private readonly Settings settings = Settings.Load();
    private readonly Recorder recorder = new();
    /// <summary>
    /// Ticks every 100 ms, but only between StartRecording and StopRecording (or closing), to
    /// refresh the elapsed time and the level meter.
    /// </summary>
    private readonly System.Windows.Forms.Timer uiTimer = new();
    /// <summary>
    /// Runs for the form's whole lifetime, independent of recording.
    /// </summary>
    private readonly System.Windows.Forms.Timer retryTimer = new();

    private ComboBox cmbRecipient = null!;
    private Button btnRecord = null!, btnPause = null!;
    private Label lblTime = null!, lblStatus = null!;
    private ProgressBar barLevel = null!, barWork = null!;
    /// <summary>
    /// Peak of the Level values sampled by uiTimer during the current take. StartRecording resets
    /// it to 0, and StopRecording uses it to detect a silent microphone.
    /// </summary>
    private float maxLevel;
    /// <summary>
    /// True from the moment the WAV is handed to the worker until its result is processed on the UI
    /// thread; while it is set, ToggleRecording does nothing and SetIdle shows the busy layout.
    /// </summary>
    private volatile bool transcribing;
    /// <summary>
    /// Set when recording starts and unchanged by pauses; it becomes the name stamp of failed takes
    /// and is passed to Mail.Queue.
    /// </summary>
    private DateTime recordStart;
    private float scale = 1f;   // Bildschirmauflösung: alles wird mit diesem Faktor hochgerechnet

    static readonly Color ColIdle = Color.FromArgb(0, 120, 212), ColRec = Color.FromArgb(196, 43, 28),
        ColPause = Color.FromArgb(96, 96, 96), ColResume = Color.FromArgb(16, 124, 16), ColBusy = Color.FromArgb(150, 150, 150);

    public MainForm()
    {
        // Worked example: at 144 DPI the factor is 144 / 96 = 1.5.
        using (var g = CreateGraphics()) scale = g.DpiX / 96f;

        Text = "Diktat";
        Font = new Font("Segoe UI", 11);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // At scale 1.5 the client area becomes 630 × 678 pixels.
        ClientSize = new Size(Px(420), Px(452));
        BackColor = Color.White;
        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        int m = Px(16);
        // Content width between two equal margins, e.g. 420 − 32 = 388 at scale 1.
        int w = ClientSize.Width - 2 * m;

        var lblRecipient = new Label { Text = "Text per E-Mail an:", AutoSize = true, Location = new Point(m, m) };
        cmbRecipient = new ComboBox
        {
            Location = new Point(m, m + Px(26)), Width = w, Font = new Font("Segoe UI", 12),
            DropDownStyle = ComboBoxStyle.DropDown,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems,
        };
        // Must follow the creation of cmbRecipient, because it fills that box and sets its text.
        LoadCatalog();

        btnRecord = new Button
        {
            Location = new Point(m, m + Px(72)), Size = new Size(w, Px(120)),
            FlatStyle = FlatStyle.Flat, ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 20), Cursor = Cursors.Hand,
        };
        btnRecord.FlatAppearance.BorderSize = 0;
        btnRecord.Click += (_, _) => ToggleRecording();

        btnPause = new Button
        {
            Location = new Point(m, m + Px(200)), Size = new Size(w, Px(56)),
            FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = ColPause,
            Font = new Font("Segoe UI Semibold", 15), Cursor = Cursors.Hand, Visible = false,
        };
        btnPause.FlatAppearance.BorderSize = 0;
        btnPause.Click += (_, _) => TogglePause();

        lblTime = new Label
        {
            Text = "0:00", AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft, Location = new Point(m, m + Px(268)),
            Size = new Size(Px(150), Px(24)), Font = new Font("Segoe UI Semibold", 12),
        };
        barLevel = new ProgressBar
        {
            Location = new Point(m + Px(156), m + Px(272)), Size = new Size(w - Px(156), Px(16)),
            Maximum = 100, Style = ProgressBarStyle.Continuous,
        };

        // Occupies the same row as lblTime and barLevel; SetIdle shows either this progress bar or
        // those two, never both.
        barWork = new ProgressBar
        {
            Location = new Point(m, m + Px(272)), Size = new Size(w, Px(16)),
            Maximum = 100, Style = ProgressBarStyle.Continuous, Visible = false,
        };

        lblStatus = new Label
        {
            AutoSize = false, Location = new Point(m, m + Px(304)),
            Size = new Size(w, Px(80)), ForeColor = Color.DimGray,
        };

        // Positioned from the bottom edge, so it depends on ClientSize having been set above.
        var btnSettings = new Button
        {
            Text = "Einstellungen…", AutoSize = true,
            Location = new Point(m, ClientSize.Height - m - Px(34)),
            FlatStyle = FlatStyle.System,
        };
        btnSettings.Click += (_, _) => ShowSettings();

        var btnRecipients = new Button
        {
            Text = "Empfänger…", AutoSize = true,
            Location = new Point(m + Px(150), ClientSize.Height - m - Px(34)),
            FlatStyle = FlatStyle.System,
        };
        btnRecipients.Click += (_, _) => EditCatalog();

        Controls.AddRange(new Control[] { lblRecipient, cmbRecipient, btnRecord, btnPause, lblTime, barLevel, barWork, lblStatus, btnSettings, btnRecipients });

        uiTimer.Interval = 100;
        uiTimer.Tick += (_, _) => UpdateRecordingUi();

        // Ausgangsordner mitschicken, sobald wieder Netz da ist
        retryTimer.Interval = 60_000;
        // Flushes silently (showResult false), so a successful retry only replaces the status when
        // something was actually sent.
        retryTimer.Tick += (_, _) => { if (Mail.Pending > 0 && settings.SmtpConfigured) Flush(false); };
        retryTimer.Start();

        // The status label is still empty here, so this shows either the pending-mail notice or
        // "Bereit.".
        SetIdle();

        // The checks run in priority order: a missing transcriber executable, then a missing model
        // or SMTP setup (which opens the settings), and only then a flush of waiting mail.
        Shown += (_, _) =>
        {
            if (Whisper.Exe() == null)
                SetStatus("diktat-whisper.exe fehlt – sie gehört neben Diktat.exe (aus dem Paket).", true);
            else if (!Whisper.ModelReady(settings.Model) || !settings.SmtpConfigured)
            {
                SetStatus("Bitte zuerst einrichten: Sprachmodell laden und E-Mail-Versand eintragen.", true);
                ShowSettings();
            }
            else if (Mail.Pending > 0)
                Flush(true);

            btnRecord.Focus();
        };
    }

    /// <summary>
    /// For example, Px(16) at scale 1.25 gives 20.
    /// </summary>
    private int Px(int v) => (int)Math.Round(v * scale);

    // Die Aufnahme und das Diktieren laufen auf anderen Threads – darum gehen alle
    // Rückmeldungen an die Oberfläche über diese Methode. Sie prüft auch, ob das
    // Fenster schon geschlossen ist, damit kein Absturz entsteht.
    private void SafeInvoke(Action a)
    {
        // Before the handle exists, or after disposal, the update is dropped instead of being
        // queued.
        if (IsDisposed || !IsHandleCreated) return;
        // BeginInvoke queues the action and returns at once. The catch covers a handle that goes
        // away between the check and the call.
        try { BeginInvoke(a); } catch (InvalidOperationException) { }
    }

    private void LoadCatalog()
    {
        cmbRecipient.Items.Clear();
        foreach (var m in Catalog.Load()) cmbRecipient.Items.Add(m);
        // Prefers the last used recipient, then the first catalog entry; with an empty catalog the
        // box stays empty.
        cmbRecipient.Text = settings.LastRecipient.Length > 0
            ? settings.LastRecipient
            : (cmbRecipient.Items.Count > 0 ? (string)cmbRecipient.Items[0] : "");
    }

    private void SetIdle()
    {
        // Serves both the plain idle state and the busy state while transcribing, depending only
        // on the transcribing flag.
        btnRecord.Text = transcribing ? "Text wird erkannt …" : "●  Aufnahme";
        btnRecord.BackColor = transcribing ? ColBusy : ColIdle;
        btnRecord.Enabled = !transcribing;
        btnPause.Visible = false;
        barLevel.Visible = !transcribing;
        lblTime.Visible = !transcribing;
        barWork.Visible = transcribing;
        lblTime.Text = "0:00";
        barLevel.Value = 0;
        cmbRecipient.Enabled = !transcribing;

        // A pending-mail notice overrides the status, while "Bereit." is written only into an
        // empty label, so an earlier error or result message survives this call.
        int pending = Mail.Pending;
        if (pending > 0 && !transcribing)
            SetStatus(pending + " E-Mail(s) warten im Postausgang – werden automatisch gesendet.", true);
        else if (lblStatus.Text.Length == 0)
            SetStatus("Bereit.");
    }

    private void SetStatus(string text, bool isError = false)
    {
        lblStatus.Text = text;
        lblStatus.ForeColor = isError ? ColRec : Color.DimGray;
    }

    // Aufnahme starten / beenden
    private void ToggleRecording()
    {
        // While a transcription runs, both the button and the hotkeys are ignored.
        if (transcribing) return;
        if (!recorder.IsRecording) StartRecording();
        else StopRecording();
    }

    private void StartRecording()
    {
        // Recording starts only with a recipient that Mail.Valid accepts, so the address is
        // settled before any audio exists.
        if (!Mail.Valid(cmbRecipient.Text))
        {
            SetStatus("Bitte zuerst eine gültige E-Mail-Adresse eintragen oder auswählen.", true);
            cmbRecipient.Focus();
            return;
        }

        try
        {
            // If Start throws, its message is shown and none of the recording state below is
            // changed.
            recorder.Start();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
            return;
        }

        recordStart = DateTime.Now;
        maxLevel = 0;
        cmbRecipient.Enabled = false;
        btnRecord.Text = "■  Stopp";
        btnRecord.BackColor = ColRec;
        btnPause.Visible = true;
        UpdatePauseButton();
        SetStatus("Aufnahme läuft …");
        uiTimer.Start();
    }

    private void StopRecording()
    {
        uiTimer.Stop();
        // The duration is read before Stop is called.
        double seconds = recorder.Seconds;
        byte[]? wav = recorder.Stop();

        // A missing WAV or a take shorter than 0.7 seconds (e.g. an accidental double click) is
        // discarded without transcription.
        if (wav == null || seconds < 0.7)
        {
            SetIdle();
            SetStatus("Aufnahme zu kurz – verworfen.", true);
            return;
        }
        // Kein Ton am Mikrofon (z.B. Windows-Datenschutz sperrt die Aufnahme) →
        // nicht an Whisper schicken, das meldet sonst nur „keine Sprache erkannt".
        if (maxLevel < 0.01f)
        {
            SetIdle();
            SetStatus("Es kam kein Ton vom Mikrofon an – Aufnahme verworfen. Mikrofon und Datenschutz-Einstellungen prüfen.", true);
            return;
        }

        // The trimmed recipient and the start time are captured now and travel with this recording
        // into Review.
        Transcribe(wav, cmbRecipient.Text.Trim(), recordStart);
    }

    // ---------- Transkription & Prüfen ----------

    private void Transcribe(byte[] wav, string recipient, DateTime recorded)
    {
        // A GUID name keeps concurrent or leftover temp files from colliding.
        string tmp = Path.Combine(Path.GetTempPath(), "diktat-" + Guid.NewGuid().ToString("N") + ".wav");
        try { File.WriteAllBytes(tmp, wav); }
        catch (Exception ex) { SetIdle(); SetStatus("Konnte Aufnahme nicht speichern: " + ex.Message, true); return; }

        // Must be set before SetIdle, which reads it to switch to the busy layout and to disable
        // the record button and recipient box.
        transcribing = true;
        barWork.Value = 0;
        SetIdle();
        SetStatus("Text wird erkannt … (das kann je nach Länge und Gerät etwas dauern)");

        // Transcription blocks, so it runs on a pool thread; every UI access from here goes
        // through SafeInvoke.
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            string? text = null, error = null;
            // Progress values are written into barWork, whose Maximum is 100.
            try { text = Whisper.Transcribe(tmp, settings.Model, p => SafeInvoke(() => barWork.Value = p)); }
            catch (Exception ex) { error = ex.Message; }

            SafeInvoke(() =>
            {
                // Cleared before SetIdle so that the normal idle layout returns before the outcome
                // status is written.
                transcribing = false;
                SetIdle();
                if (error != null)
                {
                    // Aufnahme nicht verlieren: wird in den Postausgang-Ordner verschoben
                    string wavPath = Path.Combine(Mail.OutboxDir, "nicht-erkannt-" + recorded.ToString("yyyyMMdd-HHmmss-fff") + ".wav");
                    // The timestamp includes milliseconds, so two failed recordings made in the
                    // same second get different file names. If it can't be moved, it stays at tmp.
                    try { Directory.CreateDirectory(Mail.OutboxDir); File.Move(tmp, wavPath); }
                    catch { wavPath = tmp; }
                    SetStatus(error + "\nDie Aufnahme liegt in " + wavPath, true);
                    return;
                }

                // The temp WAV is deleted only after a successful transcription; a failed deletion
                // is ignored.
                try { File.Delete(tmp); } catch { }
                // This opens a modal dialog from inside the queued UI callback; the main form
                // stays blocked until the user decides.
                Review(text!, recipient, recorded);
            });
        });
    }

    private void Review(string text, string recipient, DateTime recorded)
    {
        // The catalog is reloaded so that the dialog's list reflects any changes, and the DPI
        // factor is passed on for the same scaling.
        using var form = new ReviewForm(text, recipient, Catalog.Load(), scale);
        var result = form.ShowDialog(this);
        if (result == DialogResult.OK)
        {
            string rcpt = form.Recipient;
            // On send, the recipient is recorded in the catalog, remembered as the last recipient,
            // and both combo boxes' source is refreshed before queuing.
            Catalog.Use(rcpt);
            settings.LastRecipient = rcpt;
            settings.Save();
            LoadCatalog();

            // If queuing throws, the text is copied to the clipboard and no flush is attempted.
            try { Mail.Queue(rcpt, recorded, form.MessageText); }
            catch (Exception ex)
            {
                try { Clipboard.SetText(form.MessageText); } catch { }
                SetStatus("Konnte nicht speichern: " + ex.Message + "\nDer Text liegt in der Zwischenablage.", true);
                return;
            }
            SetStatus("Wird gesendet …");
            Flush(true);
        }
        else if (result == DialogResult.Retry)
        {
            SetStatus("Neue Aufnahme …");     // Text verworfen, neu aufnehmen
            // StartRecording validates the main window's recipient box, not the address typed in
            // the dialog.
            StartRecording();
        }
        else SetStatus("Gelöscht.");
    }

    /// <summary>
    /// With showResult false, a flush that sends nothing and reports no error leaves the status
    /// untouched; errors are always shown.
    /// </summary>
    private void Flush(bool showResult)
    {
        if (!settings.SmtpConfigured)
        {
            SetStatus("E-Mail-Versand ist noch nicht eingerichtet (Einstellungen).", true);
            return;
        }
        // The callback may run off the UI thread, so the status update is marshalled. An example
        // of the wording: sent 1 gives "✓ E-Mail gesendet.", sent 3 gives "✓ 3 E-Mails gesendet.".
        Mail.FlushAsync(settings, (sent, error) => SafeInvoke(() =>
        {
            if (error != null) SetStatus("Nicht gesendet: " + error + "\nWird jede Minute erneut versucht.", true);
            else if (sent > 0 || showResult)
                SetStatus(sent == 1 ? "✓ E-Mail gesendet." : sent > 1 ? "✓ " + sent + " E-Mails gesendet." : "Bereit.");
        }));
    }

    // ---------- Pause / Weitersprechen ----------

    private void TogglePause()
    {
        // Pausing only applies to a running recording; the take continues in the same buffer when
        // resumed.
        if (!recorder.IsRecording) return;
        recorder.Paused = !recorder.Paused;
        UpdatePauseButton();
        SetStatus(recorder.Paused
            ? "Pausiert – „Weiter“ setzt dieselbe Aufnahme fort."
            : "Aufnahme läuft …");
        btnRecord.Focus();
    }

    private void UpdatePauseButton()
    {
        btnPause.Text = recorder.Paused ? "►  Weiter" : "‖  Pause";
        btnPause.BackColor = recorder.Paused ? ColResume : ColPause;
    }

    private void UpdateRecordingUi()
    {
        // Elapsed time as m:ss; for example, 125 seconds gives "2:05".
        int s = (int)recorder.Seconds;
        lblTime.Text = $"{s / 60}:{s % 60:00}" + (recorder.Paused ? "  (pausiert)" : "");

        // Pegelanzeige auf logarithmischer Skala
        float lvl = recorder.Level;
        // Only the level sampled at each 100 ms tick counts towards the peak.
        if (lvl > maxLevel) maxLevel = lvl;
        // Converts amplitude to dB over a 60 dB range. Worked example: a level of 0.1 gives −20
        // dB, so (−20 + 60) / 60 × 100 = 66. A level of 1 gives 100, and 0.001 or less gives 0.
        double db = lvl <= 0.0001f ? -60 : 20 * Math.Log10(lvl);
        barLevel.Value = Math.Max(0, Math.Min(100, (int)((db + 60) / 60 * 100)));
    }

    private void ShowSettings()
    {
        // The dialog works directly on the shared settings object; they are written to disk only
        // when it returns OK.
        using var form = new SettingsForm(settings, scale);
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            settings.Save();
            // New SMTP settings are tried against any waiting mail at once, silently.
            if (Mail.Pending > 0) Flush(false);
            SetStatus(Whisper.ModelReady(settings.Model) ? "Bereit." : "Das Sprachmodell fehlt noch (Einstellungen).",
                      !Whisper.ModelReady(settings.Model));
        }
    }

    private void EditCatalog()
    {
        // With no entries there is nothing to edit, so only a hint is shown.
        var names = Catalog.Load();
        if (names.Count == 0)
        {
            MessageBox.Show(this, "Noch keine Empfänger. Neue Adressen kommen beim ersten Senden automatisch in den Katalog.", "Empfänger");
            return;
        }
        using var form = new Form
        {
            Text = "Empfänger", Font = Font, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(Px(380), Px(300)), ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false,
        };
        var lb = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        foreach (var n in names) lb.Items.Add(n);
        var b = new Button { Text = "Aus dem Katalog entfernen", Dock = DockStyle.Bottom, Height = Px(36) };
        // Each click removes the selected entry from the stored catalog at once, not when the
        // dialog closes.
        b.Click += (_, _) =>
        {
            if (lb.SelectedItem == null) return;
            Catalog.Remove((string)lb.SelectedItem);
            lb.Items.Remove(lb.SelectedItem);
        };
        form.Controls.Add(lb);
        form.Controls.Add(b);
        form.ShowDialog(this);
        // Refreshes the main recipient box after any removals.
        LoadCatalog();
    }

    // ---------- Tastatur & Schließen ----------

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Space and P are left to the recipient box while it has focus, so addresses can be typed,
        // whereas F9 and F8 always work.
        if ((keyData == Keys.Space && !cmbRecipient.Focused) || keyData == Keys.F9)
        {
            ToggleRecording();
            return true;
        }
        if ((keyData == Keys.P && !cmbRecipient.Focused) || keyData == Keys.F8)
        {
            TogglePause();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing during recording or transcription needs confirmation; "No" cancels the close.
        if (recorder.IsRecording || transcribing)
        {
            var ans = MessageBox.Show(this, recorder.IsRecording
                    ? "Die Aufnahme läuft noch. Trotzdem beenden? Die Aufnahme geht verloren."
                    : "Der Text wird gerade erkannt. Trotzdem beenden? Die Aufnahme geht verloren.",
                "Diktat", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ans != DialogResult.Yes) { e.Cancel = true; return; }
            uiTimer.Stop();
            // Stops the recorder and tells Whisper to cancel before the window goes away; the
            // returned audio is discarded.
            if (recorder.IsRecording) recorder.Stop();
            Whisper.Cancel();
        }
        base.OnFormClosing(e);
    }
}

// Prüfen: Text ändern, Empfänger wählen, senden / wiederholen / löschen.
internal class ReviewForm : Form
{
    private readonly TextBox txt;
    private readonly ComboBox cmb;

    /// <summary>
    /// The dialog's DialogResult tells MainForm what to do: OK sends, Retry records again, and
    /// anything else counts as deleted.
    /// </summary>
    public ReviewForm(string text, string recipient, System.Collections.Generic.List<string> catalog, float scale)
    {
        // Same rounding as MainForm.Px, using the caller's DPI factor.
        int Px(int v) => (int)Math.Round(v * scale);
        Text = "Diktat – Text prüfen";
        Font = new Font("Segoe UI", 11);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        ClientSize = new Size(Px(560), Px(420));
        MinimumSize = new Size(Px(420), Px(320));

        // The padding keeps the label and combo box aligned with the text box edges.
        var top = new Panel { Dock = DockStyle.Top, Height = Px(70), Padding = new Padding(Px(12), Px(8), Px(12), 0) };
        top.Controls.Add(new Label { Text = "Senden an:", AutoSize = true, Location = new Point(Px(12), Px(8)) });
        cmb = new ComboBox
        {
            Location = new Point(Px(12), Px(32)), Width = Px(530),
            DropDownStyle = ComboBoxStyle.DropDown,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        // The catalog entries are offered as choices, but any typed address is accepted; validity
        // is checked only on Senden.
        foreach (var m in catalog) cmb.Items.Add(m);
        cmb.Text = recipient;
        top.Controls.Add(cmb);

        txt = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true, Font = new Font("Segoe UI", 12), Text = text,
        };

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = Px(60), FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(Px(8)),
        };
        var btnSend = new Button { Text = "✉  Senden", Width = Px(150), Height = Px(40), BackColor = Color.FromArgb(16, 124, 16), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 12) };
        btnSend.FlatAppearance.BorderSize = 0;
        // Retry closes the dialog through its DialogResult without a handler, so OnFormClosing
        // does not ask again.
        var btnRetry = new Button { Text = "↺  Wiederholen", Width = Px(150), Height = Px(40), DialogResult = DialogResult.Retry };
        var btnCancel = new Button { Text = "Löschen", Width = Px(110), Height = Px(40) };

        btnSend.Click += (_, _) =>
        {
            // OK is set only when both the address and the text pass; otherwise the dialog stays
            // open.
            if (!Mail.Valid(Recipient)) { MessageBox.Show(this, "Bitte eine gültige E-Mail-Adresse eintragen.", "Diktat"); return; }
            if (MessageText.Length == 0) { MessageBox.Show(this, "Kein Text – „Wiederholen“ oder „Löschen“.", "Diktat"); return; }
            DialogResult = DialogResult.OK;
        };
        btnCancel.Click += (_, _) =>
        {
            // Only "Yes" sets Abort and closes the dialog; "No" keeps it open. (Mono's WinForms
            // already closes a dialog once a button's DialogResult is set, before this handler.)
            if (MessageBox.Show(this, "Aufnahme und Text löschen?", "Diktat", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                DialogResult = DialogResult.Abort;
        };
        bottom.Controls.AddRange(new Control[] { btnSend, btnRetry, btnCancel });

        // The Fill text box is added first so that the docked panels added after it claim their
        // edges and the text box takes the remaining space.
        Controls.Add(txt);
        Controls.Add(top);
        Controls.Add(bottom);

        // With empty text, a red notice is docked to the top; Senden refuses until text is
        // entered.
        if (text.Length == 0)
            Controls.Add(new Label { Text = "Es wurde kein Text erkannt.", Dock = DockStyle.Top, ForeColor = Color.Firebrick, Height = Px(24), Padding = new Padding(Px(12), 0, 0, 0) });

        // Puts the caret at the end so that the user can continue typing right after the
        // recognized text.
        Shown += (_, _) => { txt.Focus(); txt.SelectionStart = txt.Text.Length; };
    }

    public string Recipient => cmb.Text.Trim();
    /// <summary>
    /// Trimmed, with Windows line breaks turned into "\n"; for example, "Hallo\r\nWelt  " becomes
    /// "Hallo\nWelt".
    /// </summary>
    public string MessageText => txt.Text.Trim().Replace("\r\n", "\n");

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancel means the dialog was closed without any button, for example with the close box
        // (Mono's WinForms still has None then). Löschen sets Abort and has already asked, so only
        // this path asks again, and only when there is text.
        if ((DialogResult == DialogResult.Cancel || DialogResult == DialogResult.None) && txt.Text.Trim().Length > 0)
        {
            // Any answer but "Yes" cancels the close, keeping the dialog and its text.
            if (MessageBox.Show(this, "Text verwerfen, ohne zu senden?", "Diktat", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                e.Cancel = true;
        }
        base.OnFormClosing(e);
    }
}
