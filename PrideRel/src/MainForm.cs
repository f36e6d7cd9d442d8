/*
 * Shows a localized window that runs named actions through App.Run and shows their results. Text
 * comes from an embedded JSON table keyed by string id and then language code. Every button goes
 * through Execute, which asks for confirmation where needed, locks all buttons, runs App.Run on a
 * worker thread and writes the outcome into the status and details controls. An Inspect response
 * refills the store list, and its selection is passed to later actions. Render reuses the same
 * form off screen to save one PNG per language.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace PrideRel
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// The order must match the items added to the language box, because T turns its
        /// SelectedIndex into a code from this array.
        /// </summary>
        readonly string[] languages = { "ko", "en", "vi", "zh-CN" };
        readonly Dictionary<string, Dictionary<string, string>> strings;
        readonly ComboBox language = new ComboBox();
        readonly ComboBox store = new ComboBox();
        readonly Label title = new Label(), description = new Label(), notice = new Label(), status = new Label();
        readonly TextBox details = new TextBox();
        readonly Button inspect = new Button(), install = new Button(), capture = new Button(), reset = new Button(), restart = new Button(), cancel = new Button();
        /// <summary>
        /// busy stops Execute from starting again while an action runs, and rendering stops the
        /// automatic Inspect when Render shows the form.
        /// </summary>
        bool busy, rendering;

        /// <summary>
        /// A key with no entry comes back unchanged, so raw codes still show. Max(0, …) maps an
        /// unselected box (-1) to "ko". An entry without the chosen language throws.
        /// </summary>
        string T(string key)
        {
            Dictionary<string, string> value;
            if (!strings.TryGetValue(key, out value)) return key;
            return value[languages[System.Math.Max(0, language.SelectedIndex)]];
        }
        public MainForm()
        {
            using (var reader = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("strings.json")))
                strings = App.Json.Deserialize<Dictionary<string, Dictionary<string, string>>>(reader.ReadToEnd());
            Font = new Font("Segoe UI", 11f); ClientSize = new Size(900, 810); MinimumSize = new Size(850, 690); StartPosition = FormStartPosition.CenterScreen; Text = "SelteBex Restore"; BackColor = Color.FromArgb(245, 247, 251);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 9 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65f)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35f));
            // There is one absolute height per row, nine in all. The 186-pixel row holds the
            // details box.
            foreach (int h in new[] { 58, 66, 64, 44, 186, 48, 56, 56, 56 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            Controls.Add(layout);
            title.Font = new Font(Font.FontFamily, 23f, FontStyle.Bold); title.Dock = DockStyle.Fill; layout.Controls.Add(title, 0, 0);
            language.Items.AddRange(new object[] { "한국어", "English", "Tiếng Việt", "简体中文" }); language.DropDownStyle = ComboBoxStyle.DropDownList; language.Dock = DockStyle.Fill; layout.Controls.Add(language, 1, 0);
            Wide(layout, description, 1); Wide(layout, notice, 2); notice.ForeColor = Color.FromArgb(145, 74, 14); Wide(layout, status, 3); details.Multiline = true; details.ReadOnly = true; details.ScrollBars = ScrollBars.Vertical; Wide(layout, details, 4);
            store.DropDownStyle = ComboBoxStyle.DropDownList; store.Dock = DockStyle.Fill; layout.Controls.Add(store, 0, 5); Button(layout, inspect, 1, 5);
            Button(layout, install, 0, 6); Button(layout, capture, 1, 6); Button(layout, restart, 0, 7); Button(layout, reset, 1, 7); Button(layout, cancel, 0, 8); cancel.Dock = DockStyle.Top; cancel.Height = 44;
            // The handler is attached before SelectedIndex is set, so setting it below fills every
            // caption once.
            language.SelectedIndexChanged += delegate { PaintText(); };
            // For example, "vi-VN" gives index 2. Any culture that is not Korean, Vietnamese or
            // Chinese gives English (index 1).
            string culture = CultureInfo.CurrentUICulture.Name; language.SelectedIndex = culture.StartsWith("ko") ? 0 : culture.StartsWith("vi") ? 2 : culture.StartsWith("zh") ? 3 : 1;
            inspect.Click += async (s, e) => await Execute("Inspect", false); install.Click += async (s, e) => await Execute("Install", true); capture.Click += async (s, e) => await Execute("Capture", true); reset.Click += async (s, e) => await Execute("Reset", true); restart.Click += async (s, e) => await Execute("Restart", true); cancel.Click += async (s, e) => await Execute("Cancel", true);
            // Render's Show also raises Shown, which is why rendering is checked here.
            Shown += async (s, e) => { if (!rendering) await Execute("Inspect", false); };
        }
        static void Wide(TableLayoutPanel p, Control c, int row) { c.Dock = DockStyle.Fill; p.Controls.Add(c, 0, row); p.SetColumnSpan(c, 2); }
        static void Button(TableLayoutPanel p, Button b, int column, int row) { b.Dock = DockStyle.Fill; b.Margin = new Padding(3, 5, 3, 5); p.Controls.Add(b, column, row); }
        void PaintText()
        {
            title.Text = T("title"); description.Text = T("description"); notice.Text = T("preview"); inspect.Text = T("inspect"); install.Text = T("install"); capture.Text = T("capture"); reset.Text = T("reset"); restart.Text = T("restart"); cancel.Text = T("cancel");
        }
        /// <summary>
        /// Actions for which confirm is true need an OK in the dialog. Cancel is the default
        /// button, so pressing Enter aborts.
        /// </summary>
        async Task Execute(string action, bool confirm)
        {
            if (busy) return;
            if (confirm && MessageBox.Show(this, T(action == "Reset" ? "confirmReset" : action == "Capture" ? "confirmCapture" : "confirm"), T("title"), MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            // All six buttons are disabled so no second action can start. The finally block turns
            // them back on on every path.
            busy = true; foreach (Button b in new[] { inspect, install, capture, reset, restart, cancel }) b.Enabled = false; status.Text = T("working");
            try
            {
                var response = await Task.Run(() => App.Run(action, store.SelectedItem as string));
                // The error value is looked up as a string key, so a code with no entry appears as
                // it is.
                if (!(bool)response["ok"]) { string error = Convert.ToString(response["error"]); status.Text = T("blocked"); details.Text = T(error); return; }
                status.Text = T("complete");
                if (action == "Inspect")
                {
                    var facts = (Dictionary<string, object>)response["facts"];
                    object[] blockers = ((System.Collections.IEnumerable)facts["blocks"]).Cast<object>().ToArray();
                    // Each blocker is translated on its own line. The byte count is divided by
                    // 2^30 and rounded up, so 1610612736 bytes is 1.5 and shows as 2 GiB.
                    details.Text = string.Join(Environment.NewLine, blockers.Select(TranslateItem)) + Environment.NewLine + T("space") + " " + Math.Ceiling(Convert.ToDouble(facts["requiredStoreBytes"]) / 1073741824d) + " GiB";
                    // The list is rebuilt from scratch on each Inspect, and the first letter is
                    // picked automatically.
                    store.Items.Clear(); foreach (object item in (System.Collections.IEnumerable)facts["stores"]) store.Items.Add(Convert.ToString(((Dictionary<string, object>)item)["letter"]));
                    if (store.Items.Count > 0) { store.SelectedIndex = 0; details.Text += Environment.NewLine + T("autoStore") + " " + store.SelectedItem + ":"; }
                    // Layout facts are optional and appear only when present as a dictionary.
                    if (facts.ContainsKey("layout") && facts["layout"] is Dictionary<string, object>) { var layout=(Dictionary<string, object>)facts["layout"]; details.Text += Environment.NewLine + T("layout") + " " + layout["style"] + " / " + layout["firmware"]; }
                }
                else details.Text = response.ContainsKey("rebootRequired") ? T("queued") : T("complete");
            }
            catch (System.Exception e) { status.Text = T("blocked"); details.Text = T(e.Message); }
            finally { busy = false; foreach (Button b in new[] { inspect, install, capture, reset, restart, cancel }) b.Enabled = true; }
        }
        /// <summary>
        /// Zero opacity and no taskbar entry keep the window hidden. Each pass sets the language,
        /// which repaints the captions, and fills in sample blocked text. DoEvents lets the layout
        /// settle before DrawToBitmap, and the image is saved as the language code plus ".png".
        /// rendering stays true afterwards.
        /// </summary>
        public void Render(string dir)
        {
            rendering = true; Directory.CreateDirectory(dir); ShowInTaskbar = false; Opacity=0;
            Show(); foreach (int i in Enumerable.Range(0, languages.Length)) { language.SelectedIndex = i; status.Text = T("blocked"); details.Text = T("LEGACY_FILTER_PRESENT") + Environment.NewLine + T("INTERNAL_STORE_SPACE_REQUIRED"); System.Windows.Forms.Application.DoEvents(); using (var copy=new Bitmap(Width,Height)) { DrawToBitmap(copy,new Rectangle(0,0,Width,Height)); copy.Save(Path.Combine(dir,languages[i]+".png")); } }
            Hide();
        }
        /// <summary>
        /// Each blocker entry is converted to a string and then translated like any other key.
        /// </summary>
        string TranslateItem(object x) { return T(System.Convert.ToString(x)); }
    }
}
