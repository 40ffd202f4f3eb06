/*
 * Runs the borderless overlay window that hosts the panel page in WebView2 and feeds it signed
 * statistics. On first show, Start locks the browser down, registers the hotkey and loads the
 * embedded page. The page answers with a "ready" message, and Receive then loads the bundled feed,
 * a newer cached copy and finally the live feed. Every envelope passes through Verify and then
 * Accept before the shared state (codes, set, stamp, current) changes. RefreshData runs again on
 * the timer and on request, and in test mode Smoke drives the page and writes screenshots instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Everything here runs on the UI thread. The async handlers interleave only at their awaits, which
/// is why the busy flag is enough to keep refreshes from overlapping.
/// </summary>
internal class PanelWindow : Form {
 readonly WebView2 view = new WebView2();
 /// <summary>
 /// 900000 ms is 15 minutes. The timer is started only after the first successful "ready" handling.
 /// </summary>
 readonly Timer timer = new Timer { Interval = 900000 };
 /// <summary>
 /// The client follows no redirects and sends no cookies. Its 4000000-byte response cap matches the
 /// length limit that Verify enforces on an envelope.
 /// </summary>
 readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(18),
  MaxResponseContentBufferSize = 4000000 };
 /// <summary>
 /// Holds the last live envelope that passed Accept, stored exactly as it was downloaded, signature
 /// line included.
 /// </summary>
 readonly string cache = Path.Combine(Program.Folder, "live.signed.txt");
 readonly bool test;
 /// <summary>
 /// This is true only when RegisterHotKey succeeded. It decides whether the page is told "nokey"
 /// and whether the hotkey is unregistered on close.
 /// </summary>
 bool hotkey;
 bool busy;
 /// <summary>
 /// set and stamp are the newest accepted set number and finish time. Accept refuses anything older
 /// than either one.
 /// </summary>
 int set, testedCopies;
 /// <summary>
 /// Holds only the team codes from the currently accepted feed. A copy request is honoured only for
 /// a code in this set.
 /// </summary>
 readonly HashSet<string> codes = new HashSet<string>();
 DateTimeOffset stamp;
 /// <summary>
 /// This is the accepted payload JSON without its signature. It stays null until the first Accept,
 /// which is how "ready" knows it is loading for the first time.
 /// </summary>
 string current;
 [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint key);
 [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
 [DllImport("user32.dll")] static extern bool ReleaseCapture();
 [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
 [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);
 [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr handle);

 /// <summary>
 /// In smoke mode the window is not topmost and has opacity 0, so the tests run without the panel
 /// showing.
 /// </summary>
 public PanelWindow(bool smoke) {
  test = smoke;
  FormBorderStyle = FormBorderStyle.None;
  Text = "TFTStats";
  Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
  TopMost = !test;
  Opacity = test ? 0 : .98;
  BackColor = Color.FromArgb(9, 14, 27);
  StartPosition = FormStartPosition.Manual;
  Fit(false);
  view.DefaultBackgroundColor = BackColor;
  view.Dock = DockStyle.Fill;
  Controls.Add(view);
  Shown += Start;
  // The timer's refresh runs through RefreshData, so it shares the busy guard with the page's
  // "refresh" requests.
  timer.Tick += async delegate { await RefreshData(); };
 }

 /// <summary>
 /// Sizes the panel to 396x620 or 850x790, shrunk to the working area. Once the window exists it
 /// keeps its right edge and top. For example, with Right=1900 and the small size, x becomes 1504.
 /// It then clamps the window inside the area and clips it to rounded corners.
 /// </summary>
 void Fit(bool small) {
  Rectangle area = Screen.FromRectangle(Bounds).WorkingArea;
  int w = Math.Min(small ? 396 : 850, area.Width), h = Math.Min(small ? 620 : 790, area.Height);
  int x = IsHandleCreated ? Right - w : area.Right - w - 24;
  Bounds = new Rectangle(Math.Max(area.Left, Math.Min(x, area.Right - w)),
   Math.Max(area.Top, Math.Min(IsHandleCreated ? Top : area.Top + 30, area.Bottom - h)), w, h);
  // Region.FromHrgn copies the GDI region, so the handle is deleted right away, even if that copy
  // throws.
  IntPtr region = CreateRoundRectRgn(0, 0, w + 1, h + 1, 30, 30);
  try { Region = Region.FromHrgn(region); } finally { DeleteObject(region); }
 }

 /// <summary>
 /// Start must finish before the page can send messages, because Receive is attached here, before
 /// the navigation.
 /// </summary>
 async void Start(object sender, EventArgs e) {
  try {
   // This turns on TLS 1.2, which the feed's HTTPS connection needs under .NET Framework 4.5.
   ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
   CoreWebView2Environment.SetLoaderDllFolderPath(Program.Folder);
   CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Folder, "Browser"));
   await view.EnsureCoreWebView2Async(env);
   CoreWebView2 core = view.CoreWebView2;
   core.Settings.AreDevToolsEnabled = false;
   core.Settings.AreHostObjectsAllowed = false;
   core.Settings.AreDefaultScriptDialogsEnabled = false;
   core.Settings.AreBrowserAcceleratorKeysEnabled = false;
   // Permission requests are always denied, downloads are always cancelled, and new windows are
   // swallowed further down.
   core.PermissionRequested += delegate(object o, CoreWebView2PermissionRequestedEventArgs a) { a.State = CoreWebView2PermissionState.Deny; };
   core.DownloadStarting += delegate(object o, CoreWebView2DownloadStartingEventArgs a) { a.Cancel = true; };
   // Every request passes through this filter. Only about:blank and default-port HTTPS images from
   // the two listed hosts go through, and everything else gets an empty 403 response.
   core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
   core.WebResourceRequested += delegate(object o, CoreWebView2WebResourceRequestedEventArgs a) {
    Uri uri = new Uri(a.Request.Uri);
    if (uri.AbsoluteUri == "about:blank") return;
    if (a.ResourceContext == CoreWebView2WebResourceContext.Image && uri.Scheme == "https" && uri.IsDefaultPort &&
     (uri.Host == "ddragon.leagueoflegends.com" || uri.Host == "img.example")) return;
    a.Response = env.CreateWebResourceResponse(Stream.Null, 403, "Blocked", "");
   };
   core.Settings.AreDefaultContextMenusEnabled = false;
   core.Settings.IsZoomControlEnabled = false;
   core.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs a) { a.Handled = true; };
   // Only the first navigation is allowed, and only when it is about:blank or an inline
   // data:text/html page. Every later navigation is cancelled, so the page cannot leave the
   // embedded HTML.
   bool initial = true;
   core.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs a) {
    if (!initial || (a.Uri != "about:blank" && !a.Uri.StartsWith("data:text/html"))) a.Cancel = true;
    initial = false;
   };
   core.WebMessageReceived += Receive;
   // 0x4003 is MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, which makes the hotkey Ctrl+Alt+T with id 1,
   // the id that WndProc checks.
   if (!test) hotkey = RegisterHotKey(Handle, 1, 0x4003, (uint)Keys.T);
   view.NavigateToString(Encoding.UTF8.GetString(Program.Resource("panel.html")));
  } catch (Exception x) {
   Program.Fail(x, test);
   Close();
  }
 }

 /// <summary>
 /// The envelope is a 512-character Base64 signature, one newline, and then the payload. The
 /// signature is checked as RSA PKCS#1 with SHA-256 against the embedded public key, and only the
 /// payload is returned.
 /// </summary>
 static string Verify(string envelope) {
  // The single newline must sit exactly at index 512. Otherwise the signature and payload split
  // would not line up.
  if (envelope.Length > 4000000 || envelope.IndexOf('\n') != 512) throw new InvalidDataException("Paket biçimi geçersiz");
  byte[] signature = Convert.FromBase64String(envelope.Substring(0, 512));
  string payload = envelope.Substring(513);
  // Provider type 24 is the RSA/AES provider, which supports SHA-256. The key is ephemeral and is
  // never saved to the key store.
  using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
   rsa.PersistKeyInCsp = false;
   rsa.ImportParameters(new RSAParameters { Modulus = Program.Resource("modulus.bin"), Exponent = Program.Resource("exponent.bin") });
   if (!rsa.VerifyData(Encoding.UTF8.GetBytes(payload), "SHA256", signature)) throw new InvalidDataException("İmza geçersiz");
  }
  return payload;
 }

 /// <summary>
 /// Returns false for a feed that is stale or dated in the future, and throws for a bad signature
 /// or a malformed feed. The shared state changes only after every row has been checked, so a
 /// failed feed leaves the previous data in place.
 /// </summary>
 bool Accept(string envelope) {
  string json = Verify(envelope);
  dynamic data = new JavaScriptSerializer { MaxJsonLength = 4000000 }.DeserializeObject(json);
  DateTimeOffset finished = DateTimeOffset.Parse((string)data["finishedAt"]);
  int number = (int)data["setNumber"];
  // A feed is refused if its set number is lower, if it finished earlier than the stored one, or
  // if it finished more than 10 minutes ahead of UTC now. Equal values are accepted, so the same
  // feed can be accepted again.
  if (number < set || finished < stamp || finished > DateTimeOffset.UtcNow.AddMinutes(10)) return false;
  object[] rows = (object[])data["comps"];
  // The feed must have 1 to 300 comps and exactly 40 catalog assets.
  if (rows.Length == 0 || rows.Length > 300 || data["catalog"]["assets"].Count != 40) throw new InvalidDataException();
  HashSet<string> observed = new HashSet<string>();
  foreach (dynamic row in rows) {
   if (row.ContainsKey("teamCode") && row["teamCode"] is string) {
    string code = (string)row["teamCode"];
    // A code counts only if it is "02", then 30 lowercase hex digits, then "TFTSet" and the feed's
    // own set number. In set 14, for example, it must end in "TFTSet14". Rows with other codes are
    // still kept, but their codes cannot be copied.
    if (Regex.IsMatch(code, "^02[0-9a-f]{30}TFTSet" + number + "$")) observed.Add(code);
   }
   if (string.IsNullOrWhiteSpace(row["slug"]) || row["finalBoard"].Length == 0 || row["earlyBoard"] == null) throw new InvalidDataException();
   foreach (dynamic board in row["finalBoard"]) if (board["items"] == null || (int)board["stars"] < 0) throw new InvalidDataException();
  }
  codes.Clear();
  codes.UnionWith(observed);
  set = number;
  stamp = finished;
  current = json;
  return true;
 }

 /// <summary>
 /// Downloads, verifies and caches the live feed, then pushes it to the page. Any failure,
 /// including a stale feed, only sends the page a fixed status string and leaves the current data
 /// showing.
 /// </summary>
 async Task RefreshData() {
  // If a refresh is already in progress, this call returns at once and does nothing.
  if (busy || IsDisposed) return;
  busy = true;
  try {
   string envelope = await http.GetStringAsync(Program.Feed);
   if (IsDisposed) return;
   if (!Accept(envelope)) throw new InvalidDataException("Eski paket");
   // The envelope is written to a unique temp file and then replaces the cache in one step, so a
   // crash never leaves a half-written cache. Only envelopes that Accept has approved reach this
   // point.
   string temp = cache + Guid.NewGuid().ToString("N") + ".new";
   File.WriteAllText(temp, envelope);
   if (File.Exists(cache)) File.Replace(temp, cache, null); else File.Move(temp, cache);
   view.CoreWebView2.PostWebMessageAsJson(current);
  } catch (Exception) {
   // The check stops the code from touching the web view after the form has been disposed during
   // the await.
   if (!IsDisposed) view.CoreWebView2.PostWebMessageAsString("Son kayıt");
  } finally { busy = false; }
 }

 /// <summary>
 /// Handles messages from the page. Errors are reported through Program.Fail, and in smoke mode
 /// they also close the window.
 /// </summary>
 async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
  try {
   // The page loaded through NavigateToString reports its source as about:blank, so any message
   // from another source is ignored.
   if (e.Source != "about:blank") return;
   string message = e.TryGetWebMessageAsString();
   if (message == null || message.Length > 96) return;
   if (message.StartsWith("copy:", StringComparison.Ordinal)) {
    string code = message.Substring(5);
    // The page can only ask for codes that the verified feed contains. In smoke mode a copy is
    // counted rather than put on the clipboard.
    if (!codes.Contains(code)) { view.CoreWebView2.PostWebMessageAsString("failed"); return; }
    try {
     if (test) testedCopies++; else Clipboard.SetText(code);
     view.CoreWebView2.PostWebMessageAsString("copied");
    } catch (ExternalException) { view.CoreWebView2.PostWebMessageAsString("failed"); }
    return;
   }
   switch (message) {
    case "refresh": await RefreshData(); break;
    case "min": WindowState = FormWindowState.Minimized; break;
    case "close": Close(); break;
    // 0xA1 with wParam 2 is WM_NCLBUTTONDOWN on HTCAPTION. Releasing the mouse capture first lets
    // Windows drag the borderless form as if by its title bar.
    case "drag": ReleaseCapture(); SendMessage(Handle, 0xa1, (IntPtr)2, IntPtr.Zero); break;
    case "small": case "full": Fit(message == "small"); break;
    case "ready":
     // This runs only the first time. The bundled feed must pass Accept, or loading stops with an
     // error.
     if (current == null) {
      if (!Accept(Encoding.UTF8.GetString(Program.Resource("feed.txt")))) throw new InvalidDataException("Geçersiz başlangıç verisi");
      // A cached file loads only if it is newer than the bundled feed, because Accept refuses
      // older ones. Any error with it is ignored, and smoke mode never reads the cache.
      if (!test && File.Exists(cache) && new FileInfo(cache).Length <= 4000000) {
       try { Accept(File.ReadAllText(cache)); } catch (Exception) { }
      }
      view.CoreWebView2.PostWebMessageAsJson(current);
      if (!hotkey && !test) view.CoreWebView2.PostWebMessageAsString("nokey");
      // Smoke mode runs the tests and closes the window without starting the timer.
      if (test) { await Smoke(); Close(); return; }
      timer.Start();
      await RefreshData();
     }
     break;
    default:
     int alpha;
     // The message must be "alpha" followed by a whole number from 45 to 100. For example,
     // "alpha70" sets the opacity to 0.70, and other values are ignored.
     if (message.StartsWith("alpha") && int.TryParse(message.Substring(5), out alpha) && alpha >= 45 && alpha <= 100) Opacity = alpha / 100.0;
     break;
   }
  } catch (Exception x) {
   Program.Fail(x, test);
   if (test) Close();
  }
 }

 /// <summary>
 /// Runs the self-test. Any failure throws to Receive, which reports it and closes the window.
 /// </summary>
 async Task Smoke() {
  bool tampered = false;
  // Adding one space to the payload must break the signature, which proves that Verify rejects a
  // changed feed.
  try { Verify(Encoding.UTF8.GetString(Program.Resource("feed.txt")) + " "); }
  catch (InvalidDataException) { tampered = true; }
  if (!tampered) throw new Exception("Modified feed accepted");
  await RefreshData();
  await Task.Delay(3500);
  // Each script returns its result as JSON text, so success is compared against the literal "true"
  // or against another script's result.
  string prisms = await view.ExecuteScriptAsync("Object.keys(data.planner?.prisms||{}).every(id=>augmentIcon(id,data.planner.prisms[id]).src===root+'tft-augment/'+id+'.png')");
  if (prisms != "true") throw new Exception("Prismatic icon source mismatch");
  const string tour = "(()=>{let count=0;for(const b of [...document.querySelectorAll('#list button')]){b.click();if(document.querySelectorAll('.slot').length===28&&document.querySelector('h1').textContent===b.querySelector('b').textContent)count++}document.querySelector('#list button').click();return count})()";
  string tested = await view.ExecuteScriptAsync(tour);
  string expected = await view.ExecuteScriptAsync("data.comps.length");
  if (tested != expected) throw new Exception("Board test failed " + tested);
  const string finderScript = "(()=>{$('findTeam').click();document.querySelector('#available button').click();return !$('picker').hidden && picks.length===1 && $('best').children.length>0})()";
  string finder = await view.ExecuteScriptAsync(finderScript);
  if (finder != "true") throw new Exception("Team finder failed");
  await Task.Delay(600);
  using (FileStream previewFinder = File.Create("dist/finder.png"))
   await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, previewFinder);
  const string finderSelect = "(()=>{const first=$('best').firstChild;const title=first.querySelector('strong').textContent;first.click();$('clearPicks').click();return $('picker').hidden && !picks.length && title.endsWith(team.title)})()";
  string selected = await view.ExecuteScriptAsync(finderSelect);
  if (selected != "true") throw new Exception("Finder selection failed");
  string lookup = await view.ExecuteScriptAsync("document.querySelector('#lookup').click();document.querySelectorAll('.match').length>0");
  if (lookup != "true") throw new Exception("Augment list failed");
  await view.ExecuteScriptAsync("document.querySelector('#compact').click()");
  await Task.Delay(650);
  using (FileStream preview = File.Create("dist/guide.png"))
   await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, preview);
  await view.ExecuteScriptAsync("document.querySelector('#compact').click();document.querySelector('#back').click()");
  await Task.Delay(1400);
  // Copy messages from the page must have reached at least the number of verified codes, and the
  // feed must contain at least one code.
  if (testedCopies < codes.Count || codes.Count == 0) throw new Exception("Copy events " + testedCopies);
  using (FileStream preview = File.Create("dist/panel.png"))
   await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, preview);
  File.WriteAllText("dist/smoke.txt", stamp.ToString("o") + " copies " + testedCopies + " / " + tested + " boards, images: " +
   await view.ExecuteScriptAsync("[...document.images].filter(i=>i.naturalWidth>0).length"));
 }

 protected override void WndProc(ref Message msg) {
  // 0x0312 is WM_HOTKEY. Id 1 restores the window if it is minimized and otherwise shows or hides
  // it.
  if (msg.Msg == 0x0312 && msg.WParam.ToInt32() == 1) {
   if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; else Visible = !Visible;
  }
  base.WndProc(ref msg);
 }

 protected override void OnFormClosed(FormClosedEventArgs e) {
  // The hotkey is unregistered only if it was registered, which never happens in smoke mode or
  // when registration failed.
  if (hotkey) UnregisterHotKey(Handle, 1);
  timer.Dispose();
  http.Dispose();
  base.OnFormClosed(e);
 }
}
