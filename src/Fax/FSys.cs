/*
 * Handles this PC's side of the fax agent. It copies the running exe into the per-user program
 * folder, registers it to start at logon with --agent, and puts shortcuts on the desktop and in
 * the fax folder. It opens the receive port in the Windows firewall, then starts the agent,
 * signals it to quit, or waits for it to come up. Setup and the agent share no memory; they
 * coordinate only through a named quit event and the alive.txt timestamp that TreeIssue keeps in
 * FLog.Dir. AgentAlive only reports success after StartAgent has set startedAt in the same
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Syderio.Fax
{
    /// <summary>이 PC에 하는 일 — 설치 자리, 자동 시작, 바탕화면 아이콘, 방화벽, 에이전트 켜고 끄기</summary>
    internal static class FSys
    {
        /// <summary>
        /// Registry Run key and value name for autostart, and the firewall rule name shared by
        /// FirewallAllow and FirewallRuleOk.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", RunName = "FaxTree", RuleName = "Fax Tree";

        public static string HomeExe { get { return Path.Combine(FLog.Dir, "FaxTree.exe"); } }
        /// <summary>
        /// The same path as HomeExe, so installing and autostart both point at one copy.
        /// </summary>
        public static string InstalledExe { get { return HomeExe; } }
        public static string OldInstalledExe { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FaxDoIt", "FaxDoIt.exe"); } }
        /// <summary>
        /// A .url file, not a shell link, so it can be written as plain text.
        /// </summary>
        static string DesktopItem { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Fax Tree.url"); } }
        /// <summary>
        /// MaxValue until StartAgent runs, so AgentAlive cannot succeed before an agent has been
        /// launched.
        /// </summary>
        static DateTime startedAt = DateTime.MaxValue;

        // 지금 도는 exe를 설치 자리로 베낌 (돌고 있는 옛 파일은 옆으로 치움)
        public static void InstallSelf()
        {
            // Normalised so it can be compared with HomeExe as full paths, ignoring case.
            string me = Path.GetFullPath(Application.ExecutablePath);
            Directory.CreateDirectory(FLog.Dir);
            // When already running from the install location, nothing is copied.
            if (!string.Equals(me, Path.GetFullPath(HomeExe), StringComparison.OrdinalIgnoreCase))
            {
                // Overwrites the installed copy; this fails while that copy is running, because
                // Windows will not overwrite an executable in use.
                try { File.Copy(me, HomeExe, true); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // A running exe can still be renamed, so the old one is moved aside under a
                    // tick-stamped .old name and the copy is retried.
                    File.Move(HomeExe, HomeExe + "." + DateTime.Now.Ticks + ".old");
                    File.Copy(me, HomeExe, true);
                }
                // Removes the downloaded-file mark from the installed copy only.
                InetMark.Clear(HomeExe);
            }
            // Deletes the old-location exe; any failure is ignored.
            try { if (File.Exists(OldInstalledExe)) File.Delete(OldInstalledExe); } catch { }
        }

        public static void SetAutostart()
        {
            // Quoting the path keeps spaces in it intact; the value starts the installed exe in
            // agent mode at logon.
            try { using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue(RunName, "\"" + InstalledExe + "\" --agent"); }
            catch (Exception e) { FLog.W("자동 시작 못 넣음: " + e.Message); }
        }

        public static void RemoveAutostart()
        {
            // A missing key or value is not an error here.
            try { using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true)) if (k != null) k.DeleteValue(RunName, false); }
            catch (Exception e) { FLog.W("자동 시작 못 뺌: " + e.Message); }
        }

        // 바탕화면에 팩스 폴더를 여는 'Fax Tree' 아이콘
        public static void DesktopShortcut(string folder)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DesktopItem));
                // The folder path becomes a file URI, so opening the shortcut opens the folder.
                File.WriteAllText(DesktopItem, "[InternetShortcut]\r\nURL=" + new Uri(Path.GetFullPath(folder)).AbsoluteUri + "\r\n");
            }
            catch (Exception e) { FLog.W("바탕화면 아이콘 못 만듦: " + e.Message); }
        }

        public static void RemoveDesktopShortcut()
        {
            try { if (File.Exists(DesktopItem)) File.Delete(DesktopItem); }
            catch (Exception e) { FLog.W("바탕화면 아이콘 못 지움: " + e.Message); }
        }

        // 팩스 폴더에 Windows 방화벽 설정을 여는 아이콘 (막혔을 때 직접 열어 보게)
        public static void FirewallShortcut(string folder)
        {
            try
            {
                // Points at the firewall control panel item in the system folder; the shortcut is
                // skipped if that file is absent.
                string cpl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "firewall.cpl");
                if (!File.Exists(cpl)) { FLog.W("방화벽 설정 아이콘: firewall.cpl 없음"); return; }
                File.WriteAllText(Path.Combine(folder, "방화벽 설정.url"), "[InternetShortcut]\r\nURL=" + new Uri(cpl).AbsoluteUri + "\r\n");
            }
            catch (Exception e) { FLog.W("방화벽 설정 아이콘 못 만듦: " + e.Message); }
        }

        // 받기 포트를 Windows 방화벽에서 허용 (관리자 권한을 물음)
        public static void FirewallAllow(int port)
        {
            try
            {
                // Deleting the rule before adding it keeps a rerun from leaving duplicate rules; &
                // runs the add whether or not the delete found anything. The runas verb asks for
                // elevation, and if the user declines, Process.Start throws and the catch logs it.
                var p = Process.Start(new ProcessStartInfo("cmd.exe", "/c netsh advfirewall firewall delete rule name=\"" + RuleName + "\" & netsh advfirewall firewall add rule name=\"" + RuleName +
                    "\" dir=in action=allow protocol=TCP localport=" + port) { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
                // Waits at most 30 seconds for the elevated command.
                p.WaitForExit(30000);
                FLog.W("방화벽 허용: 포트 " + port);
            }
            catch (Exception e) { FLog.W("방화벽 허용 못 함: " + e.Message); }
        }

        // 방화벽 규칙이 그대로 있는지 — 확인이 안 되면 예외가 부른 쪽으로 감
        public static bool FirewallRuleOk(int port)
        {
            // Unlike FirewallAllow, this catches nothing, so a failure to run netsh reaches the
            // caller.
            var p = Process.Start(new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"" + RuleName + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true });
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10000);
            // True if any output line of the rule listing contains the port number as text.
            return o.Split('\n').Any(l => l.Contains(port.ToString()));
        }

        public static void StartAgent()
        {
            // Recorded just before launch so AgentAlive can ignore alive marks written by an
            // earlier agent.
            startedAt = DateTime.UtcNow;
            Process.Start(InstalledExe, "--agent");
        }

        // 돌고 있는 에이전트에 끝내라는 신호
        public static void StopAgent()
        {
            try
            {
                EventWaitHandle q;
                // Sets the agent's named quit event if one exists, then waits 800 ms to give it
                // time to exit; with no agent running, nothing happens.
                if (EventWaitHandle.TryOpenExisting(@"Local\FaxDoItQuit", out q)) using (q) { q.Set(); Thread.Sleep(800); }
            }
            catch (Exception e) { FLog.W("에이전트 끄기 신호 실패: " + e.Message); }
        }

        // 띄운 에이전트가 켜졌다고 표시(TreeIssue.Alive)할 때까지 기다림
        public static bool AgentAlive(int ms)
        {
            // Polls every 300 ms; the do loop checks at least once, even when ms is 0.
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            do
            {
                // Accepts a mark written up to one second before startedAt. An unreadable alive
                // file reads as MinValue and never passes.
                if (TreeIssue.LastAlive(FLog.Dir) >= startedAt.AddSeconds(-1)) return true;
                Thread.Sleep(300);
            } while (DateTime.UtcNow < until);
            return false;
        }

        public static void OpenFolder(string folder)
        {
            // Creates the folder first, so opening it does not fail on a missing path.
            try { Directory.CreateDirectory(folder); Process.Start(folder); }
            catch (Exception e)
            {
                // Used only when the shell open throws; if this also fails, the first error is
                // logged.
                try { Process.Start("xdg-open", "\"" + folder + "\""); }   // Windows 밖(Mono)에서는 폴더를 이렇게 엶
                catch { FLog.W("폴더 못 엶: " + e.Message); }
            }
        }
    }

    /// <summary>인터넷에서 받은 파일 표시(Zone.Identifier)를 지움 — 없으면 아무것도 안 함</summary>
    internal static class InetMark
    {
        /// <summary>
        /// Called directly because the alternate data stream name path:Zone.Identifier is handled
        /// by the Win32 call.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool DeleteFile(string name);

        public static void Clear(string path)
        {
            // A missing stream makes the call return false, which is ignored; any exception is
            // swallowed too.
            try { DeleteFile(path + ":Zone.Identifier"); } catch { }
        }
    }

    /// <summary>에이전트 살아 있음 표시와 문제 기록 (프로그램 폴더에)</summary>
    internal static class TreeIssue
    {
        static string AliveFile(string dir) { return Path.Combine(dir, "alive.txt"); }
        static string IssueFile(string dir) { return Path.Combine(dir, "issues.txt"); }

        public static void Alive(string dir)
        {
            // Stores the current UTC time as a tick count; write errors are ignored.
            try { Directory.CreateDirectory(dir); File.WriteAllText(AliveFile(dir), DateTime.UtcNow.Ticks.ToString()); } catch { }
        }

        public static DateTime LastAlive(string dir)
        {
            // Missing, unreadable or garbled content all return MinValue, which callers treat as
            // never alive.
            try { return new DateTime(long.Parse(File.ReadAllText(AliveFile(dir)).Trim()), DateTimeKind.Utc); }
            catch { return DateTime.MinValue; }
        }

        // 마지막 표시가 한참 전인데 PC는 그 전부터 켜져 있었음 = 에이전트만 꺼져 있었음
        public static bool WasOff(string dir)
        {
            DateTime last = LastAlive(dir);
            // No mark at all is not counted as an outage.
            if (last == DateTime.MinValue) return false;
            // Boot time is now minus milliseconds since startup; masking with int.MaxValue keeps
            // the count non-negative after TickCount wraps around.
            DateTime now = DateTime.UtcNow, boot = now.AddMilliseconds(-(Environment.TickCount & int.MaxValue));
            // Example: last mark 30 minutes ago and boot 2 hours ago gives true; last mark 30
            // minutes ago but boot 5 minutes ago gives false, since the PC itself was off.
            return last < now.AddMinutes(-10) && boot < last;
        }

        public static void Report(string dir, string code, string detail, Action<string> log)
        {
            // Each line is local time, code and detail separated by tabs; write errors are
            // ignored.
            try { Directory.CreateDirectory(dir); File.AppendAllText(IssueFile(dir), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + code + "\t" + detail + Environment.NewLine); } catch { }
            // The log callback still runs even if the file write failed; an empty detail adds no
            // trailing space.
            if (log != null) log("문제 기록: " + code + (detail != "" ? " " + detail : ""));
        }

        public static void Forget(string dir)
        {
            // Each file is deleted separately, so a failure on one does not stop the other.
            foreach (var p in new[] { AliveFile(dir), IssueFile(dir) }) try { File.Delete(p); } catch { }
        }
    }

    /// <summary>트레이 아이콘 파수꾼 — 아이콘이 없어지면 다시 붙이고 알림</summary>
    internal static class TrayGuard
    {
        public static void Attach(NotifyIcon tray, Action<string> onReadd)
        {
            // A Forms timer, so Tick runs on the UI thread that owns the tray icon.
            var t = new System.Windows.Forms.Timer { Interval = 60 * 1000 };
            t.Tick += (s, e) =>
            {
                // Does nothing while the icon still looks present.
                if (Present(tray)) return;
                // Turning Visible off and on again registers the icon with the shell a second
                // time.
                tray.Visible = false; tray.Visible = true;
                if (onReadd != null) onReadd("트레이 아이콘이 사라져서 다시 붙임");
            };
            t.Start();
        }

        /// <summary>
        /// Counts as present only when the icon exists, is visible and has an image.
        /// </summary>
        public static bool Present(NotifyIcon tray) { return tray != null && tray.Visible && tray.Icon != null; }
    }
}
