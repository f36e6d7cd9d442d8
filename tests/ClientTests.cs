/*
 * Drives the client window and its helpers. Controls are found by type and caption and clicked
 * with PerformClick. The tests check the clipboard, the log-on task, the language setting and the
 * private input setup, reaching non-public members through reflection. Parallel runs are off for
 * the whole assembly, so tests that share the config file beside the binaries, the clipboard and
 * the log-on task never overlap.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ClientTests
{
    static readonly string Config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelteBex-Client.json");

    /// <summary>
    /// Looks only at the children and grandchildren of parent; First throws when nothing matches.
    /// </summary>
    static T Find<T>(Control parent, Func<T, bool> match) where T : Control
    {
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())).OfType<T>().First(match);
    }

    // The clipboard answers only on an STA thread, as the client's Main runs.
    static void Sta(Action action)
    {
        Exception failure = null;
        var thread = new System.Threading.Thread(() => { try { action(); } catch (Exception e) { failure = e; } });
        thread.SetApartmentState(System.Threading.ApartmentState.STA); thread.Start(); thread.Join();
        // The exception is rethrown on the test thread, so an assertion that fails inside the STA
        // thread still fails the test.
        if (failure != null) throw new TargetInvocationException(failure);
    }

    [Fact]
    public void WindowShowsTheCardCopiesAndRegistersTheLogOnTask()
    {
        Sta(() => { using (var window = new SelteBexClient())
        {
            window.Show();
            var card = Find<PortalShareCard>(window, c => true);
            // The card spaces the id in groups of three, while the copied URL below has it
            // unspaced.
            Assert.Contains(card.Controls.Cast<Control>(), c => c.Text == "123 456 789");
            Find<Button>(card, b => b.Text == "복사").PerformClick();
            Assert.Equal("482913", Clipboard.GetText());
            // The parent check skips the card's own copy button, which Find also reaches.
            Find<Button>(window, b => b.Text == "복사" && b.Parent == window).PerformClick();
            Assert.Equal("https://localhost/123456789", Clipboard.GetText());
            Assert.True(PortalBrand.AutoStart("SelteBexClientUI"));
            PortalPasswordDialog seen = null;
            var timer = new Timer { Interval = 100 };
            // A forms timer ticks only while messages are pumped. This works only if the dialog
            // runs its own modal loop, and closing the dialog lets PerformClick return.
            timer.Tick += delegate { seen = Application.OpenForms.OfType<PortalPasswordDialog>().FirstOrDefault(); if (seen != null) seen.Close(); };
            timer.Start(); Find<Button>(card, b => b.Text == "변경").PerformClick(); timer.Stop();
            Assert.NotNull(seen);
        } });
    }

    [Fact]
    public void MissingConfigStopsAndNoWebUrlDisablesItsCopy()
    {
        string sample = File.ReadAllText(Config);
        try
        {
            File.Delete(Config);
            Assert.Equal("클라이언트 ZIP의 모든 파일을 같은 폴더에 압축 해제해 주세요.", Assert.Throws<Exception>(() => new SelteBexClient()).Message);
            // A config with an id and a password but no URL field still opens, with the window's
            // copy button disabled.
            File.WriteAllText(Config, "{\"id\": \"123456789\", \"password\": \"482913\"}");
            using (var window = new SelteBexClient()) Assert.False(Find<Button>(window, b => b.Text == "복사" && b.Parent == window).Enabled);
        }
        finally { File.WriteAllText(Config, sample); }
    }

    [Fact]
    public void LogOnTaskIsRemovedWhenTurnedOff()
    {
        PortalBrand.AutoStart("SelteBexClientUI", false);
        Assert.False(PortalBrand.AutoStart("SelteBexClientUI"));
        // The task is left on, because the window test expects it to exist.
        PortalBrand.AutoStart("SelteBexClientUI", true);
        Assert.True(PortalBrand.AutoStart("SelteBexClientUI"));
    }

    [Fact]
    public void LanguageTranslatesWholeTextsAndPhrasesAndIsKept()
    {
        try
        {
            PortalLocale.Set("en");
            Assert.Equal("Copy", PortalLocale.T("복사"));
            Assert.Equal("Could not stop sharing: boom", PortalLocale.T("공유 종료 실패: boom"));
            // The language is read back through the private Read method, which shows that Set kept
            // it.
            Assert.Equal("en", typeof(PortalLocale).GetMethod("Read", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            using (var window = new SelteBexClient()) Assert.Contains(Find<PortalShareCard>(window, c => true).Controls.Cast<Control>(), c => c.Text == "Access password");
        }
        finally { PortalLocale.Set("ko"); }
    }

    [Fact]
    public void InputSetupRunsWhenAskedAndIsSkippedOnceItSaysOk()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SelteBex", "PrivateInputSetup");
        var setup = typeof(SelteBexClient).GetMethod("PrivateInputSetup", BindingFlags.NonPublic | BindingFlags.Static);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Assert.True((bool)setup.Invoke(null, new object[] { true }));
        Assert.Equal("OK", File.ReadAllText(Path.Combine(dir, "result.txt")));
        File.Delete(Path.Combine(dir, "SelteBex-Input-Setup.exe"));
        // With the installer gone, asking without force still returns true and copies nothing,
        // because result.txt already says OK.
        Assert.True((bool)setup.Invoke(null, new object[] { false }));
        Assert.False(File.Exists(Path.Combine(dir, "SelteBex-Input-Setup.exe")));
    }
}
