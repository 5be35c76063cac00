/*
 * Tests the Installer form and its private static FetchAndValidate against a ReleaseServer that
 * xUnit creates once for the class, whose constructor points RELEASE_BASE at its "ok" case.
 * Windows Forms work goes through OnSta, which queues an action on one STA worker thread, blocks
 * until it has run and rethrows any exception on the test thread. Fetch calls the private method
 * by reflection and unwraps TargetInvocationException, so Assert.Throws sees the inner exception
 * type. The install test finds its output by comparing temp folders before and after the run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DieselScope;
using Xunit;

public class InstallerTests : IClassFixture<ReleaseServer> {
    readonly ReleaseServer server;
    public InstallerTests(ReleaseServer server) { this.server = server; }

    [Fact] public void VersionCheckPassesWindows10And11Only() {
        // Major version 10 on Win32NT passes; null, a Unix platform and major version 6 all fail.
        Assert.True(WindowsSupport.Supported(new OperatingSystem(PlatformID.Win32NT, new Version(10, 0, 22631))));
        Assert.False(WindowsSupport.Supported(null));
        Assert.False(WindowsSupport.Supported(new OperatingSystem(PlatformID.Unix, new Version(10, 0))));
        Assert.False(WindowsSupport.Supported(new OperatingSystem(PlatformID.Win32NT, new Version(6, 3, 9600))));
    }

    [Fact] public void CopyInstallationLinkPutsTheAddressOnTheClipboard() {
        OnSta(() => { using (var form = new Installer()) {
            form.Show();
            Button(form, "Copy installation link").PerformClick();
            // The expected link is the "ok" URL because the fixture set RELEASE_BASE to Base +
            // "ok/".
            Assert.Equal(server.Url("ok"), Clipboard.GetText());
            // Column 0, row 3 of the layout is the status text this test reads.
            Assert.Equal("Link copied. Open it using a Windows ClickOnce-capable browser.", Layout(form).GetControlFromPosition(0, 3).Text);
        } });
    }

    [Fact] public void VerifyFeedReturnsAMatchingManifestUnchanged() {
        // The "ok" manifest carries Token and its own URL as codebase, so it must come back
        // identical.
        Assert.Equal(ReleaseServer.Manifest(ReleaseServer.Token, server.Url("ok")), Fetch(server.Url("ok")));
    }

    [Fact] public void VerifyFeedRejectsWhatIsNotTheConfiguredRelease() {
        // Wrong publicKeyToken, then a codebase naming the "other" case, a 302 reply, a body with
        // 2 MiB of padding and a DOCTYPE each have their own expected exception type.
        Assert.Throws<InvalidDataException>(() => Fetch(server.Url("token")));
        Assert.Throws<InvalidDataException>(() => Fetch(server.Url("codebase")));
        Assert.Throws<IOException>(() => Fetch(server.Url("redirect")));
        Assert.Throws<InvalidDataException>(() => Fetch(server.Url("big")));
        Assert.Throws<XmlException>(() => Fetch(server.Url("doctype")));
    }

    [Fact] public void InstallWritesTheCheckedManifestToANewTempFolder() {
        var before = Directory.GetDirectories(Path.GetTempPath(), "DieselScope-Install-*");
        OnSta(() => { using (var form = new Installer()) {
            var install = Button(form, "Install with ClickOnce"); var deadline = DateTime.Now.AddSeconds(60);
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate {
                // Dialogs with this title are closed on each tick so the run never waits on one.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Installation unavailable").ToList()) box.Close();
                // The install counts as finished once the button is enabled again; after 60
                // seconds the deadline ends the wait, and closing the form ends Application.Run.
                if (install.Enabled || DateTime.Now > deadline) { timer.Stop(); form.Close(); }
            };
            // The click waits for Shown so the timer ticks on the message loop that
            // Application.Run has started.
            form.Shown += delegate { install.PerformClick(); timer.Start(); };
            Application.Run(form);
            Assert.True(install.Enabled);
        } });
        // Folders present before the test are excluded, so exactly one new folder must remain.
        string dir = Assert.Single(Directory.GetDirectories(Path.GetTempPath(), "DieselScope-Install-*").Except(before));
        Assert.Equal(ReleaseServer.Manifest(ReleaseServer.Token, server.Url("ok")), File.ReadAllText(Path.Combine(dir, "DieselScope.x86.application")));
        Directory.Delete(dir, true);
    }

    static string Fetch(string url) {
        try { return (string)typeof(Installer).GetMethod("FetchAndValidate", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { url }); }
        catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
    }
    /// <summary>
    /// Assumes the form's first control is the TableLayoutPanel that holds every button and the
    /// status text.
    /// </summary>
    static TableLayoutPanel Layout(Form form) { return (TableLayoutPanel)form.Controls[0]; }
    /// <summary>
    /// Single throws when no button or more than one button has this text.
    /// </summary>
    static Button Button(Form form, string text) { return Layout(form).Controls.OfType<Button>().Single(b => b.Text == text); }
    // Mono posts every await's continuation to the thread that first used Windows Forms, so all
    // windows of the run share one STA thread.
    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    /// <summary>
    /// Background thread, so it does not keep the test process alive after the run.
    /// </summary>
    static InstallerTests() {
        var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
    }
    static void OnSta(Action action) {
        Exception failure = null;
        // Catching here keeps the worker thread alive after a failing action, and done.Wait blocks
        // until the action has finished.
        using (var done = new ManualResetEventSlim()) { work.Add(() => { try { action(); } catch (Exception ex) { failure = ex; } done.Set(); }); done.Wait(); }
        if (failure != null) throw failure;
    }
}
