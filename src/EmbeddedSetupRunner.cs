/*
 * Runs the installer carried in this assembly as a manifest resource. Run copies it to a uniquely
 * named temp .exe, starts it with --silent and no window, waits for it and returns its exit code.
 * The temp file is deleted afterwards whether or not the run succeeded. RunAsync moves this
 * blocking work onto a thread-pool thread so callers on the UI thread can await it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace PochipetaSetupStub
{
    internal static class EmbeddedSetupRunner
    {
        private const string ResourceName = "PochipetaSetupStub.Resources.PochipetaVelopackSetup.exe";

        public static Task<int> RunAsync()
        {
            return Task.Run(Run);
        }

        private static int Run()
        {
            // A fresh GUID per call keeps concurrent or leftover copies from colliding.
            var setupPath = Path.Combine(Path.GetTempPath(), "PochipetaSetup-" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                Extract(setupPath);
                var startInfo = new ProcessStartInfo
                {
                    FileName = setupPath,
                    Arguments = "--silent",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(startInfo))
                {
                    // Process.Start can return null; that case is reported as exit code 1.
                    if (process == null) return 1;
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            finally
            {
                TryDelete(setupPath);
            }
        }

        private static void Extract(string setupPath)
        {
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (resource == null) throw new InvalidOperationException("内部セットアップが見つかりません");
                using (var output = File.Create(setupPath))
                {
                    resource.CopyTo(output);
                }
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
                // 削除できなかった一時ファイルは OS の一時領域に残す。
            }
        }
    }
}
