/*
 * Makes sure only one copy of the widget runs, and runs it from the per-user LocalApplicationData
 * AlriLin folder. Main first tries to relocate: if the executable lives anywhere else, it copies
 * itself there, launches that copy and exits. It then takes a session-local named mutex. If
 * another process already holds it, Main brings that instance's window forward when the instance
 * is current. Otherwise it kills that instance and waits for the mutex; only once it holds the
 * mutex does it show WidgetForm, and the mutex stays held until the form's message loop ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace AlriLin
{
    static class Program
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [STAThread]
        static void Main()
        {
            // A true result means the copy in the data folder has been launched, so this process
            // ends before touching the mutex or any UI.
            if (RelocateFromRestrictedFolder()) return;

            bool createdNew;
            // This asks for initial ownership; createdNew is false when another process in this
            // session already created the name, and then this thread does not own the mutex.
            using (Mutex mutex = new Mutex(true, "Local\\AlriLin.SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    // 发现老版本实例（启动时间早于当前 exe 最后写入时间）或无法激活的实例就直接杀掉，保证只保留新版
                    Process existing = FindExisting();
                    if (existing != null && !IsOlderBuild(existing) && ActivateExisting(existing))
                    {
                        return;
                    }
                    if (existing != null)
                    {
                        try { existing.Kill(); existing.WaitForExit(3000); } catch { }
                    }
                    // Waits up to four seconds for the killed process to release the mutex; when
                    // this thread does not hold it by then, no form starts. AbandonedMutexException
                    // means the killed owner never released it, and this thread now holds it.
                    bool owned = false;
                    try { owned = mutex.WaitOne(4000); }
                    catch (AbandonedMutexException) { owned = true; }
                    catch (ThreadInterruptedException) { }
                    catch (ObjectDisposedException) { }
                    if (!owned) return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new WidgetForm());
            }
        }

        /* 不在 %LOCALAPPDATA%\AlriLin 下运行时，先把自己拷贝过去（目标不存在或比自己旧时才拷贝），
           再从那里拉起新实例，本进程随即退出。 */
        static bool RelocateFromRestrictedFolder()
        {
            string self;
            try { self = Application.ExecutablePath; } catch { return false; }

            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "AlriLin");
            string targetExe = Path.Combine(appData, "AlriLin.exe");
            try
            {
                if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(targetExe), StringComparison.OrdinalIgnoreCase))
                {
                    return false; // 已经跑在真正的工作目录里
                }
                Directory.CreateDirectory(appData);
                // Copies when there is no installed copy, or when the running file was written
                // later: a file written at 10:05 replaces an installed exe written at 09:00, while
                // an older file leaves the installed one alone and just launches it.
                bool needCopy = !File.Exists(targetExe)
                                || File.GetLastWriteTimeUtc(self) > File.GetLastWriteTimeUtc(targetExe);
                if (needCopy)
                {
                    Exception copyErr = null;
                    // Makes up to four attempts, pausing 350 ms after each failure, which gives a
                    // locked target time to be released.
                    for (int attempt = 0; attempt < 4; attempt++)
                    {
                        try { File.Copy(self, targetExe, true); copyErr = null; break; }
                        catch (Exception cex) { copyErr = cex; Thread.Sleep(350); }
                    }
                    // File.Copy 重试几次仍失败时，改用 cmd /c copy 兜底
                    if (copyErr != null)
                    {
                        CopyViaCommand(self, targetExe);
                    }
                }
                // The launch goes ahead whenever a file exists at the target, even when this run's
                // copy did not succeed.
                if (!File.Exists(targetExe)) return false;
                ProcessStartInfo psi = new ProcessStartInfo(targetExe);
                psi.WorkingDirectory = appData;
                psi.UseShellExecute = true;
                Process.Start(psi);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /* 由一个独立的 cmd.exe 进程执行 copy，作为 File.Copy 失败时的兜底 */
        private static void CopyViaCommand(string src, string dst)
        {
            try
            {
                // Paths containing a double quote or percent sign are refused, since cmd would
                // misread the quoting or expand them.
                if (src == null || dst == null || src.IndexOfAny(new[] { '"', '%' }) >= 0 || dst.IndexOfAny(new[] { '"', '%' }) >= 0) return;
                string cmd = Environment.GetEnvironmentVariable("ComSpec");
                if (string.IsNullOrEmpty(cmd)) cmd = "cmd.exe";
                ProcessStartInfo psi = new ProcessStartInfo(cmd, "/c copy /Y \"" + src + "\" \"" + dst + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    if (p != null) p.WaitForExit(8000);
                }
            }
            catch
            {
            }
        }

        // 与当前进程同名、但 ID 不同的那个进程
        private static Process FindExisting()
        {
            try
            {
                Process self = Process.GetCurrentProcess();
                // ProcessName is the executable name without extension, so any running process
                // with the same file name matches wherever it lives; the first one other than this
                // process is returned.
                foreach (Process p in Process.GetProcessesByName(self.ProcessName))
                {
                    if (p.Id != self.Id) return p;
                }
            }
            catch { }
            return null;
        }

        // 进程启动时间早于当前 exe 的最后写入时间，说明它跑的是旧版本
        private static bool IsOlderBuild(Process p)
        {
            // Both times are local. Example: exe written at 10:00 and other instance started at
            // 09:30 gives true, so Main kills it instead of activating it; any error counts as not
            // older.
            try { return p.StartTime < File.GetLastWriteTime(Application.ExecutablePath); }
            catch { return false; }
        }

        private static bool ActivateExisting(Process p)
        {
            try
            {
                // MainWindowHandle is zero when the process has no visible main window, for
                // instance while the widget is hidden, so the fixed window title is tried next.
                IntPtr hWnd = p.MainWindowHandle;
                if (hWnd == IntPtr.Zero) hWnd = FindWindow(null, "时间表");
                if (hWnd == IntPtr.Zero) return false;
                ShowWindowAsync(hWnd, /*SW_RESTORE*/ 9);
                SetForegroundWindow(hWnd);
                return true;
            }
            catch { return false; }
        }
    }
}
