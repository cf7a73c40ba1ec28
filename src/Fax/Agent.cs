/*
 * Runs a tray-only Windows Forms agent that periodically pulls faxes from copier fax boxes, can
 * host a server for copiers that push faxes, and checks over time for updates, firewall rules and
 * changed PC addresses. The constructor builds the tray menu and a set of UI timers. Each tick
 * hands slow work to a thread or the thread pool, and results come back to the UI thread through
 * the ui context before the tray is touched. The fields busy, healBusy, updating, firewallBroken
 * and pendingUpdateUrl coordinate those threads, and a named event lets another process end the
 * message loop.
 */
namespace Syderio.Fax {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Keeps the message loop alive without a main form, so the process lives until ExitThread is
    /// called or the self-update path calls Environment.Exit.
    /// </summary>
    internal class Agent : ApplicationContext {
        private readonly NotifyIcon tray;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Created on the constructing UI thread, so background work can Post tray changes back to
        /// that thread instead of touching the NotifyIcon directly.
        /// </summary>
        private readonly SynchronizationContext ui;
        private EventWaitHandle quit;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked.Exchange in Run, so at most one fetch
        /// thread runs at a time; Run's finally sets it back to 0.
        /// </summary>
        private int busy = 0;
        private System.Windows.Forms.Timer healTimer;
        /// <summary>
        /// Same guard as busy, used only by SelfHeal, so a slow repair pass is never overlapped by
        /// the next 20-minute tick.
        /// </summary>
        private int healBusy = 0;
        private System.Windows.Forms.Timer updateTimer;
        /// <summary>
        /// Set when a self-update starts and cleared only when it fails, so while an update is in
        /// progress further checks and balloon clicks do not start another one.
        /// </summary>
        private bool updating = false;
        /// <summary>
        /// Set by CheckFirewall on a pool thread and read on a balloon click, so the next click
        /// re-allows the port instead of opening the folder.
        /// </summary>
        private bool firewallBroken = false;

        public Agent() {
            ui = new WindowsFormsSynchronizationContext();
            ContextMenuStrip menu = new ContextMenuStrip();
            // Settings are reloaded on every click, so a folder changed in the settings window
            // applies without restarting the agent.
            menu.Items.Add("팩스 폴더 열기", null, (s, e) => FSys.OpenFolder(FaxSettings.Load().Folder));
            menu.Items.Add("지금 팩스 가져오기", null, (s, e) => Run(true));
            menu.Items.Add("설정", null, (s, e) => System.Diagnostics.Process.Start(Application.ExecutablePath));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Fax Tree 지우기", null, (s, e) => System.Diagnostics.Process.Start(Application.ExecutablePath, "--uninstall"));
            tray = new NotifyIcon() { Icon = FUI.AppIcon, Text = "Fax Tree - 받은 팩스를 PC로", ContextMenuStrip = menu, Visible = true };
            // 트레이 아이콘 파수꾼: 아이콘이 사라져 다시 붙이면 기록
            TrayGuard.Attach(tray, m => { FLog.W(m); TreeIssue.Report(FLog.Dir, "tray_readd", "", FLog.W); });
            if (TreeIssue.WasOff(FLog.Dir)) { FLog.W("PC는 켜져 있었는데 한동안 꺼져 있었음"); TreeIssue.Report(FLog.Dir, "was_off", "", FLog.W); }
            TreeIssue.Alive(FLog.Dir);
            // Calls Alive every 30000 ms for as long as the agent runs; the shown code never stops
            // this timer.
            System.Windows.Forms.Timer aliveT = new System.Windows.Forms.Timer() { Interval = 30000 };
            aliveT.Tick += (s, e) => TreeIssue.Alive(FLog.Dir);
            aliveT.Start();
            FLog.W("켜짐(시계 옆 아이콘) · 아이콘 붙음=" + TrayGuard.Present(tray));
            tray.DoubleClick += (s, e) => FSys.OpenFolder(FaxSettings.Load().Folder);
            // 알림 풍선을 누르면: 업데이트가 있으면 업데이트, 방화벽이 막혔으면 다시 허용, 아니면 폴더 열기
            tray.BalloonTipClicked += (s, e) => {
                // Checked in priority order: when both an update balloon and a firewall balloon
                // have been shown, the first click starts the update and firewallBroken stays set
                // for a later click.
                if (pendingUpdateUrl != "") DoSelfUpdate(pendingUpdateUrl);
                else if (firewallBroken) { firewallBroken = false; FSys.FirewallAllow(FaxSettings.Load().FaxPort); }
                else FSys.OpenFolder(FaxSettings.Load().Folder);
            };

            // 다른 실행에서 종료 신호를 보내면 끝냄
            quit = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\FaxDoItQuit");
            // The background thread blocks on the auto-reset event; when another process sets it,
            // ExitThread is posted to the UI thread, which leads to ExitThreadCore below.
            // IsBackground keeps this waiting thread from holding the process open.
            new Thread(() => { quit.WaitOne(); ui.Post(_ => ExitThread(), null); }) { IsBackground = true }.Start();

            // The first fetch comes 15 s after start. Each tick then rewrites Interval from
            // IntervalMin: 5 gives 5*60*1000 = 300000 ms, and 0 or a negative value is clamped to
            // 1 minute. A changed setting therefore applies from the following tick.
            timer = new System.Windows.Forms.Timer() { Interval = 15000 };
            timer.Tick += (s, e) => { timer.Interval = Math.Max(1, FaxSettings.Load().IntervalMin) * 60 * 1000; Run(false); };
            timer.Start();
            // 자가복구: 60초 뒤 첫 점검, 이후 20분마다
            healTimer = new System.Windows.Forms.Timer() { Interval = 60 * 1000 };
            // Only the first tick uses the 60 s interval. The work goes to the thread pool so
            // copier network calls do not freeze the tray.
            healTimer.Tick += (s, e) => {
                healTimer.Interval = 20 * 60 * 1000;
                ThreadPool.QueueUserWorkItem(_ => SelfHeal());
            };
            healTimer.Start();
            FLog.W("에이전트 시작");
            // 직접 받기가 있으면 팩스 수신 서버도 띄움
            FaxSettings sc = FaxSettings.Load();
            // The server is created only here at startup, and only when at least one copier is set
            // to Push.
            if (sc.Copiers.Any(x => x.Push)) {
                DavServer.Kind = "Fax"; DavServer.Password = sc.DavPw;
                try {
                    // The IP-list lambda reloads settings whenever the server calls it, so edits
                    // to push copiers apply at once. The arrival callback posts its balloon to the
                    // UI thread. Any exception from construction or Start is caught, and the agent
                    // keeps running without the server.
                    new DavServer(sc.FaxPort, FaxSafeFolder, () => FaxSettings.Load().Copiers.Where(x => x.Push).Select(x => x.Ip).ToList(),
                        path => ui.Post(_ => tray.ShowBalloonTip(6000, "Fax Tree", "팩스가 도착했어요. 눌러서 폴더 열기", ToolTipIcon.Info), null)).Start();
                } catch (Exception ex) { FLog.W("팩스 받기 서버 못 켬: " + ex.Message); }
            }
            // 자동 업데이트: 앱 켜짐 2분 뒤 첫 확인, 이후 6시간마다
            updateTimer = new System.Windows.Forms.Timer() { Interval = 6 * 60 * 60 * 1000 };
            updateTimer.Tick += (s, e) => CheckForUpdate();
            updateTimer.Start();
            System.Windows.Forms.Timer updFirst = new System.Windows.Forms.Timer() { Interval = 2 * 60 * 1000 };
            updFirst.Tick += (s, e) => { updFirst.Stop(); updFirst.Dispose(); CheckForUpdate(); };
            updFirst.Start();
            // 방화벽 점검: 켜짐 90초 뒤 첫 확인, 이후 30분마다
            // 직접 받기 복사기가 하나라도 있을 때만
            if (sc.Copiers.Any(x => x.Push)) {
                // fwTimer is created by its field initializer, which runs before this constructor
                // body, so it is already non-null here.
                fwTimer.Interval = 30 * 60 * 1000;
                fwTimer.Tick += (s, e) => CheckFirewall();
                fwTimer.Start();
                System.Windows.Forms.Timer fwFirst = new System.Windows.Forms.Timer() { Interval = 90 * 1000 };
                fwFirst.Tick += (s, e) => { fwFirst.Stop(); fwFirst.Dispose(); CheckFirewall(); };
                fwFirst.Start();
            }
        }
        private readonly System.Windows.Forms.Timer fwTimer = new System.Windows.Forms.Timer();
        // 새 버전 알림이 떠 있는 동안 풍선을 누르면 자동 업데이트
        private string pendingUpdateUrl = "";

        // 방화벽 규칙이 있는지 확인 → 사라졌으면 알림(풍선 누르면 다시 허용)
        private void CheckFirewall() {
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    if (!FSys.FirewallRuleOk(FaxSettings.Load().FaxPort)) {
                        firewallBroken = true;
                        TreeIssue.Report(FLog.Dir, "fw_blocked", "", FLog.W);
                        ui.Post(__ => { tray.BalloonTipTitle = "Fax Tree"; tray.BalloonTipText = "방화벽에서 막혔어요. 눌러서 다시 켜기"; tray.BalloonTipIcon = ToolTipIcon.Warning; tray.ShowBalloonTip(20000); }, null);
                    }
                } catch (Exception ex) { FLog.W("방화벽 확인 실패: " + ex.Message); }
            });
        }

        // 새 버전 확인 → 있으면 알림(누르면 내려받아 교체)
        private void CheckForUpdate() {
            // Checked on the UI thread before queuing. When a newer build is found, the URL is
            // stored before the balloon is posted, so a click always finds it, and a later check
            // replaces it with the newest URL.
            if (updating) return;
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    string url;
                    if (License.CheckUpdate("FaxDoIt", License.BuildUnixSec(), out url)) {
                        pendingUpdateUrl = url;
                        ui.Post(__ => { tray.BalloonTipTitle = "Fax Tree 업데이트"; tray.BalloonTipText = "새 버전이 있어요. 눌러서 지금 업데이트해요"; tray.BalloonTipIcon = ToolTipIcon.Info; tray.ShowBalloonTip(20000); }, null);
                    }
                } catch (Exception ex) { FLog.W("업데이트 확인 실패: " + ex.Message); }
            });
        }

        // 받아 교체하고 재시작
        private void DoSelfUpdate(string url) {
            // Runs on the UI thread from the balloon click. Clearing pendingUpdateUrl first makes
            // further clicks fall through to the firewall or folder branch.
            if (updating) return;
            updating = true;
            pendingUpdateUrl = "";
            ThreadPool.QueueUserWorkItem(_ => {
                string zip = null, tmp = null;
                try {
                    ui.Post(__ => tray.ShowBalloonTip(4000, "Fax Tree", "업데이트 받는 중…", ToolTipIcon.Info), null);
                    // The GUID in "N" format gives 32 hex digits, so each download and extraction
                    // gets fresh names that cannot collide with leftovers.
                    zip = Path.Combine(Path.GetTempPath(), "FaxTreeUpd_" + Guid.NewGuid().ToString("N") + ".zip");
                    using (System.Net.WebClient wc = new System.Net.WebClient()) wc.DownloadFile(url, zip);
                    tmp = Path.Combine(Path.GetTempPath(), "FaxTreeUpd_" + Guid.NewGuid().ToString("N"));
                    System.IO.Compression.ZipFile.ExtractToDirectory(zip, tmp);
                    // Only the top level of the extracted folder is searched, and the first .exe
                    // found is taken. A file under 10240 bytes counts as a bad download.
                    string exe = Directory.GetFiles(tmp, "*.exe").FirstOrDefault();
                    if (exe == null || new FileInfo(exe).Length < 10240) throw new Exception("받은 파일이 이상해요");
                    // Up to 12 attempts. After an IOException or UnauthorizedAccessException, the
                    // current file is moved aside and the loop waits 400 ms, so at most about
                    // 11*400 = 4.4 s is spent waiting. Any other exception, or the twelfth
                    // failure, goes to the outer catch.
                    for (int i = 0; i < 12; i++) {
                        try { File.Copy(exe, FSys.HomeExe, true); InetMark.Clear(FSys.HomeExe); break; }
                        catch (Exception ex) {
                            if (i == 11 || !(ex is IOException || ex is UnauthorizedAccessException)) throw;
                            // The tick count in the suffix gives each moved file a unique name,
                            // and a failed move is ignored so the loop simply tries the copy
                            // again.
                            try { if (File.Exists(FSys.HomeExe)) File.Move(FSys.HomeExe, FSys.HomeExe + "." + DateTime.Now.Ticks + ".old"); } catch { }
                            Thread.Sleep(400);
                        }
                    }
                    FLog.W("자동 업데이트 적용 → 재시작");
                    ui.Post(__ => tray.ShowBalloonTip(4000, "Fax Tree", "업데이트 완료! 다시 시작해요", ToolTipIcon.Info), null);
                    // The replacement starts with --agent while this process is still alive, and
                    // this process then ends itself below.
                    System.Diagnostics.Process.Start(FSys.HomeExe, "--agent");
                    Thread.Sleep(300);
                    // Exit skips the finally below, so the download is removed here.
                    try { File.Delete(zip); Directory.Delete(tmp, true); } catch { }
                    // Environment.Exit does not go through ExitThreadCore, so the icon is hidden
                    // here to keep it from lingering in the notification area.
                    tray.Visible = false; Environment.Exit(0);
                } catch (Exception ex) {
                    // Clearing updating lets the 6-hour check offer the update again later.
                    FLog.W("자동 업데이트 실패: " + ex.Message); updating = false;
                    ui.Post(__ => tray.ShowBalloonTip(6000, "Fax Tree", "업데이트에 실패했어요. 나중에 다시 해볼게요", ToolTipIcon.Warning), null);
                } finally {
                    try { if (zip != null) File.Delete(zip); } catch { }
                    try { if (tmp != null) Directory.Delete(tmp, true); } catch { }
                }
            });
        }

        // 저장 폴더를 못 쓰면 대체 폴더(FaxTree)로 바꿔 저장, 그것도 못 쓰면 원래 폴더
        private string FaxSafeFolder() {
            var fs = FaxSettings.Load();
            string folder;
            if (SaveFolder.CanWrite(fs.Folder)) folder = fs.Folder;
            else {
                string fb = SaveFolder.Fallback("FaxTree");
                if (SaveFolder.CanWrite(fb)) {
                    if (!string.Equals(fs.Folder, fb, StringComparison.OrdinalIgnoreCase)) {
                        fs.Folder = fb; fs.Save(); try { FSys.DesktopShortcut(fb); } catch { } FLog.W("받는 중 저장 폴더 못 써서 바꿈 → " + fb);
                        ui.Post(_ => tray.ShowBalloonTip(6000, "Fax Tree", "저장 폴더가 막혀 '" + fb + "'로 바꿨어요", ToolTipIcon.Warning), null);
                    }
                    folder = fb;
                } else folder = fs.Folder;
            }
            return folder;
        }

        /// <summary>
        /// Stays true until the first Run finishes, even a failed one, because the finally clears
        /// it; that first pass gives Fetch 300 instead of 100.
        /// </summary>
        private bool firstRun = true;
        // 팩스함 접근 실패 경고: 트레이 풍선으로 한 번만(실패가 풀리면 다시 알림)
        private readonly HashSet<string> warned = new HashSet<string>();
        private void Run(bool manual) {
            if (Interlocked.Exchange(ref busy, 1) == 1) return; // 가져오기 중첩 거절
            // A dedicated background thread keeps slow copiers off the UI thread, and IsBackground
            // lets the process exit during a fetch.
            new Thread(() => {
                int n = 0; bool failed = false;
                try {
                    FaxSettings s = FaxSettings.Load();
                    // Mode 2 skips fetching entirely, and only a manual run explains why. Mode 0
                    // passes true to Sindoh's Fetch and 7 to Canon's; other modes pass false and
                    // 0.
                    if (s.Mode == 2) {
                        if (manual) ui.Post(_ => tray.ShowBalloonTip(5000, "Fax Tree", "지금은 '복사기 함에만 보관'으로 돼 있어요. 설정에서 바꿀 수 있어요.", ToolTipIcon.Info), null);
                    } else foreach (FaxCopier c in s.Copiers) {
                        try {
                            if (c.Push) continue; // 직접 보내는 복사기는 가져오기 대상 아님
                            if (c.SindohBox) {
                                SindohFaxBox sb = new SindohFaxBox(c.Ip, c.BoxNo); sb.Log = m => FLog.W(c.Ip + " " + m);
                                // FaxSafeFolder is called for each copier, so a fallback switch
                                // made during one copier applies to the next in the same pass.
                                n += sb.Fetch(FaxSafeFolder(), firstRun ? 300 : 100, s.Mode == 0).Count;
                                warned.Remove(c.Ip); continue;
                            }
                            CanonFaxBox b = new CanonFaxBox(c.Ip, c.User, c.Pw); b.Log = m => FLog.W(c.Ip + " " + m);
                            n += b.Fetch(FaxSafeFolder(), firstRun ? 300 : 100, false, s.Mode == 0 ? 7 : 0).Count;
                            warned.Remove(c.Ip); // 접근 성공 → 경고 기록 해제(다음 실패는 다시 알림)
                        } catch (Exception ex) {
                            // failed keeps a manual run from also showing "no new faxes" when its
                            // warning has already been shown.
                            FLog.W(c.Ip + " 가져오기 실패: " + ex.Message); failed = true;
                            // 수동은 매번, 자동은 한 번만 알림
                            if (manual || !warned.Contains(c.Ip)) {
                                warned.Add(c.Ip);
                                // The login message is chosen only when the exception text
                                // contains that phrase; every other error gets the connection
                                // message.
                                string msg = ex.Message.Contains("로그인 실패") ? c.Name + " 로그인이 안 돼요. 트레이 아이콘 → 설정에서 비밀번호를 다시 넣어 주세요."
                                                                                : c.Name + " 팩스함에 연결이 안 돼요. 복사기가 켜져 있는지 확인해 주세요.";
                                ui.Post(_ => tray.ShowBalloonTip(8000, "Fax Tree", msg, ToolTipIcon.Warning), null);
                            }
                        }
                    }
                } catch (Exception ex) { FLog.W("오류: " + ex); } finally {
                    // This also runs when loading settings throws. The arrival balloon appears for
                    // n > 0 even if some copiers failed. busy is released last, so a new Run
                    // starts only after these balloons are queued.
                    firstRun = false;
                    if (n > 0) ui.Post(_ => tray.ShowBalloonTip(6000, "Fax Tree", "팩스 " + n + "건이 도착했어요. 눌러서 폴더 열기", ToolTipIcon.Info), null);
                    else if (manual && !failed) ui.Post(_ => tray.ShowBalloonTip(4000, "Fax Tree", "새 팩스가 없어요.", ToolTipIcon.Info), null);
                    Interlocked.Exchange(ref busy, 0);
                }
            }) { IsBackground = true }.Start();
        }

        // 자가복구: 복사기의 PC 주소가 바뀌었는지 확인 → 바뀌었으면 그 복사기 그룹을 새로 맞추고 기록
        private void SelfHeal() {
            if (Interlocked.Exchange(ref healBusy, 1) == 1) return;
            try {
                FaxSettings s = FaxSettings.Load();
                List<FaxCopier> pushers = s.Copiers.Where(x => x.Push).ToList();
                if (pushers.Count == 0) return;
                string oldIp = s.PcIp;   // 첫 복사기를 고치며 s.PcIp가 바뀌어도 나머지 복사기도 옛 주소로 견줌
                foreach (FaxCopier c in pushers) {
                    try {
                        string cur = Net.PcIpFor(c.Ip);
                        if (cur == "") continue; // 경로를 모르면 판단 안 함(거짓 양성 방지)
                        bool changed = cur != oldIp;
                        // Holds only the previously saved address, or nothing when none is saved,
                        // and is passed to AddWebdav on both maker paths.
                        HashSet<string> ourIps = new HashSet<string>();
                        if (oldIp != "") ourIps.Add(oldIp);
                        // A saved EntryName is reused; otherwise the name is built from BookName
                        // and the current address.
                        string entry = c.EntryName != "" ? c.EntryName : SetupForm.PcBookName(s.BookName, cur);
                        if (c.Maker == "canon") {
                            if (!changed) continue;
                            string canonEntry = SetupForm.PcBookName(s.BookName, cur);
                            var cd = new DavInfo() { Port = s.FaxPort, WellUse = false, Pw = s.DavPw };
                            CanonDriver cv = new CanonDriver(c.Ip) { AdminUser = c.User, AdminPw = c.Pw, Aid = "2" };
                            int num = cv.AddWebdav(cur, cd, canonEntry, ourIps);
                            int rg = cv.EnsureGroupMember("Fax Tree", num);
                            CanonFaxBox cb = new CanonFaxBox(c.Ip, c.User, c.Pw) { Log = m => FLog.W(c.Ip + " " + m) };
                            cb.Login();
                            if (cb.ForwardState("Fax Tree") == "other") cb.DeleteForward();
                            // A FileFormat of "Tiff" sends "1"; any other value sends "2".
                            cb.EnableForward(rg, "Fax Tree", s.FileFormat == "Tiff" ? "1" : "2", false);
                            // The old number is removed only when it parses and differs from the
                            // new one. Both removals swallow errors, so a leftover entry does not
                            // stop the save below.
                            bool removed; if (int.TryParse(c.AbbrNo, out int oldN) && oldN != num) { try { cv.RemoveGroupMember("Fax Tree", oldN, out removed); } catch { } try { cv.RemoveId(oldN); } catch { } }
                            // Saving after each repaired copier keeps its new number even if a
                            // later copier fails.
                            c.AbbrNo = num.ToString(); c.EntryName = canonEntry; s.PcIp = cur; s.Save();
                            FLog.W("Fax Tree 자가복구(캐논): PC IP " + cur + "로 그룹 멤버·전달 다시 맞춤 (" + c.Ip + ")");
                            continue;
                        }
                        IDriver drv = Drivers.For(new CopierInfo() { Ip = c.Ip, Maker = c.Maker });
                        var di = new DavInfo() { Port = s.FaxPort, WellUse = false, Pw = s.DavPw };
                        int abbr = drv.AddWebdav(cur, di, entry, ourIps);
                        if (!Drivers.IsSpa(c.Ip)) SindohFaxBox.ClassicEnsureGroup(c.Ip, s.BookName, abbr.ToString());
                        else SindohFaxBox.EnsureGroupMember(c.Ip, s.BookName, abbr.ToString());
                        // Without a change, AbbrNo and PcIp are left as they are, even though
                        // AddWebdav and the group helper ran above.
                        if (changed) { c.AbbrNo = abbr.ToString(); s.PcIp = cur; s.Save(); FLog.W("Fax Tree 자가복구: PC IP " + cur + "로 주소록·그룹 다시 맞춤 (" + c.Ip + ")"); }
                    } catch (DuplicateNameException) { continue; }
                    catch (Exception ex) { FLog.W("Fax Tree 자가복구 실패 " + c.Ip + ": " + ex.Message); }
                }
            } catch (Exception ex) { FLog.W("Fax Tree 자가복구 오류: " + ex.Message); }
            finally { Interlocked.Exchange(ref healBusy, 0); }
        }

        /// <summary>
        /// Reached through ExitThread, as with the quit event. Disposing the icon removes it from
        /// the tray before the message loop ends.
        /// </summary>
        protected override void ExitThreadCore() {
            tray.Visible = false; tray.Dispose();
            base.ExitThreadCore();
        }
    }
}
