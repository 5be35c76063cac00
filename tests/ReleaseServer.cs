/*
 * Serves variants of one ClickOnce deployment manifest so the installer tests have a valid case
 * and several invalid ones. The constructor picks a free loopback port, starts listening, then
 * runs Serve on a background thread. Manifest builds the XML used both in responses and in the
 * tests' expected values. Dispose closes the listener, which makes GetContext throw and ends the
 * Serve loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// The tests' own release server: an HttpListener on 127.0.0.1 that answers each case by the first
// segment of the path, and stops when the tests end. It sets RELEASE_BASE to its "ok" case.
public sealed class ReleaseServer : IDisposable {
    public const string Token = "37111368c7ed527f";
    public readonly string Base;
    readonly HttpListener listener = new HttpListener();
    public ReleaseServer() {
        // Binding to port 0 makes the OS pick a free port; the probe is stopped so HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Base = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Base); listener.Start();
        Environment.SetEnvironmentVariable("RELEASE_BASE", Base + "ok/");
        new Thread(Serve) { IsBackground = true }.Start();
    }
    /// <summary>
    /// For example, Url("ok") is Base + "ok/x86/DieselScope.x86.application".
    /// </summary>
    public string Url(string kind) { return Base + kind + "/x86/DieselScope.x86.application"; }
    public static string Manifest(string token, string codebase) {
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<assembly xmlns=\"urn:schemas-microsoft-com:asm.v1\" xmlns:b=\"urn:schemas-microsoft-com:asm.v2\">"
            + "<assemblyIdentity name=\"DieselScope.x86.application\" publicKeyToken=\"" + token + "\" />"
            + "<b:deployment><b:deploymentProvider codebase=\"" + codebase + "\" /></b:deployment></assembly>";
    }
    void Serve() {
        while (true) {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            // For "/ok/x86/DieselScope.x86.application" the split gives "", "ok", … so kind is
            // "ok", and url rebuilds the full request address as the default codebase.
            string path = context.Request.Url.AbsolutePath, kind = path.Split('/')[1], url = Base + path.Substring(1), body = Manifest(Token, url);
            if (kind == "token") body = Manifest("0000000000000000", url);
            if (kind == "codebase") body = Manifest(Token, Url("other"));
            // Appends 2 * 1024 * 1024 = 2,097,152 spaces after the closing tag.
            if (kind == "big") body += new string(' ', 2 * 1024 * 1024);
            if (kind == "doctype") body = body.Replace("<assembly ", "<!DOCTYPE assembly>\r\n<assembly ");
            // The 302 reply still carries the manifest body, with Location pointing at the valid
            // case.
            if (kind == "redirect") { context.Response.StatusCode = 302; context.Response.RedirectLocation = Url("ok"); }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            // Abort covers a client that stops reading partway, such as during the padded body.
            try { context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close(); } catch (Exception) { context.Response.Abort(); }
        }
    }
    public void Dispose() { listener.Close(); }
}
