using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Syderio.Fax
{
    /// <summary>
    /// 앱 지우기 — 복사기에서 팩스 연결을 끊고 PC에 남은 것을 말끔히 씁니다.
    /// 베껴 넣은 팩스 폴더는 일부러 남깁니다.
    /// </summary>
    internal static class Uninstall
    {
        public static readonly List<string> Results = new List<string>(); // 팩스대 칸에 보여줄 결과

        public static Action<string> Step;  // 하는 일을 창에 보여 주는 자리

        // 예약 파일 — MOVEFILE_DELAY_UNTIL_REBOOT, 다음 부팅 때 지움
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        public static void Run()
        {
            Results.Clear();
            FSys.StopAgent();
            TreeIssue.Forget(FLog.Dir);

            try
            {
                var s = FaxSettings.Load();
                foreach (var c in s.Copiers.Where(x => x.Push && x.AbbrNo != "")) // 짝이 있는 줄만
                {
                    try
                    {
                        Step?.Invoke("복사기에서 이 PC를 빼는 중이에요…\n" + c.Name + "  (" + c.Ip + ")");
                        var myIps = new HashSet<string>();
                        if (s.PcIp != "") myIps.Add(s.PcIp);   // 설정에 저장된 PC 주소
                        // A failed lookup is ignored, so the set may hold only the saved address,
                        // or nothing.
                        try { myIps.Add(Net.PcIpFor(c.Ip)); } catch { }  // 또는 실제로 이 복사기에 닿는 주소
                        // 주소록 줄 이름 — 찾을 때도 지울 때도 이 이름으로(이 복사기 칸 우선)
                        var myName = c.EntryName != "" ? c.EntryName : SetupForm.PcBookName(s.BookName, s.PcIp);
                        if (c.Maker == "canon")
                        {
                            var d = new CanonDriver(c.Ip) { AdminUser = c.User, AdminPw = c.Pw, Aid = "2" };
                            // 그룹에서 내 PC만 뺀다 — 비면 전달도 끈다
                            bool inGroup = int.TryParse(c.AbbrNo, out int entryNo);
                            bool groupEmpty = false, forwardOff = false, leftGroup = false;
                            if (inGroup) { try { d.RemoveGroupMember("Fax Tree", entryNo, out groupEmpty); leftGroup = true; } catch (Exception eg) { groupEmpty = false; FLog.W("캐논 그룹 멤버 빼기 오류 " + c.Ip + ": " + eg.Message); } }
                            // Forwarding is turned off only when this PC was the last group
                            // member, because other PCs still receive through it.
                            if (groupEmpty)
                            {
                                var box = new CanonFaxBox(c.Ip, c.User, c.Pw) { Log = m => FLog.W(c.Ip + " " + m) };
                                try { box.Login(); forwardOff = box.DeleteForward(); }
                                catch (Exception ef) { FLog.W("캐논 전달 끄기 오류 " + c.Ip + ": " + ef.Message); }
                            }
                            // A non-numeric AbbrNo skips both the group step and this entry
                            // removal.
                            bool idGone = inGroup && d.RemoveId(entryNo);   // 복사기에서 지운 것만 말한다
                            Results.Add(c.Name + ": " +
                                (!leftGroup ? "그룹에서 못 뺌" : !groupEmpty ? "그룹에서 내 PC만 뺌" : forwardOff ? "그룹·전달 정리(마지막 PC)" : "그룹 정리(마지막 PC) · 전달은 못 끔") + " · " +
                                (idGone ? "주소록 지움" : "주소록 없음"));
                            continue;
                        }
                        var r = SindohFaxBox.CleanupForUninstall(
                            c.Ip, s.BookName, c.AbbrNo, myName, myIps, s.FaxPort); // myName은 이 복사기 칸 이름
                        Results.Add(c.Name + ": " + r);
                    }
                    catch (Exception ex)
                    {
                        // Errors are caught per copier, so one switched-off copier does not stop
                        // the rest.
                        FLog.W("복사기 정리 실패 " + c.Ip + ": " + ex.Message);
                        Results.Add(c.Name + ": 정리 못 했어요 (복사기가 꺼져 있을 수 있어요)");
                    }
                }
            }
            catch (Exception ex) { FLog.W("복사기 정리 실패: " + ex.Message); }

            FSys.RemoveAutostart();
            FSys.RemoveDesktopShortcut();
            // Settings are deleted only after the copier loop has loaded them.
            FaxSettings.Delete();

            FLog.W("지움 (팩스 폴더는 남김)");
            // A running program cannot be deleted yet, so flag 0x4 with a null target asks Windows
            // to delete each file at the next reboot; failures are ignored.
            foreach (var p in new[] { FSys.InstalledExe, FSys.OldInstalledExe })
                try { if (File.Exists(p)) MoveFileEx(p, null, 0x4); } catch { }
        }
    }
}
