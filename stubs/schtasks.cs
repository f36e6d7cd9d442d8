// Stand-in for Windows' task scheduler command, schtasks.exe, which this machine lacks.
// It only records tasks, one file a name under schtasks-tasks beside itself; it runs none.
using System;
using System.IO;

static class Schtasks
{
    static int Main(string[] args)
    {
        string name = Value(args, "/TN");
        if (name == null) { Console.Error.WriteLine("ERROR: /TN is required."); return 1; }
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schtasks-tasks");
        string task = Path.Combine(folder, name);
        if (Has(args, "/Create"))
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(task, Value(args, "/TR") ?? "");
            Console.WriteLine("SUCCESS: The scheduled task \"" + name + "\" has successfully been created.");
            return 0;
        }
        // Here /Query only sets the exit code and prints nothing, unlike schtasks.exe, which lists
        // the task it finds.
        if (Has(args, "/Query")) return File.Exists(task) ? 0 : 1;
        if (Has(args, "/Delete") && File.Exists(task)) { File.Delete(task); return 0; }
        Console.Error.WriteLine("ERROR: The system cannot find the file specified.");
        return 1;
    }

    static bool Has(string[] args, string flag) { return Array.FindIndex(args, a => a.Equals(flag, StringComparison.OrdinalIgnoreCase)) >= 0; }

    static string Value(string[] args, string flag)
    {
        int i = Array.FindIndex(args, a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
