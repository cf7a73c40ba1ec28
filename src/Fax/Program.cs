/*
 * Entry point for three modes chosen by the first argument: no argument opens the setup window,
 * --agent runs the tray agent, and --uninstall runs removal. The license check is skipped for
 * uninstall, so an expired install can still be removed. Uninstall runs on a background thread
 * while a small borderless window shows its progress; Uninstall.Step reports each stage to that
 * window, and a notice lists Uninstall.Results when removal ends. FLog appends timestamped lines
 * to log.txt in the per-user program folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Syderio.Fax
{
    // 시작점 — 인수 없음: 설정 창, --agent: 트레이 에이전트, --uninstall: 지우기
    internal static class Program
    {
        /// <summary>
        /// The product name passed to the license check, kept apart from the shown title "Fax
        /// Tree".
        /// </summary>
        const string App = "FaxDoIt";   // Agent가 License.CheckUpdate에 넘기는 이름

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Set before any window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only the first argument is looked at; any other value opens the setup window.
            string a = args.Length > 0 ? args[0] : "";
            // Runs before the license check.
            if (a == "--uninstall") { RunUninstall(); return; }
            string msg;
            // An invalid license shows the expired message and the program exits.
            if (!License.Ok(App, out msg)) { License.ShowExpired("Fax Tree", msg); return; }
            if (a == "--agent") Application.Run(new Agent());
            else Application.Run(new SetupForm());
        }

        // 지우기 — 묻고, 작은 창에 단계를 보여 주며 지운 뒤 결과를 알림
        static void RunUninstall()
        {
            // Returns without any change if the user declines.
            if (!FUI.Confirm(null, "Fax Tree를 지울까요?",
                    "이 PC에서 Fax Tree를 지우고,\n복사기에 넣어 둔 우리 주소록·그룹도 깔끔하게 정리할게요.\n\n받아 둔 팩스 PDF는 그대로 남아요 :)",
                    "네, 지울게요", "아니요")) return;
            // ControlBox is off, so the window cannot be closed while removal runs; it closes
            // itself when done.
            var f = new Form { Text = "Fax Tree", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false, MaximizeBox = false, ControlBox = false, BackColor = FUI.Paper, ClientSize = new Size(FUI.S(460), FUI.S(130)) };
            var lab = new Label { Text = "지우는 중이에요…", Font = FUI.F(12, true), ForeColor = FUI.Ink, Location = new Point(FUI.S(20), FUI.S(20)), Size = new Size(FUI.S(420), FUI.S(90)) };
            f.Controls.Add(lab);
            // Each stage message is marshalled onto the UI thread; once the window is gone
            // BeginInvoke throws, and that is ignored.
            Uninstall.Step = t => { try { f.BeginInvoke(new Action(() => lab.Text = t)); } catch { } };
            // Removal starts only after the window is shown, so its handle exists for BeginInvoke.
            f.Shown += (s, e) => new Thread(() =>
            {
                // An error is logged and the summary is still shown afterwards.
                try { Uninstall.Run(); }
                catch (Exception ex) { FLog.W("지우기 오류: " + ex); }
                // The final notice and Close must run on the UI thread.
                f.BeginInvoke(new Action(() =>
                {
                    FUI.Notice(f, "깔끔하게 지웠어요",
                        "그동안 Fax Tree를 써 주셔서 고마워요 :)\n\n" +
                        (Uninstall.Results.Count > 0 ? string.Join("\n", Uninstall.Results) : "복사기에 정리할 것은 없었어요") +
                        "\n\n받아 둔 팩스 PDF는 그대로 남아 있어요.");
                    f.Close();
                }));
            }) { IsBackground = true }.Start();
            // Keeps the message loop alive until the background thread closes the window.
            Application.Run(f);
        }
    }

    // 기록 — 프로그램 폴더(사용자별)의 log.txt에 날짜와 함께 한 줄씩
    internal static class FLog
    {
        /// <summary>
        /// Per-user local application data folder, also used for settings, the installed exe, and
        /// the alive and issue files.
        /// </summary>
        public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FaxTree");
        /// <summary>
        /// One lock for all callers, so lines written from several threads do not interleave.
        /// </summary>
        static readonly object lk = new object();

        public static void W(string m)
        {
            try
            {
                // Any failure is swallowed, so logging never throws.
                lock (lk)
                {
                    Directory.CreateDirectory(Dir);
                    File.AppendAllText(Path.Combine(Dir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + m + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
