/*
 * Runs a Windows Forms window that shows this PC's device number and access password, read from
 * SelteBex-Client.json in the program folder, and lets the user start or stop screen sharing
 * backed by Windows services. Main either handles a --share-start or --share-stop switch without a
 * window and exits with code 0 or 1, or it runs the embedded input-device installer first and then
 * opens the window. The window polls service state every two seconds to update its status line and
 * its Start button. PortalClientPassword changes the password through a pending file in the same
 * folder. The request is written there first and then sent to the enrollment server. The config is
 * updated and the pending file removed only after the server echoes the request, and an
 * interrupted change is resumed when the window is next shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

class SelteBexClient : Form {
  readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
  Label status; Button start;

  [STAThread]
  static void Main(string[] args) {
    // Exactly one argument of --share-start or --share-stop skips the UI. Any exception becomes
    // exit code 1, so callers see only success or failure.
    if (args.Length == 1 && (args[0] == "--share-stop" || args[0] == "--share-start")) {
      try { SharingServices.Change(args[0] == "--share-start"); Environment.ExitCode = 0; }
      catch { Environment.ExitCode = 1; }
      return;
    }
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    // If the input setup returns false, the program ends before the form is created. Exceptions
    // from setup or from the constructor, such as a missing config file, are passed to
    // PortalLocale.Show.
    try { if (!PrivateInputSetup(args.Length == 1 && args[0] == "--input-setup")) return; Application.Run(new SelteBexClient()); } catch (Exception e) { PortalLocale.Show(e.Message, "SelteBex Client"); }
  }

  // 원격조정용 가상 입력 장치를 설치합니다.
  static bool PrivateInputSetup(bool force) {
    using (Stream source = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SelteBex.PrivateInputSetup")) {
      // Without the embedded resource there is nothing to install, so startup continues.
      if (source == null) return true;
      string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SelteBex", "PrivateInputSetup");
      string result = Path.Combine(dir, "result.txt");
      // result.txt is only read here. Content starting with "OK" counts as already installed and
      // skips the installer, unless --input-setup forces it.
      if (!force && File.Exists(result) && File.ReadAllText(result).StartsWith("OK")) return true;
      Directory.CreateDirectory(dir);
      string exe = Path.Combine(dir, "SelteBex-Input-Setup.exe");
      // File.Create truncates any earlier copy, so the embedded installer is written again on
      // every run that gets this far.
      using (FileStream target = File.Create(exe)) source.CopyTo(target);
      using (Process p = Process.Start(new ProcessStartInfo(exe, "--install") { UseShellExecute = true })) {
        // This blocks the UI thread until the installer exits, and only exit code 0 lets the
        // window open.
        p.WaitForExit(); return p.ExitCode == 0;
      }
    }
  }

  public SelteBexClient() {
    string configFile = Path.Combine(folder, "SelteBex-Client.json");
    if (!File.Exists(configFile)) throw new Exception("클라이언트 ZIP의 모든 파일을 같은 폴더에 압축 해제해 주세요.");
    // The keys id and password are required, and a missing one throws KeyNotFoundException further
    // down. localOnly and webUrl are optional.
    var config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(configFile));
    Text = "SelteBex Client"; ClientSize = new Size(500, 420); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
    BackColor = Color.FromArgb(20,29,34); ForeColor = Color.White; Font = new Font("Malgun Gothic", 10);
    StartPosition = FormStartPosition.CenterScreen;
    AddLabel("SelteBex", 26, 24, 24, FontStyle.Bold, Color.FromArgb(138,239,185));
    AddLabel("이 PC의 화면을 공유합니다", 26, 75, 11, FontStyle.Regular, Color.LightGray);
    AddLabel("기기 번호", 26, 122, 10, FontStyle.Regular, Color.LightGray);
    string id = Convert.ToString(config["id"]);
    // The id is shown in groups of three, so 123456789 becomes "123 456 789". An id shorter than
    // six characters makes Substring throw, and the window does not open.
    AddLabel(id.Substring(0,3) + " " + id.Substring(3,3) + " " + id.Substring(6), 26, 150, 25, FontStyle.Bold, Color.White);
    AddLabel("접속 비밀번호", 26, 205, 10, FontStyle.Regular, Color.LightGray);
    var pass = new TextBox { Text = Convert.ToString(config["password"]), ReadOnly = true, Location = new Point(28, 232), Size = new Size(310, 32), Font = new Font("Consolas", 15), BackColor = Color.FromArgb(29,43,51), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
    Controls.Add(pass);
    var copy = new Button { Text = "복사", Location = new Point(350, 230), Size = new Size(115, 34) }; copy.Click += delegate { PortalBrand.CopyText(pass.Text); }; Controls.Add(copy);
    bool testLocal = config.ContainsKey("localOnly") && Convert.ToBoolean(config["localOnly"]);
    status = AddLabel("설치형 연결 · 창을 닫아도 공유가 유지됩니다.", 26, 284, 9, FontStyle.Regular, Color.LightGray);
    start = new Button{Text="연결 시작",Location=new Point(28,320),Size=new Size(210,44),BackColor=Color.FromArgb(138,239,185),ForeColor=Color.FromArgb(20,29,34),FlatStyle=FlatStyle.Flat}; start.Click += (_,e)=>StartAgent(); Controls.Add(start);
    var stop=new Button{Text="연결 종료",Location=new Point(253,320),Size=new Size(210,44)}; stop.Click += (_,e)=>StopAgent(); Controls.Add(stop);
    AddLabel("공유를 중단하려면 ‘연결 종료’를 누르세요.", 26, 383, 8, FontStyle.Regular, Color.Gray);
    Text = "quavito · 화면 공유"; ClientSize = new Size(500, 465);
    PortalBrand.Apply(this);
    PortalBrand.AutoStart("SelteBexClientUI", true);
    // Controls.Clear removes everything added above, including start and stop. Those two buttons
    // keep their Click handlers and are positioned and added again below, and status is switched
    // to the share card's label.
    Controls.Clear(); ClientSize = new Size(508, 664);
    AddLabel("quavito", 28, 18, 21, FontStyle.Bold, PortalBrand.Text);
    AddLabel("내 PC를 어디서든, 편안하게", 30, 59, 9, FontStyle.Regular, Color.Silver);
    Controls.Add(new PictureBox{Image=PortalBrand.Logo(),Location=new Point(415,12),Size=new Size(65,70),SizeMode=PictureBoxSizeMode.Zoom});
    var card = new PortalShareCard(id, Convert.ToString(config["password"])){Location=new Point(28,91)};
    Controls.Add(card); status = card.Status; status.AutoSize=false; status.Size=new Size(409,29);
    status.Font = new Font("Malgun Gothic", 9);
    card.PasswordChangeRequested += delegate {
      using (var dialog = new PortalPasswordDialog(folder)) if (dialog.ShowDialog(this) == DialogResult.OK) card.SetPassword(dialog.Password);
    };
    // Complete does network I/O, so it runs on the thread pool. The await resumes on the UI
    // thread, so card.SetPassword and the status assignment run on the thread that created the
    // controls.
    Shown += async delegate {
      if (!PortalClientPassword.HasPending(folder)) return;
      try { string confirmed = await System.Threading.Tasks.Task.Run(() => PortalClientPassword.Complete(folder)); card.SetPassword(confirmed); }
      catch { status.Text = "비밀번호 변경 결과 확인이 필요합니다. ‘변경’을 눌러 주세요."; }
    };
    AddLabel("웹으로 접속", 30, 447, 10, FontStyle.Regular, Color.Silver);
    string webUrl = config.ContainsKey("webUrl") ? Convert.ToString(config["webUrl"]) : "";
    // Without webUrl a placeholder is shown and the copy button stays disabled, so the placeholder
    // text cannot be copied.
    var web = new TextBox { Text = webUrl.Length > 0 ? webUrl : "웹주소가 아직 설정되지 않았습니다.", ReadOnly = true, Location = new Point(29, 475), Size = new Size(362, 30), BackColor = PortalBrand.Surface, ForeColor = PortalBrand.Text, BorderStyle = BorderStyle.FixedSingle };
    Controls.Add(web);
    var webCopy = new Button { Text = "복사", Location = new Point(403, 472), Size = new Size(75, 33), Enabled = webUrl.Length > 0 };
    PortalBrand.Theme(webCopy); webCopy.Click += delegate { PortalBrand.CopyText(webUrl); }; Controls.Add(webCopy);
    start.SetBounds(28,527,215,39); stop.SetBounds(259,527,219,39); PortalBrand.Theme(start); PortalBrand.Theme(stop);
    Controls.Add(start); Controls.Add(stop);
    AddLabel("재부팅 시 공유 자동 시작 · 로그인 시 quavito 창 자동 실행", 28, 586, 9, FontStyle.Regular, Color.Silver);
    var reset = new Button { Text = "기기 ID 재발급", Location = new Point(28, 621), Size = new Size(150, 28) };
    PortalBrand.Theme(reset);
    reset.Click += delegate {
      try {
        string tool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SelteBex", "SetupApp", "SelteBex-Setup.exe");
        if (!File.Exists(tool)) { PortalLocale.Show("최신 설치 파일에서 기기 ID 재발급을 눌러 주세요.", "quavito"); return; }
        Process.Start(new ProcessStartInfo(tool, "--reset-id") { UseShellExecute = true });
      } catch (Exception ex) { PortalLocale.Show("재발급 도구를 열지 못했습니다. " + ex.Message, "quavito"); }
    };
    Controls.Add(reset);
    var setup = new Button { Text = "연결 설정", Location = new Point(348, 621), Size = new Size(130, 28) };
    PortalBrand.Theme(setup);
    setup.Click += delegate {
      string gpuSetup=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"SelteBex","ShareSetup","SelteBex-GPU-WinUHid.exe");
      if(File.Exists(gpuSetup)) Process.Start(new ProcessStartInfo(gpuSetup){UseShellExecute=true}); else PortalLocale.Show("설치 파일에서 공유 설정 도구를 실행하세요.","quavito");
    };
    Controls.Add(setup);
    PortalLocale.Picker(this);
    // The WinForms timer ticks on the UI thread every 2000 ms. The direct call fills the status
    // line before the first tick.
    var timer = new Timer { Interval = 2000 }; timer.Tick += delegate { RefreshStatus(); }; timer.Start(); RefreshStatus();
  }

  Label AddLabel(string text,int x,int y,int size,FontStyle style,Color color){ var l=new Label{Text=text,Location=new Point(x,y),AutoSize=true,Font=new Font("Malgun Gothic",size,style),ForeColor=color}; Controls.Add(l); return l; }

  /// <summary>
  /// The using disposes each enumerated ServiceController, including the one that matches and
  /// returns early.
  /// </summary>
  bool Installed(){ foreach(ServiceController s in ServiceController.GetServices()) using(s){ if(s.ServiceName=="SelteBexClient") return true; } return false; }
  /// <summary>
  /// The GPU service counts as installed only when its ImagePath lies under a \SelteBex\GPU\
  /// folder; a SunshineService elsewhere is ignored.
  /// </summary>
  bool GpuInstalled(){using(RegistryKey key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SunshineService")){string p=key==null?"":Convert.ToString(key.GetValue("ImagePath"));return p.IndexOf(@"\SelteBex\GPU\",StringComparison.OrdinalIgnoreCase)>=0;}}
  /// <summary>
  /// Reading Status throws for a service that does not exist, so callers check Installed or
  /// GpuInstalled first.
  /// </summary>
  bool Running(string name){using(ServiceController s=new ServiceController(name))return s.Status==ServiceControllerStatus.Running;}
  void GpuStart() {
    SharingServices.Change(true);
  }
  /// <summary>
  /// normal means the client service is installed and running, and gpu means the GPU service is
  /// installed and running. Start stays enabled while either one can still be started. With the
  /// client running and the GPU service installed but stopped, Start is enabled and the text
  /// reports GPU sharing stopped. With both running, Start is disabled and the status is empty. Any
  /// exception's message goes to the status line.
  /// </summary>
  void RefreshStatus(){ try { bool normal=Installed()&&Running("SelteBexClient"),gpuInstalled=GpuInstalled(),gpu=gpuInstalled&&Running("SunshineService"); start.Enabled=!normal||(gpuInstalled&&!gpu); status.Text=normal&&gpu?"":normal?"일반 공유 실행 중"+(gpuInstalled?" · GPU 공유 중지됨":" · GPU 미설치"):gpu?"GPU 공유 실행 중 · 일반 공유 중지됨":"공유 중지됨 · 연결 시작을 눌러 주세요."; } catch(Exception e){status.Text=e.Message;} }

  void StartAgent() { try {
    // First run installs the agent as the SelteBexClient service. After 30 seconds without exit,
    // this stops waiting and reports the install as still in progress; the service must then
    // exist.
    if (!Installed()) { using(var setup=Process.Start(new ProcessStartInfo(Path.Combine(folder,"SelteBex-Agent.exe"),"-fullinstall --meshServiceName=SelteBexClient --installPath=\""+Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"SelteBex","Client")+"\"") { WorkingDirectory=folder, UseShellExecute=false, CreateNoWindow=true })){ if(!setup.WaitForExit(30000)) throw new Exception("설치가 진행 중입니다. 잠시 후 확인해 주세요."); } if(!Installed()) throw new Exception("공유 서비스 설치에 실패했습니다."); }
    // A running service is left alone. Otherwise WaitForStatus throws a timeout after 15 seconds,
    // and the catch below shows it.
    using(var s=new ServiceController("SelteBexClient")){ if(s.Status!=ServiceControllerStatus.Running){ s.Start();s.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(15)); } }
    GpuStart();
    RefreshStatus();
  } catch(Exception e){ PortalLocale.Show(e.Message, "SelteBex Client"); } }

  void StopAgent() { try {
    // RefreshStatus runs after the catch, so the status line updates whether stopping succeeded or
    // failed.
    SharingServices.Change(false);
  } catch(Exception e){ PortalLocale.Show("공유 종료 실패: "+e.Message, "SelteBex Client"); } RefreshStatus(); }
}

/// <summary>
/// Stores a password change in password-change.pending.json before contacting the server, so the
/// request survives crashes and network failures. The pending file is removed on success, on a
/// device id mismatch and on 403 or 404. In every other case it is kept for Complete to resend.
/// </summary>
static class PortalClientPassword {
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  static string Config(string folder) { return Path.Combine(folder, "SelteBex-Client.json"); }
  static string Pending(string folder) { return Path.Combine(folder, "password-change.pending.json"); }
  public static bool HasPending(string folder) { return File.Exists(Pending(folder)); }

  static Dictionary<string, object> Read(string file) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); }

  public static string Current(string folder) { return Convert.ToString(Read(Config(folder))["password"]); }

  public static string Change(string folder, string password) {
    // Only exactly six digits 0-9 are accepted.
    if (!System.Text.RegularExpressions.Regex.IsMatch(password, "^[0-9]{6}$")) throw new Exception("숫자 6자리를 입력해 주세요.");
    // An existing pending request takes priority and the new password is ignored. With 111111
    // pending, Change(folder, "222222") resends that request and returns 111111.
    if (HasPending(folder)) return Complete(folder);
    var config = Read(Config(folder));
    string current = Convert.ToString(config["password"]);
    if (password == current) throw new Exception("현재와 다른 비밀번호를 입력해 주세요.");
    // The install id under CommonApplicationData must parse as a Guid. It is sent along with the
    // current and new passwords.
    string idFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelteBex", "Enrollment", "install-id.txt");
    if (!File.Exists(idFile)) throw new Exception("기기 등록 정보를 찾지 못했습니다. 최신 quavito 설치파일로 업데이트해 주세요.");
    string installId=File.ReadAllText(idFile).Trim(); Guid parsed;
    if (!Guid.TryParse(installId, out parsed)) throw new Exception("기기 등록 정보를 확인하지 못했습니다.");
    // requestId is fresh for each request, and the server must echo it before the config is
    // touched.
    var pending = new Dictionary<string, object> { { "id", Convert.ToString(config["id"]) }, { "installId", installId }, { "requestId", Guid.NewGuid().ToString() }, { "currentPassword", current }, { "newPassword", password } };
    // CreateNew throws if a pending file appeared after the HasPending check, so one request never
    // overwrites another's record.
    using (var stream = new FileStream(Pending(folder), FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false))) writer.Write(Json.Serialize(pending));
    return Complete(folder);
  }

  public static string Complete(string folder) {
    Dictionary<string, object> config = Read(Config(folder)), pending = Read(Pending(folder));
    // The pending file is bound to the device id it was created for; if the config now names
    // another device, the stored request is not sent and the pending file is dropped, so the next
    // attempt starts fresh.
    if (Convert.ToString(config["id"]) != Convert.ToString(pending["id"])) { File.Delete(Pending(folder)); throw new Exception("기기 등록 정보가 변경되어 비밀번호 변경을 중단했습니다."); }
    string enrollment = config.ContainsKey("enrollmentUrl") ? Convert.ToString(config["enrollmentUrl"]) : "";
    Uri baseUrl;
    // The enrollment URL must be a bare https origin, with no user info, a root path only and no
    // query or fragment. /client/password is then resolved against it.
    if (!Uri.TryCreate(enrollment, UriKind.Absolute, out baseUrl) || baseUrl.Scheme != "https" || baseUrl.UserInfo.Length > 0 || baseUrl.AbsolutePath != "/" || baseUrl.Query.Length > 0 || baseUrl.Fragment.Length > 0) throw new Exception("비밀번호 변경 서버가 설정되지 않았습니다. 최신 quavito 설치파일로 업데이트해 주세요.");
    // This setting applies to the whole process, not just this request.
    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
    var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(new Uri(baseUrl, "/client/password"));
    // With redirects off, a 3xx response is returned as is and fails the OK check below instead of
    // being followed.
    request.Method = "POST"; request.ContentType = "application/json; charset=utf-8"; request.Timeout = 20000; request.ReadWriteTimeout = 20000; request.AllowAutoRedirect = false;
    byte[] body = System.Text.Encoding.UTF8.GetBytes(Json.Serialize(pending));
    request.ContentLength = body.Length;
    Dictionary<string, object> result;
    try {
      using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
      using (var response = (System.Net.HttpWebResponse)request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) {
        if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new Exception("서버 응답을 확인하지 못했습니다.");
        result = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
      }
    } catch (System.Net.WebException e) {
      var failed = e.Response as System.Net.HttpWebResponse;
      if (failed != null) using (failed) {
        // 403 and 404 abandon the request by deleting the pending file. A 429 and every other
        // failure, including timeouts that carry no response, keep the file so the same requestId
        // can be resent.
        if (failed.StatusCode == System.Net.HttpStatusCode.Forbidden || failed.StatusCode == System.Net.HttpStatusCode.NotFound) {
          File.Delete(Pending(folder));
          throw new Exception("기기 등록 정보와 서버의 변경 기능을 확인해 주세요. 클라이언트를 다시 열어 주세요.");
        }
        if ((int)failed.StatusCode == 429) throw new Exception("변경 요청이 많습니다. 1분 후 다시 시도해 주세요.");
      }
      throw new Exception("저장 결과를 확인하지 못했습니다. 인터넷 연결을 확인하고 다시 시도해 주세요.");
    }
    // The reply counts only if ok is true and both id and requestId match what was sent.
    if (!result.ContainsKey("ok") || !Convert.ToBoolean(result["ok"]) || Convert.ToString(result["id"]) != Convert.ToString(config["id"]) || Convert.ToString(result["requestId"]) != Convert.ToString(pending["requestId"])) throw new Exception("비밀번호 변경 결과를 확인하지 못했습니다. 다시 시도해 주세요.");
    // The config is read again so that a change written meanwhile by another window is detected.
    config = Read(Config(folder));
    string newPassword = Convert.ToString(pending["newPassword"]);
    // Accepting newPassword as the stored value makes a resend idempotent. If an earlier Complete
    // replaced the config but stopped before deleting the pending file, the config already holds
    // newPassword, and this run just finishes.
    if (Convert.ToString(config["id"]) != Convert.ToString(pending["id"]) || (Convert.ToString(config["password"]) != Convert.ToString(pending["currentPassword"]) && Convert.ToString(config["password"]) != newPassword)) throw new Exception("다른 창에서 기기 설정이 변경되었습니다. 클라이언트를 다시 열어 주세요.");
    config["password"] = newPassword;
    // Writing to a unique temp file and then File.Replace swaps the whole config at once, so a
    // crash never leaves a half-written SelteBex-Client.json.
    string tempFile = Config(folder) + "." + Guid.NewGuid().ToString("N") + ".tmp";
    File.WriteAllText(tempFile, Json.Serialize(config), new System.Text.UTF8Encoding(false));
    File.Replace(tempFile, Config(folder), null);
    // The pending file is deleted only after Replace. A crash in between leaves the file, and the
    // check above then completes it on the next run.
    File.Delete(Pending(folder));
    return newPassword;
  }
}
