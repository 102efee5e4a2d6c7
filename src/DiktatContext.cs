/*
 * Runs as a tray-only program that polls a paste service every 2.5 seconds with a per-user code,
 * reads the "text" field from the JSON reply and puts it on the clipboard when it differs from the
 * last text copied. The constructor reads the code from the current user's registry, where it is
 * kept DPAPI-protected, and builds the request URL. It then creates one shared WebClient and
 * starts the timer and the hotkey window. The timer tick, a left tray click and the Ctrl+Win+C
 * hotkey all start the same download. The downloadInProgress flag stops a new request from
 * starting while one is pending, and the completion handler clears it, counts failures and
 * recreates the client after ten in a row.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.Text;
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

public class DiktatContext : ApplicationContext
{
    private const string RegPath = @"Software\Diktat";
    private const string RegName = "ApiKey";
    private const int HOTKEY_ID = 1;      // hotkey id za RegisterHotKey
    private const int WM_HOTKEY = 0x0312; // windows message
    /// <summary>
    /// Modifier bits for RegisterHotKey; OR-ed together they form the Ctrl+Win combination.
    /// </summary>
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_WIN = 0x0008;

    private System.Windows.Forms.Timer uiTimer;   // UI tajmer
    private WebClient wc; // reusable WebClient za DownloadStringAsync
    private string apiKey; // api kljuc iz registry
    private string pasteUrl; // setup url

    /// <summary>
    /// Set before each DownloadStringAsync and cleared by the completion handler, by a failed start
    /// or by client recreation; while it is set, ticks and manual fetches are skipped.
    /// </summary>
    private volatile bool downloadInProgress = false; // lock za reentrancy
    /// <summary>
    /// Base64 SHA-256 of the last text actually copied; the initial value never equals a computed
    /// hash, so the first non-empty text is always copied.
    /// </summary>
    private string lastTextHash = ""; // deduplikacija ponovljenog fetch

    /// <summary>
    /// Consecutive failures; reset to zero by any parsed reply and by RestartWebClient.
    /// </summary>
    private int failCount = 0; // brojac neuspelih zahteva
    private readonly int maxFails = 10; // posle maxFails WebClient resetiraj
    private readonly int intervalMs = 2500; // 2.5s interval fetch

    private NotifyIcon tray; // tray ikonica
    private HotkeyWindow hotkeyWindow; // HWND za global hotkey

    public DiktatContext()
    {
        // cleanup pri izlasku
        Application.ApplicationExit += (s, e) => Cleanup();

        // TLS protokoli za HTTPS zahteve
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }

        // AppUserModelID procesa
        try { SetCurrentProcessExplicitAppUserModelID("Diktat.App"); } catch { }

        // citaj api kljuc iz registry.
        try
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath, false))
            {
                if (key != null)
                {
                    var v = key.GetValue(RegName);
                    if (v != null)
                    {
                        // A value that is not Base64, or not protected for this user and entropy,
                        // makes TryDpapiDecrypt return null, and it is then used as a plain-text
                        // code.
                        string raw = v.ToString();
                        var dec = TryDpapiDecrypt(raw);
                        if (dec != null)
                        {
                            apiKey = dec;
                        }
                        else
                        {
                            apiKey = raw;
                            try
                            {
                                // The plain value is rewritten in protected form so later starts
                                // take the decrypt path; if protecting or writing fails, the plain
                                // code is still used for this run.
                                var enc = TryDpapiEncrypt(apiKey);
                                if (enc != null)
                                {
                                    using (var keyRW = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath))
                                    {
                                        keyRW.SetValue(RegName, enc, Microsoft.Win32.RegistryValueKind.String);
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
        }
        catch { apiKey = null; }

        pasteUrl = BuildUrl(apiKey);

        // Create reusable WebClient 
        CreateWebClient();

        // Tray icon
        Icon icon = null;
        // The icon file is looked up relative to the current working directory; if loading fails,
        // the stock application icon is used.
        try { icon = new Icon("diktat.ico"); } catch { icon = SystemIcons.Application; }

        tray = new NotifyIcon
        {
            Icon = icon,
            Text = "Diktat",
            Visible = true
        };

        tray.MouseClick += Tray_MouseClick;

        var menu = new ContextMenu();
        var keyMenu = new MenuItem("Aktivacioni kod");
        keyMenu.Click += OnSetKeyClicked;
        var exitItem = new MenuItem("Zatvorite Diktat");
        exitItem.Click += OnExitClicked;
        menu.MenuItems.Add(keyMenu);
        menu.MenuItems.Add(exitItem);
        tray.ContextMenu = menu;

        // Bez ikone u baloncicu
        tray.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.None;

        tray.Tag = "Diktat.App";

        // ako nema kljuca, prikazi dijalog za api kljuc (inace pocetno pokretanje)
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            // This runs before uiTimer and hotkeyWindow exist. If the dialog already started a
            // download, the FetchNow below returns at once because the flag is still set.
            ShowKeyDialog();
            // Reload apiKey from registry as ShowKeyDialog might have saved it
            try
            {
                // The code is re-read with the same decrypt-or-plain rule as above, but a plain
                // value is not re-protected here.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath, false))
                {
                    if (key != null)
                    {
                        var v = key.GetValue(RegName);
                        if (v != null)
                        {
                            string raw = v.ToString();
                            var dec = TryDpapiDecrypt(raw);
                            if (dec != null) apiKey = dec; else apiKey = raw;
                        }
                    }
                }
            }
            catch { apiKey = null; }
            pasteUrl = BuildUrl(apiKey);
            if (!string.IsNullOrWhiteSpace(pasteUrl)) FetchNow();
        }

        // UI tajmer (Windows Forms timer)
        uiTimer = new System.Windows.Forms.Timer { Interval = intervalMs };
        // A Windows Forms timer ticks on the UI thread, and WebClient posts its completion back to
        // that thread, so ticks, completions and hotkeys touch the shared fields one at a time.
        uiTimer.Tick += UiTimer_Tick;
        uiTimer.Start();

        // Register global hotkey Ctrl+Win+C
        hotkeyWindow = new HotkeyWindow(this);
    }

    /// <summary>
    /// Example: a code " ab c " is trimmed to "ab c" and sent as id=ab%20c.
    /// </summary>
    private string BuildUrl(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // The key is trimmed and URL-escaped. A blank key gives null, which every fetch path
        // treats as "do nothing". DIKTAT_PASTE_URL, when set, replaces the service's address.
        return (Environment.GetEnvironmentVariable("DIKTAT_PASTE_URL") ?? "https://paste-service.example/api/index.php") + "?action=read&id=" + Uri.EscapeDataString(key.Trim());
    }

    // Create or recreate WebClient robustno
    private void CreateWebClient()
    {
        try
        {
            if (wc != null)
            {
                // The handler is detached before disposal, so the old client can't raise
                // completions into this instance. Its request can't clear the flag then, so it is
                // cleared here.
                wc.DownloadStringCompleted -= Wc_DownloadStringCompleted;
                wc.Dispose();
                downloadInProgress = false;
            }

            // UTF-8 is the decoding used when the response names no charset.
            wc = new WebClient();
            wc.Encoding = Encoding.UTF8;
            wc.DownloadStringCompleted += Wc_DownloadStringCompleted;
        }
        catch
        {
            // With a null client, later DownloadStringAsync calls throw inside their callers' try
            // blocks and are handled as failed starts.
            wc = null;
        }
    }

    // UI tajmer tick 
    private void UiTimer_Tick(object sender, EventArgs e)
    {
        if (downloadInProgress) return; // ne diraj dok preuzimanje traje

        if (string.IsNullOrWhiteSpace(pasteUrl)) return;

        try
        {
            downloadInProgress = true;
            // This only starts the request, and the result arrives in Wc_DownloadStringCompleted.
            // A synchronous throw, such as a malformed URL from the environment variable, is
            // counted as a failure below.
            wc.DownloadStringAsync(new Uri(pasteUrl));
        }
        catch
        {
            downloadInProgress = false;
            failCount++;
            // With maxFails at 10, the tenth consecutive failure replaces the client and resets
            // the count.
            if (failCount >= maxFails) RestartWebClient();
        }
    }

    /// <summary>
    /// Handles every request of the current client. Errors and cancellations count as failures,
    /// while any reply that parses, even one without text, resets failCount.
    /// </summary>
    private void Wc_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
    {
        downloadInProgress = false;

        if (e.Error != null || e.Cancelled)
        {
            failCount++;
            if (failCount >= maxFails) RestartWebClient();
            return;
        }

        try
        {
            string body = e.Result ?? "";
            string text = ExtractTextFromJson(body) ?? "";
            // Trailing whitespace is dropped and line breaks are unified before hashing, so
            // replies differing only in those are not copied again. Example: "a\nb\n" becomes
            // "a\r\nb".
            text = text.TrimEnd();
            text = NormalizeNewlines(text);
            string newHash = ComputeTextHash(text);

            // Empty text never touches the clipboard or the stored hash.
            if (!string.IsNullOrEmpty(text) && newHash != lastTextHash)
            {
                bool clipboardOk = false;
                try
                {
                    Clipboard.SetText(text, TextDataFormat.UnicodeText);
                    clipboardOk = true;
                }
                catch { }

                // The hash is stored only after a successful clipboard write, so if another
                // program holds the clipboard the same text is tried again on the next poll.
                if (clipboardOk)
                {
                    try
                    {
                        tray.BalloonTipTitle = "Diktat";
                        tray.BalloonTipText = "Novi tekst je preuzet.";
                        tray.ShowBalloonTip(2000);
                        System.Media.SystemSounds.Beep.Play();
                    }
                    catch { }

                    lastTextHash = newHash;
                }
            }

            failCount = 0;
        }
        catch
        {
            failCount++;
            if (failCount >= maxFails) RestartWebClient();
        }
    }

    /// <summary>
    /// Returns the "text" member of a top-level JSON object, converted with ToString when it is not
    /// a string. It returns an empty result when the body is empty, is not an object, lacks the
    /// member or holds null there.
    /// </summary>
    private string ExtractTextFromJson(string json)
    {
        if (string.IsNullOrEmpty(json)) return "";
        try
        {
            // A JSON array or scalar fails the cast without throwing, so it gives the empty result
            // and never reaches the regex fallback.
            var dict = new JavaScriptSerializer().DeserializeObject(json) as IDictionary;
            if (dict != null && dict.Contains("text"))
            {
                var val = dict["text"];
                if (val != null) return val.ToString();
            }
        }
        catch
        {
            try
            {
                // This is the fallback for bodies the serializer rejects. It captures from "text":
                // up to the next unescaped double quote and then unescapes sequences like \n.
                var m = Regex.Match(json, "\"text\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\[\\s\\S])*)\"", RegexOptions.Singleline);
                if (m.Success) return Regex.Unescape(m.Groups[1].Value);
            }
            catch { }
        }
        return "";
    }

    // Normalizuj \n u \r\n
    private static string NormalizeNewlines(string s)
    {
        // Example: "a\r\nb\nc" becomes "a\r\nb\r\nc"; an existing \r\n matches as one unit, so it
        // is not doubled.
        if (s == null) return null;
        return Regex.Replace(s, "\\r?\\n", "\r\n");
    }

    // Hash teksta za deduplikaciju
    private static string ComputeTextHash(string text)
    {
        if (text == null) return "";
        using (var sha = SHA256.Create())
        {
            // Only equality with lastTextHash matters, so identical text always yields an
            // identical string.
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            return Convert.ToBase64String(hash);
        }
    }

    // Zatvori WebClient i kreiraj novi
    private void RestartWebClient()
    {
        try { CreateWebClient(); } catch { }
        failCount = 0;
    }

    // Odmah pokreni DownloadStringAsync
    private void FetchNow()
    {
        // Unlike the timer path, a failed start here does not add to failCount.
        if (string.IsNullOrWhiteSpace(pasteUrl)) return;
        try
        {
            if (downloadInProgress) return;   // ne spamuj ako je trenutno preuzima
            downloadInProgress = true;         // postavi da nema fetcha iz drugih tajmera/hotkey-a dok je gotov
            wc.DownloadStringAsync(new Uri(pasteUrl));
        }
        catch
        {
            downloadInProgress = false;
        }
    }

    // Dijalog za unos API kljuca
    private void ShowKeyDialog()
    {
        // Shows a modal code-entry box. On OK the trimmed entry is stored in protected form, or
        // the stored value is deleted when the entry is blank. The URL, the client and an
        // immediate fetch then follow the new state.
        using (var form = new Form())
        {
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.ClientSize = new System.Drawing.Size(380, 120);
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Text = "Aktivacioni kod";
            form.TopMost = true;

            var lbl = new Label() { Text = "Unesite kod:", AutoSize = true, Location = new System.Drawing.Point(8, 8) };
            var txt = new TextBox() { Location = new System.Drawing.Point(8, 32), Width = 360, Text = "" };
            var ok = new Button() { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(280, 64), Size = new System.Drawing.Size(88, 28) };

            form.Controls.Add(lbl);
            form.Controls.Add(txt);
            form.Controls.Add(ok);
            form.AcceptButton = ok;

            // Closing the form without OK leaves the registry, apiKey and pasteUrl unchanged.
            if (form.ShowDialog() == DialogResult.OK)
            {
                var entered = txt.Text.Trim();
                try
                {
                    string toStore = null;
                    // If protection fails, toStore stays null, and the stored code is deleted just
                    // as for a blank entry.
                    if (!string.IsNullOrEmpty(entered))
                    {
                        toStore = TryDpapiEncrypt(entered);
                    }
                    using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath))
                    {
                        if (!string.IsNullOrEmpty(toStore))
                        {
                            key.SetValue(RegName, toStore, Microsoft.Win32.RegistryValueKind.String);
                        }
                        else
                        {
                            try { key.DeleteValue(RegName); } catch { }
                        }
                    }
                    // Ažuriraj apiKey i pasteUrl SAMO nakon uspešnog snimanja
                    if (!string.IsNullOrEmpty(toStore))
                    {
                        // apiKey comes from decrypting what was stored rather than from the typed
                        // text.
                        apiKey = TryDpapiDecrypt(toStore);
                    }
                    else
                    {
                        apiKey = null;
                    }
                    pasteUrl = BuildUrl(apiKey);
                    // Recreating the client detaches the handler from any pending request for the
                    // old URL and clears downloadInProgress, so the FetchNow below can start at
                    // once.
                    RestartWebClient();

                    tray.BalloonTipTitle = "Diktat";
                    tray.BalloonTipText = "Kod je promenjen.";
                    tray.ShowBalloonTip(1500);

                    FetchNow();
                }
                catch (Exception ex)
                {
                    // Registry errors land here; if the write threw, apiKey and pasteUrl keep
                    // their earlier values.
                    System.Windows.Forms.MessageBox.Show("Problem sa snimanjem koda: " + ex.Message, "Diktat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }

    private void OnSetKeyClicked(object sender, EventArgs e)
    {
        ShowKeyDialog();
    }

    // Levi klik na tray ikonicu odmah pokrece update
    private void Tray_MouseClick(object sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            FetchNow();
        }
    }

    /// <summary>
    /// Releases the hotkey, timer, tray icon and client, then ends the message loop and the
    /// process. Application.Exit also raises ApplicationExit, which runs Cleanup over the same
    /// objects, each step wrapped in its own try.
    /// </summary>
    private void OnExitClicked(object sender, EventArgs e)
    {
        try { hotkeyWindow.Cleanup(); } catch { }
        try { uiTimer.Stop(); } catch { }
        try { tray.Visible = false; tray.Dispose(); } catch { }
        try { wc.CancelAsync(); } catch { }
        try { wc.Dispose(); } catch { }
        Application.Exit();
        // Ends the process even if the message loop has not yet returned from Application.Run.
        Environment.Exit(0);
    }

    // Čišćenje
    private void Cleanup()
    {
        try { hotkeyWindow.Cleanup(); } catch { }
        try { uiTimer.Stop(); } catch { }
        try { wc.CancelAsync(); } catch { }
        try { wc.Dispose(); } catch { }
        try { tray.Visible = false; tray.Dispose(); } catch { }
    }

    // DPAPI
    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("Diktat_DPAPI_Entropy_v1");

    /// <summary>
    /// Protects the UTF-8 bytes for the current Windows user with the fixed entropy and returns
    /// Base64, or null on any failure. Only the same user with the same entropy can reverse it
    /// through TryDpapiDecrypt.
    /// </summary>
    private static string TryDpapiEncrypt(string plain)
    {
        if (plain == null) return null;
        try
        {
            var plainBytes = Encoding.UTF8.GetBytes(plain);
            var encrypted = ProtectedData.Protect(plainBytes, DpapiEntropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for empty input, text that is not Base64, or data that fails to unprotect; the
    /// constructor relies on that null to recognise a plain-text code.
    /// </summary>
    private static string TryDpapiDecrypt(string base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        try
        {
            var encrypted = Convert.FromBase64String(base64);
            var plainBytes = ProtectedData.Unprotect(encrypted, DpapiEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            return null;
        }
    }

    // HotkeyWindow
    private class HotkeyWindow : NativeWindow
    {
        /// <summary>
        /// Kept so that WM_HOTKEY can call the owner's private FetchNow.
        /// </summary>
        private DiktatContext owner;
        public HotkeyWindow(DiktatContext owner)
        {
            this.owner = owner;
            // The default CreateParams give a window that is never shown; it exists only to
            // receive WM_HOTKEY.
            CreateHandle(new CreateParams { Caption = "" });
            // Register Ctrl+Win+C
            RegisterHotKey(Handle, HOTKEY_ID, MOD_CONTROL | MOD_WIN, 'C');
        }

        protected override void WndProc(ref Message m)
        {
            // Each press goes through FetchNow, so a press during a pending download is ignored.
            if (m.Msg == WM_HOTKEY)
            {
                owner.FetchNow();
            }
            // Every message, hotkey or not, still goes on to default processing.
            base.WndProc(ref m);
        }

        public void Cleanup()
        {
            try { UnregisterHotKey(Handle, HOTKEY_ID); } catch { }
            try { DestroyHandle(); } catch { }
        }
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Gives the process an explicit AppUserModelID; the constructor ignores any failure.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = true)]
    static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);
}
