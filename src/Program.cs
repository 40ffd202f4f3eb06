/*
 * The start: runs the panel, or with --smoke its self-test, and gives PanelWindow the exe's folder,
 * the embedded resources, the live feed address and one way to report a failure.
 */
using System;
using System.IO;
using System.Windows.Forms;

static class Program {
 /// <summary>
 /// The cache, the loader folder and the "Browser" profile all live beside the exe.
 /// </summary>
 internal static readonly string Folder = Path.GetDirectoryName(Application.ExecutablePath);
 /// <summary>
 /// The setting PANEL_FEED points a run at another server, such as the feed stand-in on 127.0.0.1.
 /// </summary>
 internal static readonly string Feed = Environment.GetEnvironmentVariable("PANEL_FEED") ?? "https://feed.example/live.signed.txt";

 [STAThread]
 static void Main(string[] args) {
  Application.EnableVisualStyles();
  Application.Run(new PanelWindow(Array.IndexOf(args, "--smoke") >= 0));
 }

 internal static byte[] Resource(string name) {
  using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream(name))
  using (MemoryStream bytes = new MemoryStream()) {
   stream.CopyTo(bytes);
   return bytes.ToArray();
  }
 }

 /// <summary>
 /// A failed self-test must fail its run, so it goes to stderr and sets exit code 1; the window
 /// closes after this. A user gets a message box instead.
 /// </summary>
 internal static void Fail(Exception x, bool test) {
  if (!test) { MessageBox.Show(x.Message, "TFTStats", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
  Console.Error.WriteLine(x);
  Environment.ExitCode = 1;
 }
}
