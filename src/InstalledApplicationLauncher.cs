/*
 * Replaces any running Pochipeta processes with a freshly started tray-only instance of the copy
 * installed under LocalApplicationData\Pochipeta\current. StopExistingProcesses escalates through
 * three stages, each followed by a bounded wait: a one-byte shutdown command over a named pipe,
 * then CloseMainWindow, then Kill. It reports failure if any process survives. Only after that
 * does RestartTrayOnly start the new process. ShowWindow just launches the app with --show-window
 * and does not wait for it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace PochipetaSetupStub
{
    internal static class InstalledApplicationLauncher
    {
        private const string PipeName = "dev.valsatro.pochipeta.activate";
        private const byte ShutdownCommand = 2;

        public static bool RestartTrayOnly()
        {
            try
            {
                // If the old instances cannot be stopped, no new one is started and the result is
                // failure.
                if (!StopExistingProcesses()) return false;
                using (var process = Start("--tray-only"))
                {
                    if (process == null) return false;
                    try
                    {
                        process.WaitForInputIdle(5000);
                    }
                    catch
                    {
                        // トレイ常駐プロセスには通常の入力キューがないため、起動後も終了していなければ成功とする。
                    }
                    // Success means the new process is still alive after up to 5 seconds of
                    // waiting; one that has already exited counts as failure.
                    return !HasExited(process);
                }
            }
            catch
            {
                return false;
            }
        }

        public static void ShowWindow()
        {
            using (Start("--show-window"))
            {
                // ウィンドウ表示はインストーラーを見届けられない。プロセスハンドルだけ解放する。
            }
        }

        private static bool StopExistingProcesses()
        {
            var processes = Process.GetProcessesByName("Pochipeta");
            if (processes.Length == 0) return true;

            try
            {
                RequestGracefulShutdown();
                WaitForExit(processes, 3000);

                foreach (var process in processes)
                {
                    if (HasExited(process)) continue;
                    try { process.CloseMainWindow(); } catch { }
                }
                WaitForExit(processes, 2000);

                foreach (var process in processes)
                {
                    if (HasExited(process)) continue;
                    // A Kill that throws means the process may still be running, so the whole stop
                    // fails at once.
                    try { process.Kill(); } catch { return false; }
                }
                WaitForExit(processes, 2000);

                foreach (var process in processes)
                {
                    if (!HasExited(process)) return false;
                }
                return true;
            }
            finally
            {
                // The array from GetProcessesByName is disposed on every path, including the early
                // returns.
                foreach (var process in processes) process.Dispose();
            }
        }

        private static void RequestGracefulShutdown()
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Connect waits at most 500 ms for the running instance to accept the pipe.
                    client.Connect(500);
                    client.WriteByte(ShutdownCommand);
                    client.Flush();
                }
            }
            catch (IOException)
            {
                // すでに旧バージョンが終了中なら WaitForExit を続ける。
            }
            catch (TimeoutException)
            {
                // 旧バージョンが未応答でも、次の段階で終了状態を再確認する。
            }
        }

        private static void WaitForExit(Process[] processes, int timeoutMilliseconds)
        {
            // One deadline covers the whole array. For example, with 3000 ms, if the first process
            // takes 2500 ms to exit, the next gets about 500 ms, and any left after the deadline
            // get no wait.
            var deadline = Environment.TickCount + timeoutMilliseconds;
            foreach (var process in processes)
            {
                var remaining = deadline - Environment.TickCount;
                if (remaining > 0 && !HasExited(process))
                {
                    try { process.WaitForExit(remaining); } catch { }
                }
            }
        }

        private static bool HasExited(Process process)
        {
            // A process whose state cannot be read is treated as exited.
            try { return process.HasExited; } catch { return true; }
        }

        private static Process Start(string arguments)
        {
            var executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pochipeta", "current", "Pochipeta.exe");
            // Returns null when the installed executable is absent, which RestartTrayOnly treats
            // as failure.
            if (!File.Exists(executable)) return null;
            try
            {
                return Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = arguments,
                    UseShellExecute = true
                });
            }
            catch
            {
                // 起動できなければ null を返し、呼び出し側で失敗として扱う。
                return null;
            }
        }
    }
}
