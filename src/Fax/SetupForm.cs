/*
 * Finds copiers on the network, lets the user tick some of them and choose a save folder and file
 * format, then registers this PC on each ticked copier so that received faxes are forwarded to it.
 * Discovery runs on background threads in Find and AddManual, and each hands its results back
 * through BeginInvoke, where found and the checkbox list are extended together so that checks[i]
 * always belongs to found[i]. Install reads the form's values on the UI thread and then runs
 * InstallWork on an STA thread. InstallWork configures each copier through one of two
 * maker-specific paths, asks questions on the UI thread through Ask and OnUi, and finally saves
 * FaxSettings and restarts the agent. A bottom progress bar, driven by WaitStart, WaitSet and
 * WaitEnd, shows progress, and the installing and removing flags keep the window from closing
 * while work is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Syderio.Fax
{
    // Fax Tree 세팅창 — 흐름 = 다시 찾기 → 복사기 고르기 → 저장 폴더 → 설치하기 (설치돼 있으면 저장/지우기)
    //  ⚑ 캐논은 공장 비번 먼저 → 실패면 물어보기 → 계속 시도
    internal class SetupForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor. InstallWork rewrites its PcIp while configuring copiers
        /// and saves the whole object only after at least one copier succeeds.
        /// </summary>
        FaxSettings st;
        /// <summary>
        /// True only when saved settings exist and the home executable is on disk. It decides the
        /// main button's label and width and whether the remove button is built at all.
        /// </summary>
        readonly bool installed;

        /// <summary>
        /// Holds one CopierRow per copier, top to bottom. It grows with its content, and the
        /// ScrollView around it supplies the scrolling.
        /// </summary>
        readonly FlowLayoutPanel rows = new FlowLayoutPanel();
        ScrollView view;
        /// <summary>
        /// Parallel to found: checks[i] is the tick box for found[i]. Install pairs the two by
        /// index, so every add or clear must touch both lists.
        /// </summary>
        readonly List<CheckBox> checks = new List<CheckBox>();
        BufPanel rail;
        Panel body;
        Bitmap railIcon;
        /// <summary>
        /// Row height in logical pixels before FUI.S scaling. The constructor picks 50 for the
        /// small layout and 58 otherwise.
        /// </summary>
        int rowH = 58;

        /// <summary>
        /// Step labels painted on the left rail. StepNow returns a 1-based index into this array.
        /// </summary>
        static readonly string[] StepNames = { "복사기 고르기", "저장 폴더", "설치" };

        /// <summary>
        /// Copiers currently shown as rows, in the same order as checks. Only the UI thread appends
        /// to it.
        /// </summary>
        List<CopierInfo> found = new List<CopierInfo>();
        /// <summary>
        /// Always "Pdf" or "Tiff". It is seeded from the settings and changed by the two format
        /// buttons.
        /// </summary>
        string fmtChoice = "Pdf";
        Label status;
        TextBox folderBox;
        Button go, refind;
        /// <summary>
        /// Hidden radio buttons, one per FaxSettings.ModeNames entry. They only carry the saved
        /// mode, which Install reads back as the index of the checked one.
        /// </summary>
        RadioButton[] modes;
        RadioButton prFail, prAlways;

        // 하단 진행 막대 + %
        readonly WarmBar wbar = new WarmBar();
        readonly Label wpct = new Label();
        System.Windows.Forms.Timer wtick;
        /// <summary>
        /// Fractional percent behind the bar, so the 0.2 steps of the timer can build up even
        /// though the bar itself takes an int.
        /// </summary>
        double wval;

        // 팩스 보드가 없는 복사기 IP
        HashSet<string> NoFax = new HashSet<string>();

        /// <summary>
        /// While either flag is set, the FormClosing handler cancels the close and shows a wait
        /// message instead.
        /// </summary>
        bool installing, removing;

        // 왼쪽 단계 표시의 현재 단계
        int StepNow()
        {
            // Step 1 while nothing is ticked; step 2 when something is ticked but the folder box
            // is blank or whitespace; step 3 when both are filled in.
            if (!checks.Any(c => c.Checked)) return 1;
            return (folderBox == null || folderBox.Text.Trim() == "") ? 2 : 3;
        }

        /// <summary>
        /// Empties the rows and the tick boxes together. The caller is responsible for resetting
        /// found in the same step, as Find does.
        /// </summary>
        void RowsClear()
        {
            rows.Controls.Clear();
            checks.Clear();
            view.Relayout();
            rail.Invalidate();
        }

        /// <summary>
        /// Adds one row and one entry to checks. The caller must add c to found in the same order
        /// so the indexes stay paired.
        /// </summary>
        void RowAdd(CopierInfo c, string note, bool blocked, bool on)
        {
            // A blocked row never starts ticked: on=true with blocked=true gives Checked=false.
            var chk = new CheckBox { Tag = c, Checked = on && !blocked };
            var row = new CopierRow
            {
                Info = c, Check = chk, Note = note, NoteWarn = blocked, Blocked = blocked, Links = false,
                Size = new Size(view.RowWidth, FUI.S(rowH)), Margin = new Padding(0), BackColor = FUI.Paper
            };
            // Repaints the rail as well as the row, because the rail's highlighted step depends on
            // whether any box is ticked.
            chk.CheckedChanged += (s, e) => { row.Invalidate(); rail.Invalidate(); };
            row.OnBlocked = () => { status.Text = c.Ip + " 는 팩스 옵션이 없어요 (복사기에 팩스 보드를 달아야 해요)"; };
            rows.Controls.Add(row);
            checks.Add(chk);
            view.Relayout();
            rail.Invalidate();
        }

        /// <summary>
        /// Starts a simulated progress run from 0. Every 45 ms the value rises by 0.6 below 60 and
        /// by 0.2 above it, capped at 95. Reaching 60 therefore takes 100 ticks (about 4.5 s), and
        /// going from 60 to 95 takes another 175 ticks (about 7.9 s).
        /// </summary>
        void WaitStart()
        {
            wval = 0;
            wbar.SetPct(0);
            wbar.Visible = true;
            wpct.Text = "0.0%";
            wpct.Visible = true;
            // Stops any earlier timer so two tick handlers cannot both advance wval.
            if (wtick != null) wtick.Stop();
            wtick = new System.Windows.Forms.Timer { Interval = 45 };
            wtick.Tick += (s, e) =>
            {
                wval = Math.Min(95, wval + (wval < 60 ? 0.6 : 0.2));
                wbar.SetPct((int)wval);
                wpct.Text = wval.ToString("0.0") + "%";
            };
            wtick.Start();
        }

        /// <summary>
        /// Moves the bar only forward. With wval at 42, a WaitSet(30) leaves it at 42. Refresh
        /// paints at once rather than waiting for the next message loop pass.
        /// </summary>
        void WaitSet(int p)
        {
            wval = Math.Max(wval, p);
            wbar.SetPct((int)wval);
            wpct.Text = wval.ToString("0.0") + "%";
            wbar.Refresh();
            wpct.Refresh();
        }

        /// <summary>
        /// Jumps to 100%, then a one-shot 700 ms timer hides the bar and the label. Hiding the bar
        /// also widens the status label again through its VisibleChanged handler.
        /// </summary>
        void WaitEnd()
        {
            if (wtick != null) wtick.Stop();
            wbar.SetPct(100);
            wpct.Text = "100%";
            var hide = new System.Windows.Forms.Timer { Interval = 700 };
            hide.Tick += (s, e) =>
            {
                hide.Stop();
                wbar.Visible = false;
                wpct.Visible = false;
            };
            hide.Start();
        }

        /// <summary>
        /// Builds the entire layout in logical pixels, scales it once by FUI.K, then wires the
        /// uninstall button, the admin-password callback and the first search.
        /// </summary>
        public SetupForm()
        {
            st = FaxSettings.Load();
            installed = FaxSettings.Exists && File.Exists(FSys.HomeExe);

            Text = "Fax Tree";
            Icon = FUI.AppIcon;
            BackColor = FUI.Paper;
            Font = FUI.F(11f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            // When FUI.Sq is above 40, a tighter set of row, padding, button and folder-box sizes
            // is used.
            bool small = FUI.Sq > 40;
            rowH = small ? 50 : 58;
            const int baseH = 560;
            int H = baseH - FUI.Sq, pad = small ? 14 : 26;
            int goH = small ? 56 : 64;
            int goTop = H - pad - goH;

            int foldH = small ? 50 : 56;
            int stH = 46;
            int folderLab = 8 + stH + (small ? 2 : 8) + 32 + (small ? 4 : 6);
            int wantH = folderLab + foldH + (small ? 10 : 16);
            // The copier list takes whatever height remains between its top at 66 and the go
            // button, after leaving room for the status and folder section, clamped to 60–236.
            // With Sq=0: H=560, goTop=560-26-64=470, folderLab=8+46+8+32+6=100,
            // wantH=100+56+16=172, so vH=470-66-172=232.
            int vH = Math.Max(60, Math.Min(236, goTop - 66 - wantH));

            // Continuing the same example: stTop=66+232+8=306, lab2Top=306+46+8=360, and foldTop
            // (next line) = 360+32+6=398.
            int stTop = 66 + vH + 8, lab2Top = stTop + stH + (small ? 2 : 8);
            int foldTop = lab2Top + 32 + (small ? 4 : 6);
            ClientSize = new Size(760, H);

            // 왼쪽 빨간 띠 (제목 + 단계)
            rail = new BufPanel { BackColor = FUI.Red, Location = new Point(0, 0), Size = new Size(196, H) };
            // The rail asks StepNow on every paint. Invalidating the rail is therefore all that is
            // needed to refresh the step marker.
            rail.Paint += (s, e) => Skin.PaintRail(e.Graphics, rail.Width, rail.Height, railIcon, "Fax", "Tree",
                "받은 팩스를 종이 없이\nPC 폴더로 바로", StepNames, StepNow());
            body = new Panel { BackColor = FUI.Paper, Location = new Point(196, 0), Size = new Size(564, H) };
            Controls.Add(rail);
            Controls.Add(body);
            // If the icon cannot be created, railIcon stays null and the rail is painted with that
            // null value.
            try { railIcon = Skin.BigIcon(128); }
            catch { }

            // 복사기 고르기
            var title1 = new Label { Text = "복사기 고르기", Font = FUI.F(15f, true), ForeColor = FUI.Ink, AutoSize = true, Location = new Point(24, 22) };
            var sub1 = new Label { Text = "여러 대도 돼요", Font = FUI.F(10.5f, true), ForeColor = FUI.Sub, AutoSize = true, Location = new Point(170, 31) };
            body.Controls.Add(title1);
            body.Controls.Add(sub1);
            refind = new RoundButton
            {
                Text = "다시 찾기", Font = FUI.F(10f, true), ForeColor = FUI.Red, BackColor = Skin.Ivory, Border = FUI.TintLine,
                Radius = 9, Size = new Size(92, 34), Location = new Point(444, 20)
            };
            refind.Click += (s, e) => Find();
            body.Controls.Add(refind);
            var addIp = new RoundButton
            {
                Text = "+ IP 직접 넣기", Font = FUI.F(10f, true), ForeColor = FUI.Red, BackColor = Skin.Ivory, Border = FUI.TintLine,
                Radius = 9, Size = new Size(124, 34), Location = new Point(314, 20)
            };
            addIp.Click += (s, e) => AddManual();
            body.Controls.Add(addIp);
            body.Controls.Add(new Panel { BackColor = FUI.Line, Location = new Point(28, 65), Size = new Size(508, 1) });

            // The flow panel does not scroll itself. It sizes to its rows, and ScrollView.Relayout
            // is called after every change so the view can adjust.
            rows.AutoScroll = false;
            rows.AutoSize = true;
            rows.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            rows.FlowDirection = FlowDirection.TopDown;
            rows.WrapContents = false;
            rows.BackColor = FUI.Paper;
            rows.Margin = new Padding(0);
            view = new ScrollView(rows) { Location = new Point(28, 66), Size = new Size(508, vH), BackColor = FUI.Paper };
            body.Controls.Add(view);

            modes = new RadioButton[FaxSettings.ModeNames.Length];
            // Checks the radio button matching st.Mode. If st.Mode is outside the array, none is
            // checked and Install falls back to index 0.
            for (int p = 0; p < modes.Length; p++) modes[p] = new RadioButton { Checked = p == st.Mode, Visible = false };
            prFail = new RadioButton { Checked = true, Visible = false };
            prAlways = new RadioButton { Visible = false };

            status = new Label { Text = "", Font = FUI.F(11f, true), ForeColor = FUI.Sub, Location = new Point(28, stTop), Size = new Size(508, stH) };
            body.Controls.Add(status);
            wbar.Location = new Point(352, stTop + 4);
            wbar.Size = new Size(124, 16);
            wbar.Visible = false;
            wpct.Location = new Point(478, stTop);
            wpct.Size = new Size(58, 24);
            wpct.Font = FUI.F(10.5f, true);
            wpct.ForeColor = FUI.Red;
            wpct.TextAlign = ContentAlignment.MiddleRight;
            wpct.Visible = false;
            body.Controls.Add(wbar);
            body.Controls.Add(wpct);
            // While the bar is visible, the status label stops just left of it (with a scaled 6 px
            // gap) so its text does not run under the bar. When the bar is hidden, the label
            // returns to the list's width.
            wbar.VisibleChanged += (s, e) => { status.Width = wbar.Visible ? wbar.Left - status.Left - FUI.S(6) : view.Width; };

            // 저장 폴더 + 파일 형식
            var title2 = new Label { Text = "팩스 저장 폴더", Font = FUI.F(15f, true), ForeColor = FUI.Ink, AutoSize = true, Location = new Point(24, lab2Top) };
            var fmtSub = new Label { Text = "받은 팩스가 PDF로 들어와요", Font = FUI.F(10.5f, true), ForeColor = FUI.Sub, AutoSize = true, Location = new Point(170, lab2Top + 9) };
            body.Controls.Add(title2);
            body.Controls.Add(fmtSub);
            // Any stored value other than exactly "Tiff" is treated as PDF.
            fmtChoice = st.FileFormat == "Tiff" ? "Tiff" : "Pdf";
            var bPdf = new RoundButton { Text = "PDF", Font = FUI.F(10.5f, true), Radius = 9, Size = new Size(72, 32), Location = new Point(386, lab2Top) };
            var bTif = new RoundButton { Text = "TIFF", Font = FUI.F(10.5f, true), Radius = 9, Size = new Size(72, 32), Location = new Point(464, lab2Top) };
            Action paintFmt = () =>
            {
                foreach (var b in new[] { bPdf, bTif })
                {
                    // A button is selected when "this is the TIFF button" matches "TIFF is
                    // chosen". For example, with "Pdf" chosen, bPdf gives false == false and is
                    // selected.
                    bool sel = (b == bTif) == (fmtChoice == "Tiff");
                    b.BackColor = sel ? FUI.Red : Skin.Ivory;
                    b.ForeColor = sel ? Color.White : FUI.Red;
                    b.Border = sel ? FUI.Red : FUI.TintLine;
                    b.Invalidate();
                }
                fmtSub.Text = "받은 팩스가 " + (fmtChoice == "Tiff" ? "TIFF" : "PDF") + "로 들어와요";
            };
            bPdf.Click += (s, e) => { fmtChoice = "Pdf"; paintFmt(); };
            bTif.Click += (s, e) => { fmtChoice = "Tiff"; paintFmt(); };
            body.Controls.Add(bPdf);
            body.Controls.Add(bTif);
            // Initial paint, so the buttons and subtitle reflect the stored format before the
            // first click.
            paintFmt();

            var folderFrame = new RoundBox { Location = new Point(24, foldTop), Size = new Size(396, foldH), Cursor = Cursors.IBeam };
            folderBox = new TextBox { Text = st.Folder, Font = FUI.F(13f, true), BorderStyle = BorderStyle.None, BackColor = Skin.Ivory, ForeColor = FUI.Ink };
            folderBox.TextChanged += (s, e) => rail.Invalidate();
            folderFrame.Box = folderBox;
            folderFrame.Controls.Add(folderBox);
            folderFrame.Click += (s, e) => folderBox.Focus();
            var change = new RoundButton
            {
                Text = "바꾸기", Font = FUI.F(11f, true), ForeColor = FUI.Ink, BackColor = Skin.Ivory, Border = FUI.Line,
                Radius = 10, Location = new Point(428, foldTop + 4), Size = new Size(108, foldH - 8)
            };
            change.Click += (s, e) =>
            {
                using (var dlg = new FolderBrowserDialog { SelectedPath = folderBox.Text, Description = "팩스를 저장할 폴더를 고르세요" })
                {
                    // The folder box changes only when the dialog is confirmed, and that change
                    // repaints the rail through TextChanged.
                    if (dlg.ShowDialog(this) == DialogResult.OK) folderBox.Text = dlg.SelectedPath;
                }
            };
            body.Controls.Add(folderFrame);
            body.Controls.Add(change);
            folderBox.Enabled = true;

            // 설치하기 / 저장하기
            go = new RoundButton
            {
                Text = installed ? "저장하기" : "설치하기", Font = FUI.F(16f, true), ForeColor = Color.White, BackColor = Skin.Orange,
                Edge = Skin.OrangeD, Radius = 14, Location = new Point(28, goTop), Size = new Size(installed ? 330 : 508, goH)
            };
            go.Click += (s, e) => Install();
            FormClosing += (s, e) =>
            {
                if (installing || removing)
                {
                    e.Cancel = true;
                    status.Text = (removing ? "지우는" : "설치하는") + " 중이에요. 끝날 때까지 잠깐만 기다려 주세요.";
                }
            };
            body.Controls.Add(go);
            Button un = null;
            if (installed)
            {
                un = new RoundButton
                {
                    Text = "프로그램 지우기", Font = FUI.F(11f, true), ForeColor = Color.FromArgb(185, 28, 28), BackColor = Skin.Ivory,
                    Border = FUI.Line, Radius = 14, Location = new Point(370, goTop), Size = new Size(166, goH - 4)
                };
                body.Controls.Add(un);
            }

            // Scales every control placed so far from logical to screen pixels. The subtitles are
            // moved afterwards because their positions depend on the scaled, auto-sized title
            // labels.
            Scale(new SizeF(FUI.K, FUI.K));
            // Each subtitle sits just right of its title, with its bottom 3 scaled pixels above
            // the title's bottom.
            sub1.Left = title1.Right + FUI.S(2);
            sub1.Top = title1.Bottom - sub1.Height - FUI.S(3);
            fmtSub.Left = title2.Right + FUI.S(2);
            fmtSub.Top = title2.Bottom - fmtSub.Height - FUI.S(3);

            if (installed)
            {
                un.Click += (s, e) =>
                {
                    if (!FUI.Confirm(this, "Fax Tree를 지울까요?",
                            "이 PC에서 Fax Tree를 지우고,\n복사기에 넣어 둔 우리 주소록·그룹도 깔끔하게 정리할게요.\n\n받아 둔 팩스 PDF는 그대로 남아요 :)",
                            "네, 지울게요", "아니요")) return;
                    // removing is raised before the worker starts, so any close attempt from here
                    // on is cancelled.
                    removing = true;                        // 지우는 동안 창을 닫지 않게
                    un.Enabled = false;
                    go.Enabled = false;
                    refind.Enabled = false;
                    Cursor = Cursors.WaitCursor;
                    status.Text = "복사기 'Fax Tree' 그룹·주소록에서 이 PC를 빼는 중…";
                    WaitStart();
                    // Uninstall runs off the UI thread. Any exception is logged, so the thread
                    // always finishes and the poll below always sees it end.
                    var t = new Thread(() =>
                    {
                        try { Uninstall.Run(); }
                        catch (Exception ex) { FLog.W("지우기 오류: " + ex); }
                    });
                    t.IsBackground = true;
                    t.Start();
                    // Polls every 300 ms on the UI thread instead of joining the worker, so the
                    // window keeps painting and responding during removal.
                    var poll = new System.Windows.Forms.Timer { Interval = 300 };
                    poll.Tick += (s2, e2) =>
                    {
                        if (t.IsAlive) return;
                        // removing is cleared before the Close() below; otherwise the FormClosing
                        // handler would cancel that close.
                        poll.Stop(); removing = false;
                        WaitEnd();
                        Cursor = Cursors.Default;
                        status.Text = "다 지웠어요.";
                        // Lists each line from Uninstall.Results, or a "nothing to clean" message
                        // when the list is empty.
                        FUI.Notice(this, "깔끔하게 지웠어요",
                            "그동안 Fax Tree를 써 주셔서 고마워요 :)\n\n" +
                            (Uninstall.Results.Count > 0 ? string.Join("\n", Uninstall.Results) : "복사기에 정리할 것은 없었어요") +
                            "\n\n받아 둔 팩스 PDF는 그대로 남아 있어요.");
                        Close();
                    };
                    poll.Start();
                };
            }

            // 공장 비밀번호로 못 들어갈 때 관리자 비밀번호를 물어봄 (UI 스레드에서)
            Drivers.AskAdminPassword = what =>
            {
                // Registered as Drivers.AskAdminPassword, this callback may be called from a
                // worker thread. Invoke blocks until the login dialog closes on the UI thread, so
                // res is set before it is returned. It returns the entered password, or null when
                // the dialog is declined. The user name starts as "admin" and any edit to it is
                // discarded.
                string res = null;
                Action ask = () =>
                {
                    string user = "admin", pw;
                    res = FUI.AskLogin(this, what + "\n공장 비밀번호로는 들어가지 못했어요.\n복사기 관리자 비밀번호를 넣어 주세요.", ref user, out pw, true) ? pw : null;
                };
                if (InvokeRequired) Invoke(ask); else ask();
                return res;
            };
            // The first search starts only once the window is visible, so the progress bar and
            // status are on screen while it runs.
            Shown += (s, e) => Find();
        }

        void Find()
        {
            RowsClear(); found = new List<CopierInfo>();   // 줄과 목록을 같이 비움 (찾는 동안 직접 넣은 것도 짝이 맞게)
            // Both buttons stay disabled until the results come back on the UI thread. This keeps
            // Install from pairing checks and found while they are half built.
            go.Enabled = false; refind.Enabled = false;
            WaitStart();
            status.Text = "복사기를 찾고 있어요…";
            new Thread(() =>
            {
                List<CopierInfo> list;
                // A failed search becomes an empty list, which ends in the "no copier found"
                // message instead of an error.
                try { list = Net.FindCopiers(null); }
                catch (Exception ex) { FLog.W("찾기 오류: " + ex); list = new List<CopierInfo>(); }
                // The filter's order is kept, and found, the rows and checks all follow it.
                var supported = list.Where(c => c.Maker == "canon" || c.Maker == "sindoh" || c.Maker == "konica").ToList();
                // 신도리코·코니카: 복사기에 팩스 보드가 있는지 확인해서 없으면 선택 못 하게 하고 알림
                var noFax = new HashSet<string>();
                // Only copiers handled outside CanonPushSetup are probed. Only an explicit false
                // from HasFaxBoard blocks a copier; a null answer or an exception leaves it
                // selectable.
                foreach (var c in supported.Where(x => x.Maker != "canon"))
                {
                    try { bool? has = SindohFaxBox.HasFaxBoard(c.Ip); if (has == false) noFax.Add(c.Ip); }
                    catch { }                                       // 확인 못 한 복사기는 막지 않음
                }
                BeginInvoke(new Action(() =>
                {
                    // found and the rows are appended only here on the UI thread, together, so the
                    // index pairing with checks holds. A copier added by IP during the search
                    // keeps its row.
                    NoFax = noFax;
                    // ToList evaluates the filter once, before the loop starts adding to found.
                    // Any IP already in found, such as one added by hand during the search, is
                    // skipped.
                    foreach (var c in supported.Where(x => !found.Any(f => f.Ip == x.Ip)).ToList())
                    {
                        found.Add(c);
                        // A copier without a fax board gets a warning note and, through RowAdd, an
                        // unticked blocked row.
                        RowAdd(c, noFax.Contains(c.Ip) ? c.Ip + " · 팩스 옵션이 없습니다" : c.Ip,
                               noFax.Contains(c.Ip), true);
                    }
                    status.Text = found.Count == 0
                        ? "팩스를 받을 복사기를 못 찾았어요. 복사기가 켜져 있는지 확인하고 '다시 찾기'를 눌러 주세요.\n(지금은 캐논·신도리코 돼요. 리코는 준비 중)"
                        : "복사기 " + found.Count + "대를 찾았어요.";
                    go.Enabled = true; refind.Enabled = true; WaitEnd();
                }));
            }) { IsBackground = true }.Start();
        }

        // 직접 넣기 — IP를 받아 복사기인지 확인해 목록에 넣음
        void AddManual()
        {
            // A null answer means the IP dialog was cancelled.
            var ip = FUI.AskIp(this);
            if (ip == null) return;
            // Requires IPv4 with exactly three dots, so shorthand that IPAddress.TryParse accepts
            // is rejected. For example, "192.168.1" parses as IPv4 but has only two dots.
            if (!IPAddress.TryParse(ip, out var ad) || ad.AddressFamily != AddressFamily.InterNetwork
                || ip.Count(ch => ch == '.') != 3)
            { status.Text = "IP 주소 모양이 아니에요 (예: 192.168.0.200)"; return; }
            if (found.Any(c => c.Ip == ip)) { status.Text = "이미 목록에 있어요"; return; }
            status.Text = ip + " 확인 중이에요…";
            Cursor = Cursors.WaitCursor;
            WaitStart();            // 복사기 찾을 때와 같은 진행 막대
            // Starts the bar at 30 so the manual check shows visible progress right away.
            WaitSet(30);
            // 포트 넷(80 웹UI·9100 인쇄·8000·443 https)을 '동시에' 짧게 확인 (최대 2.5초)
            // → 열린 포트가 하나도 없으면 대답 없는 것으로 봄
            new Thread(() =>
            {
                var ports = new[] { 80, 9100, 8000, 443 };
                // Probes all four ports in parallel with a 2000 ms timeout each. WaitAll gives up
                // after 2500 ms, and a probe still running then counts as closed.
                var tasks = ports.Select(pt => Task.Run(() => Net.PortOpen(ip, pt, 2000))).ToArray();
                Task.WaitAll(tasks, 2500);
                bool alive = tasks.Any(t => t.IsCompleted && t.Result);
                CopierInfo c = null;
                // Identification is attempted only when some port answered. If it throws, c stays
                // null and the user sees the "not a supported copier" message.
                if (alive) { try { c = Net.Identify(ip); } catch { c = null; } }
                BeginInvoke(new Action(() =>
                {
                    Cursor = Cursors.Default;
                    WaitEnd();
                    if (c == null || (c.Maker != "canon" && c.Maker != "sindoh" && c.Maker != "konica"))
                        status.Text = alive
                            ? ip + " 는 캐논·신도리코 복사기가 아니에요 (지금은 캐논·신도리코만 돼요)"
                            : ip + " 가 대답하지 않아요. 복사기가 켜져 있는지, IP가 맞는지 확인해 주세요.";
                    else
                    {
                        // 팩스 보드 없는 복사기는 설치해도 팩스를 못 보냄 → 막음
                        bool hasBox = c.Maker != "canon" ? (SindohFaxBox.HasFaxBoard(c.Ip) != false) : true;
                        // This check runs inside the BeginInvoke callback, on the UI thread. Only
                        // an explicit false blocks the copier; null counts as having a board, and
                        // copiers handled by CanonPushSetup skip the check entirely.
                        if (!hasBox)
                        {
                            status.Text = c.Name + " (" + c.Ip + ") 는 팩스 옵션이 없어요. 복사기에 팩스 보드를 달아야 해요.";
                            return;
                        }
                        // found and the row are appended together here on the UI thread, which
                        // keeps the index pairing with checks.
                        found.Add(c); RowAdd(c, c.Ip + " · 직접 넣음", false, true);
                        status.Text = c.Name + " 을(를) 목록에 넣었어요.";
                        go.Enabled = true;
                    }
                }));
            }) { IsBackground = true }.Start();
        }

        // 작업 스레드에서 UI 스레드로 질문창을 띄우고 답을 기다림
        T Ask<T>(Func<T> f)
        {
            T r = default(T);
            Invoke(new Action(() => { r = f(); }));
            return r;
        }

        /// <summary>
        /// Blocking like Ask. The worker waits until the action has run on the UI thread.
        /// </summary>
        void OnUi(Action a) { Invoke(a); }

        /// <summary>
        /// Posts a progress update without waiting for it. A pct of 0 or less changes only the
        /// text. Exceptions from BeginInvoke, for example once the form is gone, are swallowed.
        /// </summary>
        void Step(string text, int pct)
        {
            Action a = () => { status.Text = text; if (pct > 0) WaitSet(pct); };
            try { BeginInvoke(a); } catch { }                     // 기다리지 않음 (닫힘 방지)
        }

        void Install()
        {
            if (installing) return;                 // 이미 설치 중 — 두 번 눌림 방어
            // 폼 컨트롤은 스레드에서 읽으면 예외 → UI 스레드에서 미리 꺼냄
            var folder = folderBox.Text.Trim();
            if (folder == "") { status.Text = "저장 폴더를 정해 주세요."; return; }
            bool fmoved;
            // SaveFolder.Pick may return a different folder. fmoved reports that, and both the
            // form and the final message then show the substituted path.
            var pick = SaveFolder.Pick(folder, "Fax Tree", out fmoved);
            if (fmoved)
            {
                FLog.W("저장 폴더 못 써서 바꿈: " + folder + " → " + pick);
                folder = pick;
                folderBox.Text = folder;                                // 화면의 값도 바꿈
            }
            // 고른 폴더가 아직 없으면 저장·전달이 실패함 → 설치 때 폴더를 미리 만들기
            try { Directory.CreateDirectory(folder); }
            catch { status.Text = "이 폴더는 만들 수 없어요. 다른 폴더를 골라 주세요."; return; }
            go.Enabled = false; refind.Enabled = false;
            Cursor = Cursors.WaitCursor;
            WaitStart();                            // 실제 단계마다 위로
            WaitSet(5);
            var picked = new List<CopierInfo>();
            // Collects the ticked copiers by pairing checks[i] with found[i]. The loop stops at
            // the shorter of the two lists.
            for (int i = 0; i < checks.Count && i < found.Count; i++) if (checks[i].Checked) picked.Add(found[i]);
            // FindIndex gives -1 when no mode button is checked, and Math.Max turns that into mode
            // 0.
            int modeIdx = Math.Max(0, Array.FindIndex(modes, r => r.Checked));
            string fmt = fmtChoice;                                 // 받은 팩스 파일 형식 (Pdf/Tiff)
            // Compares against the stored format normalised the same way as in the constructor.
            // For example, stored "Pdf" with "Tiff" chosen gives true.
            bool fmtChanged = (st.FileFormat == "Tiff" ? "Tiff" : "Pdf") != fmt;
            // Set just before the worker starts. It is cleared in the worker's finally block and
            // also by the success callback, just before Close.
            installing = true;
            var t = new Thread(() =>
            {
                try { InstallWork(folder, fmoved, picked, modeIdx, fmt, fmtChanged); }
                catch (Exception e)
                {
                    FLog.W("설치 오류: " + e);
                    try
                    {
                        OnUi(new Action(() =>
                        {
                            WaitEnd(); Cursor = Cursors.Default; status.Text = "설치 중 문제가 생겼어요: " + e.Message;
                            go.Enabled = true; refind.Enabled = true;
                        }));
                    }
                    catch { }
                }
                finally { installing = false; }
            });
            t.IsBackground = true;
            // STA so that the worker can open question dialogs through the drivers' callbacks.
            t.SetApartmentState(ApartmentState.STA);    // 질문창을 띄울 수 있게
            t.Start();
        }

        /// <summary>
        /// Configures each picked copier in turn. Each copier that succeeds adds a FaxCopier to
        /// chosen and usually a summary line to done; each failure shows a notice and skips that
        /// copier. Afterwards it saves the settings, installs and restarts the agent, and reports
        /// on the UI thread.
        /// </summary>
        void InstallWork(string folder, bool fmoved, List<CopierInfo> picked, int modeIdx, string fmt, bool fmtChanged)
        {
            var chosen = new List<FaxCopier>();
            var done = new List<string>();                              // 복사기별 결과 줄
            // Number of faxes already waiting in the boxes of pull-mode copiers, counted by TryBox
            // and shown in the final message.
            int old = 0;
            for (int i = 0; i < picked.Count; i++)
            {
                var c = picked[i];
                var existing = st.Copiers.FirstOrDefault(x => x.Ip == c.Ip);
                if (c.Maker == "sindoh" || c.Maker == "konica")
                {
                    // 신도리코·코니카 — 주소록(WebDAV) + 그룹 + 전달
                    var myName = PcBookName(st.BookName, Net.PcIpFor(c.Ip));       // PC별 이름 (_IP)
                    // Each copier's progress starts at 10 + 60*i/n, using integer division. With
                    // three copiers that gives 10, 30 and 50. The group and forwarding steps add 3
                    // and 5 on top.
                    Step(c.Name + " 주소록에 '" + myName + "' 등록 중…", 10 + 60 * i / Math.Max(1, picked.Count));
                    try
                    {
                        string pcIp = Net.PcIpFor(c.Ip);
                        // Addresses AddWebdav may treat as this PC's earlier entries. The previous
                        // PcIp is included before st.PcIp is replaced with the current address.
                        var fwdTo = new HashSet<string>();                          // 전달이 가리킬 수 있는 주소들
                        if (st.PcIp != "") fwdTo.Add(st.PcIp);                      // 옛 PC IP도 (바꿨을 때)
                        st.PcIp = pcIp;                                             // 바뀌면 자동 갱신
                        int myId;
                        // A name clash with a non-empty old address asks the user. If they
                        // confirm, AddWebdav is retried with "*" added to a copy of fwdTo. If they
                        // decline, or the old address is empty, the exception is rethrown to the
                        // catch below, which shows the "another PC" notice and skips this copier.
                        try { myId = Drivers.For(c).AddWebdav(pcIp, new DavInfo { Port = st.FaxPort, WellUse = false, Pw = st.DavPw }, myName, fwdTo); }
                        catch (DuplicateNameException de)
                        {
                            // 이 이름이 이미 등록됨 — 이 PC로 바꾸시려는 경우 주소만 고쳐 씀
                            if (de.Addr != "" && Ask(() => FUI.Confirm(this, "이 PC로 바꿀까요?",
                                    c.Name + " 주소록에 '" + myName + "' 이름이 이미 있어요.\n지금은 다른 주소(" + de.Addr + ")로 팩스가 가게 돼 있어요.\n\n이 PC(" + pcIp + ")로 오도록 바꿀까요?",
                                    "이 PC로 바꾸기", "그대로 두기")))
                            {
                                myId = Drivers.For(c).AddWebdav(pcIp, new DavInfo { Port = st.FaxPort, WellUse = false, Pw = st.DavPw }, myName, new HashSet<string>(fwdTo) { "*" });
                                FLog.W("같은 이름 주소록을 이 PC로 덮어씀 " + c.Ip + " '" + myName + "' (전 주소 " + de.Addr + ")");
                            }
                            else throw;                                             // 안 바꾸기 → 이 복사기는 건너뜀
                        }
                        // The two branches use different group calls (ClassicEnsureGroup returns a
                        // label, EnsureGroupMember returns a group id). Both record the copier
                        // with its address-book number in AbbrNo.
                        if (!Drivers.IsSpa(c.Ip))
                        {
                            // 옛날 화면 = 주소록 그룹 + "받은 팩스 전달" 켜기
                            Step(c.Name + " '" + st.BookName + "' 그룹에 넣는 중…", 13 + 60 * i / Math.Max(1, picked.Count));
                            string label = SindohFaxBox.ClassicEnsureGroup(c.Ip, st.BookName, myId.ToString());
                            Step(c.Name + " 받은 팩스 전달 켜는 중…", 15 + 60 * i / Math.Max(1, picked.Count));
                            bool fwdOk = false;
                            // PrintMode "Always" is passed as is; any other value is sent as
                            // "Interrupt". A forwarding failure is only logged, so the copier is
                            // still saved, marked as needing a check.
                            try { fwdOk = SindohFaxBox.ClassicSetForwardToGroup(c.Ip, label, st.PrintMode == "Always" ? "Always" : "Interrupt", fmt, fmtChanged); }
                            catch (Exception fe) { FLog.W("신도 옛날 화면 전달 오류: " + fe.Message); }
                            FLog.W("신도 옛날 화면 준비: " + c.Ip + " 주소록 " + myId + "번('" + myName + "'), 그룹 " + label + "번, 전달 " + (fwdOk ? "켜짐(다시 읽어 확인함)" : "확인 안 됨"));
                            chosen.Add(new FaxCopier { Ip = c.Ip, Name = c.Name, Maker = c.Maker, AbbrNo = myId.ToString(), EntryName = myName });
                            done.Add(c.Name + (fwdOk ? "" : " (전달 설정 확인 필요)") + FmtNote(fwdOk, fmt, fmtChanged));
                        }
                        else
                        {
                            Step(c.Name + " '" + st.BookName + "' 그룹에 넣는 중…", 13 + 60 * i / Math.Max(1, picked.Count));
                            string grpId = SindohFaxBox.EnsureGroupMember(c.Ip, st.BookName, myId.ToString());
                            Step(c.Name + " 받은 팩스 전달 켜는 중…", 15 + 60 * i / Math.Max(1, picked.Count));
                            bool fwdOk = false;
                            try { fwdOk = SindohFaxBox.SetForwardToGroup(c.Ip, grpId, st.PrintMode == "Always" ? "Always" : "Interrupt", fmt, fmtChanged); }   // 설정을 다시 읽어 확인함
                            catch (Exception fe) { FLog.W("신도 전달 켜기 오류: " + fe.Message); }
                            FLog.W("신도 웹데브 준비: " + c.Ip + " 주소록 " + myId + "번('" + myName + "'), 그룹 " + grpId + "번, 전달 " + (fwdOk ? "켜짐(다시 읽어 확인함)" : "확인 안 됨"));
                            chosen.Add(new FaxCopier { Ip = c.Ip, Name = c.Name, Maker = c.Maker, AbbrNo = myId.ToString(), EntryName = myName });
                            done.Add(c.Name + (fwdOk ? "" : " (전달 설정 확인 필요)") + FmtNote(fwdOk, fmt, fmtChanged));
                        }
                    }
                    catch (DuplicateNameException)
                    {
                        OnUi(new Action(() => FUI.Notice(this, "다른 PC가 받고 있어요",
                            c.Name + "의 주소록에 '" + st.BookName + "'가 이미 다른 PC로 등록돼 있어요.\n팩스는 한 PC로만 보낼 수 있어요.\n\n이 PC로 바꾸려면 복사기 주소록에서 '" + st.BookName + "'를 지우고 다시 설치해 주세요.")));
                    }
                    catch (Exception e)
                    {
                        FLog.W("신도 웹데브 준비 실패 " + c.Ip + ": " + e);
                        OnUi(new Action(() => FUI.Notice(this, "팩스 전달을 켜지 못했어요",
                            c.Name + "에 연결해서 팩스 전달을 설정하지 못했어요.\n\n복사기가 켜져 있는지, 같은 사무실 네트워크인지 확인하고\n[다시 찾기] → [설치하기]를 눌러 주세요.")));
                    }
                    // Skips the CanonPushSetup retry loop below, whether this copier succeeded or
                    // failed.
                    continue;
                }
                // These static fields carry state between this loop and CanonPushSetup, so they
                // are reset for each copier.
                canonOverwrite = false; canonDupAddr = ""; canonFmtNote = "";
                // Reuses the credentials saved for this IP when there are any. Otherwise it starts
                // from a fixed default pair.
                string user = existing != null ? existing.User : "Administrator";
                string pw = existing != null ? existing.Pw : "7654321";
                // Leaves by break on success, on an unresolved clash, on "other", on any other
                // error, or on a login failure with attempt at 3 or more or a declined prompt. It
                // loops again after an overwrite choice or new credentials. Failed logins give at
                // most four tries and three prompts.
                for (int attempt = 0; ; attempt++)
                {
                    Step(c.Name + " 주소록·팩스 전송 설정 중… (20초쯤 걸려요)", 10 + 60 * i / Math.Max(1, picked.Count));
                    string whyCanon;
                    var r = CanonPushSetup(c, user, pw, st, out whyCanon, fmt, fmtChanged);
                    if (r != null) { chosen.Add(r); done.Add(c.Name + canonFmtNote); break; }
                    // Asks at most once per copier: after a yes, canonOverwrite is true, so a
                    // second clash falls through to the notice.
                    if (whyCanon == "dup" && canonDupAddr != "" && !canonOverwrite)
                    {
                        bool overwrite = Ask(() => FUI.Confirm(this, "이 PC로 바꿀까요?",
                            c.Name + " 주소록에 '" + st.BookName + "' 이름이 이미 있어요.\n" +
                            "지금은 다른 주소(" + canonDupAddr + ")로 팩스가 가게 돼 있어요.\n\n" +
                            "이 PC로 오도록 바꿀까요?", "이 PC로 바꾸기", "그대로 두기"));
                        if (overwrite) { canonOverwrite = true; continue; }
                    }
                    if (whyCanon == "dup")
                    {
                        OnUi(new Action(() => FUI.Notice(this, "다른 PC가 받고 있어요",
                            c.Name + "의 주소록에 '" + st.BookName + "'가 이미 다른 PC로 등록돼 있어요.\n" +
                            "팩스는 한 PC로만 보낼 수 있어요.\n\n" +
                            "이 PC로 바꾸려면 복사기 주소록에서 지우고 다시 설치해 주세요.")));
                        break;
                    }
                    else if (whyCanon == "other")
                    {
                        OnUi(new Action(() => FUI.Notice(this, "이미 다른 전송 설정이 있어요",
                            c.Name + "에 '조건없이 전송'이 이미 다른 곳으로 설정돼 있어요.\n" +
                            "고객 설정이라 건드리지 않았어요.\n\n" +
                            "복사기 [설정/등록 → 수신/전송 → 전송설정]에서 확인해 주세요.")));
                        break;
                    }
                    else if (whyCanon != "login")       // 접속·저장 실패
                    {
                        OnUi(new Action(() => FUI.Notice(this, "팩스 전송을 켜지 못했어요",
                            c.Name + "에 연결해서 팩스 전송을 설정하지 못했어요.\n\n" +
                            "복사기가 켜져 있는지, 같은 사무실 네트워크인지 확인하고\n" +
                            "[다시 찾기] → [설치하기]를 눌러 주세요.")));
                        break;
                    }
                    else
                    {
                        if (attempt >= 3)
                        {
                            OnUi(new Action(() => FUI.Notice(this, "로그인이 안 돼요",
                                c.Name + " 관리자 로그인이 계속 안 돼서 이 복사기는 건너뛸게요.\n" +
                                "복사기 관리자 비밀번호를 확인해 주세요.")));
                            break;
                        }
                        // 질문창은 UI에서 띄움
                        string u2 = user, p2 = null; bool okLogin = false;
                        // The prompt is prefilled with the current user name. p2 receives the new
                        // password when the dialog is confirmed.
                        OnUi(new Action(() => { okLogin = FUI.AskLogin(this, c.Name + " (" + c.Ip + ")", ref u2, out p2, false); }));
                        if (!okLogin) { break; }
                        user = u2; pw = p2;
                    }
                }
            }

            // Nothing was configured: the settings are left unsaved, and the buttons are
            // re-enabled so the user can try again.
            if (chosen.Count == 0)
                OnUi(new Action(() =>
                {
                    WaitEnd(); Cursor = Cursors.Default;
                    status.Text = "연결된 복사기가 없어요. 복사기를 고르거나 [+ IP 직접 넣기]로 넣고 다시 눌러 주세요.";
                    go.Enabled = true; refind.Enabled = true;
                }));
            else
            {
                // 이번에 찾은 목록에 없는 복사기는 설치에서도 지우지 않고 유지
                bool agentUp = true;         // 팩스 받는 프로그램이 실제로 켜졌는지
                try
                {
                    Step("이 PC에 설치하는 중…", 80);
                    // Keeps saved copiers that this search did not show. Saved copiers that were
                    // shown but not successfully set up this time are dropped, because st.Copiers
                    // becomes chosen.
                    foreach (var k in st.Copiers.Where(k => !found.Any(f => f.Ip == k.Ip)
                                                             && !chosen.Any(x => x.Ip == k.Ip)).ToList())
                    {
                        chosen.Add(k); FLog.W("안 보이는 등록 복사기 유지: " + k.Ip);
                    }
                    // Settings are saved before the files and agent are set up, so the agent
                    // started below sees the new values.
                    st.Folder = folder; st.Copiers = chosen; st.Mode = modeIdx; st.FileFormat = fmt; st.Save();
                    FSys.InstallSelf();
                    // The fax port is opened in the firewall only when at least one chosen copier
                    // has Push set.
                    if (chosen.Any(x => x.Push)) FSys.FirewallAllow(st.FaxPort);
                    FSys.SetAutostart();
                    FSys.DesktopShortcut(folder);
                    FSys.FirewallShortcut(folder);
                    // Stops any running agent first so that StartAgent runs the newly installed
                    // files with the saved settings.
                    FSys.StopAgent();                           // 돌던 것이 있으면 끄고 새로 띄움
                    Step("팩스 받기를 켜는 중…", 92);
                    FSys.StartAgent();
                    // Waits up to 12 s for the agent. A false result does not undo the install; it
                    // only changes the final notice.
                    agentUp = FSys.AgentAlive(12000);           // 실제로 켜졌는지 확인
                    if (!agentUp) FLog.W("설치: 팩스 받는 프로그램이 켜지지 않음(12초 기다림) — 보안 프로그램이 막았을 수 있음: " + FSys.InstalledExe);
                    FLog.W("설치/저장: 복사기 " + chosen.Count + "대, 폴더 " + folder);
                    // Sends the IP, maker and name of every chosen copier through
                    // TreeSeen.SendAsync, logging through FLog.W.
                    TreeSeen.SendAsync("Fax Tree", chosen.Select(x => new[] { x.Ip, x.Maker, x.Name }).ToList(), FLog.W);
                }
                catch (Exception e)
                {
                    FLog.W("설치 오류: " + e);
                    OnUi(new Action(() => { WaitEnd(); Cursor = Cursors.Default; status.Text = "설치 중 문제가 생겼어요: " + e.Message; go.Enabled = true; refind.Enabled = true; }));
                    return;
                }
                // 가져오는 캐논: 메모리 수신을 켜고 팩스함에 쌓인 건수를 셈
                foreach (var k in chosen.Where(x => !x.Push && !x.SindohBox && x.Maker == "canon"))
                    if (TryBox(k.Ip, k.User, k.Pw, out int cnt)) old += cnt;
                // Mode 2 leaves faxes on the copier. Mode 0 pulls them and clears the box. Any
                // other mode pulls them but leaves the box as it is.
                string what = st.Mode == 2
                    ? "팩스는 지금처럼 복사기 함에만 보관해요.\n(PC로 가져오려면 이 창에서 보관 방법을 바꾸세요)"
                    : "복사기 팩스함에 있는 팩스 " + old + "건을 지금부터 가져와서\n" + folder +
                      " 폴더에 PDF로 저장해요.\n" +
                      (st.Mode == 0 ? "가져온 팩스는 복사기 함에서 자동으로 정리돼요. (캐논은 1주일 보관 뒤 삭제)" : "복사기 함에도 그대로 남아요. (함은 직접 정리해 주세요)") +
                      "\n\n바탕화면 'Fax Tree' 아이콘을 누르면 팩스 폴더가 열려요.";
                // Replaces the pull message when every chosen copier forwards. chosen is non-empty
                // here, so All cannot be true vacuously.
                if (chosen.All(x => x.Push))                // 전부 전달이면 폴더·형식 안내
                    what = "받은 팩스는 " + folder + " 폴더에 " + (fmt == "Tiff" ? "TIFF" : "PDF") + "로 들어와요.\n바탕화면 'Fax Tree' 아이콘을 누르면 팩스 폴더가 열려요.";
                if (done.Count > 0)
                    what += "\n\n[" + string.Join(", ", done) + "]\n" +
                            "받은 팩스가 복사기에서 바로 이 PC로 와요.\n" +
                            "(PC가 꺼져 있으면 못 받으니, 팩스 받는 시간엔 켜 두세요)";
                if (fmoved)
                    what += "\n\n(고르신 폴더엔 저장할 수 없어 '" + folder + "' 로 바꿨어요)";
                OnUi(new Action(() =>
                {
                    WaitEnd(); Cursor = Cursors.Default;
                    // The agent check is reported in place of the success notice, showing the
                    // installed executable's path.
                    if (!agentUp)                               // 설치는 됐는데 팩스 받는 프로그램이 안 켜진 드문 경우
                        FUI.Notice(this, "팩스트리가 켜지지 않았어요",
                            "설치는 끝났는데, 팩스를 받는 프로그램이 켜지지 않았어요.\n" +
                            "(화면 오른쪽 아래에 팩스트리 아이콘이 없어요)\n\n" +
                            "회사 보안 프로그램이 실행을 막았을 수 있어요.\n" +
                            "전산 담당자에게 아래 파일을 허용해 달라고 해 주세요.\n\n" +
                            FSys.InstalledExe);
                    else
                        FUI.Notice(this, "다 됐어요!", what + "\n\n(받은 설치 파일은 이제 지우셔도 돼요)");
                    // installing is cleared before Close so the FormClosing handler lets this
                    // close through.
                    installing = false; Close();
                }));
            }
        }

        // 받은 팩스 파일 형식을 원하는 대로 못 바꿨으면 꼬리표
        static string FmtNote(bool forwardOk, string fmt, bool fmtChanged)
        {
            // Returns a note only when forwarding was confirmed and a format change was requested,
            // and the format last read by SindohFaxBox is non-empty and differs, ignoring case.
            // For example, fmt "Tiff" with "pdf" read back yields a note that names TIFF as wanted
            // and PDF as current.
            if (!forwardOk || !fmtChanged) return "";
            string now = SindohFaxBox.LastFileFormat ?? "";
            return now != "" && !string.Equals(now, fmt, StringComparison.OrdinalIgnoreCase)
                ? " (" + (fmt == "Tiff" ? "TIFF" : "PDF") + "로는 못 바꿨어요 — 지금 " + now.ToUpperInvariant() + ")"
                : "";
        }

        public static string PcBookName(string book, string pcIp) { return book + "_" + pcIp; }   // PC별 주소록·그룹 이름

        /// <summary>
        /// Static, so it is shared with every SetupForm instance. CanonPushSetup writes it, and
        /// InstallWork appends it to the copier's summary line.
        /// </summary>
        static string canonFmtNote = "";                            // 이 복사기: 받은 팩스 파일 형식을 원하는 대로 바꿨는지 (설치 화면용 꼬리표)

        static string canonDupAddr = "";                            // 주소록 이름이 다른 주소일 때 그 주소 (확인 질문 문구용)
        /// <summary>
        /// Set by InstallWork after the user confirms replacing an existing entry. CanonPushSetup
        /// then adds "*" to fwdTo.
        /// </summary>
        static bool canonOverwrite;

        // 캐논 — 로그인 → 주소록(PC) → 그룹 "Fax Tree" 멤버로 맞춤(EnsureGroupMember)
        //        → 전달(목적지 = 그룹번호) → 다시 읽어 확인
        // why: "dup"=주소록 이름 중복(DuplicateNameException), "other"=전송 설정이 이미 다른 곳,
        //      "login"=로그인 실패, "err"=나머지(접속·저장 실패).
        static FaxCopier CanonPushSetup(CopierInfo c, string user, string pw, FaxSettings st, out string why, string fmt = "Pdf", bool fmtChanged = false)
        {
            why = "err";
            var box = new CanonFaxBox(c.Ip, user, pw) { Log = m => FLog.W(c.Ip + " " + m) };
            // Login is tried before anything is changed on the copier, so a wrong password stops
            // here with why = "login".
            try { box.Login(); }
            catch (Exception e) { FLog.W("캐논 로그인 실패 " + c.Ip + ": " + e.Message); why = "login"; return null; }
            try
            {
                string myIp = Net.PcIpFor(c.Ip);                    // PC IP
                var fwdTo = new HashSet<string>();                  // 전달이 가리킬 수 있는 주소들
                if (st.PcIp != "") fwdTo.Add(st.PcIp);              // 옛 PC IP도 (바꿨을 때)
                // "*" is added only after the user chose to replace the clashing entry in
                // InstallWork.
                if (canonOverwrite) fwdTo.Add("*");                 // 고객이 '이 PC로 바꾸기' → 다른 주소도 같이 지움
                st.PcIp = myIp;                                     // 바뀌면 자동 갱신
                string myName = PcBookName(st.BookName, myIp);      // PC별 이름 (_IP)
                string res = "http://" + myIp + ":" + st.FaxPort;
                var drv = new CanonDriver(c.Ip) { AdminUser = user, AdminPw = pw, Aid = "2" };
                int myId = drv.AddWebdav(myIp, new DavInfo { Port = st.FaxPort, WellUse = false, Pw = st.DavPw }, myName, fwdTo);
                int gCode = drv.EnsureGroupMember("Fax Tree", myId);   // 멤버 = 주소리스트02(myId) → 그룹 = 그 번호
                box.Login();                                        // 그룹 작업이 로그인을 밀어내므로 다시
                var fwd = box.ForwardState("Fax Tree");
                // Existing forwarding to somewhere else is removed only when the saved settings
                // already hold an entry for this IP with a non-empty AbbrNo. Otherwise the copier
                // is left untouched and "other" is returned.
                if (fwd == "other")                                 // 'Fax Tree' 아닌 전송 설정이 이미 있음
                {
                    var other = st.Copiers.FirstOrDefault(x => x.Ip == c.Ip && x.Maker == "canon" && x.AbbrNo != "");
                    if (other == null) { why = "other"; return null; }  // 고객 설정 — 건드리지 않고 그대로 둠
                    box.DeleteForward();                            // 우리가 전에 넣은 것 → 지우고 다시
                }
                // 그룹번호(gCode)를 전달 목적지로
                box.EnableForward(gCode, "Fax Tree", fmt == "Tiff" ? "1" : "2", fmtChanged);
                var stored = CanonFaxBox.FileTypeName(box.LastStoredType);
                var want = fmt == "Tiff" ? "TIFF" : "PDF";
                // Note is set only when the box reported a stored type and its name differs from
                // the wanted one. With no report, the note stays empty.
                canonFmtNote = box.LastStoredType != "" && stored != want ? " (" + want + "로는 못 바꿨어요 — 지금 " + stored + ")" : "";
                var cp = new FaxCopier
                {
                    Ip = c.Ip, Name = c.Name, User = user, Maker = "canon",
                    AbbrNo = myId.ToString(), EntryName = myName
                };
                // The password is stored through SetPw rather than in the object initializer.
                cp.SetPw(pw);
                FLog.W("캐논 그룹 준비: " + c.Ip + " 멤버(주소리스트02 " + myId + " '" + myName + "') → 'Fax Tree' 그룹 " + gCode + " 으로 전달");
                return cp;
            }
            catch (DuplicateNameException de)               // 주소록 이름 중복
            {
                why = "dup";
                // Keeps the old address so the confirmation question in InstallWork can show where
                // faxes go now.
                canonDupAddr = de.Addr;                     // 고객이 '이 PC로 바꾸기'를 고르면 → 그 주소를 지우고 다시 등록
                return null;
            }
            catch (Exception e)
            {
                FLog.W("캐논 웹데브 준비 실패 " + c.Ip + ": " + e);
                // An exception whose message mentions other unconditional forwarding is reported
                // as "other"; all others stay "err".
                if (e.Message.Contains("다른 '조건없이 전송'")) why = "other";   // 다른 전달 설정을 못 고침
                return null;
            }
        }

        /// <summary>
        /// Logs in, tries to turn on memory reception, and counts the open list. A reception
        /// failure is only logged; a failure to log in or list returns false with count 0.
        /// </summary>
        static bool TryBox(string ip, string user, string pw, out int count)
        {
            count = 0;
            try
            {
                var box = new CanonFaxBox(ip, user, pw) { Log = m => FLog.W(ip + " " + m) };
                box.Login();
                try { if (!box.EnableMemoryRx()) FLog.W("메모리수신 켜기 확인 안 됨 " + ip); }
                catch (Exception me) { FLog.W("메모리수신 켜기 실패 " + ip + ": " + me.Message); }
                count = box.OpenList().Count;
                return true;
            }
            catch (Exception e) { FLog.W("팩스함 확인 실패 " + ip + ": " + e.Message); return false; }
        }
    }
}
