/*
 * Tests drive a POS window by reflection on its private fields and methods, on this thread's
 * WinForms message loop. A timer answers every other form that opens: message boxes have their
 * text recorded in shown, and the key prompt gets the key. Start, Browse and Click each wait with
 * Until, which pumps messages for up to 30 seconds, so the window's async work and the timer both
 * run. Publish writes fake installers into a downloads folder under stubs, which the constructor
 * recreates and Dispose deletes. Parallel runs are turned off for the assembly, so the shared
 * folders and Application.OpenForms are used by one test at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AscendPOS.Tests
{
    /// <summary>
    /// Drives the real PosWindow through its private members, with the stand-ins of stubs/run.sh.
    /// The key prompt and message boxes are answered by a timer, whose texts are kept in shown.
    /// </summary>
    public class PosWindowTests : IDisposable
    {
        /// <summary>
        /// Matches private and protected members, whether instance or static, which is how
        /// ProcessCmdKey is found; a public member does not match, so GetMethod or GetField returns
        /// null and the helper that called it throws.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        const string Locked = "Connection unavailable · controls locked";
        static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Publish writes installers here; the constructor deletes and recreates it, so no test
        /// sees files left by another.
        /// </summary>
        static readonly string Downloads = Path.Combine(Stubs, "downloads");
        /// <summary>
        /// The window's local data folder, where the tests look for license.dat and for downloaded
        /// updates under Updates.
        /// </summary>
        static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalvonorPOS");
        PosWindow window;
        readonly List<string> shown = new List<string>();
        readonly List<Form> answered = new List<Form>();
        /// <summary>
        /// A WinForms timer ticks only while this thread pumps messages, which Until does and which
        /// a modal dialog's own loop also does.
        /// </summary>
        readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 100 };
        string key = "";

        public PosWindowTests()
        {
            // Continuations of the window's awaited tasks are posted to this thread's message
            // queue, which Until then drains.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
            Directory.CreateDirectory(Downloads);
            window = new PosWindow();
            // OpenForms is copied before the loop because answering can close a form and change
            // the collection; answered stops a form that is still closing from being answered
            // again on a later tick.
            answerer.Tick += (s, e) => { foreach (var form in Application.OpenForms.Cast<Form>().ToList()) if (form != window && !answered.Contains(form)) Answer(form); };
            answerer.Start();
        }

        public void Dispose()
        {
            answerer.Stop();
            // Skipped when the window is already disposed, as it is after the install test, where
            // the window closes itself.
            if (!window.IsDisposed) { Set("allowExit", true); window.Close(); window.Dispose(); }
            Directory.Delete(Downloads, true);
        }

        /// <summary>
        /// Walks up from the test binaries until a folder holds stubs: "/repo/tests/bin/" is
        /// trimmed to "/repo/tests/bin", whose parent "/repo/tests" is tried next. Without the
        /// trim, GetDirectoryName would return the same folder again.
        /// </summary>
        static string FindStubs(string folder) =>
            Directory.Exists(Path.Combine(folder, "stubs")) ? Path.Combine(folder, "stubs") : FindStubs(Path.GetDirectoryName(folder.TrimEnd('/')));

        /// <summary>
        /// A form with a msgbox_text field counts as a message box and only its text is kept; any
        /// other form must hold exactly one TextBox, or Single throws. Either way the first button
        /// not labelled No is clicked.
        /// </summary>
        void Answer(Form form)
        {
            answered.Add(form);
            var text = form.GetType().GetField("msgbox_text", Any);
            if (text != null) shown.Add((string)text.GetValue(form));
            else form.Controls.OfType<TextBox>().Single().Text = key;
            form.Controls.OfType<Button>().First(b => b.Text != "No").PerformClick();
        }

        /// <summary>
        /// Polls every 10 ms, pumping messages in between, and fails the test with "timed out"
        /// after 30 seconds.
        /// </summary>
        static void Until(Func<bool> done)
        {
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!done()) { Assert.True(DateTime.UtcNow < end, "timed out"); Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// A method returning a Task is waited on by pumping messages, and GetResult rethrows its
        /// exception unwrapped; a Task&lt;T&gt; result is read through its Result property.
        /// Exceptions from a synchronous method arrive wrapped in TargetInvocationException.
        /// </summary>
        object Call(string name, params object[] args)
        {
            object result = typeof(PosWindow).GetMethod(name, Any).Invoke(window, args);
            var task = result as Task;
            if (task == null) return result;
            Until(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
            return task.GetType().GetProperty("Result")?.GetValue(task);
        }

        T Get<T>(string field) => (T)typeof(PosWindow).GetField(field, Any).GetValue(window);
        void Set(string field, object value) => typeof(PosWindow).GetField(field, Any).SetValue(window, value);
        string Status => Get<Label>("status").Text;
        /// <summary>
        /// The names of the visible buttons, in this fixed order and joined by commas, for example
        /// "checkUpdates,minimize,exit"; it is empty when none is visible.
        /// </summary>
        string Buttons => string.Join(",", new[] { "refresh", "checkUpdates", "installUpdate", "minimize", "exit" }.Where(n => Get<Button>(n).Visible));

        /// <summary>Shows the window; Shown runs activation with the given key, then the update check.</summary>
        void Start(string typed = "")
        {
            key = typed;
            window.Show();
            Until(() => Get<Label>("problem").Visible && Get<DateTime>("lastUpdateCheck") != DateTime.MinValue && !Get<bool>("checkingUpdate"));
        }

        /// <summary>Behind the licence check: starts the browser and signs out through the page.</summary>
        void Browse()
        {
            Start();
            Call("StartBrowser");
            // The status moves off the locked text once the browser has loaded the first page.
            Until(() => Status != Locked);
            Click("Sign out", "Sign in · AscendPOS");
        }

        void Click(string link, string status)
        {
            // Controls[0] is the panel that the browser control adds in its constructor; exactly
            // one link must carry this text.
            var label = Get<WebView2>("web").Controls[0].Controls.OfType<LinkLabel>().Single(l => l.Text == link);
            // OnLinkClicked raises LinkClicked directly, as a real mouse click would, so the
            // page's handler opens the link.
            typeof(LinkLabel).GetMethod("OnLinkClicked", Any).Invoke(label, new object[] { new LinkLabelLinkClickedEventArgs(label.Links[0]) });
            Until(() => Status.StartsWith(status));
        }

        static string Publish(string version, int size = 100000)
        {
            string path = Path.Combine(Downloads, "AscendPOS-Setup-" + version + "-x64.exe");
            // The content is byte i mod 256, so two files of the same size are equal; the install
            // test uses 150000 bytes to tell its file apart from the default.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
            return path;
        }

        [Fact]
        public void StartShowsTheLockedTopMostWindow()
        {
            Start();
            Assert.Equal(Locked, Status);
            Assert.Equal("", Buttons);
            Assert.True(window.TopMost);
            Assert.Equal(FormBorderStyle.None, window.FormBorderStyle);
        }

        [Fact]
        public void ActivationRefusedByTheLicenceServerShowsItsReason()
        {
            Start("ABCD-1234");
            Assert.Equal(new[] { "This activation key is not valid." }, shown);
            Assert.Equal("This activation key is not valid. Select Retry / activate to try again.", Get<Label>("problem").Text);
            Assert.True(Get<Button>("retry").Visible);
            Assert.False(File.Exists(Path.Combine(Data, "license.dat")));
            Assert.Null(Get<string>("pendingKey"));
        }

        [Fact]
        public void ActivationWithoutAKeyKeepsTheDefaultProblem()
        {
            Start();
            Assert.Empty(shown);
            Assert.StartsWith("Enter your activation key", Get<Label>("problem").Text);
        }

        [Fact]
        public void ActivationWithTheServerUnreachableShowsTheConnectionProblem()
        {
            string proxy = Environment.GetEnvironmentVariable("https_proxy");
            // A proxy on the loopback address makes the licence server unreachable. The window is
            // then rebuilt, so that it is created with this proxy set, and the finally block
            // restores the old value for later tests.
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:9");
            window.Dispose();
            window = new PosWindow();
            try { Start("ABCD-1234"); } finally { Environment.SetEnvironmentVariable("https_proxy", proxy); }
            Assert.StartsWith("This PC could not connect to pos-portal.example.", Get<Label>("problem").Text);
            Assert.Equal("ABCD-1234", Get<string>("pendingKey"));
        }

        [Fact]
        public void BrowserStaysOnThePortalAndReportsAFailedLoad()
        {
            Browse();
            var web = Get<WebView2>("web");
            Assert.Equal("https://pos-portal.example/pos", web.Source.AbsoluteUri);
            // Navigating away from the portal must leave Source and the problem label as they
            // were; the wait on the status lets that navigation finish before the asserts.
            web.CoreWebView2.Navigate("https://example.com/");
            Until(() => Status.StartsWith("Sign in"));
            Assert.Equal("https://pos-portal.example/pos", web.Source.AbsoluteUri);
            Assert.False(Get<Label>("problem").Visible);
            // A missing page on the portal itself counts as a failed load and brings up the
            // problem label.
            web.CoreWebView2.Navigate("https://pos-portal.example/missing");
            Until(() => Get<Label>("problem").Visible);
            Assert.Equal("The POS could not be loaded. Check the internet connection, then select Retry.", Get<Label>("problem").Text);
            Assert.True(Get<Button>("retry").Visible);
        }

        [Fact]
        public void AllowedTakesOnlyHttpsOnPort443OfThePortal()
        {
            Assert.True((bool)Call("Allowed", "https://pos-portal.example/pos?x=1"));
            // Each URL breaks one rule: an http scheme, another port, a subdomain, an extra suffix
            // on the host, and a string that is not an absolute URL.
            foreach (var url in new[] { "http://pos-portal.example/", "https://pos-portal.example:8443/", "https://a.pos-portal.example/", "https://pos-portal.example.evil/", "pos" })
                Assert.False((bool)Call("Allowed", url), url);
        }

        [Fact]
        public void ControlsFollowTheRoleThePortalReports()
        {
            Browse();
            Assert.Equal("checkUpdates,minimize,exit", Buttons);
            Click("Sign in as administrator", "Administrator · AscendPOS");
            Assert.Equal("refresh,checkUpdates,minimize,exit", Buttons);
            Assert.False(window.TopMost);
            Click("Sign out", "Sign in · AscendPOS");
            Click("Sign in as cashier", "Cashier · kiosk mode");
            Assert.Equal("", Buttons);
            Assert.True(window.TopMost);
            Click("Sign out", "Sign in · AscendPOS");
        }

        [Fact]
        public void NewPosRevisionIsMarkedReady()
        {
            Browse();
            // With a revision the portal will not report, the next poll sees the portal's revision
            // as new.
            Set("revision", "earlier");
            Call("PollRole");
            Assert.Equal("Sign in · AscendPOS · Update ready", Status);
        }

        [Fact]
        public void CloseAppIsServerCheckedByRole()
        {
            Browse();
            Click("Sign in as cashier", "Cashier · kiosk mode");
            // As cashier, the close is refused and the window stays up.
            Call("CloseIfAllowed");
            Assert.True(window.Visible);
            Click("Sign out", "Sign in · AscendPOS");
            // Once signed out, Exit is allowed; the window is either closed or hidden.
            Get<Button>("exit").PerformClick();
            Until(() => window.IsDisposed || !window.Visible);
        }

        [Fact]
        public void KioskKeysAreSwallowed()
        {
            Start();
            foreach (var keys in new[] { Keys.F11, Keys.F12, Keys.Control | Keys.L, Keys.Control | Keys.N, Keys.Alt | Keys.F4 })
                Assert.True((bool)Call("ProcessCmdKey", new Message(), keys), keys.ToString());
            Assert.False((bool)Call("ProcessCmdKey", new Message(), Keys.A));
            // Pumping messages after the keys shows that Alt+F4 did not close the window.
            Application.DoEvents();
            Assert.True(window.Visible);
        }

        [Fact]
        public void AppUpdateCheckOffersOnlyANewerValidVersion()
        {
            Browse();
            string newer = Publish("9.9.9");
            Call("CheckForAppUpdate", true);
            Assert.Equal("Sign in · AscendPOS · App update 9.9.9 ready", Status);
            Assert.Equal("checkUpdates,installUpdate,minimize,exit", Buttons);
            File.Delete(newer);
            // Version 1.0.0 is no newer, so the check reports that the app is up to date.
            Publish("1.0.0");
            Call("CheckForAppUpdate", true);
            Assert.Equal("Sign in · AscendPOS", Status);
            // This check runs with both the 1.0.0 and 2.4 installers present and is expected to
            // report invalid update information.
            Publish("2.4");
            Call("CheckForAppUpdate", true);
            Assert.Equal(new[] { "AscendPOS 9.9.9 is ready. Select Install update when the register is idle.", "This Windows app is up to date.",
                "Could not check for an update: Update information is invalid." }, shown);
        }

        [Fact]
        public void InstallUpdateVerifiesAndStartsTheHelper()
        {
            Browse();
            string installer = Publish("9.9.9", 150000), log = Path.Combine(Stubs, "bin", "powershell.log");
            // The old log is deleted first, so one left by an earlier run cannot satisfy the wait
            // below.
            File.Delete(log);
            // The helper belongs beside the executable, which in a test run is the test host.
            string helper = Path.Combine(Application.StartupPath, "Update-AscendPOS.ps1");
            // In the finally block the copied helper is removed beside the test host even if the
            // install throws.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update-AscendPOS.ps1"), helper, true);
            Call("CheckForAppUpdate", false);
            try { Call("InstallAppUpdate"); } finally { File.Delete(helper); }
            // The helper is taken as started once its log exists, and the window disposes itself
            // afterwards.
            Until(() => File.Exists(log) && window.IsDisposed);
            Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(Path.Combine(Data, "Updates", "AscendPOS-Setup-9.9.9-x64.exe")));
            string line = File.ReadAllText(log);
            // The helper receives the downloaded installer, this executable and this process's id
            // to wait for.
            Assert.Contains(" -Installer " + Path.Combine(Data, "Updates", "AscendPOS-Setup-9.9.9-x64.exe") + " -App " + Application.ExecutablePath + " -WaitPid ", line);
            Assert.Contains("-WaitPid " + System.Diagnostics.Process.GetCurrentProcess().Id, line);
        }

        [Fact]
        public void InstallUpdateRejectsAChangedDownload()
        {
            Browse();
            string installer = Publish("9.9.9");
            Call("CheckForAppUpdate", false);
            // Changing the file after the check means its bytes no longer match the checksum the
            // check recorded.
            File.AppendAllText(installer, "changed");
            Call("InstallAppUpdate");
            Assert.Equal("The update checksum did not match. Try again later.", shown.Last());
            // The partial .download file must not be left behind after the mismatch.
            Assert.False(File.Exists(Path.Combine(Data, "Updates", "AscendPOS-Setup-9.9.9-x64.exe.download")));
            Assert.True(window.Visible);
        }
    }
}
