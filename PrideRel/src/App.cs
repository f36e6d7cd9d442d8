/*
 * Runs a restore tool either as a window or for one named action. Main passes the argument after
 * "--render" to MainForm.Render, or otherwise runs the form. Run reads the shared state file
 * first, performs the action and answers with a dictionary holding "ok" plus results or an error
 * code. Install calls Inspect, which measures the bytes used on the system drive and offers other
 * ready fixed drives with at least that much free space, along with blocking conditions and the
 * disk layout. Capture and Reset only queue a pending action and report that a reboot is required;
 * Cancel clears it, and Restart runs shutdown.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace PrideRel
{
    public static class App
    {
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// The state file is kept under common application data on the system drive, whatever store
        /// is chosen; on the store drive, Install only creates a folder.
        /// </summary>
        static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelteBex", "Restore", "state.json");

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 2 && args[0] == "--render") { using (var form = new MainForm()) form.Render(args[1]); return; }
            Application.Run(new MainForm());
        }

        public static Dictionary<string, object> Run(string action, string store)
        {
            // A missing file starts from empty state, so Capture before any Install gives
            // NOT_INSTALLED. An unreadable file makes Deserialize throw before any action runs,
            // even Inspect.
            var state = File.Exists(StateFile) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(StateFile)) : new Dictionary<string, object>();
            switch (action)
            {
                case "Inspect":
                    return new Dictionary<string, object> { { "ok", true }, { "facts", Inspect() } };
                case "Install":
                    var facts = Inspect();
                    var blocks = (List<string>)facts["blocks"];
                    // Only the first blocker is reported. With both a legacy filter and too little
                    // space, LEGACY_FILTER_PRESENT wins because Inspect adds it first.
                    if (blocks.Count > 0) return Error(blocks[0]);
                    // A null store and a letter that is not among Inspect's offered drives both
                    // give STORE_REQUIRED.
                    if (store == null || !((List<Dictionary<string, object>>)facts["stores"]).Any(s => (string)s["letter"] == store)) return Error("STORE_REQUIRED");
                    Directory.CreateDirectory(Path.Combine(Drives().First(d => Letter(d) == store).RootDirectory.FullName, "SelteBex", "Restore"));
                    state["store"] = store;
                    break;
                case "Capture":
                case "Reset":
                    // The state is saved at once, so a later Capture or Reset replaces an earlier
                    // one.
                    if (!state.ContainsKey("store")) return Error("NOT_INSTALLED");
                    state["pending"] = action;
                    Save(state);
                    return new Dictionary<string, object> { { "ok", true }, { "rebootRequired", true } };
                case "Cancel":
                    // Cancel also succeeds and saves when nothing is pending or nothing is
                    // installed.
                    state.Remove("pending");
                    break;
                case "Restart":
                    // Waits for shutdown.exe but ignores its exit code, and the state is not
                    // saved.
                    using (var shutdown = Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true })) shutdown.WaitForExit();
                    return new Dictionary<string, object> { { "ok", true } };
                default:
                    return Error("UNKNOWN_ACTION");
            }
            Save(state);
            return new Dictionary<string, object> { { "ok", true } };
        }

        static Dictionary<string, object> Inspect()
        {
            var system = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));
            // This is the used space of the system drive: 500 GB total with 380 GB free needs 120
            // GB free on the store.
            long required = system.TotalSize - system.TotalFreeSpace;
            var stores = Drives().Where(d => d.Name != system.Name && d.TotalFreeSpace >= required).Select(d => new Dictionary<string, object> { { "letter", Letter(d) } }).ToList();
            var blocks = new List<string>();
            // ewf and fbwf are the legacy write filters; a restore store cannot sit beside them.
            if (new[] { "ewf", "fbwf" }.Any(name => { using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name)) return key != null; })) blocks.Add("LEGACY_FILTER_PRESENT");
            if (stores.Count == 0) blocks.Add("INTERNAL_STORE_SPACE_REQUIRED");
            var facts = new Dictionary<string, object> { { "requiredStoreBytes", required }, { "stores", stores }, { "blocks", blocks } };
            using (var control = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control"))
            {
                object firmware = control == null ? null : control.GetValue("PEFirmwareType");
                // Only 2 maps to GPT/UEFI, and any other number counts as MBR/BIOS; when the value
                // is absent, "layout" is left out.
                if (firmware != null) facts["layout"] = Convert.ToInt32(firmware) == 2 ? new Dictionary<string, object> { { "style", "GPT" }, { "firmware", "UEFI" } } : new Dictionary<string, object> { { "style", "MBR" }, { "firmware", "BIOS" } };
            }
            return facts;
        }

        /// <summary>
        /// Removable, network and unready drives are never offered as stores.
        /// </summary>
        static IEnumerable<DriveInfo> Drives() { return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady); }

        // "D:\" is offered as "D"; under Mono a drive is its mount path.
        static string Letter(DriveInfo drive) { return drive.Name.TrimEnd('\\').TrimEnd(':'); }

        static Dictionary<string, object> Error(string code) { return new Dictionary<string, object> { { "ok", false }, { "error", code } }; }

        static void Save(Dictionary<string, object> state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
            File.WriteAllText(StateFile, Json.Serialize(state));
        }
    }
}
