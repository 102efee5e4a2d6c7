/*
 * Keeps the dictation tool's settings and address book under the user's roaming application-data
 * folder. It records the default microphone through the Windows waveIn API into a 16 kHz mono WAV
 * and runs an external whisper executable to transcribe it as German text. The text is then sent
 * by SMTP. Settings.Dir is shared by Settings and Catalog, while models and the outbox live under
 * LocalApplicationData. Mail.Valid gates both the SMTP configuration check and address-book
 * entries. Outgoing mail is written as files to an outbox, and FlushAsync sends them in file-name
 * order on a pool thread, one run at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Diktat
{
    // ---- Einstellungen -------------------------------------------------

    class Settings
    {
        /// <summary>
        /// Defaults for a missing or unreadable ini file. Load starts from these and overwrites
        /// only the keys it finds.
        /// </summary>
        public string Model = "large-v3-turbo-q5_0";
        public string SmtpHost = string.Empty;
        public string SmtpUser = string.Empty;
        public string SmtpPassword = string.Empty;
        public string SmtpFrom = string.Empty;
        public string SmtpFromName = "Diktat";
        public int SmtpPort = 587;
        public bool SmtpTls = true;
        public string LastRecipient = string.Empty;

        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Diktat"); }
        }
        static string FilePath { get { return Path.Combine(Dir, "einstellungen.ini"); } }

        /// <summary>
        /// Requires a host and a sender that passes Mail.Valid. User and password may stay empty,
        /// because Send sets credentials only when a user name is given.
        /// </summary>
        public bool SmtpConfigured { get { return SmtpHost.Length > 0 && Mail.Valid(SmtpFrom); } }

        /// <summary>
        /// Reads key=value lines. Keys are trimmed and matched case-insensitively, and values are
        /// trimmed. A line with no '=' or a leading '=' is skipped, and unknown keys are ignored. A
        /// repeated key overwrites the earlier value. Any I/O error silently leaves the values read
        /// so far, or the defaults.
        /// </summary>
        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (var raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        var i = raw.IndexOf('=');
                        if (i <= 0) continue;
                        switch (raw.Substring(0, i).Trim().ToLowerInvariant())
                        {
                            // An empty value keeps the default, so "modell=" cannot blank the
                            // model name.
                            case "modell": if (raw.Substring(i + 1).Trim().Length > 0) s.Model = raw.Substring(i + 1).Trim(); break;
                            case "smtp_server": s.SmtpHost = raw.Substring(i + 1).Trim(); break;
                            // A non-numeric port keeps the previous value, 587 by default.
                            case "smtp_port": { int p; if (int.TryParse(raw.Substring(i + 1).Trim(), out p)) s.SmtpPort = p; break; }
                            // Only the exact text "nein" turns TLS off. "ja", an empty value or
                            // any other text leaves it on, so Save's ja/nein output round-trips.
                            case "smtp_tls": s.SmtpTls = raw.Substring(i + 1).Trim() != "nein"; break;
                            case "smtp_benutzer": s.SmtpUser = raw.Substring(i + 1).Trim(); break;
                            // Values without the "dpapi:" prefix pass through Unprotect unchanged,
                            // so a plaintext password in the file is still accepted.
                            case "smtp_passwort": s.SmtpPassword = Unprotect(raw.Substring(i + 1).Trim()); break;
                            case "absender": s.SmtpFrom = raw.Substring(i + 1).Trim(); break;
                            case "absender_name": s.SmtpFromName = raw.Substring(i + 1).Trim(); break;
                            case "letzter_empfaenger": s.LastRecipient = raw.Substring(i + 1).Trim(); break;
                            // Legacy key: it is used only if letzter_empfaenger has not been read
                            // earlier in the file. Save never writes it back.
                            case "empfaenger": if (s.LastRecipient.Length == 0) s.LastRecipient = raw.Substring(i + 1).Trim(); break;
                        }
                    }
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Rewrites the whole file with the fixed set of keys that Load understands. Any failure is
        /// swallowed, so the caller gets no signal.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllLines(FilePath, new[]
                {
                    "modell=" + Model,
                    "smtp_server=" + SmtpHost,
                    "smtp_port=" + SmtpPort,
                    "smtp_tls=" + (SmtpTls ? "ja" : "nein"),
                    "smtp_benutzer=" + SmtpUser,
                    "smtp_passwort=" + Protect(SmtpPassword),
                    "absender=" + SmtpFrom,
                    "absender_name=" + SmtpFromName,
                    "letzter_empfaenger=" + LastRecipient,
                }, Encoding.UTF8);
            }
            catch { }
        }

        // Passwort windows-gebunden verschlüsseln (DPAPI, nur dieses Benutzerkonto)
        static string Protect(string s)
        {
            // An empty password is stored as an empty value, which Load reads back unchanged as
            // "".
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // The "dpapi:" prefix lets Unprotect tell encrypted values from plaintext ones.
            try { return "dpapi:" + Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
            catch { return string.Empty; }
        }
        static string Unprotect(string s)
        {
            // Substring(6) skips the six-character prefix. Bad Base64 or data protected by a
            // different account yields an empty password.
            if (!s.StartsWith("dpapi:")) return s;
            try { return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(s.Substring(6)), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
            catch { return string.Empty; }
        }
    }

    /// <summary>Kleines Adressbuch der bisher verwendeten E-Mail-Adressen (eine je Zeile).</summary>
    static class Catalog
    {
        /// <summary>
        /// Each line holds the address, a tab, and a round-trip ("o") timestamp written by Write.
        /// </summary>
        static string FilePath { get { return Path.Combine(Settings.Dir, "empfaenger.txt"); } }

        /// <summary>Gespeicherte Adressen, zuletzt verwendete zuerst.</summary>
        public static List<string> Load()
        {
            // A line whose first field is not a valid address is skipped. A missing or unparsable
            // timestamp leaves DateTime.MinValue, which sorts that entry last. Duplicates are not
            // merged here.
            var rows = new List<KeyValuePair<string, DateTime>>();
            try
            {
                if (File.Exists(FilePath))
                    foreach (var raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        var parts = raw.Split(new[] { '\t' });
                        // Split always returns at least one element, so parts[0] exists even for
                        // an empty line.
                        if (!Mail.Valid(parts[0])) continue;
                        DateTime t;
                        DateTime.TryParse(parts.Length > 1 ? parts[1] : "", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out t);
                        rows.Add(new KeyValuePair<string, DateTime>(parts[0].Trim(), t));
                    }
            }
            catch { }
            // OrderByDescending is stable, so entries with equal timestamps keep their file order.
            return rows.OrderByDescending(x => x.Value).Select(x => x.Key).ToList();
        }

        /// <summary>Adresse merken (bzw. nach oben holen). ungültige Einträge werden ignoriert.</summary>
        public static void Use(string address)
        {
            // The address must not be null, because Trim would throw.
            address = address.Trim();
            if (!Mail.Valid(address)) return;
            // The case-insensitive map merges spellings that differ only in case. Setting an
            // existing key keeps the spelling first read and updates only its time.
            var map = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(FilePath))
                    foreach (var raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        var parts = raw.Split(new[] { '\t' });
                        if (!Mail.Valid(parts[0])) continue;
                        DateTime t;
                        // Unlike Load, this drops rows whose timestamp cannot be parsed when the
                        // file is rewritten.
                        if (DateTime.TryParse(parts.Length > 1 ? parts[1] : "", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out t))
                            map[parts[0].Trim()] = t;
                    }
            }
            catch { }
            // The current time makes this address the newest, so Load lists it first.
            map[address] = DateTime.Now;
            Write(map);
        }

        public static void Remove(string address)
        {
            // Load returns newest first, and the comparison ignores case.
            var keep = Load().Where(a => !a.Equals(address, StringComparison.OrdinalIgnoreCase)).ToList();
            var d = new Dictionary<string, DateTime>();
            var t = DateTime.Now;
            // Example with three kept addresses: they get now, now−1 s and now−2 s, so Load's
            // descending sort reproduces the list. All original times are replaced.
            foreach (var a in keep) { d[a] = t; t = t.AddSeconds(-1); }  // Reihenfolge bleibt wie gespeichert
            Write(d);
        }

        static void Write(Dictionary<string, DateTime> d)
        {
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                // The "o" format round-trips with the RoundtripKind parsing used in Load and Use.
                // Write errors are ignored.
                File.WriteAllLines(FilePath, d.Select(x => x.Key + "\t" + x.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture)).ToArray(), Encoding.UTF8);
            }
            catch { }
        }
    }

    // ---- Aufnahme: Standard-Mikrofon über winmm, 16 kHz mono -----------

    class Recorder
    {
        public const int SampleRate = 16000;
        const int BufferCount = 8;
        /// <summary>
        /// 16000 samples/s × 2 bytes = 32000 bytes/s, so 3200 bytes is 100 ms. Eight buffers give
        /// the driver 800 ms of queued space before Loop must requeue.
        /// </summary>
        const int BufferBytes = 3200;            // 100 ms
        const uint WHDR_DONE = 1;
        const uint CALLBACK_EVENT = 0x00050000;
        const int WAVE_MAPPER = -1;

        /// <summary>
        /// Field order and types mirror the native structs for marshaling. WAVEHDR holds pointers,
        /// so HdrSize differs between 32- and 64-bit processes.
        /// </summary>
        struct WAVEFORMATEX
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }
        struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        [DllImport("winmm.dll")] static extern int waveInOpen(out IntPtr h, int dev, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, uint flags);
        [DllImport("winmm.dll")] static extern int waveInPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveInUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveInAddBuffer(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveInStart(IntPtr h);
        [DllImport("winmm.dll")] static extern int waveInReset(IntPtr h);
        [DllImport("winmm.dll")] static extern int waveInClose(IntPtr h);

        static readonly int HdrSize = Marshal.SizeOf(typeof(WAVEHDR));

        /// <summary>
        /// Created in Start and released by Loop on the worker thread. Collect and Stop share pcm
        /// under its own lock.
        /// </summary>
        IntPtr handle;
        IntPtr[] headers;
        AutoResetEvent evt;
        Thread thread;
        volatile bool stopRequested;
        MemoryStream pcm;

        /// <summary>Pegel 0..1 für die Anzeige</summary>
        public volatile float Level;
        /// <summary>Wartet zwischen Sätzen: Töne zählen, aber nichts wird gespeichert.</summary>
        public volatile bool Paused;

        /// <summary>
        /// True from Start until Stop has joined the worker thread.
        /// </summary>
        public bool IsRecording { get { return thread != null; } }

        public double Seconds
        {
            // Copying pcm to a local avoids racing with Stop setting it to null. Example: 320000
            // bytes / 2 = 160000 samples / 16000 = 10 s. Paused audio is not counted because it is
            // never written.
            get { var p = pcm; return p == null ? 0 : p.Length / 2.0 / SampleRate; }
        }

        /// <summary>
        /// Order: open the device with the event, prepare and queue all buffers, start the worker,
        /// then waveInStart, so buffers are queued before capture begins. If opening fails, the
        /// event is closed and thread stays null, so IsRecording remains false.
        /// </summary>
        public void Start()
        {
            if (IsRecording) return;
            pcm = new MemoryStream();
            Paused = false;
            evt = new AutoResetEvent(false);
            var fmt = new WAVEFORMATEX
            {
                wFormatTag = 1,
                nChannels = 1,
                nSamplesPerSec = SampleRate,
                nAvgBytesPerSec = SampleRate * 2,
                nBlockAlign = 2,
                wBitsPerSample = 16,
                cbSize = 0,
            };
            // nAvgBytesPerSec is 32000 and nBlockAlign is 2 bytes per mono 16-bit frame. The raw
            // event handle must stay valid until waveInClose, which Loop calls before evt.Close.
            int m = waveInOpen(out handle, WAVE_MAPPER, ref fmt, evt.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CALLBACK_EVENT);
            if (m != 0) { evt.Close(); throw new InvalidOperationException("Mikrofon konnte nicht geöffnet werden (Fehler " + m + ").\nPrüfe unter Einstellungen > Datenschutz > Mikrofon, ob Desktop-Apps zugreifen dürfen."); }

            headers = new IntPtr[BufferCount];
            for (int i = 0; i < BufferCount; i++)
            {
                // Buffers and headers live in unmanaged memory so the driver can write into them.
                // Later reads use PtrToStructure to see the driver's updates.
                var hdr = new WAVEHDR { lpData = Marshal.AllocHGlobal(BufferBytes), dwBufferLength = BufferBytes };
                headers[i] = Marshal.AllocHGlobal(HdrSize);
                Marshal.StructureToPtr(hdr, headers[i], false);
                waveInPrepareHeader(handle, headers[i], HdrSize);
                waveInAddBuffer(handle, headers[i], HdrSize);
            }
            stopRequested = false;
            thread = new Thread(Loop) { IsBackground = true, Name = "Aufnahme" };
            thread.Start();
            waveInStart(handle);
        }

        /// <summary>
        /// Wakes when the driver signals or every 200 ms, and drains finished buffers. After a stop
        /// request, waveInReset returns the pending buffers as done, and Collect(false) keeps their
        /// data without requeuing. Memory, the device and the event are then freed, all on this
        /// thread, so Stop's Join waits for the complete cleanup.
        /// </summary>
        void Loop()
        {
            while (!stopRequested)
            {
                evt.WaitOne(200);
                Collect(true);
            }
            waveInReset(handle);
            Collect(false);
            foreach (var h in headers)
            {
                waveInUnprepareHeader(handle, h, HdrSize);
                var hdr = (WAVEHDR)Marshal.PtrToStructure(h, typeof(WAVEHDR));
                Marshal.FreeHGlobal(hdr.lpData);
                Marshal.FreeHGlobal(h);
            }
            waveInClose(handle);
            evt.Close();
        }

        /// <summary>
        /// All headers are scanned on every call, because one auto-reset signal can stand for
        /// several finished buffers.
        /// </summary>
        void Collect(bool requeue)
        {
            foreach (var h in headers)
            {
                var hdr = (WAVEHDR)Marshal.PtrToStructure(h, typeof(WAVEHDR));
                if ((hdr.dwFlags & WHDR_DONE) == 0) continue;
                int n = (int)hdr.dwBytesRecorded;
                // While paused, the data is discarded and the level reads 0. The buffers are still
                // requeued, so the device keeps running.
                if (n > 0 && Paused) Level = 0;
                if (n > 0 && !Paused)
                {
                    byte[] bytes = new byte[n];
                    Marshal.Copy(hdr.lpData, bytes, 0, n);
                    lock (pcm) pcm.Write(bytes, 0, n);
                    int peak = 0;
                    // Takes the peak absolute 16-bit sample, and i + 1 < n ignores a trailing odd
                    // byte. Example: a peak of 16384 gives Level 0.5, and −32768 gives 1.0.
                    for (int i = 0; i + 1 < n; i += 2)
                    {
                        int v = Math.Abs((int)BitConverter.ToInt16(bytes, i));
                        if (v > peak) peak = v;
                    }
                    Level = peak / 32768f;
                }
                if (requeue)
                {
                    // A finished buffer is unprepared, its count and flags are cleared and written
                    // back, and it is then prepared and queued again.
                    waveInUnprepareHeader(handle, h, HdrSize);
                    hdr.dwBytesRecorded = 0;
                    hdr.dwFlags = 0;
                    Marshal.StructureToPtr(hdr, h, false);
                    waveInPrepareHeader(handle, h, HdrSize);
                    waveInAddBuffer(handle, h, HdrSize);
                }
            }
        }

        /// <summary>Beendet die Aufnahme und liefert eine 16-kHz-Mono-WAV.</summary>
        public byte[] Stop()
        {
            // Setting the event wakes Loop at once instead of after up to 200 ms. With no captured
            // audio, the result is just the 44-byte header.
            if (!IsRecording) return null;
            stopRequested = true;
            evt.Set();
            thread.Join();
            thread = null;
            Level = 0;
            byte[] data;
            lock (pcm) data = pcm.ToArray();
            pcm = null;
            return BuildWav(data);
        }

        /// <summary>
        /// Builds a 44-byte little-endian RIFF/WAVE PCM header. The RIFF size is 36 + data length:
        /// 4 bytes for "WAVE", 24 for the fmt chunk and 8 for the data chunk header. Example: 1 s
        /// of audio (32000 bytes) gives 32036, and the file is 32044 bytes.
        /// </summary>
        static byte[] BuildWav(byte[] pcmData)
        {
            var ms = new MemoryStream(44 + pcmData.Length);
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + pcmData.Length);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // fmt chunk length 16, followed by format 1 (PCM), 1 channel, the sample rate, 32000
            // bytes/s, block align 2 and 16 bits per sample.
            w.Write(16);
            w.Write((short)1); w.Write((short)1);
            w.Write(SampleRate);
            w.Write(SampleRate * 2);
            w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(pcmData.Length);
            w.Write(pcmData);
            w.Flush();
            return ms.ToArray();
        }
    }

    // ---- Spracherkennung mit whisper.cpp (lokal, kein Internet) --------

    static class Whisper
    {
        /// <summary>
        /// Each row holds the model name (used for the file name, the download URL and
        /// Settings.Model), display text, and the expected size in MB used by ModelReady.
        /// </summary>
        public static readonly string[][] Katalog = new[]
        {
            new[] { "large-v3-turbo-q5_0", "large-v3-turbo – am genauesten (≈ 550 MB)", "547" },
            new[] { "medium-q5_0", "medium – sehr gut (≈ 515 MB, langsamer)", "514" },
            new[] { "small-q5_1", "small – gut und schnell (≈ 180 MB)", "181" },
            new[] { "base-q5_1", "base – sehr schnell, mehr Fehler (≈ 57 MB)", "57" },
        };

        const string BaseUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";

        public static string ModelDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diktat", "modelle"); }
        }

        public static string ModelPath(string name) { return Path.Combine(ModelDir, "ggml-" + name + ".bin"); }

        /// <summary>
        /// Names not in Katalog fall back to a 50 MB threshold.
        /// </summary>
        static int SizeMb(string name)
        {
            foreach (var m in Katalog) if (m[0] == name) return int.Parse(m[2]);
            return 50;
        }

        public static bool ModelReady(string name)
        {
            var fi = new FileInfo(ModelPath(name));
            // The file must reach 85 % of the catalog size. For "small-q5_1": 181 × 1048576 × 85 /
            // 100 = 161323417 bytes. The long cast avoids int overflow for the larger models.
            if (!fi.Exists || fi.Length < (long)SizeMb(name) * 1024 * 1024 * 85 / 100) return false;
            try   // prüfen, ob es wirklich ein Whisper-Modell ist (Header "lmgg")
            {
                using (var f = fi.OpenRead())
                {
                    byte[] magic = new byte[4];
                    return f.Read(magic, 0, 4) == 4 && magic[0] == 0x6c && magic[1] == 0x6d && magic[2] == 0x67 && magic[3] == 0x67;
                }
            }
            catch { return false; }
        }

        [DllImport("kernel32.dll")] static extern bool IsProcessorFeaturePresent(int feature);
        const int PF_AVX2_INSTRUCTIONS_AVAILABLE = 40;

        /// <summary>Beste passende whisper-Engine: AVX2-Version nur auf AVX2-CPUs (deutlich schneller), sonst die genügsamere Grundversion.</summary>
        public static string Exe()
        {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            bool avx2 = false;
            try { avx2 = IsProcessorFeaturePresent(PF_AVX2_INSTRUCTIONS_AVAILABLE); } catch { }
            foreach (string d in new[] { dir, Path.Combine(dir, "whisper") })
            {
                string fast = Path.Combine(d, "diktat-whisper-avx2.exe");
                string compat = Path.Combine(d, "diktat-whisper.exe");
                if (avx2 && File.Exists(fast)) return fast;
                if (File.Exists(compat)) return compat;
            }
            return null;
        }

        public static string Transcribe(string wav, string model, Action<int> progress)
        {
            string exe = Exe();
            if (exe == null) throw new InvalidOperationException("diktat-whisper.exe fehlt (gehört neben Diktat.exe).");
            if (!ModelReady(model)) throw new InvalidOperationException("Das Sprachmodell fehlt noch – unter Einstellungen laden.");

            // Threads are the processor count clamped to 2..8. Examples: 1 core gives 2, 4 cores
            // give 4, 16 cores give 8.
            int threads = Math.Max(2, Math.Min(Environment.ProcessorCount, 8));
            var psi = new ProcessStartInfo(exe, "-m \"" + ModelPath(model) + "\" -f \"" + wav + "\" -l de -t " + threads)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            var err = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // Runs on the stderr reader thread, not the caller's. Substring(12) skips
                // "FORTSCHRITT ", and the percentage is clamped to 0..100 before progress is
                // called. All other lines are kept for the error message.
                p.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data == null) return;
                    if (e.Data.StartsWith("FORTSCHRITT "))
                    {
                        int f;
                        if (int.TryParse(e.Data.Substring(12).Trim(), out f) && progress != null) progress(Math.Max(0, Math.Min(100, f)));
                    }
                    else lock (err) err.AppendLine(e.Data);
                };
                p.Start();
                running = p;
                try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                p.BeginErrorReadLine();
                // Stdout is read synchronously while stderr is read asynchronously, so neither
                // pipe can fill and block the process.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                running = null;
                // A process killed by Cancel also exits non-zero and ends up here. A leading
                // "FEHLER " (7 characters) is stripped from the collected stderr.
                if (p.ExitCode != 0) { string m; lock (err) m = err.ToString().Trim(); if (m.StartsWith("FEHLER ")) m = m.Substring(7); throw new InvalidOperationException("Erkennung fehlgeschlagen (" + p.ExitCode + "): " + (m.Length > 0 ? m : "unbekannt")); }
                // Lines are trimmed and joined with single spaces. Whole-line bracket markers are
                // dropped case-insensitively. Example: "Hallo\n[Musik]\nWelt" becomes "Hallo
                // Welt".
                return string.Join(" ", output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0 && !Regex.IsMatch(l, @"^\[(?i:musik|music|stille|silence|blank_audio|applaus|lachen)[^\]]*\]$"))).Trim();
            }
        }

        /// <summary>
        /// Holds only the most recently started process, and is cleared after it exits.
        /// </summary>
        static Process running;

        public static void Cancel() { try { var p = running; if (p != null && !p.HasExited) p.Kill(); } catch { } }

        /// <summary>Startet den Download. progress: Prozent, Gesamtbytes. done: null = ok.</summary>
        public static WebClient Download(string model, Action<int, long> progress, Action<string> done)
        {
            Directory.CreateDirectory(ModelDir);
            string part = ModelPath(model) + ".download";
            var wc = new WebClient();
            wc.DownloadProgressChanged += (s, e) => progress(e.ProgressPercentage, e.TotalBytesToReceive);
            wc.DownloadFileCompleted += (s, e) =>
            {
                if (e.Cancelled) { try { File.Delete(part); } catch { } done("abgebrochen"); return; }
                if (e.Error != null) { try { File.Delete(part); } catch { } done(e.Error.Message); return; }
                try
                {
                    if (File.Exists(ModelPath(model))) File.Delete(ModelPath(model));
                    File.Move(part, ModelPath(model));
                    done(ModelReady(model) ? null : "Datei unvollständig oder kein Whisper-Modell");
                }
                catch (Exception ex) { done(ex.Message); }
            };
            // DIKTAT_MODELL_URL, when set, replaces BaseUrl.
            wc.DownloadFileAsync(new Uri((Environment.GetEnvironmentVariable("DIKTAT_MODELL_URL") ?? BaseUrl) + "ggml-" + model + ".bin"), part);
            return wc;
        }
    }

    // ---- Versand E-Mail über SMTP, mit Warteschlange bei Netzfehler -----
    //
    // Datei je Nachricht: erste Zeile Empfänger, zweite ISO-Zeit der Diktier-Aufnahme, Rest der Text.

    static class Mail
    {
        /// <summary>
        /// A 0/1 flag switched with Interlocked. A FlushAsync call while another runs returns
        /// without ever calling done.
        /// </summary>
        static int busy;

        public static bool Valid(string s)
        {
            return s != null && System.Text.RegularExpressions.Regex.IsMatch(s.Trim(), @"^[^@\s,;<>""]+@[^@\s,;<>""]+\.[^@\s,;<>""]+$");
        }

        public static string OutboxDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diktat", "outbox"); }
        }

        public static void Queue(string to, DateTime recorded, string text)
        {
            Directory.CreateDirectory(OutboxDir);
            // The millisecond timestamp in the name makes ordinal name order follow queue order.
            // The text may contain newlines, because FlushAsync splits into at most three parts.
            string f = Path.Combine(OutboxDir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".mail");
            File.WriteAllText(f, to + "\n" + recorded.ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "\n" + text, Encoding.UTF8);
        }

        /// <summary>
        /// Counts only .mail files, so undeliverable messages renamed to .fehler are not included.
        /// </summary>
        public static int Pending { get { return Directory.Exists(OutboxDir) ? Directory.GetFiles(OutboxDir, "*.mail").Length : 0; } }

        /// <summary>Versucht alle wartenden Nachrichten der Reihe nach zu senden. done(gesendet, fehler).</summary>
        public static void FlushAsync(Settings s, Action<int, string> done)
        {
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            // done runs on the pool thread from the finally block, including when the outbox
            // folder does not exist.
            ThreadPool.QueueUserWorkItem(delegate
            {
                int sent = 0;
                string fehler = null;
                try
                {
                    if (!Directory.Exists(OutboxDir)) return;
                    foreach (var f in Directory.GetFiles(OutboxDir, "*.mail").OrderBy(x => x, StringComparer.Ordinal))
                    {
                        var lines = File.ReadAllText(f, Encoding.UTF8).Split(new[] { '\n' }, 3);
                        // A file with fewer than three parts is deleted unsent.
                        if (lines.Length < 3) { File.Delete(f); continue; }
                        DateTime rec;
                        if (!DateTime.TryParse(lines[1], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out rec)) rec = DateTime.Now;
                        bool dauerhaft;
                        // Kept apart from fehler, so a later success doesn't hide an earlier failure.
                        string grund = Send(s, lines[0].Trim(), Subject(rec, lines[2]), lines[2], out dauerhaft);
                        // A permanent failure renames the file to .fehler and continues with the
                        // next one. A transient failure stops the run and leaves this and all
                        // later files for the next flush.
                        if (grund != null && dauerhaft)
                        {
                            try { File.Move(f, Path.ChangeExtension(f, ".fehler")); } catch { }
                            fehler = "Nicht zustellbar (liegt in " + OutboxDir + "): " + grund;
                            continue;
                        }
                        if (grund != null) { fehler = grund; break; }
                        File.Delete(f);
                        sent++;
                    }
                }
                catch (Exception ex) { fehler = ex.Message; }
                finally { Interlocked.Exchange(ref busy, 0); done(sent, fehler); }
            });
        }

        /// <summary>Betreff: Datum + 7 Wörter vom Anfang (ohne Satzschlusszeichen am Ende).</summary>
        public static string Subject(DateTime recorded, string text)
        {
            // An empty separator array splits on whitespace. Example: "Bitte den Termin morgen um
            // zehn Uhr verschieben." has 8 words and yields "Bitte den Termin morgen um zehn Uhr
            // …". Trailing punctuation is trimmed only at the end of the seventh word.
            var words = text.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            string start = string.Join(" ", words.Take(7)).TrimEnd('.', ',', ';', ':') + (words.Length > 7 ? " …" : "");
            return "Diktat " + recorded.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " – " + start;
        }

        public static string Send(Settings s, string to, string subject, string body)
        {
            // Discards the permanent flag for callers that only need the message.
            return Send(s, to, subject, body, out _);
        }

        /// <summary>Sendet und gibt null bei Erfolg zurück, sonst eine Fehlermeldung. permanent = true: die Nachricht ist nicht zustellbar (falsche Adresse), erneutes Versuchen hilft nicht.</summary>
        public static string Send(Settings s, string to, string subject, string body, out bool permanent)
        {
            permanent = false;
            try
            {
                // The |= adds TLS 1.2 process-wide while keeping the protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var msg = new MailMessage())
                {
                    msg.From = new MailAddress(s.SmtpFrom, s.SmtpFromName, Encoding.UTF8); msg.To.Add(new MailAddress(to));
                    // Line breaks are replaced because MailMessage rejects CR or LF in a subject.
                    msg.Subject = subject.Replace("\r", " ").Replace("\n", " ");
                    msg.SubjectEncoding = Encoding.UTF8;
                    msg.Body = body;
                    msg.BodyEncoding = Encoding.UTF8;
                    using (var client = new SmtpClient(s.SmtpHost, s.SmtpPort))
                    {
                        client.EnableSsl = s.SmtpTls;
                        // A timeout of 60000 ms is 60 s per send.
                        client.Timeout = 60000;
                        if (s.SmtpUser.Length > 0) client.Credentials = new NetworkCredential(s.SmtpUser, s.SmtpPassword);
                        client.Send(msg);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // Only malformed addresses and recipient rejections count as permanent. Timeouts
                // and login errors stay transient, so FlushAsync keeps the message for a later
                // retry.
                permanent = ex is FormatException || ex is SmtpFailedRecipientException;
                var meldungen = new List<string>();
                // Collects the messages of the whole inner-exception chain, skips repeats, and
                // joins them with arrows.
                for (Exception e = ex; e != null; e = e.InnerException)
                    if (!meldungen.Contains(e.Message.Trim())) meldungen.Add(e.Message.Trim());
                string text = string.Join(" → ", meldungen);
                string l = text.ToLowerInvariant();
                string hilfe = null;
                // The first matching test picks the hint, so order matters: a text containing both
                // "authentication" and "connect" gets the credentials hint.
                if (l.Contains("5.7.139") || l.Contains("smtp auth"))
                    hilfe = "Microsoft 365: „Authentifiziertes SMTP“ für das Postfach einschalten.";
                else if (l.Contains("535") || l.Contains("authenti") || l.Contains("5.7.57"))
                    hilfe = "Benutzer/Passwort prüfen (bei 2-Faktor-Anmeldung ein App-Passwort).";
                else if (l.Contains("zertifikat") || l.Contains("certificate"))
                    hilfe = "TLS-Problem: Servername genau wie im Zertifikat eintragen.";
                else if (l.Contains("zeitüberschreitung") || l.Contains("timed out") || l.Contains("verbindung") || l.Contains("connect"))
                    hilfe = "Mailserver nicht erreichbar. Port 465 funktioniert hier nicht – 587 verwenden.";
                else if (l.Contains("relay") || l.Contains("5.7.1") || l.Contains("550") || l.Contains("553"))
                    hilfe = "Absender muss meist dieselbe Adresse wie der Benutzer sein.";
                return hilfe == null ? text : text + "  –  " + hilfe;
            }
        }
    }
}
