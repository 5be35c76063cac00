/*
 * Checks that the machine reports Windows NT version 10 or later, then either verifies the hosted
 * x86 ClickOnce deployment manifest from the command line or shows a fixed-size install window.
 * Both paths go through FetchAndValidate, which downloads the manifest without following
 * redirects, caps its length, parses it with DTDs and external resolution turned off, and compares
 * its identity name, public key token and deployment provider codebase with the expected values.
 * The install button writes the validated text to a new temporary folder and opens that file
 * through the shell. The copy button only puts the manifest address on the clipboard.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
namespace DieselScope {
/// <summary>
/// Returns false for a null argument, a non-NT platform, or a major version below 10.
/// </summary>
public static class WindowsSupport { public static bool Supported(OperatingSystem system) { return system != null && system.Platform == PlatformID.Win32NT && system.Version.Major >= 10; } }
}
class Installer : Form {
    const string Arch = "x86";
    /// <summary>
    /// Read once when the type initializes and concatenated as is, so an override needs a trailing
    /// slash: a base ending in rel/ yields rel/x86/DieselScope.x86.application.
    /// </summary>
    static readonly string ReleaseBase = Environment.GetEnvironmentVariable("RELEASE_BASE") ?? "https://downloads.example/releases/";
    const string Token = "37111368c7ed527f";
    static string Url { get { return ReleaseBase + Arch + "/DieselScope." + Arch + ".application"; } }
    [STAThread] static void Main(string[] args) {
        if (!DieselScope.WindowsSupport.Supported(Environment.OSVersion)) { MessageBox.Show("DieselScope requires Windows 10 or Windows 11 and .NET Framework 4.8.", "Unsupported Windows version", MessageBoxButtons.OK, MessageBoxIcon.Information); Environment.ExitCode = 1; return; }
        // Only the exact single argument --verify-feed takes this path; any other arguments open
        // the window. Failures print the message and set exit code 1.
        if (args.Length == 1 && args[0] == "--verify-feed") {
            try { string m = FetchAndValidate(Url); Console.WriteLine("Verified hosted " + Arch + " deployment location and publisher token; no installation performed. " + m.Length + " characters."); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
            return;
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Installer());
    }
    readonly Label info = new Label(); readonly Button install = new Button(); readonly Button copy = new Button();
    public Installer() {
        Text = "DieselScope Development Installer (" + Arch + ")"; ClientSize = new Size(620, 355); MinimumSize = Size; MaximumSize = Size; StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(13, 18, 25); ForeColor = Color.White; Font = new Font("Segoe UI", 10);
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), RowCount = 4, ColumnCount = 2 }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); Controls.Add(layout);
        Label title=new Label{Text="Install DieselScope",Font=new Font("Segoe UI",20),Dock=DockStyle.Fill,AutoSize=false}; layout.Controls.Add(title,0,0);layout.SetColumnSpan(title,2);
        Label message=new Label{Text="DEVELOPMENT RELEASE — unverified publisher\r\n\r\nClickOnce installs the app for your Windows account and adds shortcuts. Future releases download automatically while the app is idle. Restart when ready to use an update.\r\n\r\nThis installer does not add certificates to your trusted stores, change security settings, or install adapter drivers. Windows may require you to approve this development publisher.",Dock=DockStyle.Fill}; layout.Controls.Add(message,0,1);layout.SetColumnSpan(message,2);
        // Install handles its own exceptions, so the async void handler does not let a failed
        // download escape to the message loop.
        install.Text="Install with ClickOnce";install.Dock=DockStyle.Fill;install.BackColor=Color.FromArgb(88,221,175);install.ForeColor=Color.Black; install.Click+=async delegate { await Install(); }; layout.Controls.Add(install,0,2);
        copy.Text="Copy installation link";copy.Dock=DockStyle.Fill;copy.Click+=delegate { Clipboard.SetText(Url); info.Text="Link copied. Open it using a Windows ClickOnce-capable browser."; }; layout.Controls.Add(copy,1,2);
        info.Text="Requires Windows 10/11 with .NET Framework 4.8.";info.Dock=DockStyle.Fill;info.ForeColor=Color.Silver;layout.Controls.Add(info,0,3);layout.SetColumnSpan(info,2);
    }
    async Task Install() {
        // The button stays disabled until the finally block, so clicking again cannot start a
        // second download while one is running.
        string url = Url; install.Enabled=false; info.Text="Downloading the signed ClickOnce deployment manifest…";
        try {
            // The blocking HTTP work runs on the thread pool to keep the window responsive; the
            // await resumes on the UI thread, so the later control updates are made from that
            // thread.
            string manifest = await Task.Run(() => FetchAndValidate(url));
            // A hyphen-free GUID gives each attempt its own folder, and the file is written as
            // UTF-8 without a byte order mark. The folder is not deleted here.
            string dir=Path.Combine(Path.GetTempPath(),"DieselScope-Install-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);string manifestPath=Path.Combine(dir,"DieselScope."+Arch+".application");File.WriteAllText(manifestPath,manifest,new UTF8Encoding(false));
            // UseShellExecute lets Windows open the .application file with whatever handler is
            // registered for it.
            Process.Start(new ProcessStartInfo{FileName=manifestPath,UseShellExecute=true}); info.Text="ClickOnce opened. Complete installation in its Windows dialog.";
        } catch(Exception ex){ info.Text="Unable to start installation. Use Copy installation link."; MessageBox.Show(this,ex.Message+"\r\n\r\n"+url,"Installation unavailable",MessageBoxButtons.OK,MessageBoxIcon.Information); }
        finally { install.Enabled=true; }
    }
    static string FetchAndValidate(string url) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // With redirects off, a 3xx reply comes back as the response itself instead of being
        // followed; both timeouts are 20 seconds.
        var r = (HttpWebRequest)WebRequest.Create(url); r.AllowAutoRedirect = false; r.Timeout = 20000; r.ReadWriteTimeout = 20000;
        string text;
        using (var response = (HttpWebResponse)r.GetResponse())
        using (Stream s = response.GetResponseStream())
        using (var reader = new StreamReader(s)) {
            // Catches the unfollowed 3xx replies and any other non-200 success code; error codes
            // of 400 and above already throw from GetResponse.
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("The release server did not return a deployment manifest.");
            var buffer = new char[4096]; var value = new StringBuilder(); int read;
            // The limit is 2,097,152 characters, checked after each append, so up to 4,095 extra
            // characters can be read before the throw.
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0) { value.Append(buffer, 0, read); if (value.Length > 2*1024*1024) throw new InvalidDataException("Deployment manifest exceeds its size limit."); }
            text = value.ToString();
        }
        var doc = new XmlDocument(); doc.XmlResolver = null;
        // MaxCharactersInDocument applies the same 2,097,152-character bound while parsing.
        using (var input = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2*1024*1024 })) doc.Load(input);
        var names = new XmlNamespaceManager(doc.NameTable); names.AddNamespace("a", "urn:schemas-microsoft-com:asm.v1"); names.AddNamespace("b", "urn:schemas-microsoft-com:asm.v2");
        var identity = doc.SelectSingleNode("/a:assembly/a:assemblyIdentity", names); var provider = doc.SelectSingleNode("/a:assembly/b:deployment/b:deploymentProvider", names);
        // The codebase must equal the exact URL that was requested, so a RELEASE_BASE override
        // only passes if the hosted manifest declares that same address.
        if (identity == null || identity.Attributes["name"].Value != "DieselScope."+Arch+".application" || identity.Attributes["publicKeyToken"].Value != Token || provider == null || provider.Attributes["codebase"].Value != url) throw new InvalidDataException("The release identity does not match the configured development publisher and update address.");
        return text;
    }
}
