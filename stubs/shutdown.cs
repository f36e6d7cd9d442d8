// Stand-in for Windows' shutdown.exe, which this machine lacks: it appends its arguments to
// shutdown.log beside itself and restarts nothing.
using System;
using System.IO;

static class Shutdown
{
    static int Main(string[] args)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shutdown.log"), string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
