// Stand-in for the private virtual input device's installer (a device driver installer, which
// this machine cannot run). With --install it writes "OK" into result.txt beside itself.
using System;
using System.IO;

static class InputSetup
{
    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "--install") < 0) return 1;
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "result.txt"), "OK");
        return 0;
    }
}
