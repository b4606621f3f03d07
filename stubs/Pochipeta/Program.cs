// Stand-in for the real Pochipeta application and the Velopack setup made from it, which are not in
// this repository. It does only what PochipetaSetupStub relies on:
//   --silent       (the setup) installs a copy of itself as Pochipeta\current\Pochipeta.exe under
//                  the local application data folder; exits 0, or 1 when it cannot.
//   --tray-only    (the application) runs until byte 2 arrives on the activation pipe.
//   --show-window  has no window to show and ends at once.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;

namespace Pochipeta
{
    internal static class Program
    {
        private const string PipeName = "dev.valsatro.pochipeta.activate";
        private const int ShutdownCommand = 2;

        private static int Main(string[] args)
        {
            if (args.Contains("--silent", StringComparer.OrdinalIgnoreCase)) return Install();
            if (args.Contains("--tray-only", StringComparer.OrdinalIgnoreCase)) RunInTray();
            return 0;
        }

        private static int Install()
        {
            try
            {
                var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pochipeta", "current");
                Directory.CreateDirectory(directory);
                File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(directory, "Pochipeta.exe"), true);
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }

        private static void RunInTray()
        {
            while (true)
            {
                using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In))
                {
                    server.WaitForConnection();
                    int command;
                    while ((command = server.ReadByte()) >= 0)
                    {
                        if (command == ShutdownCommand) return;
                    }
                }
            }
        }
    }
}
