/*
 * Decides whether the program may run and reports install details to a server. `License.Ok` skips
 * every check when `InstallToken` finds a mark bound to this machine. Otherwise `Check` reads the
 * `DownloadStamp` appended to the executable and asks the server for an RSA-signed verdict,
 * caching it under the current user's registry. When the server can't be reached, it falls back in
 * a fixed order: clock checks against the last server time and `ClockCheck`, then the cached
 * verdict, then a window counted from the stamp or the build time. `TreeSeen` reuses the stamp and
 * the machine hash to post a copier list after installation.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace Syderio
{
    /// <summary>
    /// Shared entry point for license and update checks; `LatestBuild` and `LatestUrl` are
    /// process-wide statics overwritten by every verified server reply.
    /// </summary>
    public static class License
    {
        // ── 라이선스 공개키 (RSA-2048) ──
        // 이 공개키는 서버가 서명한 응답·도장이 진짜인지 확인할 때 씁니다.

        private const string RsaModulusB64 =
     "pZEfgJaCfvFHnE1GDPPb7/aqLBKMsLk7BPPooEAD9YLx895qsQSE+OT3uyiP4MEs" +
     "SFtOCvDkUDzxCMHNmK38IBbXGzZi96PTLM1k9l1qThQpXHB4zPKTFciVrkQQkILi" +
     "AfusdPk7cgIegQhH7RnFQ2PWcr+GFDNFpoBAUUCuaZDaujrX+95phEl6MaIfkCHR" +
     "dhKYxl4XMnUewmwS+STbx/i13pglzIZLSv1wDRXPK/HkhT9l6GpEOLkrHCwsDWVF" +
     "pz4p0vR7+/St2JZIKdFKN4IRTVehb5TXaVtP6bqRUhLXUGNPHp6mVWsKP5RDLaWV" +
     "CQiXljRIanCwkUtEfRn96Q==";
        private const string RsaExponentB64 = "AQAB";
        private const string Mod = "pZEfgJaCfvFHnE1GDPPb7/aqLBKMsLk7BPPooEAD9YLx895qsQSE+OT3uyiP4MEs" +
     "SFtOCvDkUDzxCMHNmK38IBbXGzZi96PTLM1k9l1qThQpXHB4zPKTFciVrkQQkILi" +
     "AfusdPk7cgIegQhH7RnFQ2PWcr+GFDNFpoBAUUCuaZDaujrX+95phEl6MaIfkCHR" +
     "dhKYxl4XMnUewmwS+STbx/i13pglzIZLSv1wDRXPK/HkhT9l6GpEOLkrHCwsDWVF" +
     "pz4p0vR7+/St2JZIKdFKN4IRTVehb5TXaVtP6bqRUhLXUGNPHp6mVWsKP5RDLaWV" +
     "CQiXljRIanCwkUtEfRn96Q==";
        private const string Api = "https://license.example/api/license/ok";

        // Cache에 확인 정보를 저장할 때 쓰는 이름입니다.
        private const string CacheName = "Cache";

        // 복합기.kr 서버 주소입니다.
        private const string ApiBase = "https://license.example/api/license/ok";

        // 복합기.kr에 바로 닿지 않아도(처음 실행·인터넷 없음) 프로그램을 쓰게 해 주는 기간입니다.
        // 받은 날짜를 증명할 도장이 없는 예전 파일만 이 기간을 씁니다. 도장이 맞는 파일은
        // 도장에 새겨진 받은 날부터 6일 동안 씁니다.
        private const int OfflineGraceHoursIfNeverSynced = 144;   // 6일

        /// <summary>
        /// Lazily built by `Rsa()` on first verification and then reused for the rest of the
        /// process.
        /// </summary>
        static RSACryptoServiceProvider rsaCache;

        // 복합기.kr에서 본 새 버전 빌드 번호(UNIX 초)입니다(0이면 아직 없음). Check()가 함께 적습니다.
        public static long LatestBuild;
        public static string LatestUrl = "";
        /// <summary>
        /// Reads the link timestamp from the running executable's PE header. Offset 60 holds the
        /// offset of the PE signature, and the timestamp sits 8 bytes after it. Any read failure or
        /// non-positive value gives 0, which callers treat as "unknown build".
        /// </summary>
        public static long BuildUnixSec()
        {
            try
            {
                string path = System.Reflection.Assembly.GetEntryAssembly().Location;
                byte[] b = File.ReadAllBytes(path);
                // For example, if bytes 60..63 hold 0x80, the timestamp is read from offset 0x88.
                int peOff = BitConverter.ToInt32(b, 60);
                int ts = BitConverter.ToInt32(b, peOff + 8);
                return ts > 0 ? ts : 0;
            }
            catch { return 0; }
        }
        // 이 컴퓨터를 구별하는 식별값입니다(MachineGuid의 SHA-256).
        public static string MachineIdHash()
        {
            string raw;
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    raw = (k == null ? null : k.GetValue("MachineGuid") as string) ?? "";
            }
            catch { raw = ""; }
            // The fallback keeps the hash stable per machine and user when the registry value
            // can't be read, so the result is never the hash of an empty string.
            if (raw == "") raw = Environment.MachineName + "|" + Environment.UserName;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                StringBuilder sb = new StringBuilder();
                // Lowercase hex of the 32-byte digest, so the ID is always 64 characters; `PcId`
                // and `InstallToken.Bound` both depend on this fixed form.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Two characters per byte; a trailing odd character is dropped, and non-hex input throws,
        /// which `VerifyRsaSig` turns into false.
        /// </summary>
        static byte[] HexToBytes(string hex)
        {
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }
        static RSACryptoServiceProvider Rsa()
        {
            if (rsaCache != null) return rsaCache;
            RSACryptoServiceProvider r = new RSACryptoServiceProvider();
            r.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(RsaModulusB64),
                Exponent = Convert.FromBase64String(RsaExponentB64),
            });
            rsaCache = r;
            return r;
        }
        /// <summary>
        /// Verifies a PKCS#1 SHA-256 signature over the UTF-8 bytes of `msg`. Any parse or crypto
        /// exception counts as a failed check rather than propagating.
        /// </summary>
        static bool VerifyRsaSig(string msg, string sigHex)
        {
            try
            {
                byte[] sig = HexToBytes(sigHex);
                return Rsa().VerifyData(Encoding.UTF8.GetBytes(msg), "SHA256", sig);
            }
            catch { return false; }
        }

        /// <summary>
        /// Field names are lowercase so that `JavaScriptSerializer` maps them directly onto the
        /// JSON keys; `expires` and `now` are Unix milliseconds.
        /// </summary>
        class Resp { public bool ok; public string app; public long expires; public long now; public long latestBuild; public string latestUrl; public string sig; }

        static Resp CallServer(string app, string id, long buildSec, string stamp = null)
        {
            // Only `app` is escaped; `id` is already hex, and `b` and `st` are added only when
            // present, so the server sees the build time in seconds and the stamp query as a third
            // optional value.
            string url = ApiBase + "?app=" + Uri.EscapeDataString(app) + "&id=" + id + (buildSec > 0 ? "&b=" + buildSec : "")
                         + (string.IsNullOrEmpty(stamp) ? "" : "&st=" + stamp);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            // A 6-second timeout keeps startup short when offline; timeouts and non-2xx replies
            // throw `WebException`, and callers catch it and fall through to their offline paths.
            req.Timeout = 6000;
            using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
            {
                string json = sr.ReadToEnd();
                return (Resp)new JavaScriptSerializer().Deserialize(json, typeof(Resp));
            }
        }
        static bool VerifySig(Resp r, string app, string id)
        {
            if (r == null || string.IsNullOrEmpty(r.sig)) return false;
            // The signed message binds this app and machine ID to every field the client acts on,
            // joined by `|`. Any change to ok, expires, now, latestBuild or latestUrl, or a reply
            // meant for another machine, fails verification.
            string msg = app + "|" + id + "|" + (r.ok ? "1" : "0") + "|" + r.expires + "|" + r.now + "|" + r.latestBuild + "|" + (r.latestUrl ?? "");
            return VerifyRsaSig(msg, r.sig);
        }
        /// <summary>
        /// The `Cache` subkey sits under the same per-app key that `InstallToken` uses, so
        /// `InstallToken.Remove` deletes the cached verdict as well.
        /// </summary>
        static string CacheKey(string app) { return @"Software\Bokhapgi.kr\" + app + @"\" + CacheName; }

        // 새 버전 확인 — 서버 응답의 서명을 확인한 뒤 더 새 빌드가 있으면 그 주소를 돌려줍니다.
        public static bool CheckUpdate(string app, long myBuildSec, out string latestUrl)
        {
            latestUrl = "";
            // The server-side app name is the lowercased name with `doit` replaced by `tree`; `Ok`
            // derives `serverApp` the same way, so both calls agree.
            string appKey = app.ToLowerInvariant().Replace("doit", "tree");
            string id = MachineIdHash();
            try
            {
                Resp r = CallServer(appKey, id, myBuildSec);
                // Unsigned, mis-signed, or wrong-app replies are ignored entirely and never touch
                // `LatestBuild` or `LatestUrl`.
                if (!VerifySig(r, appKey, id) || !string.Equals(r.app, appKey, StringComparison.Ordinal)) return false;
                LatestBuild = r.latestBuild;
                LatestUrl = r.latestUrl ?? "";
                // Example: local build 1000, server build 1200 with a URL gives true plus that
                // URL. Build 1000, or an empty URL, gives false, but the statics are still
                // updated.
                if (r.latestBuild > 0 && r.latestBuild > myBuildSec && !string.IsNullOrEmpty(r.latestUrl))
                {
                    latestUrl = r.latestUrl;
                    return true;
                }
            }
            catch {}
            return false;
        }

        public static bool Ok(string app, out string message)
        {
            // An install mark short-circuits before any hashing, stamp reading or network access.
            message = "";
            // 설치파일로 설치한 컴퓨터는 복합기.kr에 다시 묻지 않음
            if (InstallToken.Exists(app)) return true;

            string appKey = app.ToLowerInvariant().Replace("doit", "tree");
            return Check(app, appKey, out message);
        }

        /// <summary>
        /// Runs the online check first; when the server answers with a valid signature, its `ok`
        /// value is always final. Offline, it returns on the first decisive test: clock behind the
        /// last seen server time, clock rollback, cached verdict for this machine and stamp, stamp
        /// window, then build-time grace. `message` is set on every false result.
        /// </summary>
        static bool Check(string app, string serverApp, out string message)
        {
            message = "";
            string id = MachineIdHash();
            long buildSec = BuildUnixSec();
            string ck = CacheKey(app);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // 사용 날짜 도장(6일을 세는 기준일). 서명이 틀린 도장은 받은 뒤 바꾼 것이므로
            // "받은 파일이 바뀌었거나 손상됐어요" 경로로 보냅니다.
            DownloadStamp.Info si = DownloadStamp.Read(System.Reflection.Assembly.GetEntryAssembly().Location, VerifyRsaSig);
            // A stamp block that is present but malformed, wrongly signed, or made for another app
            // fails immediately, even when the server could be reached.
            if (si.Present && (!si.Valid || !string.Equals(si.App, serverApp, StringComparison.Ordinal)))
            { message = Broken(); return false; }
            // The stamp nonce ties the cached verdict to this particular downloaded file; an
            // unstamped file uses the empty string.
            string stampV = si.Valid ? si.Nonce : "";

            // 마지막으로 본 서버 시각(seen)을 읽어 둡니다.
            long seenMs = 0;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ck))
                    if (k != null) long.TryParse(k.GetValue("seen") as string, out seenMs);
            }
            catch { }

            try
            {
                // Read before the network call, because a successful reply overwrites `seen` with
                // the server's time.
                Resp r = CallServer(serverApp, id, buildSec, si.Valid ? si.Query : null);
                // A reply that fails either check is treated the same as no reply, so control
                // drops to the offline checks below.
                if (VerifySig(r, serverApp, id) && string.Equals(r.app, serverApp, StringComparison.Ordinal))
                {
                    LatestBuild = r.latestBuild;
                    LatestUrl = r.latestUrl ?? "";
                    // '지금' 서명을 담아 저장 — 다음에 복합기.kr에 못 닿아도 기한·날짜 확인 가능
                    try
                    {
                        // The registry write is best-effort; a failure here doesn't change the
                        // verdict just received.
                        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ck))
                        {
                            k.SetValue("id", id);
                            k.SetValue("expires", r.expires.ToString());
                            k.SetValue("sig", r.sig);
                            k.SetValue("ok", r.ok ? "1" : "0");
                            k.SetValue("st", stampV);
                            k.SetValue("seen", r.now.ToString());
                        }
                    }
                    catch { }
                    if (r.ok) return true;
                    // Negative `expires` means too many machines, positive means a past expiry
                    // time in milliseconds, and zero falls back to the generic broken-file
                    // message; the cached branch below repeats the same mapping.
                    message = r.expires < 0 ? TooMany() : (r.expires > 0 ? Expired(r.expires) : Broken());
                    return false;
                }
            }
            catch { }

            // 온라인 응답이 없을 때의 예비 확인입니다. 복합기.kr 응답이 돌아오면 항상 서버의 ok 값을 따릅니다.
            if (seenMs > 0 && now < seenMs - 3600000)
            {
                // Offline and the local clock is more than one hour (3,600,000 ms) earlier than
                // the last recorded server time, so it fails without trusting anything cached.
                message = "컴퓨터 날짜·시간이 맞지 않아요.\n날짜와 시간을 맞춘 뒤 인터넷에 연결해서 다시 실행해 주세요.";
                return false;
            }

            // 시계 되돌리기 검사: Windows에 남은 시각 흔적이 '지금'보다 한참 이후면 날짜를 되돌린 것
            if (ClockCheck.RolledBack())
            {
                // The same message as the check above, because both detect a clock set backwards.
                message = "컴퓨터 날짜·시간이 맞지 않아요.\n날짜와 시간을 맞춘 뒤 인터넷에 연결해서 다시 실행해 주세요.";
                return false;
            }
            // Stores the larger of the last server time and the local now, so `seen` only moves
            // forward and a later rollback trips the check above.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ck))
                    k.SetValue("seen", Math.Max(seenMs, now).ToString());
            }
            catch { }

            // 저장해 둔 확인 정보가 이 컴퓨터·이 도장의 것이면 그 ok·기한으로 판단합니다.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ck))
                    if (k != null)
                    {
                        string cid = k.GetValue("id") as string;
                        string csig = k.GetValue("sig") as string;
                        string cok = k.GetValue("ok") as string;
                        string cst = k.GetValue("st") as string ?? "";
                        long cexp; long.TryParse(k.GetValue("expires") as string, out cexp);
                        // The cached verdict applies only if it was written for this machine ID
                        // and the same stamp nonce; a different downloaded file falls through to
                        // the window checks. The stored signature must exist but is not
                        // re-verified here.
                        if (cid == id && csig != null && cst == stampV)
                        {
                            if (cok == "1" && now <= cexp) return true;
                            message = cexp < 0 ? TooMany() : (cexp > 0 ? Expired(cexp) : Broken());
                            return false;
                        }
                    }
            }
            catch { }

            // 도장이 맞으면 그 도장의 날짜부터 6일을 쓰고,
            // 도장이 없는 예전 파일은 프로그램 생성 시각부터 예비 기간을 씁니다.
            if (si.Valid)
            {
                // The window runs from 2 hours before issue to 6 days after. Example: issued at T,
                // now at T+5 days passes; T+7 days, or T−3 hours, fails.
                if (now >= si.IssuedMs - 7200000 && now <= si.IssuedMs + 6L * 86400000L)
                    return true;
            }
            else if (buildSec > 0)
            {
                // Build time is in seconds, and 144 hours is counted from it, only for files
                // without a valid stamp.
                DateTimeOffset g0 = DateTimeOffset.FromUnixTimeSeconds(buildSec);
                if (DateTimeOffset.UtcNow <= g0.AddHours(OfflineGraceHoursIfNeverSynced))
                    return true;
            }
            message = "인터넷 연결을 확인해 주세요.\n(처음 실행할 땐 라이선스 확인을 위해 인터넷이 필요해요)";
            return false;
        }

        static string Broken() { return "이 파일은 사용할 수 없어요.\n(받은 파일이 바뀌었거나 손상됐어요)\n\n복합기.kr에서 새로 받아 주세요.\n(이 파일은 지우셔도 돼요)"; }
        static string TooMany() { return "이 파일로 설치할 수 있는 컴퓨터 수를 넘었어요.\n한 번 받은 파일은 정해진 대수까지만 쓸 수 있어요.\n\n더 쓰시려면 복합기.kr에서 새로 받아 주세요.\n(이 파일은 지우셔도 돼요)"; }
        /// <summary>
        /// Shows the expiry date as a local calendar date taken from the millisecond timestamp.
        /// </summary>
        static string Expired(long expiresMs)
        {
            DateTimeOffset d = DateTimeOffset.FromUnixTimeMilliseconds(expiresMs).ToLocalTime();
            return "받은 뒤 사용 기간이 지나 사용할 수 없어요.\n(" + d.ToString("yyyy-MM-dd") + "까지였어요)\n\n복합기.kr에서 새로 받으면 다시 쓸 수 있어요.\n(이 파일은 지우셔도 돼요)";
        }
        /// <summary>
        /// Modal, top-most dialog. The left button opens the download page in the default browser
        /// and swallows any failure; the right button closes it. The form is disposed in `finally`
        /// even if building the controls throws.
        /// </summary>
        public static void ShowExpired(string title, string msg)
        {
            var bg   = System.Drawing.Color.FromArgb(251, 246, 239);
            var warm = System.Drawing.Color.FromArgb(70, 50, 42);
            var amber = System.Drawing.Color.FromArgb(228, 87, 12);
            var head = System.Drawing.Color.FromArgb(214, 96, 30);
            var tan  = System.Drawing.Color.FromArgb(226, 210, 196);
            var f = new System.Windows.Forms.Form();
            f.Text = "복합기.kr";
            f.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            f.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            f.MinimizeBox = false; f.MaximizeBox = false;
            f.BackColor = bg;
            f.ClientSize = new System.Drawing.Size(500, 288);
            f.TopMost = true;
            f.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            try
            {
                var bar = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 68, BackColor = head };
                bar.Controls.Add(new System.Windows.Forms.Label { Text = "  " + title, Font = new System.Drawing.Font("맑은 고딕", 14.5f, System.Drawing.FontStyle.Bold),
                    ForeColor = System.Drawing.Color.White, AutoSize = false, Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
                f.Controls.Add(bar);
                f.Controls.Add(new System.Windows.Forms.Label { Text = msg, Font = new System.Drawing.Font("맑은 고딕", 11.5f, System.Drawing.FontStyle.Bold),
                    ForeColor = warm, AutoSize = false, Location = new System.Drawing.Point(24, 84), Size = new System.Drawing.Size(452, 110) });
                var go = new System.Windows.Forms.Button { Text = "복합기.kr에서 새로 받기", Font = new System.Drawing.Font("맑은 고딕", 12f, System.Drawing.FontStyle.Bold),
                    BackColor = amber, ForeColor = System.Drawing.Color.White, FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                    Cursor = System.Windows.Forms.Cursors.Hand, Location = new System.Drawing.Point(24, 212), Size = new System.Drawing.Size(300, 54) };
                go.FlatAppearance.BorderSize = 0;
                go.Click += delegate
                {
                    try { System.Diagnostics.Process.Start("https://license.example/driver.html"); } catch { }
                };
                var no = new System.Windows.Forms.Button { Text = "닫기", DialogResult = System.Windows.Forms.DialogResult.OK,
                    Font = new System.Drawing.Font("맑은 고딕", 11f, System.Drawing.FontStyle.Bold),
                    BackColor = bg, ForeColor = System.Drawing.Color.FromArgb(120, 100, 92), FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                    Cursor = System.Windows.Forms.Cursors.Hand, Location = new System.Drawing.Point(338, 212), Size = new System.Drawing.Size(138, 54) };
                no.FlatAppearance.BorderColor = tan;
                f.Controls.Add(go); f.Controls.Add(no);
                // Enter presses Close, so an accidental keypress never launches the browser.
                f.AcceptButton = no;
                f.ShowDialog();
            }
            finally { f.Dispose(); }
        }
    }

    // ============================================================
    // 복합기.kr 설치 표식
    // 설치파일로 설치한 프로그램은 실행할 때마다 복합기.kr에 확인하지 않습니다
    // 프로그램 레지스트리에 '설치한 표식'을 두고, 표식이 있으면 복합기.kr 확인을 생략
    //   같은 컴퓨터인지 확인하는 값만 둠
    //   복사기 목록·주소를 수집하지 않음
    // ============================================================
    public static class InstallToken
    {
        /// <summary>
        /// Marks tokens in the current format; a value without it is handled by the legacy path in
        /// `Exists`.
        /// </summary>
        const string Prefix = "v2:";

        static string Key(string app)
        {
            return @"Software\Bokhapgi.kr\" + app;
        }

        // 같은 pc·app·정책 버전에서만 같은 token을 계산합니다. 레지스트리 값을 다른 컴퓨터로
        // 복사해도 맞지 않습니다.
        static string Bound(string app)
        {
            // The hash input is the machine hash, the lowercased app name and a fixed suffix, so
            // tokens differ per machine and per app and match only when recomputed on the same
            // machine.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(
                    Encoding.UTF8.GetBytes(License.MachineIdHash() + "|" + (app ?? "").ToLowerInvariant() + "|treepark-install-v2"));
                StringBuilder sb = new StringBuilder(Prefix);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // 설치파일이 설치 중에 (exe /install) 불러 표식을 만듦
        public static void Create(string app)
        {
            try
            {
                // Writes into the same per-app key that holds the license `Cache` subkey; any
                // registry failure is ignored, and the mark is simply absent.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key(app)))
                    k.SetValue("InstallToken", Bound(app));
            }
            catch { }
        }

        // 표식이 있고 모양이 맞으면 발행 표식. 예전 설치본의 32글자 표식은 같은 컴퓨터에서 1회 승격합니다.
        public static bool Exists(string app)
        {
            try
            {
                string v;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key(app)))
                    v = k == null ? null : k.GetValue("InstallToken") as string;
                // A missing or empty value means not installed, and `Ok` goes on to the full
                // check.
                if (string.IsNullOrEmpty(v)) return false;
                // For current-format values the token must equal the one recomputed for this
                // machine and app, so a copied registry value fails.
                if (v.StartsWith(Prefix, StringComparison.Ordinal))
                    return string.Equals(v, Bound(app), StringComparison.Ordinal);
                // A legacy value is accepted only as exactly 32 lowercase hex characters.
                if (v.Length != 32 || !System.Text.RegularExpressions.Regex.IsMatch(v, "^[0-9a-f]{32}$"))
                    return false;
                // Overwrites the legacy value with a bound token, so later runs take the prefixed
                // path above.
                Create(app);
                return true;
            }
            catch { return false; }
        }

        // 제거 프로그램이 부름
        public static void Remove(string app)
        {
            // Deletes the whole per-app tree, including the cached license verdict, and doesn't
            // throw when the key is missing.
            try { Registry.CurrentUser.DeleteSubKeyTree(Key(app), false); }
            catch { }
        }
    }

    // ============================================================
    // 서버가 서명한 다운로드 도장 (exe 맨 끝에)
    // 사람은 "받은 순간"을 스스로 정할 수 없음 — 그 바이트는 서버 서명 없이는 못 만듦
    // ============================================================
    public static class DownloadStamp
    {
        /// <summary>
        /// `Present` means the start marker was found; `Valid` means the fields parsed and the
        /// verifier accepted them. The other fields are filled only when parsing reached the
        /// verification step.
        /// </summary>
        public class Info
        {
            public bool Present;
            public bool Valid;
            public string App = "";
            public long IssuedMs;
            public string Nonce = "";
            public string Sig = "";
            // 도장을 서버 연결에 함께 보낼 때 쓰는 문자열
            public string Query { get { return IssuedMs + "." + Nonce + "." + Sig; } }
        }
        /// <summary>
        /// The stamp is the text between these markers: `v1|app|issuedMs|nonce|hexSig`.
        /// </summary>
        const string Head = "#TREEPARK-STAMP#";
        const string Tail = "#END#";

        /// <summary>
        /// Reads at most the last 4096 bytes of the file, so the stamp must sit within that tail.
        /// The caller-supplied verifier decides `Valid`. Any I/O error leaves both flags false.
        /// </summary>
        public static Info Read(string exePath, Func<string, string, bool> verify)
        {
            Info info = new Info();
            try
            {
                byte[] raw;
                int want;
                using (FileStream fs = new FileStream(exePath, FileMode.Open, FileAccess.Read,
                                                      FileShare.ReadWrite | FileShare.Delete))
                {
                    // Files shorter than 4096 bytes are read whole, so the negative seek never
                    // goes before the start.
                    want = (int)Math.Min(4096L, fs.Length);
                    raw = new byte[want];
                    fs.Seek(-want, SeekOrigin.End);
                    int got = 0;
                    while (got < want)
                    {
                        int n = fs.Read(raw, got, want - got);
                        if (n <= 0) break;
                        got += n;
                    }
                }

                StringBuilder sb = new StringBuilder(raw.Length);
                // Replacing non-printable bytes with newlines lets the text search ignore binary
                // data. A newline inside a field then breaks its length checks rather than joining
                // two fields.
                foreach (byte b in raw) sb.Append(b < 32 || b >= 127 ? '\n' : (char)b);   // 인쇄 가능한 글자만 남김
                string tail = sb.ToString();
                // The last occurrence is used, so a later stamp appended after an older one takes
                // precedence.
                int at = tail.LastIndexOf(Head, StringComparison.Ordinal);
                if (at < 0) return info;                                                  // Present=false (낡은 exe도 무사)
                info.Present = true;

                // A start marker with no end marker still reports `Present`, which `Check` treats
                // as a broken file.
                int end = tail.IndexOf(Tail, at + Head.Length, StringComparison.Ordinal);
                if (end < 0) return info;
                string[] f = tail.Substring(at + Head.Length, end - at - Head.Length).Split('|');
                if (f.Length != 5 || f[0] != "v1") return info;
                long issued;
                if (!long.TryParse(f[2], out issued) || issued <= 0) return info;
                // The nonce must be 16 characters, and the signature hex must be even-length
                // between 256 and 1024; a 2048-bit signature is 256 bytes, or 512 hex characters.
                if (f[3].Length != 16 || f[4].Length < 256 || f[4].Length > 1024 || f[4].Length % 2 != 0) return info;

                // app|issued|nonce을 서버 서명으로 확인 — 메시지가 바뀌면 검증 실패.
                info.App = f[1];
                info.IssuedMs = issued;
                info.Nonce = f[3];
                info.Sig = f[4];
                // The verified message has the form `stamp|v1|app|issued|nonce`; `Query` later
                // sends issued, nonce and signature joined by dots.
                info.Valid = verify("stamp|v1|" + f[1] + "|" + f[2] + "|" + f[3], f[4]);
            }
            catch { /* Present=false */ }
            return info;
        }
    }

    // ============================================================
    // 시계 되돌리기 검사 — Windows가 남긴 '세월의 흔적'을 봅니다
    // 봄: 시스템/응용프로그램 기록 최신 시각, 최근목록 폴더, 임시 폴더,
    //     설치 기록(setupapi.dev.log 등), Windows 업데이트 기록
    // ============================================================
    public static class ClockCheck
    {
        /// <summary>
        /// The 26-hour margin covers time-zone offsets; evidence must be more than that far ahead
        /// of UTC now to count.
        /// </summary>
        const int MarginHours = 26;   // 시간대 차이 등을 흡수

        /// <summary>
        /// Returns the newest timestamp found among event log entries, folder entries and Windows
        /// log files. Each source is wrapped separately so that an inaccessible one is just
        /// skipped. `DateTime.MinValue` means nothing was readable.
        /// </summary>
        public static DateTime LatestEvidenceUtc()
        {
            DateTime latest = DateTime.MinValue;

            // Windows 기록(시스템·응용프로그램)의 마지막 기록 시각
            foreach (string log in new string[] { "System", "Application" })
            {
                try
                {
                    using (System.Diagnostics.EventLog el = new System.Diagnostics.EventLog(log))
                    {
                        int count = el.Entries.Count;
                        // Scans only the newest 400 entries from the end of each log, to bound the
                        // time spent.
                        for (int i = count - 1; i >= 0 && i >= count - 400; i--)
                        {
                            try
                            {
                                DateTime t = el.Entries[i].TimeGenerated.ToUniversalTime();
                                if (t > latest) latest = t;
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            // 최근에 연 파일 목록·임시 폴더 (고친 날 중 최신)
            try
            {
                string recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
                string temp = Path.GetTempPath();
                foreach (string dir in new string[] { recent, temp })
                {
                    try
                    {
                        int seen = 0;
                        foreach (FileSystemInfo fi in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                        {
                            // Example: with 5,000 temp entries, only the first 3,000 returned are
                            // compared.
                            if (++seen > 3000) break;   // 폴더가 아주 큰 컴퓨터에서 오래 걸리지 않게 멈춤
                            try
                            {
                                DateTime t = fi.LastWriteTimeUtc;
                                if (t > latest) latest = t;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Windows가 스스로 남긴 기록 파일들의 고친 날
            try
            {
                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                foreach (string p in new string[]
                {
                    Path.Combine(win, @"INF\setupapi.dev.log"),                 // 새 장치 설치 기록
                    Path.Combine(win, @"Logs\CBS\CBS.log"),                     // 구성 요소 기반 서비스 — 로컬 설치 흔적
                    Path.Combine(win, @"SoftwareDistribution\ReportingEvents.log") // Windows 업데이트 기록
                })
                {
                    try
                    {
                        if (File.Exists(p))
                        {
                            DateTime t = File.GetLastWriteTimeUtc(p);
                            if (t > latest) latest = t;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // UTC throughout, so the result compares directly with `DateTime.UtcNow`.
            return latest;
        }

        /// <summary>
        /// Example: if the clock is set back 3 days, a temp file written yesterday looks about 2
        /// days in the future, which is more than 26 hours, so it returns true. Any failure returns
        /// false, so offline use is not blocked.
        /// </summary>
        public static bool RolledBack()
        {
            try
            {
                // 흔적이 '지금'(시간대 차이 감안)보다 한참 이후면 뒤로 간 것
                return LatestEvidenceUtc() > DateTime.UtcNow.AddHours(MarginHours);
            }
            catch { return false; }
        }
    }

    // ============================================================
    // 설치 현황 신고
    // - 설치를 마친 뒤 복사기 목록(IP·제조사·모델·MAC)과 컴퓨터 정보를 서버에 보냅니다.
    // - 신고가 안 가도(꺼졌거나, 인터넷 없음) 설치에는 영향 없습니다.
    // - 받은 날짜 도장이 없는 파일은 보내지 않습니다.
    // ============================================================
    public static class TreeSeen
    {
        const string ApiUrl = "https://license.example/api/tree/seen";

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(int destIp, int srcIp, byte[] macAddr, ref int macAddrLen);

        // ARP로 IP 주소의 MAC 주소를 읽습니다(못 읽으면 "").
        static string Mac(string ip)
        {
            try
            {
                System.Net.IPAddress addr;
                if (!System.Net.IPAddress.TryParse(ip, out addr)) return "";
                // `GetAddressBytes` is in network order, and reading it little-endian yields the
                // in-memory IPv4 layout that `SendARP` takes.
                int dest = BitConverter.ToInt32(addr.GetAddressBytes(), 0);
                byte[] mac = new byte[6];
                int len = 6;
                // A non-zero return code or a short address counts as no answer.
                if (SendARP(dest, 0, mac, ref len) != 0 || len < 6) return "";
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < 6; i++) { if (i > 0) sb.Append(':'); sb.Append(mac[i].ToString("X2")); }
                string r = sb.ToString();
                // An all-zero address is treated as unresolved, like a failure.
                return r == "00:00:00:00:00:00" ? "" : r;
            }
            catch { return ""; }
        }

        // 켜져 있는 네트워크 어댑터의 기본 게이트웨이(IPv4) MAC 주소를 모읍니다.
        static HashSet<string> GatewayMacs()
        {
            // Collects gateway MACs so that `Send` can blank any copier address that resolved to a
            // router.
            HashSet<string> s = new HashSet<string>();
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only adapters that are up are checked, and only their IPv4 gateways, because
                    // ARP resolves IPv4 only.
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    foreach (System.Net.NetworkInformation.GatewayIPAddressInformation gw in nic.GetIPProperties().GatewayAddresses)
                    {
                        if (gw.Address == null || gw.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        string m = Mac(gw.Address.ToString());
                        if (m != "") s.Add(m);
                    }
                }
            }
            catch { }
            return s;
        }

        // 이 컴퓨터를 구별하는 값을 만듭니다.
        static string PcId()
        {   // 라이선스용 해시의 앞 16글자
            // The first 16 hex characters of the license machine hash, so the server can relate
            // this report to license calls from the same PC.
            try { string m = License.MachineIdHash(); return m.Length >= 16 ? m.Substring(0, 16) : m; }
            catch { return ""; }
        }

        // 설치를 마친 뒤 부릅니다. 결과: ""(보냄), "nostamp", HTTP 코드·연결 상태, "error".
        //   copiers = 설치한 복사기들 { IP, 제조사, 모델 }.
        public static string Send(string name, IEnumerable<string[]> copiers, Action<string> log)
        {
            // Set on each path and returned once: "" on success, the HTTP code or connection
            // status on `WebException`, or "error" for anything else.
            string outcome;
            try
            {
                // 도장을 읽기만 하고 서명 확인은 서버에 맡깁니다.
                DownloadStamp.Info si = DownloadStamp.Read(
                    System.Reflection.Assembly.GetEntryAssembly().Location,
                    delegate(string msg, string hex) { return true; });
                // 출처(도장)를 증명할 수 없으면 보고서를 만들지 않음 — 설치에는 영향 없음
                if (!si.Present || si.IssuedMs <= 0 || si.Sig == "" || si.App == "")
                {
                    // A stamp that failed parsing has no issue time or signature, so it also lands
                    // here; the always-true verifier only means that the signature is never
                    // checked locally.
                    if (log != null) log("설치 현황: 받은 날짜 도장이 없는 파일이라 보내지 않음");
                    return "nostamp";
                }
                // Gathered once before the loop, then compared against every copier MAC.
                HashSet<string> gateways = GatewayMacs();
                List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
                foreach (string[] c in copiers)
                {
                    if (c == null || c.Length < 3 || string.IsNullOrEmpty(c[0])) continue;
                    // 복사기의 MAC은 ARP로 얻음
                    string m = Mac(c[0]);
                    // A MAC equal to a gateway MAC is blanked, so the copier is reported without a
                    // hardware address.
                    if (gateways.Contains(m)) m = "";    // 라우터의 MAC은 복합기의 색인으로 쓰지 않음
                    items.Add(new Dictionary<string, object> { { "ip", c[0] }, { "maker", c[1] ?? "" }, { "model", c[2] ?? "" }, { "mac", m } });
                    // At most 30 copiers are reported; entries with a missing IP or fewer than
                    // three fields are skipped and don't count.
                    if (items.Count >= 30) break;
                }
                Dictionary<string, object> body = new Dictionary<string, object> {
                    { "app", si.App }, { "st", si.Query }, { "pc", PcId() },
                    { "pcName", Environment.MachineName }, { "name", name ?? "" },
                    { "copiers", items } };
                // Serialized as a JSON object: app, stamp query, short PC ID, machine name, caller
                // name, and the copier list.
                byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ApiUrl);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 8000; req.ReadWriteTimeout = 8000;
                req.UserAgent = "Tree/" + si.App;
                req.ContentLength = data.Length;
                // The body is written fully before the response is requested, and `ContentLength`
                // has to match `data.Length`.
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
                    if (log != null) log("설치 현황 보냄: 복사기 " + items.Count + "대 (" + (int)r.StatusCode + ")");
                outcome = "";    // 보냈음
            }
            catch (WebException wex)
            {
                // 원인을 로그에 씁니다(받은 쪽이 HTTP면 코드, 못 가면 상태).
                string why;
                // Non-2xx replies surface here with a response, so the log shows the status code;
                // connection failures have none and log the `WebException` status.
                HttpWebResponse resp = wex.Response as HttpWebResponse;
                if (resp != null) why = ((int)resp.StatusCode).ToString();
                else why = wex.Status.ToString();
                if (log != null) log("설치 현황 안 보내짐(" + why + ") — 설치에는 영향 없음");
                outcome = why;
            }
            catch (Exception ex) { if (log != null) log("설치 현황 오류: " + ex.Message); outcome = "error"; }
            return outcome;
        }

        // 응답이 오기 전 프로그램이 닫혀도 끝까지 보냅니다.
        public static void SendAsync(string name, List<string[]> copiers, Action<string> log)
        {
            // A foreground thread keeps the process alive until `Send` returns, which takes at
            // most about the 8-second timeouts. The caller must not change `copiers` while it is
            // being enumerated on that thread.
            new System.Threading.Thread(delegate () { Send(name, copiers, log); }) { IsBackground = false }.Start();
        }
    }
}
