using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using PrideRel;
using Xunit;

// A second fixed drive for the store: a bind mount, as on this machine there is only the system one.
public sealed class StoreDrive : IDisposable
{
    /// <summary>
    /// Holds the mount path, which is what App offers as the store letter here.
    /// </summary>
    public readonly string Letter = "/mnt/seltebex-test-store";

    public StoreDrive() { Directory.CreateDirectory(Letter); Run("mount", "--bind " + Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName + " " + Letter); }

    /// <summary>
    /// The -l option detaches the mount even while it is busy.
    /// </summary>
    public void Dispose() { Run("umount", "-l " + Letter); }

    static void Run(string command, string args) { using (var p = Process.Start(command, args)) p.WaitForExit(); }
}

public class RestoreTests : IClassFixture<StoreDrive>
{
    static readonly string State = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelteBex", "Restore", "state.json");
    readonly string store;

    public RestoreTests(StoreDrive drive) { store = drive.Letter; File.Delete(State); }

    static Dictionary<string, object> Facts() { return (Dictionary<string, object>)App.Run("Inspect", null)["facts"]; }

    static T Field<T>(MainForm form, string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

    [Fact]
    public void InspectFindsTheSpaceAndTheStore()
    {
        var facts = Facts();
        Assert.True(Convert.ToInt64(facts["requiredStoreBytes"]) > 0);
        // Shows that the bind mount has at least the system drive's used bytes free.
        Assert.Contains(store, ((IEnumerable<Dictionary<string, object>>)facts["stores"]).Select(s => s["letter"]));
        Assert.Empty((IEnumerable<string>)facts["blocks"]);
    }

    [Fact]
    public void InstallThenCaptureIsQueuedAndCancelClearsIt()
    {
        Assert.Equal("NOT_INSTALLED", App.Run("Capture", null)["error"]);
        Assert.Equal("STORE_REQUIRED", App.Run("Install", null)["error"]);
        // A path that is not an offered store is refused in the same way as a missing one.
        Assert.Equal("STORE_REQUIRED", App.Run("Install", "/nowhere")["error"]);
        Assert.True((bool)App.Run("Install", store)["ok"]);
        Assert.True(Directory.Exists(Path.Combine(store, "SelteBex", "Restore")));
        Assert.True((bool)App.Run("Reset", null)["rebootRequired"]);
        // JavaScriptSerializer writes no spaces, so the raw text can be matched.
        Assert.Contains("\"pending\":\"Reset\"", File.ReadAllText(State));
        Assert.True((bool)App.Run("Cancel", null)["ok"]);
        Assert.DoesNotContain("pending", File.ReadAllText(State));
    }

    [Fact]
    public void RestartRunsShutdown()
    {
        string log = Path.Combine(EnrollmentServer.Stubs, "shutdown.log");
        File.Delete(log);
        Assert.True((bool)App.Run("Restart", null)["ok"]);
        Assert.Equal("/r /t 0", File.ReadAllText(log).Trim());
    }

    [Fact]
    public void BlockersStopInstallAndFirmwareGivesTheLayout()
    {
        using (var control = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control"))
        {
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\fbwf").Close();
            control.SetValue("PEFirmwareType", 2);
            try
            {
                // The fbwf key is the only blocker, because the store still has room.
                Assert.Equal(new[] { "LEGACY_FILTER_PRESENT" }, Facts()["blocks"]);
                Assert.Equal("LEGACY_FILTER_PRESENT", App.Run("Install", store)["error"]);
                var layout = (Dictionary<string, object>)Facts()["layout"];
                Assert.Equal("GPT / UEFI", layout["style"] + " / " + layout["firmware"]);
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\fbwf"); control.DeleteValue("PEFirmwareType"); }
        }
        // Once the value is deleted, Inspect leaves layout out.
        Assert.False(Facts().ContainsKey("layout"));
    }

    [Fact]
    public void LanguageBoxRepaintsAndErrorsShowTranslated()
    {
        using (var form = new MainForm())
        {
            // Index 1 is English and index 0 is Korean, going by the texts asserted.
            Field<ComboBox>(form, "language").SelectedIndex = 1;
            Assert.Equal("SelteBex Restore", Field<Label>(form, "title").Text);
            Assert.Equal("Install", Field<Button>(form, "install").Text);
            Field<ComboBox>(form, "language").SelectedIndex = 0;
            Assert.Equal("설치", Field<Button>(form, "install").Text);
            // Execute returns a Task, and pumping messages until it completes lets its result
            // reach the details box. Installing with no store chosen shows the Korean text asking
            // the user to pick a store drive.
            var install = (Task)typeof(MainForm).GetMethod("Execute", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { "Install", false });
            while (!install.IsCompleted) Application.DoEvents();
            Assert.Equal("저장 드라이브를 선택해 주세요.", Field<TextBox>(form, "details").Text);
        }
    }

    [Fact]
    public void RenderSavesOneScreenshotALanguage()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        using (var form = new MainForm()) form.Render(dir);
        // Expects one PNG per language, compared after ordinal sorting.
        Assert.Equal(new[] { "en.png", "ko.png", "vi.png", "zh-CN.png" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
    }
}
