/*
 * Stand-in for Microsoft.Web.WebView2 (Core and WinForms): Edge's WebView2 runtime can't run here, so
 * the page runs in Debian's headless Chromium, driven over the DevTools protocol on a pipe, and the
 * control paints Chromium's screencast. Only the members that PanelWindow uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
 public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, Other = 16 }
 public enum CoreWebView2PermissionState { Default, Allow, Deny }
 public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

 /// <summary>
 /// Headless Chromium has no dev tools window, host objects, dialogs, accelerators, context menus or
 /// zoom control, so these are only kept.
 /// </summary>
 public class CoreWebView2Settings {
  public bool AreDevToolsEnabled = true, AreHostObjectsAllowed = true, AreDefaultScriptDialogsEnabled = true,
   AreBrowserAcceleratorKeysEnabled = true, AreDefaultContextMenusEnabled = true, IsZoomControlEnabled = true;
 }

 public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
 public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
 public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
 public class CoreWebView2NavigationStartingEventArgs : EventArgs {
  public string Uri { get; internal set; }
  public bool Cancel { get; set; }
 }
 public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
  internal object message;
  public string Source { get; internal set; }
  public string TryGetWebMessageAsString() => message as string;
 }
 public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
 public class CoreWebView2WebResourceResponse { public int StatusCode { get; internal set; } }
 public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
  public CoreWebView2WebResourceRequest Request { get; internal set; }
  public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
  public CoreWebView2WebResourceResponse Response { get; set; }
 }

 public class CoreWebView2Environment {
  internal string folder;
  /// <summary>Chromium is started directly, so there is no loader DLL to find.</summary>
  public static void SetLoaderDllFolderPath(string folderPath) { }
  /// <summary>
  /// browserExecutableFolder is ignored here and nothing is created on disk, whereas WebView2 looks
  /// for its runtime in that folder when one is given.
  /// </summary>
  public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) =>
   Task.FromResult(new CoreWebView2Environment { folder = userDataFolder });
  /// <summary>
  /// Only the status code is kept. The content, reasonPhrase and headers are dropped, and the
  /// request is later fulfilled with an empty body, whereas WebView2 serves the given stream with
  /// those headers.
  /// </summary>
  public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
   new CoreWebView2WebResourceResponse { StatusCode = statusCode };
 }

 public class CoreWebView2 {
  readonly Control owner;
  readonly Process chromium;
  readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> calls = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
  int last;
  string session, source = "about:blank";
  bool filtered;
  internal Action<byte[]> Frame;

  public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
  /// <summary>
  /// This stub never raises PermissionRequested, DownloadStarting or NewWindowRequested, unlike
  /// WebView2, so handlers attached to them never run.
  /// </summary>
  public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
  public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
  public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
  public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
  public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
  public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

  internal CoreWebView2(Control owner, string folder) {
   this.owner = owner;
   // The pipe protocol reads from fd 3 and writes to fd 4, so the shell hands it our stdin and stdout.
   chromium = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec chromium --headless --no-sandbox --disable-gpu --disable-quic --no-first-run " +
    "--disable-background-networking --disable-component-update --disable-sync --user-data-dir='" + folder +
    "' --remote-debugging-pipe about:blank 3<&0 4>&1 </dev/null >/dev/null 2>/dev/null\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
   new Thread(Read) { IsBackground = true }.Start();
  }

  static JavaScriptSerializer Json() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

  internal Task<Dictionary<string, object>> Send(string method, object parameters = null, bool page = true) {
   var call = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
   lock (calls) {
    calls[++last] = call;
    var message = new Dictionary<string, object> { ["id"] = last, ["method"] = method, ["params"] = parameters ?? new object() };
    if (page) message["sessionId"] = session;
    byte[] bytes = Encoding.UTF8.GetBytes(Json().Serialize(message) + "\0");
    chromium.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
    chromium.StandardInput.BaseStream.Flush();
   }
   return call.Task;
  }

  /// <summary>
  /// Runs on its own thread: replies complete their calls, and events go to the UI thread, where
  /// PanelWindow expects its handlers to run.
  /// </summary>
  void Read() {
   Stream input = chromium.StandardOutput.BaseStream;
   MemoryStream text = new MemoryStream();
   byte[] chunk = new byte[65536];
   for (int count; (count = input.Read(chunk, 0, chunk.Length)) > 0; )
    for (int start = 0, end; start < count; start = end + 1) {
     end = Array.IndexOf(chunk, (byte)0, start, count - start);
     text.Write(chunk, start, (end < 0 ? count : end) - start);
     if (end < 0) break;
     var message = (Dictionary<string, object>)Json().DeserializeObject(Encoding.UTF8.GetString(text.ToArray()));
     text.SetLength(0);
     if (message.TryGetValue("id", out object id)) {
      TaskCompletionSource<Dictionary<string, object>> call;
      lock (calls) { call = calls[(int)id]; calls.Remove((int)id); }
      if (message.TryGetValue("error", out object error)) call.SetException(new InvalidOperationException(Json().Serialize(error)));
      else call.SetResult((Dictionary<string, object>)message["result"]);
     } else {
      try { owner.BeginInvoke((Action)(() => Raise((string)message["method"], (Dictionary<string, object>)message["params"]))); }
      catch (InvalidOperationException) { }
     }
    }
   // Chromium is gone: nothing that waits on it would ever finish.
   lock (calls) foreach (var call in calls.Values) call.TrySetException(new IOException("Chromium kapandı"));
  }

  void Raise(string method, Dictionary<string, object> data) {
   switch (method) {
    case "Runtime.bindingCalled":
     WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, message = Json().DeserializeObject((string)data["payload"]) });
     break;
    case "Page.frameNavigated":
     var frame = (Dictionary<string, object>)data["frame"];
     if (!frame.ContainsKey("parentId")) source = (string)frame["url"];
     break;
    case "Page.screencastFrame":
     Send("Page.screencastFrameAck", new { sessionId = data["sessionId"] });
     Frame?.Invoke(Convert.FromBase64String((string)data["data"]));
     break;
    case "Fetch.requestPaused":
     var request = (Dictionary<string, object>)data["request"];
     string uri = (string)request["url"], type = (string)data["resourceType"];
     // WebView2 asks NavigationStarting before a document loads, and a cancelled one never reaches
     // the resource filter.
     var navigation = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
     if (type == "Document") NavigationStarting?.Invoke(this, navigation);
     var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri },
      ResourceContext = Enum.TryParse(type, out CoreWebView2WebResourceContext context) ? context : CoreWebView2WebResourceContext.Other };
     if (!navigation.Cancel && filtered) WebResourceRequested?.Invoke(this, args);
     if (navigation.Cancel) Send("Fetch.failRequest", new { requestId = data["requestId"], errorReason = "Aborted" });
     else if (args.Response != null) Send("Fetch.fulfillRequest", new { requestId = data["requestId"], responseCode = args.Response.StatusCode, body = "" });
     else Send("Fetch.continueRequest", new { requestId = data["requestId"] });
     break;
   }
  }

  internal async Task Attach(Size size) {
   string target = null;
   foreach (Dictionary<string, object> info in (object[])(await Send("Target.getTargets", null, false))["targetInfos"])
    if ((string)info["type"] == "page") target = (string)info["targetId"];
   session = (string)(await Send("Target.attachToTarget", new { targetId = target, flatten = true }, false))["sessionId"];
   // Runtime must be on before the binding, and Page before any load, or neither takes hold.
   await Send("Runtime.enable");
   await Send("Runtime.addBinding", new { name = "webviewPost" });
   await Send("Page.enable");
   await Send("Page.addScriptToEvaluateOnNewDocument", new { source = "window.chrome=window.chrome||{};chrome.webview=Object.assign(new EventTarget(),{postMessage:m=>webviewPost(JSON.stringify(m))})" });
   await Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } });
   Resize(size);
   await Send("Page.startScreencast");
  }

  internal void Resize(Size size) => Send("Emulation.setDeviceMetricsOverride", new { width = size.Width, height = size.Height, deviceScaleFactor = 1, mobile = false });

  /// <summary>Chromium ends cleanly once its pipe closes.</summary>
  internal void Close() => chromium.StandardInput.Close();

  /// <summary>
  /// Both arguments are ignored, so any single call makes WebResourceRequested fire for every
  /// request. WebView2 raises it only for requests that match the URI pattern and resource context.
  /// </summary>
  public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) => filtered = true;

  /// <summary>
  /// As with WebView2, the page then reads about:blank as its address.
  /// </summary>
  public async void NavigateToString(string htmlContent) {
   var navigation = new CoreWebView2NavigationStartingEventArgs { Uri = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)) };
   NavigationStarting?.Invoke(this, navigation);
   if (navigation.Cancel) return;
   var frame = await Send("Page.navigate", new { url = "about:blank" });
   await Send("Page.setDocumentContent", new { frameId = frame["frameId"], html = htmlContent });
  }

  public void PostWebMessageAsJson(string webMessageAsJson) =>
   Send("Runtime.evaluate", new { expression = "chrome.webview.dispatchEvent(new MessageEvent('message',{data:" + webMessageAsJson + "}))" });

  public void PostWebMessageAsString(string webMessageAsString) => PostWebMessageAsJson(Json().Serialize(webMessageAsString));

  public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) {
   byte[] image = Convert.FromBase64String((string)(await Send("Page.captureScreenshot", new { format = imageFormat.ToString().ToLower() }))["data"]);
   imageStream.Write(image, 0, image.Length);
  }

  internal async Task<string> ExecuteScriptAsync(string script) {
   var reply = (Dictionary<string, object>)(await Send("Runtime.evaluate", new { expression = script, returnByValue = true }))["result"];
   // A result without a value (undefined, or a thrown error) reads as null, as in WebView2.
   reply.TryGetValue("value", out object value);
   return Json().Serialize(value);
  }
 }
}

namespace Microsoft.Web.WebView2.WinForms {
 public class WebView2 : Control {
  Image frame;

  public CoreWebView2 CoreWebView2 { get; private set; }
  public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

  public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
   if (CoreWebView2 != null) return;
   var core = new CoreWebView2(this, environment.folder);
   core.Frame = image => { frame?.Dispose(); frame = Image.FromStream(new MemoryStream(image)); Invalidate(); };
   await core.Attach(ClientSize);
   CoreWebView2 = core;
  }

  public void NavigateToString(string htmlContent) => CoreWebView2.NavigateToString(htmlContent);
  public Task<string> ExecuteScriptAsync(string javaScript) => CoreWebView2.ExecuteScriptAsync(javaScript);

  /// <summary>Chromium's viewport follows the control, so the page lays itself out for "small" and "full".</summary>
  protected override void OnResize(EventArgs e) {
   base.OnResize(e);
   CoreWebView2?.Resize(ClientSize);
  }

  protected override void OnPaint(PaintEventArgs e) {
   if (frame != null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
  }

  protected override void OnMouseDown(MouseEventArgs e) => Mouse("mousePressed", e);
  protected override void OnMouseUp(MouseEventArgs e) => Mouse("mouseReleased", e);
  protected override void OnMouseMove(MouseEventArgs e) => Mouse("mouseMoved", e);
  protected override void OnMouseWheel(MouseEventArgs e) => Mouse("mouseWheel", e);

  void Mouse(string type, MouseEventArgs e) {
   bool left = e.Button == MouseButtons.Left;
   // Only the left button reaches the page, and keyboard input is never forwarded, unlike
   // WebView2, which passes on every mouse button and the keyboard.
   CoreWebView2?.Send("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = left ? "left" : "none", buttons = left ? 1 : 0, clickCount = 1, deltaX = 0, deltaY = -e.Delta });
  }

  protected override void Dispose(bool disposing) {
   if (disposing) CoreWebView2?.Close();
   base.Dispose(disposing);
  }
 }
}
