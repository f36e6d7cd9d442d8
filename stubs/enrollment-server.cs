// Stand-in for the enrollment server's password endpoint, for running the client on this
// machine: HTTPS (TLS 1.2) on localhost, devices kept in a JSON file (id -> installId, password).
// Usage: enrollment-server.exe PORT DEVICES.json (with localhost.pfx beside it)
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class EnrollmentServer
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    static void Main(string[] args)
    {
        string devices = args[1];
        var certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.pfx"), "");
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("listening on https://localhost:" + args[0] + "/");
        while (true)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    Serve(ssl, devices);
                }
                catch (Exception e) { Console.Error.WriteLine(e.Message); }
            }
        }
    }

    static void Serve(Stream stream, string devices)
    {
        var head = new List<byte>();
        while (head.Count < 4 || Encoding.ASCII.GetString(head.GetRange(head.Count - 4, 4).ToArray()) != "\r\n\r\n")
        {
            int b = stream.ReadByte();
            if (b < 0) return;
            head.Add((byte)b);
        }
        string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++) { int colon = lines[i].IndexOf(':'); if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim(); }
        string length;
        byte[] body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
        if (headers.ContainsKey("Expect")) Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
        for (int read = 0, n; read < body.Length; read += n) if ((n = stream.Read(body, read, body.Length - read)) <= 0) return;
        int status = 404;
        object reply = new Dictionary<string, object> { { "ok", false } };
        if (lines[0].StartsWith("POST /client/password ")) status = Change(Encoding.UTF8.GetString(body), devices, ref reply);
        byte[] content = Encoding.UTF8.GetBytes(Json.Serialize(reply));
        Write(stream, "HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
        stream.Write(content, 0, content.Length);
        stream.Flush();
    }

    static int Change(string text, string devices, ref object reply)
    {
        Dictionary<string, object> request;
        try { request = Json.Deserialize<Dictionary<string, object>>(text); } catch (ArgumentException) { return 400; }
        var all = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(devices));
        string id = Field(request, "id"), requestId = Field(request, "requestId"), newPassword = Field(request, "newPassword");
        object found;
        if (request == null || !all.TryGetValue(id, out found)) return 404;
        var device = (Dictionary<string, object>)found;
        var accepted = device.ContainsKey("accepted") ? new ArrayList((ArrayList)device["accepted"]) : new ArrayList();
        var ok = new Dictionary<string, object> { { "ok", true }, { "id", id }, { "requestId", requestId } };
        if (accepted.Contains(requestId)) { reply = ok; return 200; }
        if (Field(request, "installId") != Field(device, "installId") || Field(request, "currentPassword") != Field(device, "password")) return 403;
        if (!Regex.IsMatch(newPassword, "^[0-9]{6}$")) return 400;
        accepted.Add(requestId);
        device["password"] = newPassword; device["accepted"] = accepted;
        File.WriteAllText(devices, Json.Serialize(all));
        reply = ok;
        return 200;
    }

    static string Field(Dictionary<string, object> data, string name) { return data != null && data.ContainsKey(name) ? Convert.ToString(data[name]) : ""; }

    static void Write(Stream stream, string text) { byte[] data = Encoding.ASCII.GetBytes(text); stream.Write(data, 0, data.Length); }
}
