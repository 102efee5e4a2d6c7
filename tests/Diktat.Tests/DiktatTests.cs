/*
 * Drives the dictation program's main window and its settings, review and recipient dialogs end to
 * end on the shared UI thread, against local helper processes. DiktatServers is the class fixture.
 * It synthesizes a spoken and a silent WAV, serves two model files over a local HTTP server, and
 * runs an SMTP server whose printed JSON lines become the received mails. Each test first calls
 * Fresh to wipe and rebuild a known program state, then runs its steps inside Main. Main shows a
 * MainForm and, in a finally, stops any running recording and cancels recognition. Environment
 * variables set here are process-wide, so a test that changes PATH or DIKTAT_MIKROFON restores it
 * itself or leaves it for the next Fresh to reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace Diktat.Tests
{
    /// <summary>What the dictation program talks to here: aiosmtpd (with smtp_handler.py), a model hub and two microphone WAVs.</summary>
    public sealed class DiktatServers : IDisposable
    {
        /// <summary>
        /// A new folder for each fixture, named with a GUID so it can't clash with leftovers of
        /// earlier runs. It holds the WAVs, the hub folder and the engine-failure test's bin
        /// folder.
        /// </summary>
        public readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "diktat-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Chosen once so that StopSmtp followed by StartSmtp brings the server back on the same
        /// port that Fresh writes into the settings.
        /// </summary>
        public readonly int SmtpPort = Ui.FreePort();
        /// <summary>
        /// Both WAV paths exist only after the constructor's shell command has run.
        /// </summary>
        public string Speech => Path.Combine(Temp, "speech.wav");
        public string Silence => Path.Combine(Temp, "silence.wav");
        /// <summary>
        /// Raw output lines of the SMTP handler, added from the process's output thread and read on
        /// the test thread, so every access takes the lock.
        /// </summary>
        readonly List<string> mails = new List<string>();
        readonly Process hub;
        /// <summary>
        /// Reassigned by each StartSmtp, so StopSmtp and Dispose act on the server started last.
        /// </summary>
        Process smtp;

        public DiktatServers()
        {
            // Speaks the sentence with espeak-ng and converts it to 16 kHz mono 16-bit, with 0.3 s
            // of silence on each side. It also makes 3 s of pure silence. The two model files
            // start with the same four bytes and are then padded by truncate to 57M and 1M; the
            // settings test expects the first to load and the second to be refused as incomplete.
            Ui.Sh("cd '" + Temp + "' && espeak-ng -v en -s 150 -w raw.wav 'please send the report to the office tomorrow morning'"
                + " && sox raw.wav -r 16000 -c 1 -b 16 speech.wav pad 0.3 0.3 && sox -n -r 16000 -c 1 -b 16 silence.wav trim 0 3"
                + " && mkdir hub && printf lmgg > hub/ggml-base-q5_1.bin && truncate -s 57M hub/ggml-base-q5_1.bin"
                + " && printf lmgg > hub/ggml-small-q5_1.bin && truncate -s 1M hub/ggml-small-q5_1.bin");
            // The hub gets its own free port; only the SMTP port has to be known to the tests
            // later.
            int port = Ui.FreePort();
            // Python's http.server serves the hub folder, bound to loopback only.
            hub = Ui.Start("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory '" + Temp + "/hub'");
            Ui.WaitForPort(port);
            // Set before any test creates a form, so the settings test's model download is pointed
            // at the local hub.
            Environment.SetEnvironmentVariable("DIKTAT_MODELL_URL", "http://127.0.0.1:" + port + "/");
            StartSmtp();
        }

        public void StartSmtp()
        {
            // Lets aiosmtpd's -c option import smtp_handler.Handler from the test folder.
            Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(Ui.Root, "tests", "Diktat.Tests"));
            // -u makes Python unbuffered, so each mail line reaches the callback when it is
            // printed rather than when a buffer fills; -n tells aiosmtpd not to setuid.
            smtp = Ui.Start("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + SmtpPort + " -c smtp_handler.Handler", line => { lock (mails) mails.Add(line); });
            // Blocks until the server accepts connections, so a test can't send before it listens.
            Ui.WaitForPort(SmtpPort);
        }

        /// <summary>
        /// Waits for the exit so the port is closed before the outbox test queues mails that must
        /// fail.
        /// </summary>
        public void StopSmtp() { smtp.Kill(); smtp.WaitForExit(); }

        /// <summary>The mails received so far: recipients, subject, body.</summary>
        public List<Dictionary<string, object>> Mails()
        {
            // Parses every collected line again on each call. Tests read "to" as an ArrayList, and
            // "subject" and "body" as strings. A line that is not JSON makes this throw.
            lock (mails) return mails.Select(l => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l)).ToList();
        }

        /// <summary>A new start: no settings, catalog, outbox or model; with or without the engine beside the program, a model and mail settings.</summary>
        internal Settings Fresh(bool engine, bool configured)
        {
            // Removes the settings folder and the outbox's parent folder with all their contents,
            // so nothing from an earlier test carries over.
            foreach (var d in new[] { Settings.Dir, Path.GetDirectoryName(Mail.OutboxDir) })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            // Cleared so that Mails().Single() in a test counts only that test's mails.
            lock (mails) mails.Clear();
            // The engine is expected beside the running executable. Deleting it, and copying the
            // stub back only when engine is true, gives the first test its start without an
            // engine.
            string exe = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "diktat-whisper.exe");
            if (File.Exists(exe)) File.Delete(exe);
            if (engine) Ui.Sh("cp '" + Path.Combine(Ui.Stubs, "diktat-whisper.exe") + "' '" + exe + "'");
            // Each fresh start records from the spoken WAV; the microphone test changes this
            // variable and relies on the next Fresh to reset it.
            Environment.SetEnvironmentVariable("DIKTAT_MIKROFON", Speech);
            var s = new Settings();
            if (configured)
            {
                // Copies the 57M hub file straight into the model path, so a configured start
                // needs no download.
                Directory.CreateDirectory(Whisper.ModelDir);
                File.Copy(Path.Combine(Temp, "hub", "ggml-base-q5_1.bin"), Whisper.ModelPath("base-q5_1"));
                s.Model = "base-q5_1";
                s.SmtpHost = "127.0.0.1";
                s.SmtpPort = SmtpPort;
                // The local aiosmtpd server is started without TLS.
                s.SmtpTls = false;
                s.SmtpFrom = "ich@example.org";
            }
            // Saved in both cases. Without configured, the model and SMTP fields keep their
            // defaults, and the first test expects the program to answer "Bitte zuerst
            // einrichten".
            s.Save();
            return s;
        }

        public void Dispose()
        {
            // Kill throws for a process that has already exited; the exception is ignored.
            try { hub.Kill(); smtp.Kill(); } catch { }
        }
    }

    /// <summary>
    /// xUnit shares one fixture among all tests of the class. Tests run one at a time, so each can
    /// reset the shared state through Fresh.
    /// </summary>
    public class DiktatTests : IClassFixture<DiktatServers>
    {
        readonly DiktatServers servers;

        public DiktatTests(DiktatServers servers) { this.servers = servers; }

        /// <summary>
        /// The helpers reach private fields and methods of the form by reflection through Ui.
        /// </summary>
        static string Status(MainForm f) => Ui.Get<Label>(f, "lblStatus").Text;
        static Recorder Recorder(MainForm f) => Ui.Get<Recorder>(f, "recorder");
        /// <summary>
        /// Calls ProcessCmdKey directly with an empty Message, as if the key had reached the form;
        /// the tests use P, F8, F9 and Space.
        /// </summary>
        static void Key(MainForm f, Keys k) { Ui.Call(f, "ProcessCmdKey", new Message(), k); }
        /// <summary>
        /// Polls while pumping messages, 15 s by default, so background work and status updates can
        /// land.
        /// </summary>
        static bool StatusHas(MainForm f, string text, int ms = 15000) => Ui.Until(() => Status(f).Contains(text), ms);

        /// <summary>Runs body on a shown main window, closed at the end.</summary>
        static void Main(Action<MainForm> body)
        {
            // Runs on the shared STA thread and blocks the test until the body has finished or
            // thrown.
            Ui.Run(() =>
            {
                using (var f = new MainForm())
                {
                    f.Show();
                    // A condition that is always false just pumps messages for 300 ms, so startup
                    // work and its status text run before the body.
                    Ui.Until(() => false, 300);
                    // The finally stops a recording that is still running and cancels recognition,
                    // so a failed assertion doesn't leave them running into the next test.
                    try { body(f); }
                    finally { if (Recorder(f).IsRecording) Recorder(f).Stop(); Whisper.Cancel(); }
                }
            });
        }

        static void Record(MainForm f, int ms)
        {
            var button = Ui.Get<Button>(f, "btnRecord");
            button.Focus();
            // PerformClick runs synchronously, so the assertion right after sees whether recording
            // started; the status text serves as the failure message.
            button.PerformClick();
            Assert.True(Recorder(f).IsRecording, Status(f));
            // Keeps recording for ms milliseconds while pumping messages.
            Ui.Until(() => false, ms);
        }

        [Fact]
        public void StartSaysWhatIsMissingAndSendsTheOutbox()
        {
            // Configured but without the engine: the start must report the missing engine file.
            servers.Fresh(engine: false, configured: true);
            Main(f => Assert.True(StatusHas(f, "diktat-whisper.exe fehlt"), Status(f)));

            // Without configuration the start opens the settings dialog. The handler is registered
            // before Main, so its timer finds the dialog and cancels it.
            servers.Fresh(engine: true, configured: false);
            bool settingsShown = false;
            Ui.When("Einstellungen", s => { settingsShown = true; Ui.Click(s, "Abbrechen"); });
            Main(f => Assert.True(StatusHas(f, "Bitte zuerst einrichten") && settingsShown, Status(f)));

            servers.Fresh(engine: true, configured: true);
            // Queued before the window opens; the test expects the start to send it and empty the
            // outbox.
            Mail.Queue("chef@example.org", DateTime.Now, "aus dem Postausgang");
            Main(f => Assert.True(StatusHas(f, "E-Mail gesendet"), Status(f)));
            Assert.Equal("aus dem Postausgang", servers.Mails().Single()["body"].ToString().Trim());
            Assert.Equal(0, Mail.Pending);
        }

        [Fact]
        public void SettingsLoadTheModelWithProgressCancelAndRefuseAWrongFile()
        {
            servers.Fresh(engine: true, configured: false);
            Ui.Run(() =>
            {
                using (var s = new SettingsForm(new Settings(), 1f))
                {
                    s.Show();
                    var models = Ui.Get<ComboBox>(s, "cmbModel");
                    var load = Ui.Get<Button>(s, "btnLoad");
                    var label = Ui.Get<Label>(s, "lblModel");
                    // The combo box must list the catalog's second column, in catalog order.
                    Assert.Equal(Whisper.Katalog.Select(k => k[1]), models.Items.Cast<string>());
                    // The later ModelReady check ties index 3 to base-q5_1.
                    models.SelectedIndex = 3;
                    Assert.Equal("Laden", load.Text);
                    var shown = new List<string>();
                    // Every label text is collected because the progress states pass by quickly.
                    label.TextChanged += (a, b) => shown.Add(label.Text);
                    load.PerformClick();
                    Assert.Equal("Abbrechen", load.Text);
                    // Allows 60 s for the 57M file; the button reads "Neu laden" once a model is
                    // present.
                    Assert.True(Ui.Until(() => load.Text == "Neu laden", 60000), label.Text);
                    // Expects at least one progress text of the form "Lädt … N % von 57 MB".
                    Assert.Contains(shown, t => t.StartsWith("Lädt … ") && t.EndsWith(" % von 57 MB"));
                    Assert.True(Whisper.ModelReady("base-q5_1"));

                    // Two quick clicks start a reload and cancel it. The cancelled run must remove
                    // its .download file and leave the ready model in place.
                    load.PerformClick();
                    load.PerformClick();
                    Assert.True(Ui.Until(() => load.Text == "Neu laden" && !File.Exists(Whisper.ModelPath("base-q5_1") + ".download")));
                    Assert.True(Whisper.ModelReady("base-q5_1"));

                    // The hub's small model is 1 MiB: far under its size.
                    models.SelectedIndex = 2;
                    // Registered before the click, so the error box is answered as soon as it
                    // shows.
                    var boxes = Ui.Answer("OK");
                    load.PerformClick();
                    Assert.True(Ui.Until(() => boxes.Count > 0, 30000));
                    Assert.Equal("Download: Datei unvollständig oder kein Whisper-Modell", boxes[0]);
                    // After the refusal the button shows "Laden" again, because no model is ready.
                    Assert.Equal("Laden", load.Text);
                }
            });
        }

        [Fact]
        public void SettingsSaveRefusesBadValuesWritesTheFileAndSendsATestMail()
        {
            servers.Fresh(engine: true, configured: true);
            List<string> boxes = null;
            Main(f =>
            {
                Ui.When("Einstellungen", s =>
                {
                    // Exactly three boxes are expected: two refusals and the test-mail
                    // confirmation.
                    boxes = Ui.Answer("OK", "OK", "OK");
                    // 70000 lies above the highest TCP port, 65535, so saving must be refused with
                    // "Port ungültig."
                    Ui.Get<TextBox>(s, "txtPort").Text = "70000";
                    Ui.Click(s, "Speichern");
                    Ui.Get<TextBox>(s, "txtPort").Text = servers.SmtpPort.ToString();
                    // A sender address without a domain is the second refusal.
                    Ui.Get<TextBox>(s, "txtFrom").Text = "ich@";
                    Ui.Click(s, "Speichern");
                    Ui.Get<TextBox>(s, "txtFrom").Text = "neu@example.org";
                    Ui.Get<TextBox>(s, "txtPass").Text = "geheim";
                    // The test mail goes to the new sender address before saving, with the port
                    // restored.
                    Ui.Click(s, "Testmail an mich");
                    Ui.Click(s, "Speichern");
                });
                // The dialog opens from this click. The handler registered above runs once it
                // shows, including from inside a modal dialog's loop.
                Ui.Click(f, "Einstellungen…");
            });
            Assert.Equal(new[] { "Port ungültig.", "Absender-Adresse ungültig.", "Gesendet an neu@example.org. Bitte Posteingang (und Spam) prüfen." }, boxes);
            // The single mail received is the test mail, addressed to the new sender.
            Assert.Equal("neu@example.org", ((System.Collections.ArrayList)servers.Mails().Single()["to"])[0]);
            var ini = File.ReadAllLines(Path.Combine(Settings.Dir, "einstellungen.ini"));
            Assert.Contains("absender=neu@example.org", ini);
            // The password line must carry the dpapi: prefix, while Settings.Load must still
            // return the original password.
            Assert.Contains(ini, l => l.StartsWith("smtp_passwort=dpapi:"));
            Assert.Equal("geheim", Settings.Load().SmtpPassword);
        }

        [Fact]
        public void RecordRecognizeCheckAndSend()
        {
            servers.Fresh(engine: true, configured: true);
            Main(f =>
            {
                var box = Ui.Get<ComboBox>(f, "cmbRecipient");
                // A recipient without a valid address must block recording before it starts.
                box.Text = "kein-empfaenger";
                Ui.Click(f, "●  Aufnahme");
                Assert.False(Recorder(f).IsRecording);
                Assert.Contains("gültige E-Mail-Adresse", Status(f));

                box.Text = "chef@example.org";
                Record(f, 1000);
                // P pauses, the button resumes, the button pauses again and F8 resumes: both keys
                // and both button states are covered.
                Key(f, Keys.P);
                Assert.True(Recorder(f).Paused);
                var time = Ui.Get<Label>(f, "lblTime");
                Assert.True(Ui.Until(() => time.Text.EndsWith("(pausiert)")), time.Text);
                Ui.Click(f, "►  Weiter");
                Assert.False(Recorder(f).Paused);
                Ui.Click(f, "‖  Pause");
                Assert.True(Recorder(f).Paused);
                Key(f, Keys.F8);
                Assert.False(Recorder(f).Paused);
                // About 1 s before the pause plus 3.8 s after resuming. The pattern accepts 0:03
                // to 0:05, so timing jitter and the short paused span don't matter.
                Ui.Until(() => false, 3800);
                Assert.Matches("^0:0[3-5]$", time.Text);
                // A peak level above 0.1 shows the spoken WAV reached the level meter.
                Assert.True(Ui.Get<float>(f, "maxLevel") > 0.1f);

                int progress = 0;
                string recognized = null;
                var boxes = new List<string>();
                // In the review dialog, the first send has a bad recipient and the second has only
                // blanks; each is refused with a box answered by OK. The third send succeeds.
                Ui.When("Diktat – Text prüfen", r =>
                {
                    var text = Ui.All<TextBox>(r).Single();
                    var to = Ui.All<ComboBox>(r).Single();
                    recognized = text.Text;
                    boxes = Ui.Answer("OK", "OK");
                    to.Text = "falsch";
                    Ui.Click(r, "✉  Senden");
                    to.Text = "buero@example.org";
                    text.Text = "  ";
                    Ui.Click(r, "✉  Senden");
                    text.Text = "Bitte den Bericht morgen früh an das Büro schicken.\r\nDanke";
                    Ui.Click(r, "✉  Senden");
                });
                var bar = Ui.Get<ProgressBar>(f, "barWork");
                // F9 stops the recording and starts recognition.
                Key(f, Keys.F9);
                // Samples the progress bar on every poll, so a short rise is not missed while
                // waiting up to 60 s for the review dialog.
                Assert.True(Ui.Until(() => { progress = Math.Max(progress, bar.Value); return recognized != null; }, 60000), Status(f));
                Assert.True(progress > 0);
                // The engine must return only lowercase letters, apostrophes and spaces for the
                // spoken sentence.
                Assert.Matches("^[a-z' ]+$", recognized);
                Assert.Equal(new[] { "Bitte eine gültige E-Mail-Adresse eintragen.", "Kein Text – „Wiederholen“ oder „Löschen“." }, boxes);

                Assert.True(StatusHas(f, "✓ E-Mail gesendet."), Status(f));
                var mail = servers.Mails().Single();
                Assert.Equal("buero@example.org", ((System.Collections.ArrayList)mail["to"])[0]);
                // The subject starts with "Diktat" and today's date in dd.MM.yyyy form. For this
                // text it ends with "Bitte den Bericht morgen früh an das" and an ellipsis, cut
                // before "Büro".
                Assert.StartsWith("Diktat " + DateTime.Now.ToString("dd.MM.yyyy"), mail["subject"].ToString());
                Assert.EndsWith(" – Bitte den Bericht morgen früh an das …", mail["subject"].ToString());
                // The address actually used goes to the front of the catalog and stays in the main
                // window's box.
                Assert.Equal("buero@example.org", Catalog.Load()[0]);
                Assert.Equal("buero@example.org", box.Text);
            });
        }

        [Fact]
        public void ShortSilentOrMissingMicrophoneRecordingsAreDiscarded()
        {
            servers.Fresh(engine: true, configured: true);
            Main(f =>
            {
                Ui.Get<ComboBox>(f, "cmbRecipient").Text = "chef@example.org";
                // Space starts and at once stops the recording, which is discarded as too short.
                Key(f, Keys.Space);
                Key(f, Keys.Space);
                Assert.Equal("Aufnahme zu kurz – verworfen.", Status(f));

                // With the silent WAV as microphone, stopping must report that no sound arrived.
                Environment.SetEnvironmentVariable("DIKTAT_MIKROFON", servers.Silence);
                Record(f, 1500);
                Ui.Click(f, "■  Stopp");
                Assert.StartsWith("Es kam kein Ton vom Mikrofon an", Status(f));

                // Removing the variable makes opening the microphone fail, and the test expects
                // error 2 in the status.
                Environment.SetEnvironmentVariable("DIKTAT_MIKROFON", null);
                Ui.Click(f, "●  Aufnahme");
                Assert.StartsWith("Mikrofon konnte nicht geöffnet werden (Fehler 2)", Status(f));
            });
        }

        [Fact]
        public void EngineFailureKeepsTheRecordingAndMarkersAreDropped()
        {
            servers.Fresh(engine: true, configured: true);
            // Calls the engine directly: silence must give an empty string.
            Assert.Equal("", Whisper.Transcribe(servers.Silence, "base-q5_1", null));

            string path = Environment.GetEnvironmentVariable("PATH");
            // Without pocketsphinx on the PATH the engine fails.
            string bin = Directory.CreateDirectory(Path.Combine(servers.Temp, "bin")).FullName;
            // Links the current Python interpreter into the folder, so python3 still resolves
            // while PATH holds only this folder.
            Ui.Sh("ln -sf \"$(python3 -c 'import sys; print(sys.executable)')\" '" + bin + "/python3'");
            Environment.SetEnvironmentVariable("PATH", bin);
            try
            {
                Main(f =>
                {
                    Ui.Get<ComboBox>(f, "cmbRecipient").Text = "chef@example.org";
                    Record(f, 1500);
                    Key(f, Keys.F9);
                    // The status must say where the recording was kept, and name the failure with
                    // code 1.
                    Assert.True(StatusHas(f, "Die Aufnahme liegt in"), Status(f));
                    Assert.StartsWith("Erkennung fehlgeschlagen (1): Erkennung fehlgeschlagen:", Status(f));
                });
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            // The failed recording must be kept in the outbox as exactly one nicht-erkannt-*.wav
            // file.
            Assert.Single(Directory.GetFiles(Mail.OutboxDir, "nicht-erkannt-*.wav"));
        }

        [Fact]
        public void CheckDialogRetriesAsksBeforeDeletingAndClosing()
        {
            servers.Fresh(engine: true, configured: true);
            Main(f =>
            {
                Ui.Get<ComboBox>(f, "cmbRecipient").Text = "chef@example.org";
                // Review is called directly with a text. "Wiederholen" closes the dialog and must
                // start a new recording.
                Ui.When("Diktat – Text prüfen", r => Ui.Click(r, "↺  Wiederholen"));
                Ui.Call(f, "Review", "erster Text", "chef@example.org", DateTime.Now);
                Assert.True(Recorder(f).IsRecording);
                Recorder(f).Stop();

                // "No" keeps the dialog open: it is still there for the second try, which "Yes" ends.
                List<string> asked = null;
                bool stayed = false;
                Ui.When("Diktat – Text prüfen", r =>
                {
                    asked = Ui.Answer("No", "Yes");
                    Ui.Click(r, "Löschen");
                    // The nested handler matches this same dialog object, so it runs only if the
                    // dialog is still visible after "No".
                    Ui.When(x => x == r, x => { stayed = true; Ui.Click(x, "Löschen"); });
                });
                Ui.Call(f, "Review", "zweiter Text", "chef@example.org", DateTime.Now);
                Assert.True(stayed);
                Assert.Equal(new[] { "Aufnahme und Text löschen?", "Aufnahme und Text löschen?" }, asked);
                Assert.Equal("Gelöscht.", Status(f));

                stayed = false;
                Ui.When("Diktat – Text prüfen", r =>
                {
                    asked = Ui.Answer("No", "Yes");
                    // Closing the window asks a different question than "Löschen"; "No" must again
                    // keep the dialog open.
                    r.Close();
                    Ui.When(x => x == r, x => { stayed = true; x.Close(); });
                });
                Ui.Call(f, "Review", "dritter Text", "chef@example.org", DateTime.Now);
                Assert.True(stayed);
                Assert.Equal(new[] { "Text verwerfen, ohne zu senden?", "Text verwerfen, ohne zu senden?" }, asked);
                // Discarding must not queue anything for sending.
                Assert.Equal(0, Mail.Pending);
            });
        }

        [Fact]
        public void OutboxKeepsOrderSetsRefusedAsideAndRetries()
        {
            servers.Fresh(engine: true, configured: true);
            Main(f =>
            {
                // Stopped first, so every send attempt of the three queued mails fails.
                servers.StopSmtp();
                Mail.Queue("a@example.org", DateTime.Now, "eins");
                // Short pauses between the Queue calls; the test later expects delivery in queue
                // order.
                Ui.Until(() => false, 5);
                // This is the one entry the test expects to be set aside as a .fehler file and
                // reported as "Nicht zustellbar".
                Mail.Queue("unbekannt@example.org", DateTime.Now, "zwei");
                Ui.Until(() => false, 5);
                Mail.Queue("b@example.org", DateTime.Now, "drei");
                // Flush is called with true, and the status must announce a retry every minute
                // while all three mails stay pending.
                Ui.Call(f, "Flush", true);
                Assert.True(StatusHas(f, "Wird jede Minute erneut versucht."), Status(f));
                Assert.Equal(3, Mail.Pending);

                servers.StartSmtp();
                // Raises the retry timer's Tick at once through the protected OnTick, instead of
                // waiting a minute.
                Ui.Call(Ui.Get<System.Windows.Forms.Timer>(f, "retryTimer"), "OnTick", EventArgs.Empty);
                Assert.True(StatusHas(f, "Nicht zustellbar"), Status(f));
                Assert.Equal(new[] { "eins", "drei" }, servers.Mails().Select(m => m["body"].ToString().Trim()));
                Assert.Equal(0, Mail.Pending);
                // The refused mail leaves one .fehler file and no pending entry.
                Assert.Single(Directory.GetFiles(Mail.OutboxDir, "*.fehler"));
            });
        }

        [Fact]
        public void RecipientsCatalogRemovesAndTheLastIsChosenAtStart()
        {
            var s = servers.Fresh(engine: true, configured: true);
            // Two uses put the later one first, as the item check below expects.
            Catalog.Use("alt@example.org");
            Catalog.Use("neu@example.org");
            // The last recipient is chosen at start even though it is not first in the list.
            s.LastRecipient = "alt@example.org";
            s.Save();
            Main(f =>
            {
                var box = Ui.Get<ComboBox>(f, "cmbRecipient");
                Assert.Equal("alt@example.org", box.Text);
                Assert.Equal(new[] { "neu@example.org", "alt@example.org" }, box.Items.Cast<string>());
                // Removes the other address in the recipients dialog; the main window's list must
                // follow as soon as the dialog closes.
                Ui.When("Empfänger", e =>
                {
                    Ui.All<ListBox>(e).Single().SelectedItem = "neu@example.org";
                    Ui.Click(e, "Aus dem Katalog entfernen");
                    e.Close();
                });
                Ui.Click(f, "Empfänger…");
                Assert.Equal(new[] { "alt@example.org" }, box.Items.Cast<string>());
            });
            // The removal must also have reached the saved catalog.
            Assert.Equal(new[] { "alt@example.org" }, Catalog.Load());
        }

        [Fact]
        public void ClosingWhileRecordingOrRecognizingAsks()
        {
            servers.Fresh(engine: true, configured: true);
            Main(f =>
            {
                Ui.Get<ComboBox>(f, "cmbRecipient").Text = "chef@example.org";
                Record(f, 1000);
                // "No" must keep both the recording and the window.
                var asked = Ui.Answer("No");
                f.Close();
                Ui.Until(() => asked.Count > 0, 3000);
                Assert.True(Recorder(f).IsRecording && f.Visible);
                Assert.Equal("Die Aufnahme läuft noch. Trotzdem beenden? Die Aufnahme geht verloren.", asked.Single());

                // Lets the recording run for about 4 s in all before F9 starts recognition.
                Ui.Until(() => false, 3000);
                Key(f, Keys.F9);
                Assert.True(Ui.Get<bool>(f, "transcribing"));
                // "Yes" ends the program during recognition, with its own warning text; afterwards
                // the form is disposed or hidden.
                asked = Ui.Answer("Yes");
                f.Close();
                Ui.Until(() => asked.Count > 0, 3000);
                Assert.Equal("Der Text wird gerade erkannt. Trotzdem beenden? Die Aufnahme geht verloren.", asked.Single());
                Assert.True(f.IsDisposed || !f.Visible);
            });
        }
    }
}
