using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

// Runs the enrollment stand-in from stubs/bin on its own port, with a devices file of its own.
public sealed class EnrollmentServer : IDisposable
{
    public const string Url = "https://localhost:47444/";
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin"));
    public readonly string Devices = Path.GetTempFileName();
    readonly Process server;

    public EnrollmentServer()
    {
        File.WriteAllText(Devices, "{\"123456789\": {\"installId\": \"" + File.ReadAllText("/usr/share/SelteBex/Enrollment/install-id.txt").Trim() + "\", \"password\": \"482913\"}}");
        server = Process.Start(new ProcessStartInfo("mono", Path.Combine(Stubs, "enrollment-server.exe") + " 47444 " + Devices) { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the server prints its listening line, so no test connects too early.
        server.StandardOutput.ReadLine();
    }

    public void Dispose() { server.Kill(); server.WaitForExit(); File.Delete(Devices); }
}

public class PasswordTests : IClassFixture<EnrollmentServer>
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    readonly EnrollmentServer server;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public PasswordTests(EnrollmentServer server) { this.server = server; Directory.CreateDirectory(folder); }

    void Config(string id, string password, string url) { File.WriteAllText(Path.Combine(folder, "SelteBex-Client.json"), Json.Serialize(new Dictionary<string, object> { { "id", id }, { "password", password }, { "enrollmentUrl", url } })); }

    string Device() { return Convert.ToString(((Dictionary<string, object>)Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(server.Devices))["123456789"])["password"]); }

    [Fact]
    public void ChangeIsAcceptedAndRewritesTheConfig()
    {
        Config("123456789", Device(), EnrollmentServer.Url);
        // The fixture is shared, so an earlier test may have changed the password. This picks one
        // that differs from it, for example 333444 when it is already 111222.
        string next = Device() == "111222" ? "333444" : "111222";
        Assert.Equal(next, PortalClientPassword.Change(folder, next));
        Assert.Equal(next, PortalClientPassword.Current(folder));
        Assert.Equal(next, Device());
        Assert.False(PortalClientPassword.HasPending(folder));
    }

    [Fact]
    public void InputMustBeSixDigitsAndNew()
    {
        Config("123456789", "482913", EnrollmentServer.Url);
        Assert.Equal("숫자 6자리를 입력해 주세요.", Assert.Throws<Exception>(() => PortalClientPassword.Change(folder, "12345")).Message);
        Assert.Equal("현재와 다른 비밀번호를 입력해 주세요.", Assert.Throws<Exception>(() => PortalClientPassword.Change(folder, "482913")).Message);
        Assert.False(PortalClientPassword.HasPending(folder));
    }

    [Fact]
    public void RefusedChangeDropsThePendingRequest()
    {
        Config("999999999", "482913", EnrollmentServer.Url);
        Assert.StartsWith("기기 등록 정보와 서버의", Assert.Throws<Exception>(() => PortalClientPassword.Change(folder, "111222")).Message);
        Assert.False(PortalClientPassword.HasPending(folder));
    }

    [Fact]
    public void UnreachedChangeIsKeptAndCompletedLater()
    {
        Config("123456789", Device(), "https://localhost:47445/");
        string next = Device() == "555666" ? "777888" : "555666";
        Assert.StartsWith("저장 결과를 확인하지 못했습니다.", Assert.Throws<Exception>(() => PortalClientPassword.Change(folder, next)).Message);
        Assert.True(PortalClientPassword.HasPending(folder));
        // The config is pointed at the running server, with the password the client now holds.
        Config("123456789", PortalClientPassword.Current(folder), EnrollmentServer.Url);
        Assert.Equal(next, PortalClientPassword.Complete(folder));
        Assert.Equal(next, Device());
        Assert.False(PortalClientPassword.HasPending(folder));
    }

    [Fact]
    public void PendingChangeOfAReissuedDeviceIsDropped()
    {
        Config("123456789", "482913", "https://localhost:47445/");
        Assert.Throws<Exception>(() => PortalClientPassword.Change(folder, "555666"));
        // The id now differs from the one the pending request was made for, so Complete drops the
        // request instead of sending it.
        Config("987654321", "482913", EnrollmentServer.Url);
        Assert.StartsWith("기기 등록 정보가 변경되어", Assert.Throws<Exception>(() => PortalClientPassword.Complete(folder)).Message);
        Assert.False(PortalClientPassword.HasPending(folder));
    }
}
