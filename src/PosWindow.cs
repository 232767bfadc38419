/*
 * Runs a full-screen, always-on-top kiosk window that hosts the point-of-sale web portal in
 * WebView2 and unlocks window controls only for certain server-reported roles. When first shown,
 * the form activates a license key against the portal, then starts the browser in a throwaway
 * profile and opens the POS page. A 2.5-second timer polls the portal's desktop-session endpoint
 * with the browser's admin cookie, applies the reported role to the toolbar through SetRole, and
 * checks for app updates about hourly. A shared epoch counter is bumped on each navigation, login
 * or logout request and browser crash, so session answers fetched before such an event are thrown
 * away. Updates are read as JSON, strictly validated, downloaded with a size cap and a SHA-256
 * check, and handed to a PowerShell helper before the app closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AscendPOS
{
    public class PosWindow : Form
    {
        /// <summary>
        /// Single origin that Allowed, the cookie lookup and every portal request are built on;
        /// Allowed accepts only this exact scheme, host and port.
        /// </summary>
        private const string Origin = "https://pos-portal.example";
        readonly WebView2 web = new WebView2();
        readonly HttpClient http;
        readonly string profile, licensePath;
        readonly FlowLayoutPanel bar = new FlowLayoutPanel();
        readonly Label status = new Label();
        readonly Button minimize = new Button();
        readonly Button exit = new Button();
        readonly Button refresh = new Button();
        readonly Button checkUpdates = new Button();
        readonly Button installUpdate = new Button();
        readonly Label problem = new Label();
        readonly Button retry = new Button();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// The allowExit and allowMinimize flags let WndProc pass a close or minimize through. The
        /// polling, checkingUpdate and installingUpdate flags stop overlapping runs of their async
        /// methods, and started records that WebView2 has been set up once.
        /// </summary>
        bool allowExit = false, allowMinimize = false, polling = false, started = false, checkingUpdate = false, installingUpdate = false;
        /// <summary>
        /// Pending update details, set together by CheckForAppUpdate only after validation;
        /// updateVersion being non-null is what shows the Install update button.
        /// </summary>
        string updateUrl = null, updateHash = null, updateVersion = null;
        DateTime lastUpdateCheck = DateTime.MinValue;
        /// <summary>
        /// One of "admin", "cashier", "signed-out" or "locked". Only admin and signed-out unlock
        /// exit, minimize and update controls.
        /// </summary>
        string role = "locked";
        /// <summary>
        /// Portal revision seen on the first poll after a load; a later different value marks a
        /// newer POS build.
        /// </summary>
        string revision = null;
        /// <summary>
        /// Key entered but not yet accepted by the server, kept so a retry after a server or
        /// network failure does not prompt again.
        /// </summary>
        string pendingKey = null;
        string activationProblem =
            "Enter your activation key to start AscendPOS. Check your purchase email, then select Retry / activate.";
        /// <summary>
        /// Incremented by Revoke. Async checks capture it before awaiting and discard their result
        /// if it changed meanwhile.
        /// </summary>
        long epoch = 0;
        /// <summary>
        /// Last user input reported by the injected page script; PollRole reloads the POS
        /// automatically only after 60 seconds without input.
        /// </summary>
        DateTime activity = DateTime.UtcNow;

        public PosWindow()
        {
            Text = "AscendPOS"; ControlBox = false; MinimizeBox = false; MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen; TopMost = true; KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
            BackColor = Color.FromArgb(15, 39, 32);
            // Redirects and the handler's cookie store are off, so portal requests carry only the
            // cookie header SessionStatus adds itself, and a 3xx answer counts as failure. The
            // 12-second timeout is the one ConnectionProblem refers to.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
                { Timeout=TimeSpan.FromSeconds(12) };
            // Each run gets a fresh browser profile folder named by a new GUID, which FormClosed
            // deletes, so no browser session data carries over between runs.
            profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalvonorPOS", "Sessions", Guid.NewGuid().ToString("N"));
            licensePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalvonorPOS", "license.dat");
            web.Dock = DockStyle.Fill; Controls.Add(web);
            bar.Dock=DockStyle.Top; bar.Height=42; bar.BackColor=BackColor; bar.Padding=new Padding(8,4,8,4); bar.WrapContents=false;
            var logoPath = Path.Combine(Application.StartupPath, "AscendPOS.png");
            if (File.Exists(logoPath)) bar.Controls.Add(new PictureBox { Image=Image.FromFile(logoPath),
                SizeMode=PictureBoxSizeMode.Zoom, BackColor=Color.White, Width=34, Height=34, Margin=new Padding(0,0,7,0) });
            status.ForeColor=Color.White; status.AutoSize=true; status.Margin=new Padding(3,8,12,0); status.Text="Connecting to AscendPOS…"; bar.Controls.Add(status);
            // Clearing revision makes the first poll after the reload take the reloaded page's
            // revision as its baseline.
            AddButton(refresh,"Refresh latest",async(sender,e)=>{if(await AuthorizeAdmin()&&MessageBox.Show(this,"Reload the latest POS? Unsaved form entries and cart items will be cleared.","Refresh POS",MessageBoxButtons.YesNo)==DialogResult.Yes){revision=null;web.Reload();}});
            AddButton(checkUpdates,"Check app update",async(sender,e)=>{if(await AuthorizeWindowControl())await CheckForAppUpdate(true);});
            AddButton(installUpdate,"Install update",async(sender,e)=>await InstallAppUpdate());
            AddButton(minimize,"Minimize",async(sender,e)=>await MinimizeIfAllowed());
            AddButton(exit,"Close app",async(sender,e)=>await CloseIfAllowed());
            Controls.Add(bar);
            problem.TextAlign=ContentAlignment.MiddleCenter; problem.ForeColor=Color.White; problem.Dock=DockStyle.Fill; problem.Visible=false; problem.Font=new Font("Segoe UI",16);
            Controls.Add(problem);
            retry.Text="Retry / activate";retry.Width=170;retry.Height=40;retry.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
            // The button is disabled while activation and startup run, so repeated clicks cannot
            // start overlapping attempts.
            retry.Click += async(sender,e)=>{retry.Enabled=false;try{if(await EnsureActivated())await StartBrowser();else ShowProblem(activationProblem);}finally{retry.Enabled=true;}};
            retry.Visible=false; Controls.Add(retry);
            // Keeps the retry button near the bottom-right corner, and undoes any minimize unless
            // the current role is admin or signed-out.
            Resize += (sender,e)=>{retry.Location=new Point(Math.Max(0,ClientSize.Width-195),Math.Max(0,ClientSize.Height-70));if(WindowState==FormWindowState.Minimized&&role!="admin"&&role!="signed-out"){WindowState=FormWindowState.Maximized;Activate();}};
            // Activation must succeed before the browser starts. The update check runs in either
            // case, since it needs no license.
            Shown += async (sender,e) => { if (await EnsureActivated()) { await StartBrowser(); } else { ShowProblem(activationProblem); } await CheckForAppUpdate(false); };
            // The browser process keeps the profile's files open until it exits after dispose, so
            // it gets up to five seconds to exit before the folder is deleted.
            FormClosed += (sender,e) => { timer.Stop(); http.Dispose(); int browser=web.CoreWebView2==null?0:(int)web.CoreWebView2.BrowserProcessId; web.Dispose();
                try { if(browser!=0)using(var p=Process.GetProcessById(browser))p.WaitForExit(5000); } catch {} try { Directory.Delete(profile,true); } catch {} };
            // Each tick refreshes the role and runs an update check once more than an hour has
            // passed since the last one. PollRole's own guard skips ticks while a poll is still in
            // flight.
            timer.Interval=2500; timer.Tick+=async(sender,e)=>{ await PollRole(); if(DateTime.UtcNow-lastUpdateCheck>TimeSpan.FromHours(1)) await CheckForAppUpdate(false); };
            // Starts with every control locked until the first successful poll reports a role.
            SetRole("locked");
        }

        /// <summary>
        /// Shared setup for toolbar buttons: white, auto-sized, 30 pixels high, added to the bar in
        /// call order.
        /// </summary>
        void AddButton(Button b,string text,EventHandler click){b.Text=text;b.AutoSize=true;b.Height=30;
            b.BackColor=Color.White;b.ForeColor=Color.Black;b.Click+=click;bar.Controls.Add(b);}

        /// <summary>
        /// Reads the machine GUID from the given registry view, returning an empty string when the
        /// key or value is missing or when access fails with a registry-type error; any other
        /// exception still propagates.
        /// </summary>
        static string MachineGuid(RegistryView view)
        {
            try {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    object value = key == null ? null : key.GetValue("MachineGuid");
                    return value == null ? "" : Convert.ToString(value).Trim();
                }
            } catch (Exception ex) {
                if (ex is System.Security.SecurityException ||
                    ex is UnauthorizedAccessException || ex is IOException || ex is ArgumentException) return "";
                throw;
            }
        }
        /// <summary>
        /// Fallback device identity: a random GUID saved in a file under local application data.
        /// CreateNew with no sharing lets only one process create it; if creation fails because the
        /// file now exists, that file is read instead. A damaged file throws rather than being
        /// replaced, so the identity stays stable.
        /// </summary>
        static string InstallationId() {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalvonorPOS", "device.id");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path)) {
                try { using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write,FileShare.None))
                    using (var writer = new StreamWriter(stream)) writer.Write(Guid.NewGuid().ToString("N")); }
                catch (IOException) { if (!File.Exists(path)) throw; }
            }
            var id = Guid.Empty;
            if (!Guid.TryParse(File.ReadAllText(path).Trim(), out id))
                throw new Exception("The saved device ID is damaged. Contact AscendPOS support; do not delete it if this computer was activated before.");
            return "installation:" + id.ToString("N");
        }
        /// <summary>
        /// Builds the device fingerprint sent with activation. It tries the 64-bit registry view on
        /// 64-bit Windows, then the 32-bit view, then the installation ID file. The result is the
        /// prefixed source string hashed with SHA-256 and written as 64 lowercase hex digits.
        /// </summary>
        static string DeviceHash() {
            string machine = Environment.Is64BitOperatingSystem ? MachineGuid(RegistryView.Registry64) : "";
            if (string.IsNullOrWhiteSpace(machine)) machine = MachineGuid(RegistryView.Registry32);
            if (string.IsNullOrWhiteSpace(machine)) machine = InstallationId();
            using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("RalvonorPOS:"+machine))).Replace("-","").ToLowerInvariant();
        }

        /// <summary>
        /// Reads the saved key, decrypted with Windows DPAPI for the current user. Any read or
        /// decrypt failure returns null, which sends EnsureActivated to the prompt.
        /// </summary>
        string StoredKey() {
            try { if(!File.Exists(licensePath))return null; return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(licensePath),null,DataProtectionScope.CurrentUser)); }
            catch { return null; }
        }
        /// <summary>
        /// Saves the key encrypted with DPAPI for the current user, creating the folder first.
        /// </summary>
        void StoreKey(string value){Directory.CreateDirectory(Path.GetDirectoryName(licensePath));
            File.WriteAllBytes(licensePath,ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser));}
        /// <summary>
        /// Modal key entry. Input is forced to upper case; the result is trimmed text on Activate,
        /// or null if the dialog is closed any other way.
        /// </summary>
        string PromptKey(){
            using(var form=new Form()){form.Text="Activate AscendPOS";form.Width=520;form.Height=215;form.StartPosition=FormStartPosition.CenterParent;
                form.FormBorderStyle=FormBorderStyle.FixedDialog;form.MaximizeBox=false;form.MinimizeBox=false;
                var text=new Label{Text="Enter the activation key from your purchase email. One key works on one Windows computer.",Left=20,Top=20,Width=465,Height=45};
                var input=new TextBox{Left=20,Top=70,Width=465,CharacterCasing=CharacterCasing.Upper};
                var ok=new Button{Text="Activate",Left=385,Top=112,Width=100,DialogResult=DialogResult.OK};
                form.Controls.Add(text);form.Controls.Add(input);form.Controls.Add(ok);form.AcceptButton=ok;
                return form.ShowDialog(this)==DialogResult.OK?input.Text.Trim():null;
            }
        }
        /// <summary>
        /// Walks the InnerException chain from the given exception and reports whether any link is
        /// of type T.
        /// </summary>
        static bool HasCause<T>(Exception error)where T:Exception{
            for(Exception item=error;item!=null;item=item.InnerException) if(item is T)return true;
            return false;
        }
        /// <summary>
        /// Turns a failed activation request into advice for the user. WebException status codes
        /// anywhere in the chain are checked first; after that the type checks run in a fixed
        /// order, so a chain holding both a SocketException and an HttpRequestException gets the
        /// socket message.
        /// </summary>
        static string ConnectionProblem(Exception error){
            for(var item=error;item!=null;item=item.InnerException) {
                var webError=item as System.Net.WebException;
                if(webError!=null){
                    if(webError.Status==System.Net.WebExceptionStatus.NameResolutionFailure ||
                        webError.Status==System.Net.WebExceptionStatus.ProxyNameResolutionFailure)
                        return "DNS could not find pos-portal.example. Check this PC's DNS and proxy settings, then retry.";
                    if(webError.Status==System.Net.WebExceptionStatus.TrustFailure ||
                        webError.Status==System.Net.WebExceptionStatus.SecureChannelFailure)
                        return "The secure connection to pos-portal.example failed. Check Windows date and time, certificate updates, and any antivirus HTTPS inspection, then retry.";
                }
            }
            if(HasCause<System.Security.Authentication.AuthenticationException>(error))
                return "The secure connection to pos-portal.example failed. Check Windows date and time and certificate updates, then retry.";
            if(HasCause<System.Net.Sockets.SocketException>(error))
                return "This PC could not connect to pos-portal.example. Check DNS, firewall, proxy, and internet access, then retry.";
            if(HasCause<TaskCanceledException>(error))
                return "The activation server did not respond within 12 seconds. Check the connection and retry.";
            if(HasCause<HttpRequestException>(error))
                return "This PC could not reach the activation server. Check the firewall, proxy, and internet connection, then retry. Details: "+error.GetBaseException().Message;
            return "Activation failed: "+error.GetBaseException().Message;
        }
        /// <summary>
        /// Gets the key from pendingKey, then the stored file, then the prompt, and returns false
        /// with no request if none is given. It makes at most two attempts: on the first, a 5xx
        /// answer or a network or timeout exception waits one second and retries. For example, 503
        /// then 503 ends with "Activation server returned HTTP 503." and keeps pendingKey for the
        /// next Retry.
        /// </summary>
        async Task<bool> EnsureActivated(){
            string key=pendingKey ?? StoredKey();
            if(string.IsNullOrEmpty(key))key=PromptKey();
            if(string.IsNullOrEmpty(key))return false;
            pendingKey=key;
            for(int attempt=0;attempt<2;attempt++){
                status.Text=attempt==0?"Checking activation…":"Retrying activation…";
                try{
                    using(var request=new HttpRequestMessage(HttpMethod.Post,"https://pos-portal.example/api/license/activate")){
                        request.Content=new StringContent(new JavaScriptSerializer().Serialize(new{license_key=key,machine_hash=DeviceHash()}),Encoding.UTF8,"application/json");
                        using(var response=await http.SendAsync(request)){
                            string text=await response.Content.ReadAsStringAsync();
                            // Only a server-accepted key is saved to disk, and the cleared problem
                            // text means a later failure shows fresh advice.
                            if(response.IsSuccessStatusCode){StoreKey(key);pendingKey=null;activationProblem=null;return true;}
                            if((int)response.StatusCode>=500&&attempt==0){await Task.Delay(1000);continue;}
                            string reason="Activation server returned HTTP "+(int)response.StatusCode+".";
                            // A JSON body with an "error" field replaces the generic HTTP message;
                            // an unparsable body keeps the generic one.
                            try{var data=new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(text);if(data!=null&&data.ContainsKey("error"))reason=Convert.ToString(data["error"]);}catch{}
                            // A 4xx answer rejects this key, so the next attempt reads the stored
                            // key or prompts again rather than resending it.
                            if((int)response.StatusCode>=400&&(int)response.StatusCode<500)pendingKey=null;
                            activationProblem=reason+" Select Retry / activate to try again.";
                            MessageBox.Show(this,reason,"AscendPOS activation");
                            return false;
                        }
                    }
                }catch(Exception ex){
                    if(attempt==0&&(ex is HttpRequestException||ex is TaskCanceledException)){await Task.Delay(1000);continue;}
                    activationProblem=ConnectionProblem(ex);
                    MessageBox.Show(this,activationProblem,"AscendPOS activation");
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies a role to the toolbar. Admin sees everything, signed-out sees all but Refresh,
        /// and other roles see no buttons, stay TopMost and are restored if minimized. Callers pass
        /// the current role again just to refresh update-related visibility and status text.
        /// </summary>
        void SetRole(string value) {
            role = value; bool admin = role == "admin", allow = admin || role == "signed-out"; exit.Visible=minimize.Visible=checkUpdates.Visible=allow; installUpdate.Visible=allow&&updateVersion!=null; refresh.Visible = admin;
            TopMost=!allow;
            if(!allow&&WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Maximized;
            status.Text = admin ? "Administrator · AscendPOS" : role=="cashier" ? "Cashier · kiosk mode" : role=="signed-out" ? "Sign in · AscendPOS" : "Connection unavailable · controls locked";
            if(updateVersion!=null)status.Text+=" · App update "+updateVersion+(allow?" ready":" waiting for sign-out");
        }
        /// <summary>
        /// Drops to locked and moves the epoch on, so any session check already in flight cannot
        /// grant a role afterwards.
        /// </summary>
        void Revoke() { epoch++; SetRole("locked"); }
        /// <summary>
        /// Accepts only absolute https URIs on the portal host and port 443. A URI with no explicit
        /// port also passes, since 443 is the https default.
        /// </summary>
        static bool Allowed(string value) { Uri u; return Uri.TryCreate(value,UriKind.Absolute,out u) && u.Scheme=="https" && u.Host=="pos-portal.example" && u.Port==443; }

        /// <summary>
        /// The first successful call sets up WebView2 in the per-run profile and wires all
        /// handlers; a failure before started is set leaves setup to be retried next time. Every
        /// call then locks the role and navigates to the POS page.
        /// </summary>
        async Task StartBrowser() {
            try {
                problem.Visible=retry.Visible=false;
                if (!started) {
                    Directory.CreateDirectory(profile);
                    var env = await CoreWebView2Environment.CreateAsync(null, profile, null);
                    await web.EnsureCoreWebView2Async(env); started = true;
                    var s = web.CoreWebView2.Settings;
                    // Turns off autofill, password saving, dev tools, context menus, browser
                    // shortcut keys and the status bar.
                    s.IsPasswordAutosaveEnabled=false;s.IsGeneralAutofillEnabled=false;s.AreDevToolsEnabled=false;
                    s.AreDefaultContextMenusEnabled=false;s.AreBrowserAcceleratorKeysEnabled=false;s.IsStatusBarEnabled=false;
                    web.CoreWebView2.NewWindowRequested += (sender,e)=>e.Handled=true;
                    // Off-origin navigations are cancelled. Allowed ones lock the controls until
                    // the poll after NavigationCompleted reports the new role.
                    web.CoreWebView2.NavigationStarting += (sender,e)=>{ if(!Allowed(e.Uri))e.Cancel=true; else Revoke(); };
                    web.CoreWebView2.NavigationCompleted += async(sender,e)=>{
                        if(!e.IsSuccess){ShowProblem("The POS could not be loaded. Check the internet connection, then select Retry.");return;}
                        problem.Visible=retry.Visible=false;revision=null;await PollRole();
                    };
                    // Requests to the login and logout endpoints trigger WebResourceRequested,
                    // whose Revoke locks controls at the moment the session is about to change.
                    web.CoreWebView2.AddWebResourceRequestedFilter(Origin+"/api/logout", CoreWebView2WebResourceContext.All);
                    web.CoreWebView2.AddWebResourceRequestedFilter(Origin+"/api/login", CoreWebView2WebResourceContext.All);
                    web.CoreWebView2.WebResourceRequested += (sender,e)=>Revoke();
                    // Only the exact "activity" string from an allowed origin updates the idle
                    // clock; anything else, including non-string messages, is ignored.
                    web.CoreWebView2.WebMessageReceived += (sender,e)=>{ if(Allowed(e.Source)){try{if(e.TryGetWebMessageAsString()=="activity")activity=DateTime.UtcNow;}catch{}}};
                    // Every permission starts denied. Only a camera request from the portal can be
                    // allowed, and only after the user agrees.
                    web.CoreWebView2.PermissionRequested += (sender,e)=>{ e.State=CoreWebView2PermissionState.Deny; if(Allowed(e.Uri)&&e.PermissionKind==CoreWebView2PermissionKind.Camera&&MessageBox.Show(this,"Allow the POS to use this computer's camera for barcode scanning?","Camera",MessageBoxButtons.YesNo)==DialogResult.Yes)e.State=CoreWebView2PermissionState.Allow; };
                    web.CoreWebView2.DownloadStarting += (sender,e)=>{if(role!="admin")e.Cancel=true;};
                    web.CoreWebView2.ProcessFailed += (sender,e)=>{Revoke();ShowProblem("The browser stopped. Select Retry to reconnect.");};
                    // Injected into each page: posts "activity" at most once a second on key,
                    // pointer or input events, and turns off autocomplete on forms and username
                    // and password fields.
                    await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("(()=>{let last=0;function ping(){if(Date.now()-last>1000){last=Date.now();window.chrome.webview.postMessage('activity')}}document.addEventListener('keydown',ping,true);document.addEventListener('pointerdown',ping,true);document.addEventListener('input',ping,true);document.addEventListener('DOMContentLoaded',()=>{document.querySelectorAll('form,input[name=username],input[name=password]').forEach(e=>e.setAttribute('autocomplete','off'))});})();");
                    timer.Start();
                }
                Revoke(); web.CoreWebView2.Navigate(Origin + "/pos");
            } catch (Exception ex) { Revoke();
                string detail=ex.GetBaseException().Message;
                if(ex is BadImageFormatException||ex is DllNotFoundException)detail="The browser loader could not start: "+detail;
                else if(ex is UnauthorizedAccessException)detail="Windows denied access to the browser profile: "+detail;
                // The HResult is shown as eight hex digits, with extra context for loader and
                // profile-access failures.
                ShowProblem("AscendPOS browser startup failed (0x"+ex.HResult.ToString("X8")+"). "+detail+" Select Retry after resolving the issue."); }
        }
        /// <summary>
        /// Brings the message, retry button and toolbar to the front over the browser.
        /// </summary>
        void ShowProblem(string text){problem.Text=text;problem.Visible=retry.Visible=true;problem.BringToFront();retry.BringToFront();bar.BringToFront();}
        /// <summary>
        /// Returns null unless the browser is running and currently on an allowed page. Only the
        /// admin cookie is copied from the browser's cookie store into a manual Cookie header.
        /// Non-success answers and bodies over 4096 characters also give null; a JSON parse error
        /// propagates to the caller.
        /// </summary>
        async Task<Dictionary<string,object>> SessionStatus() {
            if (!started || web.CoreWebView2 == null || !Allowed(web.Source == null ? "" : web.Source.AbsoluteUri)) return null;
            var cookies = await web.CoreWebView2.CookieManager.GetCookiesAsync(Origin + "/");
            var auth = cookies.FirstOrDefault(c=>c.Name=="__Host-pos_admin");
            using(var request = new HttpRequestMessage(HttpMethod.Get,Origin+"/api/desktop-session")){
                request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true,NoStore=true};
                if(auth!=null)request.Headers.TryAddWithoutValidation("Cookie",auth.Name+"="+auth.Value);
                using(var response = await http.SendAsync(request)){
                    if(!response.IsSuccessStatusCode)return null;
                    string json = await response.Content.ReadAsStringAsync();
                    if(json.Length>4096)return null;
                    return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(json);
                }
            }
        }
        /// <summary>
        /// Confirms with the server that the session is still admin and that no revoke happened
        /// meanwhile; any other outcome, including an exception, locks the controls.
        /// </summary>
        async Task<bool> AuthorizeAdmin(){long captured=epoch;try{var s=await SessionStatus();bool ok=captured==epoch&&s!=null&&s.ContainsKey("role")&&Convert.ToString(s["role"])=="admin";if(!ok)SetRole("locked");return ok;}catch{SetRole("locked");return false;}}
        /// <summary>
        /// Both the last known role and a fresh server answer must be admin or signed-out, and the
        /// epoch must be unchanged. For example, a cached admin role with a fresh cashier answer is
        /// refused and locks the controls.
        /// </summary>
        async Task<bool> AuthorizeWindowControl(){long captured=epoch;try{var s=await SessionStatus();string current=s!=null&&s.ContainsKey("role")?Convert.ToString(s["role"]):"locked";bool ok=captured==epoch&&(role=="admin"||role=="signed-out")&&(current=="admin"||current=="signed-out");if(!ok)SetRole("locked");return ok;}catch{SetRole("locked");return false;}}

        /// <summary>
        /// Skipped while another check or an install is running. lastUpdateCheck is set before the
        /// request, so a failed check also waits an hour before the timer tries again.
        /// </summary>
        async Task CheckForAppUpdate(bool showResult){
            if(checkingUpdate||installingUpdate)return;
            checkingUpdate=true;lastUpdateCheck=DateTime.UtcNow;
            try{
                // The ticks query value and no-cache headers keep caches from serving stale update
                // information.
                using(var request=new HttpRequestMessage(HttpMethod.Get,Origin+"/downloads/latest.json?t="+DateTime.UtcNow.Ticks)){
                    request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true,NoStore=true};
                    using(var response=await http.SendAsync(request)){
                        if(!response.IsSuccessStatusCode)throw new Exception("Update information is unavailable (HTTP "+(int)response.StatusCode+").");
                        if(response.Content.Headers.ContentLength>4096)throw new Exception("Update information is invalid.");
                        string json=await response.Content.ReadAsStringAsync();
                        if(json.Length>4096)throw new Exception("Update information is invalid.");
                        var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(json);
                        string version=data!=null&&data.ContainsKey("version")?Convert.ToString(data["version"]):"";
                        string url=data!=null&&data.ContainsKey("url")?Convert.ToString(data["url"]):"";
                        string hash=data!=null&&data.ContainsKey("sha256")?Convert.ToString(data["sha256"]):"";
                        Version latest;Uri uri;
                        // The version must be exactly three numeric parts, the URL must be on the
                        // portal with the path built from that same version, and the hash must be
                        // 64 hex digits.
                        if(!Version.TryParse(version,out latest)||!Regex.IsMatch(version,@"\A\d+\.\d+\.\d+\z")||
                            !Uri.TryCreate(url,UriKind.Absolute,out uri)||!Allowed(url)||uri.AbsolutePath!="/downloads/AscendPOS-Setup-"+version+"-x64.exe"||
                            !Regex.IsMatch(hash??"",@"\A[a-fA-F0-9]{64}\z"))throw new Exception("Update information is invalid.");
                        if(latest.CompareTo(Assembly.GetExecutingAssembly().GetName().Version)>0){
                            updateVersion=version;updateUrl=url;updateHash=hash;SetRole(role);
                            if(showResult)MessageBox.Show(this,"AscendPOS "+version+" is ready. Select Install update when the register is idle.","App update");
                        }else{updateVersion=updateUrl=updateHash=null;SetRole(role);if(showResult)MessageBox.Show(this,"This Windows app is up to date.","App update");}
                    }
                }
            }catch(Exception ex){
                // Automatic checks fail silently; only a user-started check reports the error.
                if(showResult)MessageBox.Show(this,"Could not check for an update: "+ex.GetBaseException().Message,"App update");
            }finally{checkingUpdate=false;}
        }

        /// <summary>
        /// The user must be authorized and must confirm before anything is downloaded. The update
        /// fields are copied into locals so a check finishing during the download cannot change
        /// what is installed.
        /// </summary>
        async Task InstallAppUpdate(){
            if(installingUpdate||updateVersion==null||!await AuthorizeWindowControl())return;
            if(MessageBox.Show(this,"Install AscendPOS "+updateVersion+" now? The app will close and Windows will request administrator approval. Finish any unsaved work first.","Install app update",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            installingUpdate=true;string path=null;
            try{
                string version=updateVersion,url=updateUrl,expected=updateHash;
                string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RalvonorPOS","Updates");
                Directory.CreateDirectory(folder);path=Path.Combine(folder,"AscendPOS-Setup-"+version+"-x64.exe");
                string partial=path+".download";
                status.Text="Downloading AscendPOS "+version+"…";
                // A separate client with a three-minute timeout is used for the installer. Headers
                // are read first so a declared size over 50,000,000 bytes is refused before any
                // body is read.
                using(var downloader=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(3)}){
                    using(var request=new HttpRequestMessage(HttpMethod.Get,url))
                    using(var response=await downloader.SendAsync(request,HttpCompletionOption.ResponseHeadersRead)){
                        if(!response.IsSuccessStatusCode||response.Content.Headers.ContentLength>50000000)throw new Exception("The update download failed or is too large.");
                        using(var source=await response.Content.ReadAsStreamAsync())
                        using(var destination=new FileStream(partial,FileMode.Create,FileAccess.Write,FileShare.None)){
                            byte[] buffer=new byte[81920];long length=0;int count;
                            // The byte count is also checked while streaming, because the declared
                            // length may be missing or wrong.
                            while((count=await source.ReadAsync(buffer,0,buffer.Length))>0){length+=count;if(length>50000000)throw new Exception("The update is too large.");await destination.WriteAsync(buffer,0,count);}
                            if(length<100000)throw new Exception("The update download is incomplete.");
                        }
                    }
                }
                // The hash is uppercase hex here and is compared case-insensitively with the
                // lowercase or mixed-case value from the update information.
                string actual;using(var stream=File.OpenRead(partial))using(var sha=SHA256.Create())actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
                if(!string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase))throw new Exception("The update checksum did not match. Try again later.");
                // The file moves to its final name only after the hash matches, replacing any
                // earlier file of that version.
                if(File.Exists(path))File.Delete(path);File.Move(partial,path);
                // Authorization is checked again because the role may have changed during the
                // download.
                if(!await AuthorizeWindowControl())throw new Exception("Sign in as admin or return to the sign-in screen to install the update.");
                string script=Path.Combine(Application.StartupPath,"Update-AscendPOS.ps1");
                if(!File.Exists(script))throw new Exception("The updater helper is missing. Repair the installation.");
                var start=new ProcessStartInfo("powershell.exe"){UseShellExecute=false,CreateNoWindow=true,
                    Arguments="-NoProfile -ExecutionPolicy Bypass -File \""+script+"\" -Installer \""+path+"\" -App \""+Application.ExecutablePath+"\" -WaitPid "+Process.GetCurrentProcess().Id};
                if(Process.Start(start)==null)throw new Exception("The updater could not start.");
                // Setting allowExit first lets the close pass the system-command guard in WndProc.
                allowExit=true;Close();
            }catch(Exception ex){
                // Only the partial download is removed; a verified installer already moved into
                // place stays.
                if(path!=null)try{File.Delete(path+".download");}catch{}
                MessageBox.Show(this,ex.GetBaseException().Message,"App update failed");
            }finally{installingUpdate=false;}
        }

        /// <summary>
        /// Overlapping polls are skipped, and an answer is dropped if the epoch moved while it was
        /// fetched. Roles outside the three known values become locked.
        /// </summary>
        async Task PollRole() {
            if(polling || !started || IsDisposed) return; polling=true; long captured=epoch;
            try {
                var s=await SessionStatus();
                if(captured!=epoch)return; if(s==null||!s.ContainsKey("role")){SetRole("locked");return;}
                string next=Convert.ToString(s["role"]);
                if(next!="admin"&&next!="cashier"&&next!="signed-out")next="locked";
                SetRole(next);
                string current=s.ContainsKey("revision")?Convert.ToString(s["revision"]):null;
                // The first poll after a load records the revision. A later different revision
                // marks an update, and reloads by itself only when signed out and idle for over 60
                // seconds; for example, 90 seconds idle with "a" changing to "b" reloads and takes
                // "b" as the new revision.
                if(revision==null)revision=current; else if(current!=null&&current!=revision){
                    status.Text += " · Update ready";
                    if(role=="signed-out"&&(DateTime.UtcNow-activity).TotalSeconds>60){revision=current;web.Reload();}
                }
            } catch { SetRole("locked"); } finally { polling=false; }
        }

        async Task MinimizeIfAllowed(){
            // TopMost is dropped before minimizing. allowMinimize is raised only for the state
            // change and always cleared afterwards.
            if(await AuthorizeWindowControl()){allowMinimize=true;try{TopMost=false;WindowState=FormWindowState.Minimized;}finally{allowMinimize=false;}}
        }
        async Task CloseIfAllowed(){
            // Once a close has been allowed, repeated requests return at once.
            if(allowExit)return;
            if(await AuthorizeWindowControl()){allowExit=true;Close();}
        }

        /// <summary>
        /// Alt+F4 is always handled here. Admin and signed-out roles get a deferred authorized
        /// close, and other roles get nothing. F11, F12, Ctrl+L and Ctrl+N are swallowed.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keys) {
            if (keys == (Keys.F4 | Keys.Alt)) {
                if(role=="admin"||role=="signed-out")BeginInvoke(new Action(async()=>{await CloseIfAllowed();}));return true;
            }
            if (keys == Keys.F11 || keys == Keys.F12 || keys == (Keys.Control | Keys.L) || keys == (Keys.Control | Keys.N)) return true;
            return base.ProcessCmdKey(ref msg, keys);
        }
        protected override void WndProc(ref Message m) {
            if (m.Msg == 0x112) {
                // In WM_SYSCOMMAND the low four bits of wParam are reserved by Windows, so they
                // are masked off before comparing with SC_CLOSE and SC_MINIMIZE.
                long command = m.WParam.ToInt64() & 0xFFF0;
                if (command == 0xF060 && !allowExit) {
                    if(role=="admin"||role=="signed-out")BeginInvoke(new Action(async()=>{await CloseIfAllowed();}));return;
                }
                if (command == 0xF020 && !allowMinimize) {
                    // System minimize requests are always cancelled and retried through
                    // MinimizeIfAllowed, which checks the role with the server first.
                    BeginInvoke(new Action(async()=>{await MinimizeIfAllowed();}));return;
                }
            }
            base.WndProc(ref m);
        }
    }

}
