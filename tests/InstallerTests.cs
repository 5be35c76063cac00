using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DieselScope;
using Xunit;

public class InstallerTests {
    [Fact] public void VersionCheckPassesWindows10And11Only() {
        Assert.True(WindowsSupport.Supported(new OperatingSystem(PlatformID.Win32NT, new Version(10, 0, 22631))));
        Assert.False(WindowsSupport.Supported(null));
        Assert.False(WindowsSupport.Supported(new OperatingSystem(PlatformID.Unix, new Version(10, 0))));
        Assert.False(WindowsSupport.Supported(new OperatingSystem(PlatformID.Win32NT, new Version(6, 3, 9600))));
    }

    [Fact] public void CopyInstallationLinkPutsTheAddressOnTheClipboard() {
        OnSta(() => { using (var form = new Installer()) {
            form.Show();
            Click(form, "Copy installation link");
            Assert.Equal("https://downloads.example/releases/x86/DieselScope.x86.application", Clipboard.GetText());
            Assert.Equal("Link copied. Open it using a Windows ClickOnce-capable browser.", Layout(form).GetControlFromPosition(0, 3).Text);
        } });
    }

    static TableLayoutPanel Layout(Form form) { return (TableLayoutPanel)form.Controls[0]; }
    static void Click(Form form, string text) { Layout(form).Controls.OfType<Button>().Single(b => b.Text == text).PerformClick(); }
    static void OnSta(Action action) {
        Exception failure = null;
        var thread = new Thread(() => { try { action(); } catch (Exception ex) { failure = ex; } });
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); thread.Join();
        if (failure != null) throw failure;
    }
}
