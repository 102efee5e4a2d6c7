/*
 * Tests the tray program (DiktatContext), which fetches text for a stored code from a paste
 * service and puts it on the clipboard. PasteService runs the Python service script on a free port
 * over a temp folder. Put writes a file named after a code, and the tests expect its content to
 * come back for that code. xUnit builds a new TrayTests per test, so each test starts with the URL
 * variable on the service and the registry key deleted. Run creates the tray on the shared UI
 * thread after an optional before step, and always calls Cleanup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Diktat.Tests
{
    /// <summary>The paste service stand-in (stubs/paste_service.py) on a free port, over a new folder.</summary>
    public sealed class PasteService : IDisposable
    {
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "paste-" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly string Url;
        readonly Process process;

        public PasteService()
        {
            int port = Ui.FreePort();
            // The script gets the port and the folder as its two arguments, each quoted.
            process = Ui.Start("python3", "\"" + Path.Combine(Ui.Stubs, "paste_service.py") + "\" " + port + " \"" + Folder + "\"");
            Ui.WaitForPort(port);
            // The tray reads this URL through DIKTAT_PASTE_URL, set by the test class.
            Url = "http://127.0.0.1:" + port + "/api/index.php";
        }

        public void Put(string id, string text) { File.WriteAllText(Path.Combine(Folder, id), text); }

        public void Dispose() { try { process.Kill(); } catch { } }
    }

    public class TrayTests : IClassFixture<PasteService>
    {
        const string RegPath = @"Software\Diktat";
        readonly PasteService service;

        public TrayTests(PasteService service)
        {
            this.service = service;
            Environment.SetEnvironmentVariable("DIKTAT_PASTE_URL", service.Url);
            // With false, a missing key raises no error; this runs before every test.
            Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
        }

        static string Stored()
        {
            // Null when either the key or the value is missing, which is how an empty code shows.
            using (var key = Registry.CurrentUser.OpenSubKey(RegPath)) return key?.GetValue("ApiKey") as string;
        }

        static string Decrypt(string stored)
        {
            // Uses DPAPI in the current user's scope with the same UTF-8 entropy bytes. It throws
            // for a value DPAPI did not produce, so a passing Decrypt shows the code was stored
            // encrypted.
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), Encoding.UTF8.GetBytes("Diktat_DPAPI_Entropy_v1"), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }

        static void StorePlain(string code)
        {
            // Stores the code unencrypted, as the program might find it; two tests expect the
            // start to replace it with the encrypted form.
            using (var key = Registry.CurrentUser.CreateSubKey(RegPath)) key.SetValue("ApiKey", code);
        }

        /// <summary>Answers the code dialog "Aktivacioni kod" with this code once it shows.</summary>
        static void AnswerCode(string code)
        {
            // Fills the dialog's only text box and confirms; the handler fires once.
            Ui.When("Aktivacioni kod", f => { Ui.All<TextBox>(f).Single().Text = code; Ui.Click(f, "OK"); });
        }

        static bool ClipboardIs(string text, int ms = 15000) { return Ui.Until(() => Clipboard.GetText() == text, ms); }

        static void Run(Action<DiktatContext> body, Action before = null)
        {
            Ui.Run(() =>
            {
                // Runs before the tray exists, so a code-dialog handler or a stored code is in
                // place when the constructor needs it.
                before?.Invoke();
                var tray = new DiktatContext();
                try { body(tray); }
                finally { Ui.Call(tray, "Cleanup"); }
            });
        }

        [Fact]
        public void FirstStartAsksForCodeStoresItEncryptedAndFetches()
        {
            // Mixed LF and CRLF with a trailing newline; the clipboard must get CRLF line ends and
            // no trailing newline.
            service.Put("erst", "eins\nzwei\r\ndrei\n");
            Run(tray =>
            {
                Assert.True(ClipboardIs("eins\r\nzwei\r\ndrei"), Clipboard.GetText());
                Assert.Equal("Novi tekst je preuzet.", Ui.Get<NotifyIcon>(tray, "tray").BalloonTipText);
                // The stored value must differ from the code and decrypt back to it.
                Assert.NotEqual("erst", Stored());
                Assert.Equal("erst", Decrypt(Stored()));
            }, () => AnswerCode("erst"));
        }

        [Fact]
        public void PlainStoredCodeIsEncryptedAndTheTimerFetches()
        {
            service.Put("plain", "vom Tajmer");
            StorePlain("plain");
            Run(tray =>
            {
                Assert.Equal("plain", Decrypt(Stored()));
                // No fetch is triggered here, so the program's own timer must copy the text within
                // 6 s.
                Assert.True(ClipboardIs("vom Tajmer", 6000));
            });
        }

        [Fact]
        public void LeftClickAndHotkeyFetchAtOnce()
        {
            service.Put("klik", "alt");
            StorePlain("klik");
            Run(tray =>
            {
                // The timer is stopped, so only the click and the hotkey can fetch.
                Ui.Get<System.Windows.Forms.Timer>(tray, "uiTimer").Stop();
                Ui.Call(tray, "Tray_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Assert.True(ClipboardIs("alt", 5000));

                service.Put("klik", "per Taste");
                Ui.Until(() => false, 300);
                // xdotool sends Ctrl+Super+C through the X server, as a global hotkey would
                // arrive.
                Process.Start("xdotool", "key ctrl+super+c").WaitForExit();
                Assert.True(ClipboardIs("per Taste", 5000), Clipboard.GetText());
            });
        }

        [Fact]
        public void FailuresDoNotStopFetchingAndTheSameTextIsNotCopiedAgain()
        {
            StorePlain("spaet");
            // Nothing listens on this port: every fetch fails, more often than the client is rebuilt after.
            Environment.SetEnvironmentVariable("DIKTAT_PASTE_URL", "http://127.0.0.1:" + Ui.FreePort() + "/api/index.php");
            Run(tray =>
            {
                Ui.Get<System.Windows.Forms.Timer>(tray, "uiTimer").Stop();
                // Twelve fetches against the closed port, one after another, each waited out.
                for (int i = 0; i < 12; i++) Fetch(tray);

                // The service answers 404 for a code it doesn't know, then the text once it is there.
                Environment.SetEnvironmentVariable("DIKTAT_PASTE_URL", service.Url);
                AnswerCode("spaet");
                // Menu item 0 opens the code dialog, which the handler answers.
                Ui.Get<NotifyIcon>(tray, "tray").ContextMenu.MenuItems[0].PerformClick();
                // The first fetch gets the 404; after Put, the next fetch must copy the text.
                Fetch(tray);
                service.Put("spaet", "endlich");
                Fetch(tray);
                Assert.True(ClipboardIs("endlich", 3000));

                // After the user changes the clipboard, fetching the unchanged text must not
                // overwrite it.
                Clipboard.SetText("anderes");
                Fetch(tray);
                Assert.False(ClipboardIs("endlich", 1000));
            });
        }

        static void Fetch(DiktatContext tray)
        {
            Ui.Call(tray, "FetchNow");
            // Waits for the download flag to drop, 15 s by default, so fetches never overlap.
            Assert.True(Ui.Until(() => !Ui.Get<bool>(tray, "downloadInProgress")));
        }

        [Fact]
        public void MenuChangesTheCodeAndAnEmptyCodeStopsFetching()
        {
            service.Put("neu", "vom neuen Kod");
            StorePlain("alt");
            // The old code's service never answers, so its fetch is still under way when the code changes.
            var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            silent.Start();
            Environment.SetEnvironmentVariable("DIKTAT_PASTE_URL", "http://127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port + "/api/index.php");
            Run(tray =>
            {
                // The fetch starts against the silent server; the URL is switched while it hangs.
                Ui.Call(tray, "FetchNow");
                Environment.SetEnvironmentVariable("DIKTAT_PASTE_URL", service.Url);
                var menu = Ui.Get<NotifyIcon>(tray, "tray").ContextMenu.MenuItems;
                // The menu must hold exactly these two items, in this order.
                Assert.Equal(new[] { "Aktivacioni kod", "Zatvorite Diktat" }, menu.Cast<MenuItem>().Select(m => m.Text));
                AnswerCode("neu");
                menu[0].PerformClick();
                Assert.True(ClipboardIs("vom neuen Kod"));
                Assert.Equal("neu", Decrypt(Stored()));

                // Confirming an empty code must remove the stored code.
                AnswerCode("");
                menu[0].PerformClick();
                Assert.Null(Stored());
                service.Put("neu", "nicht mehr");
                // With no code, 3.5 s must pass without the changed text reaching the clipboard.
                Assert.False(ClipboardIs("nicht mehr", 3500));
            });
            silent.Stop();
        }

        [Fact]
        public void TextFromABodyTheJsonReaderRejects()
        {
            // The body is cut off, so it isn't valid JSON; the escaped \n must still come back as
            // a real newline between a and b.
            Run(tray => Assert.Equal("a\nb", Ui.Call(tray, "ExtractTextFromJson", "{\"text\": \"a\\nb\", broken")),
                () => { StorePlain("x"); });
        }
    }
}
