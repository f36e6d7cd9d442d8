/*
 * Provides the WinForms pieces of the client: a dialog for changing the six-digit access password,
 * a card showing the device number and password, start and stop of the sharing services, dark
 * theming and auto-start helpers, and a translation layer for Korean interface text. Forms go
 * through PortalBrand.Dark, which attaches PortalLocale before theming, so every control and every
 * child added later gets translated. PortalLocale keeps shared static state: the current language
 * code, a Korean-keyed phrase catalog, and each attached control's source text. Message boxes go
 * through PortalLocale.Show so their text is translated as well.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Modal dialog that validates a new password and hands the save to PortalClientPassword, also
/// handling a change that PortalClientPassword still reports as pending.
/// </summary>
internal class PortalPasswordDialog : Form
{
    private readonly string folder;
    private readonly TextBox first = new TextBox(), confirm = new TextBox();
    private readonly Button save = new Button(), cancel = new Button();
    private readonly Label note = new Label();
    /// <summary>
    /// True while a background save runs; it blocks a second Save and any attempt to close the
    /// form.
    /// </summary>
    private bool busy;
    public string Password { get; private set; }

    public PortalPasswordDialog(string directory)
    {
        folder = directory;
        Text = "포탈랩 · 비밀번호 변경";
        ClientSize = new Size(420,340); FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Malgun Gothic",10);
        Controls.Add(new Label{Text="새 접속 비밀번호를 숫자 6자리로 입력하세요.", Location=new Point(24,22), Size=new Size(375,28)});
        Controls.Add(new Label{Text="새 비밀번호", Location=new Point(24,65), AutoSize=true});
        first.SetBounds(24,91,370,31); first.MaxLength=6; first.UseSystemPasswordChar=true; Controls.Add(first);
        Controls.Add(new Label{Text="새 비밀번호 확인", Location=new Point(24,138), AutoSize=true});
        confirm.SetBounds(24,164,370,31); confirm.MaxLength=6; confirm.UseSystemPasswordChar=true; Controls.Add(confirm);
        note.SetBounds(24,208,370,63); note.Text="변경한 비밀번호는 다음 접속부터 사용합니다."; Controls.Add(note);
        save.Text="변경"; save.SetBounds(194,286,95,34); save.Click+=async (s,e)=>await Save(); Controls.Add(save);
        cancel.Text="취소"; cancel.SetBounds(300,286,95,34); cancel.DialogResult=DialogResult.Cancel; Controls.Add(cancel);
        AcceptButton=save; CancelButton=cancel; PortalBrand.Dark(this);
        // While a change is pending, the inputs are disabled and the button reads "retry", because
        // Save then finishes the earlier request and ignores typed text.
        if (PortalClientPassword.HasPending(folder))
        {
            first.Enabled=confirm.Enabled=false;
            save.Text="다시 시도";
            note.Text="이전 변경 요청의 저장 결과를 확인해 주세요.";
        }
        // Closing is cancelled while busy, so the form cannot go away while the background save is
        // still using it.
        FormClosing += (s,e) => { if (busy) e.Cancel=true; };
    }

    private async Task Save()
    {
        if (busy) return;
        bool pending=PortalClientPassword.HasPending(folder);
        string value=first.Text;
        // Validation only runs for a new change: exactly six ASCII digits that also match the
        // confirmation. For example, "12345a" or a mismatched confirmation stops here with a note.
        if (!pending && (!System.Text.RegularExpressions.Regex.IsMatch(value,"^[0-9]{6}$") || value!=confirm.Text))
        {
            note.Text="숫자 6자리와 확인 입력이 같은지 확인해 주세요.";
            return;
        }
        busy=true; cancel.Enabled=save.Enabled=false; note.Text="비밀번호를 저장하고 있습니다…";
        try
        {
            // The save runs on the thread pool so the dialog keeps painting, and the await resumes
            // on the UI thread before touching controls.
            Password=await Task.Run(() => pending ? PortalClientPassword.Complete(folder) : PortalClientPassword.Change(folder,value));
            // busy is cleared before Close because the FormClosing handler would otherwise cancel
            // the close.
            busy=false; DialogResult=DialogResult.OK; Close();
        }
        catch (Exception ex)
        {
            note.Text=ex.Message;
            // After a failure, pending state is read again to decide whether the next click
            // retries completion or starts a fresh change.
            bool retry=PortalClientPassword.HasPending(folder);
            confirm.Enabled=first.Enabled=!retry;
            save.Text=retry ? "다시 시도" : "변경";
        }
        finally { busy=false; cancel.Enabled=save.Enabled=true; }
    }
}

/// <summary>
/// Panel showing the device number and current password, with copy and change buttons; it only
/// raises PasswordChangeRequested and leaves opening any dialog to its owner.
/// </summary>
internal class PortalShareCard : Panel
{
    private readonly TextBox pass = new TextBox();
    public Label Status { get; private set; }
    public event EventHandler PasswordChangeRequested;

    public PortalShareCard(string id, string password)
    {
        Size = new Size(452,345); BackColor = PortalBrand.Surface; ForeColor = PortalBrand.Text;
        Controls.Add(new Label{Text="기기 번호", Location=new Point(20,18), AutoSize=true, Font=new Font("Malgun Gothic",10), ForeColor=Color.Silver});
        // The number is shown in groups of three, e.g. "123456789" becomes "123 456 789"; an id
        // shorter than six characters makes Substring throw.
        Controls.Add(new Label{Text=id.Substring(0,3)+" "+id.Substring(3,3)+" "+id.Substring(6), Location=new Point(18,44), AutoSize=true, Font=new Font("Malgun Gothic",25,FontStyle.Bold)});
        Controls.Add(new Label{Text="접속 비밀번호", Location=new Point(20,112), AutoSize=true, Font=new Font("Malgun Gothic",10), ForeColor=Color.Silver});
        pass.Text=password; pass.ReadOnly=true; pass.Font=new Font("Consolas",15); pass.BorderStyle=BorderStyle.FixedSingle; pass.SetBounds(22,140,240,32); Controls.Add(pass);
        var copy=new Button{Text="복사"}; copy.SetBounds(272,139,75,34); copy.Click+=delegate { PortalBrand.CopyText(pass.Text); }; Controls.Add(copy);
        var change=new Button{Text="변경"}; change.SetBounds(355,139,75,34); change.Click+=delegate { if (PasswordChangeRequested!=null) PasswordChangeRequested(this,EventArgs.Empty); }; Controls.Add(change);
        PortalBrand.Theme(pass); PortalBrand.Theme(copy); PortalBrand.Theme(change);
        Status=new Label{Location=new Point(20,298), AutoSize=true}; Controls.Add(Status);
    }

    /// <summary>
    /// Updates the shown password in place, e.g. after a successful change.
    /// </summary>
    public void SetPassword(string password) { pass.Text=password; }
}

internal static class SharingServices
{
    /// <summary>
    /// Starts or stops both named services. Each one is tried even if another fails, and the
    /// failures are reported together at the end.
    /// </summary>
    public static void Change(bool start)
    {
        List<string> errors=new List<string>();
        string[] names={"SunshineService","SelteBexClient"};
        foreach (string name in names)
        {
            try
            {
                using (var key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\"+name))
                {
                    // A service with no registry key is skipped without error.
                    if (key==null) continue;
                    string image=Convert.ToString(key.GetValue("ImagePath"));
                    // SunshineService is only controlled when its image path is under the
                    // SelteBex GPU folder. A service with that name from any other install is
                    // left alone.
                    if (name=="SunshineService" && image.IndexOf(@"\SelteBex\GPU\",StringComparison.OrdinalIgnoreCase)<0) continue;
                }
                using (var controller=new System.ServiceProcess.ServiceController(name))
                {
                    var target= start ? System.ServiceProcess.ServiceControllerStatus.Running : System.ServiceProcess.ServiceControllerStatus.Stopped;
                    if (controller.Status!=target)
                    {
                        if (start) controller.Start(); else controller.Stop();
                        // WaitForStatus throws after 20 seconds if the target state is not
                        // reached; the catch below records it for that service.
                        controller.WaitForStatus(target,TimeSpan.FromSeconds(20));
                    }
                }
            }
            catch(Exception ex) { errors.Add(name+": "+ex.Message); }
        }
        // One exception carries every failure, one "name: message" line per service.
        if (errors.Count>0) throw new Exception(string.Join("\n",errors.ToArray()));
    }
}

internal static class PortalBrand
{
    public static readonly Color Background=Color.FromArgb(30,32,39);
    public static readonly Color Surface=Color.FromArgb(39,42,51);
    public static readonly Color Text=Color.FromArgb(232,231,239);
    public static readonly Color Accent=Color.FromArgb(197,178,237);
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
    /// <summary>
    /// Copies non-empty text with copy=true so it stays on the clipboard after exit, retrying 5
    /// times 100 ms apart; a busy clipboard or a wrong thread state shows a message instead of
    /// throwing.
    /// </summary>
    public static void CopyText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        try { Clipboard.SetDataObject(text,true,5,100); }
        catch (System.Runtime.InteropServices.ExternalException) { PortalLocale.Show("다른 프로그램이 클립보드를 사용 중입니다. 잠시 후 다시 복사해 주세요.","포탈랩",MessageBoxButtons.OK,MessageBoxIcon.Information); }
        catch (System.Threading.ThreadStateException) { PortalLocale.Show("복사하지 못했습니다. 창을 다시 열고 시도해 주세요.","포탈랩"); }
    }

    public static void Theme(Control control)
    {
        // Editable text boxes and combo boxes get the lighter Surface color, all other controls
        // the Background color; the recursion at the end themes every nested child.
        control.BackColor = control is TextBoxBase || control is ComboBox ? Surface : Background;
        control.ForeColor = Text;
        if (control is Button)
        {
            var button=(Button)control;
            button.UseVisualStyleBackColor=false;
            button.BackColor=Color.FromArgb(70,59,91); button.ForeColor=Text;
            button.FlatStyle=FlatStyle.Flat; button.FlatAppearance.BorderColor=Color.FromArgb(99,83,127);
            button.FlatAppearance.MouseOverBackColor=Color.FromArgb(89,73,116);
        }
        if (control is ComboBox) ((ComboBox)control).FlatStyle=FlatStyle.Flat;
        foreach(Control child in control.Controls) Theme(child);
    }

    /// <summary>
    /// Translation is attached before theming so all controls present at this point are registered;
    /// a missing icon or a failed window-attribute call is ignored.
    /// </summary>
    public static void Dark(Form form)
    {
        PortalLocale.Attach(form); Theme(form);
        try { form.Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        Action title=() => {
            try
            {
                int enabled=1; DwmSetWindowAttribute(form.Handle,20,ref enabled,4);
            }
            catch {}
        };
        // Reading form.Handle would force the handle early, so if it does not exist yet the
        // attribute is applied once HandleCreated fires.
        if (form.IsHandleCreated) title(); else form.HandleCreated += (s,e) => title();
    }

    /// <summary>
    /// Returns null when the resource is absent; the caller then adds no logo.
    /// </summary>
    public static Image Logo()
    {
        var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SelteBex.Logo");
        return stream==null ? null : Image.FromStream(stream);
    }

    public static void Apply(Form f)
    {
        Dark(f);
        Image image=Logo();
        if (image!=null)
        {
            // The logo is placed 105 px from the right edge and anchored top-right, so it follows
            // the form when it is resized.
            PictureBox p=new PictureBox { Image=image,SizeMode=PictureBoxSizeMode.Zoom,Location=new Point(f.ClientSize.Width-105,8),Size=new Size(88,100),Anchor=AnchorStyles.Top|AnchorStyles.Right };
            f.Controls.Add(p); p.BringToFront();
        }
    }

    private static int TaskCommand(string args)
    {
        // Both redirected streams are read to the end before WaitForExit, so a full output pipe
        // cannot block the child process and the wait together.
        using (var p=Process.Start(new ProcessStartInfo("schtasks.exe",args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}))
        {
            p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd(); p.WaitForExit();
            return p.ExitCode;
        }
    }
    public static bool AutoStart(string name)
    {
        // The UI entry uses a scheduled task; every other name uses a value under the current
        // user's Run key.
        if (name=="SelteBexClientUI") return TaskCommand("/Query /TN SelteBexClientUI")==0;
        using (var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return key!=null && key.GetValue(name)!=null;
    }
    public static void AutoStart(string name,bool enabled)
    {
        if (name=="SelteBexClientUI")
        {
            // The task runs at logon, interactive and with highest run level; the escaped quotes
            // keep a path that contains spaces as one command.
            string task = enabled ? "/Create /TN SelteBexClientUI /SC ONLOGON /IT /RL HIGHEST /F /TR \"\\\""+Application.ExecutablePath+"\\\"\"" : "/Delete /TN SelteBexClientUI /F";
            if (TaskCommand(task)!=0) PortalLocale.Show("자동 실행 설정을 적용하지 못했습니다.","포탈랩");
            return;
        }
        using (var key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            if (enabled) key.SetValue(name,"\""+Application.ExecutablePath+"\""); else key.DeleteValue(name,false);
    }
}

internal static class PortalLocale
{
    public static readonly string[] Codes = {"ko", "zh-CN", "vi", "en"};
    /// <summary>
    /// Field initializers run in textual order: the language is read, then the catalog is loaded,
    /// then the word pattern is built from the catalog keys.
    /// </summary>
    private static string current = Read();
    private static Dictionary<string, string[]> catalog = Load();
    /// <summary>
    /// Keys are ordered longest first so a longer phrase wins over a shorter one it starts with,
    /// and the Hangul lookarounds stop a key matching inside a larger Hangul word.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex words = new System.Text.RegularExpressions.Regex("(?<![가-힣])(?:" + String.Join("|", catalog.Keys.OrderByDescending(x => x.Length).Select(System.Text.RegularExpressions.Regex.Escape).ToArray()) + ")(?![가-힣])");
    /// <summary>
    /// Per control: index 0 is the Korean source text and index 1 is the text last written by
    /// Translate.
    /// </summary>
    private static readonly Dictionary<Control, string[]> source = new Dictionary<Control, string[]>();
    private static readonly HashSet<Control> attached = new HashSet<Control>();
    public static string Language { get { return current; } }

    private static string Read()
    {
        // The program folder is checked before the shared data folder; the first file holding a
        // known code wins, with a BOM and whitespace trimmed, and otherwise Korean is used.
        foreach (var folder in new string[] {AppDomain.CurrentDomain.BaseDirectory,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"SelteBex")})
            try { string value=File.ReadAllText(Path.Combine(folder,"seltebex-language.txt")).Trim('\uFEFF',' ','\r','\n'); if (Codes.Contains(value)) return value; } catch {}
        return "ko";
    }

    private static Dictionary<string, string[]> Load()
    {
        var data=new Dictionary<string, string[]>();
        using (var stream=typeof(PortalLocale).Assembly.GetManifestResourceStream("SelteBex.UiLocales"))
        {
            if (stream==null) return data;
            using (var reader=new StreamReader(stream))
                for(string row; (row=reader.ReadLine())!=null;)
                {
                    // Only rows with exactly four tab-separated Base64 cells are used; the decoded
                    // Korean cell is the key, the other three translations follow in Codes order,
                    // and a later duplicate key replaces an earlier one.
                    string[] cells=row.Split('\t'); if (cells.Length!=Codes.Length) continue;
                    string[] text=cells.Select(x => Encoding.UTF8.GetString(Convert.FromBase64String(x))).ToArray();
                    data[text[0]]=text.Skip(1).ToArray();
                }
        }
        return data;
    }
    public static string T(string text)
    {
        if (current=="ko" || string.IsNullOrEmpty(text) || catalog.Count==0) return text;
        // Translations are stored without Korean, so the index is shifted by one: "en" at position
        // 3 reads entry 2.
        int index=Array.IndexOf(Codes,current)-1;
        string trimmed=text.Trim();
        string[] phrase;
        // A whole-text match keeps the surrounding whitespace, e.g. "  취소 " keeps its spaces
        // around the translated word.
        if (catalog.TryGetValue(trimmed,out phrase)) return text.Substring(0,text.IndexOf(trimmed))+phrase[index]+text.Substring(text.IndexOf(trimmed)+trimmed.Length);
        // Otherwise each catalog phrase found as a separate Hangul token is replaced and all other
        // text is kept.
        return words.Replace(text,m=>catalog[m.Value][index]);
    }
    public static void Set(string code)
    {
        if (!Codes.Contains(code)) return;
        current=code;
        // The choice is saved only to the program folder, ignoring write failures, and then every
        // attached live control is translated again from a snapshot of the set.
        try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"seltebex-language.txt"),code,Encoding.UTF8); } catch {}
        foreach (Control control in attached.ToArray()) if (!control.IsDisposed) Translate(control);
    }
    private static void Translate(Control c)
    {
        // Combo boxes, editable text boxes and controls tagged "no-translate" keep their text as
        // entered.
        if (c is ComboBox || (c is TextBoxBase && !((TextBoxBase)c).ReadOnly) || Object.Equals(c.Tag,"no-translate")) return;
        // If the text differs from the last translation written, the program has assigned new
        // text, so it becomes the new source.
        string[] slot; if (!source.TryGetValue(c,out slot) || c.Text!=slot[1]) slot=new string[] {c.Text,c.Text};
        slot[1]=T(slot[0]); source[c]=slot;
        // Writing only when the text differs stops the recursion: the TextChanged this raises
        // calls Translate again, finds the text equal to slot[1], and writes nothing.
        if (c.Text!=slot[1]) c.Text=slot[1];
    }
    public static void Attach(Control c)
    {
        // Add returns false for a control already attached, so its handlers are never added twice.
        if (!attached.Add(c)) return;
        Translate(c); c.TextChanged += (s, e) => Translate(c);
        c.ControlAdded += (s, e) => Attach(e.Control);
        // Disposal removes the control from both tables so neither keeps dead controls.
        c.Disposed += (s, e) => { attached.Remove(c); source.Remove(c); };
        foreach (Control child in c.Controls) Attach(child);
    }
    public static void Picker(Form form)
    {
        int height=form.ClientSize.Height;
        // Bounds are saved before the height grows by 42 px because bottom-anchored controls would
        // move; restoring them keeps the layout and uses the new strip for the picker.
        var positions=form.Controls.Cast<Control>().ToDictionary(c => c, c => c.Bounds);
        form.ClientSize=new Size(form.ClientSize.Width,height+42);
        foreach(KeyValuePair<Control,Rectangle> old in positions) old.Key.Bounds=old.Value;
        ComboBox choice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=150,Left=Math.Max(120,form.ClientSize.Width-175),Top=height+7,Anchor=AnchorStyles.Bottom|AnchorStyles.Right};
        choice.Items.AddRange(new object[] {"한국어","简体中文","Tiếng Việt","English"});
        // The item order matches Codes, and the index is set before the handler is added, so
        // opening the form does not call Set.
        choice.SelectedIndex=Array.IndexOf(Codes,current);
        choice.SelectedIndexChanged += (s, e) => Set(Codes[choice.SelectedIndex]);
        form.Controls.Add(new Label{Text="Language",AutoSize=true,Left=25,Top=height+10,Anchor=AnchorStyles.Bottom|AnchorStyles.Left});
        form.Controls.Add(choice);
    }
    /// <summary>
    /// Builds page script that sets the native language and the locale JSON, then appends the
    /// runtime code; returns an empty string if either resource is missing.
    /// </summary>
    public static string WebScript()
    {
        var assembly=typeof(PortalLocale).Assembly;
        using (var stream=assembly.GetManifestResourceStream("SelteBex.UiJson"))
        using (var runtime=assembly.GetManifestResourceStream("SelteBex.UiRuntime"))
        {
            if (stream==null || runtime==null) return "";
            using (var json=new StreamReader(stream)) using (var code=new StreamReader(runtime))
                return "window.portalNativeLanguage='"+current+"';window.PortalLocaleData="+json.ReadToEnd()+";"+code.ReadToEnd();
        }
    }
    /// <summary>
    /// Each overload passes message and title through T before MessageBox, so callers can pass
    /// Korean text.
    /// </summary>
    public static DialogResult Show(string message) { return MessageBox.Show(T(message)); }
    public static DialogResult Show(string message,string title) { return MessageBox.Show(T(message),T(title)); }
    public static DialogResult Show(string message,string title,MessageBoxButtons buttons,MessageBoxIcon icon) { return MessageBox.Show(T(message),T(title),buttons,icon); }
    public static DialogResult Show(string message,string title,MessageBoxButtons buttons,MessageBoxIcon icon,MessageBoxDefaultButton button) { return MessageBox.Show(T(message),T(title),buttons,icon,button); }
    public static DialogResult Show(IWin32Window owner,string message) { return MessageBox.Show(owner,T(message)); }
    public static DialogResult Show(IWin32Window owner,string message,string title) { return MessageBox.Show(owner,T(message),T(title)); }
    public static DialogResult Show(IWin32Window owner,string message,string title,MessageBoxButtons buttons,MessageBoxIcon icon) { return MessageBox.Show(owner,T(message),T(title),buttons,icon); }
    public static DialogResult Show(IWin32Window owner,string message,string title,MessageBoxButtons buttons,MessageBoxIcon icon,MessageBoxDefaultButton button) { return MessageBox.Show(owner,T(message),T(title),buttons,icon,button); }
}
