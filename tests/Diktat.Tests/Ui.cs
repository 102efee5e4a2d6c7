/*
 * Runs every test's WinForms code on one background STA thread fed through a blocking queue, and
 * gives tests ways to wait, react to windows and reach private members. Run queues a body and
 * blocks the caller until it ends. Until pumps messages while polling. When registers a 100 ms
 * WinForms timer that acts once on the first matching visible form; Answer chains such calls for
 * successive message boxes. Timers fire only while that thread pumps, inside Until, a modal loop
 * or DoEvents. Start, Sh, FreePort and WaitForPort launch and reach helper processes. The assembly
 * attribute turns off parallel runs, since tests share the thread, the environment and the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Diktat.Tests
{
    /// <summary>Test helper: runs WinForms code on an STA thread and drives dialogs like a user.</summary>
    static class Ui
    {
        public static void Run(Action body)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            // Exceptions are caught so the thread's loop survives, and are handed back to the
            // caller. Run must not be called from the UI thread itself: the body would be queued
            // behind the waiting call.
            work.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            // After three minutes the test fails instead of hanging.
            if (!done.Wait(180000)) throw new TimeoutException("UI thread hangs");
            // Rethrows on the test thread, keeping the original stack trace.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Pumps messages until cond holds or ms pass; returns cond.</summary>
        public static bool Until(Func<bool> cond, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                // DoEvents also runs timer ticks, so When handlers act during this wait.
                Application.DoEvents();
                if (cond()) return true;
                Thread.Sleep(20);
            }
            // One last check after time runs out, so a condition met at the end still counts.
            return cond();
        }

        /// <summary>Once a visible form with this title is open (a modal one too), act on it.</summary>
        public static void When(string title, Action<Form> act) { When(f => f.Text == title, act); }

        /// <summary>Answers the next message boxes with these buttons, in turn; returns their texts as they come.</summary>
        public static List<string> Answer(params string[] buttons)
        {
            var seen = new List<string>();
            Form last = null;
            Action next = null;
            // The handler answers a box, then registers itself again for the next one. last keeps
            // a box still visible after its click from being answered twice. For Answer("No",
            // "Yes"), the first box gets "No" and the next different box gets "Yes"; boxes beyond
            // the buttons are left alone.
            next = () => When(f => f.GetType().Name == "MessageBoxForm" && f != last, f =>
            {
                last = f;
                seen.Add(Get<string>(f, "msgbox_text"));
                Click(f, buttons[seen.Count - 1]);
                if (seen.Count < buttons.Length) next();
            });
            next();
            // The list fills later, as boxes appear; callers read it after waiting.
            return seen;
        }

        public static void When(Func<Form, bool> match, Action<Form> act)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The most recently opened visible form that matches.
                var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && match(x));
                if (f == null) return;
                // Stopped and disposed before act, so a handler that opens a modal loop isn't
                // entered again by its own timer.
                timer.Stop();
                timer.Dispose();
                act(f);
            };
            timer.Start();
        }

        /// <summary>The repository's root, found upwards from the tests.</summary>
        public static readonly string Root = FindRoot();
        public static readonly string Stubs = System.IO.Path.Combine(Root, "stubs");

        static string FindRoot()
        {
            // Walks up from the test binaries to the first folder that holds a stubs folder.
            for (var d = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (System.IO.Directory.Exists(System.IO.Path.Combine(d.FullName, "stubs"))) return d.FullName;
            throw new InvalidOperationException("stubs/ not found");
        }

        /// <summary>Starts a program, each line of its output to onLine.</summary>
        public static Process Start(string file, string args, Action<string> onLine = null)
        {
            // Standard error is read and dropped, so a child that writes much to it can't block on
            // a full pipe.
            var p = new Process { StartInfo = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            // Null Data marks the end of the stream and is not passed on.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) onLine?.Invoke(e.Data); };
            p.ErrorDataReceived += (s, e) => { };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        public static void Sh(string command)
        {
            // Wraps the command in double quotes and escapes the quotes inside; single-quoted
            // parts and $(...) still reach bash as written.
            var p = Start("bash", "-c \"" + command.Replace("\"", "\\\"") + "\"");
            p.WaitForExit();
            // A nonzero exit throws with the whole command as the message.
            if (p.ExitCode != 0) throw new InvalidOperationException(command + " failed");
        }

        // One STA thread for all tests: Mono's WinForms keeps each window (the clipboard's too) with the thread that made it.
        static readonly System.Collections.Concurrent.BlockingCollection<Action> work = StartThread();

        /// <summary>
        /// Called from a static initializer. Stubs is declared above work, and static initializers
        /// run in textual order, so Stubs is already set.
        /// </summary>
        static System.Collections.Concurrent.BlockingCollection<Action> StartThread()
        {
            // The programs' sounds go to the stand-in speaker, as with the start scripts.
            Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", System.IO.Path.Combine(Stubs, "asound.conf"));
            var queue = new System.Collections.Concurrent.BlockingCollection<Action>();
            // A background thread, so it doesn't keep the test process alive; it runs queued
            // actions one by one, forever.
            var t = new Thread(() => { foreach (var a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            // WinForms and its clipboard need a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return queue;
        }

        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Binding to port 0 lets the system pick a free loopback port, which is read and
            // released for the caller's server.
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void WaitForPort(int port)
        {
            // Up to 100 attempts 100 ms apart, about 10 s, before giving up.
            for (int i = 0; i < 100; i++)
            {
                try { using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) return; }
                catch (System.Net.Sockets.SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("nothing listens on port " + port);
        }

        public static IEnumerable<T> All<T>(Control c) where T : Control
        {
            foreach (Control k in c.Controls)
            {
                // Depth-first: a control comes before the controls it contains.
                if (k is T t) yield return t;
                foreach (var x in All<T>(k)) yield return x;
            }
        }

        /// <summary>
        /// Clicks the first button with exactly this text; First throws when none matches.
        /// </summary>
        public static void Click(Control c, string text) { All<Button>(c).First(b => b.Text == text).PerformClick(); }

        public static T Get<T>(object o, string name)
        {
            // The field must be declared on the object's own class, because GetField doesn't
            // return private fields of base classes.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            // Protected members such as Timer.OnTick are found too. Exceptions from the called
            // method come wrapped in TargetInvocationException.
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }
    }
}
