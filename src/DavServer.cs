/*
 * Receives files that are uploaded with HTTP PUT, using just enough of WebDAV for clients that
 * probe, lock or move before and after they upload, and saves each file into the folder that a
 * delegate returns. Start binds a listener. Each accepted connection then runs Serve on its own
 * background thread, where requests are read in a keep-alive loop and authorized one at a time. A
 * PUT body streams into a hidden ".part" file, which is renamed to a time-stamped unique name
 * under NameLock before onNew is called. Other verbs get fixed answers. Unique, NiceName, NameLock
 * and Password are also used by the FTP receiver.
 */
using Syderio;
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Linq;
using System.Collections.Generic;

namespace Syderio
{
    /// <summary>받는 문: 웹데브 PUT 받기 서버 — 등록된 주소나 아이디·비밀번호로 들어온 파일을 받은 폴더에 저장해요</summary>
    public class DavServer
    {
        /// <summary>
        /// Called with the sender's address when a PUT comes from an address that is not registered
        /// but sent the right Basic credentials. Handler exceptions are swallowed.
        /// </summary>
        public static System.Action<string> OnOtherSource;
        public static System.Action<string> OnKnownSource;
        private readonly int port;
        private readonly Func<string> folder;
        private readonly Func<ICollection<string>> allowed;
        public static Func<string, string> MakerOf;
        /// <summary>
        /// The word that NiceName puts into every saved file name, between the timestamp and the
        /// extension.
        /// </summary>
        public static string Kind = "Scan";
        // 등록된 주소가 아닌 곳이 아이디 sydnc와 함께 보낼 비밀번호 — 설치마다 새로 만든 설정 값(FaxSettings.DavPw)을 에이전트가 넣음
        public static string Password = Guid.NewGuid().ToString("N");
        internal static readonly object NameLock = new object();   // 받은 파일 이름 고르기·옮기기 (FTP도 같이)
        readonly Action<string> onNew;
        /// <summary>
        /// Holds the listener most recently started by Open. In per-address mode that is the last
        /// address that bound.
        /// </summary>
        TcpListener l;
        public DavServer(int port, Func<string> folder, Func<ICollection<string>> allowed, Action<string> onNew)
        {
            this.port = port; this.folder = folder; this.allowed = allowed; this.onNew = onNew;
        }
        public void Start()
        {
            // The first attempt binds every address at once. If it fails, the retry thread below
            // keeps trying until some listener opens, and Start itself never throws.
            try { Open(false); }
            catch (Exception e)
            {
                Log.W("받는 문(포트 " + port + ") 못 엶, 다시 시도할게요: " + e.Message);
                // The first ten retries come 2 s apart, and later ones 30 s apart. From the tenth
                // try on, if no process is listening on the port at all, the port is opened per
                // LAN address instead of on IPAddress.Any. Failures are logged only on the tenth
                // try and on every twentieth.
                new Thread(() => { int tries = 1; while (true) { Thread.Sleep(tries <= 10 ? 2000 : 30000); try { bool share = tries >= 10 && !SomeoneListening(port); Open(share); if (share) Log.W("포트 " + port + "를 다른 프로그램이 나가는 용도로 잡고 있어서 랜 IP별로 열었어요"); return; } catch (Exception x) { if (tries == 10 || tries % 20 == 0) Log.W("받는 문(포트 " + port + ") 아직 못 엶(" + tries + "번째): " + x.Message); } tries++; } }) { IsBackground = true }.Start();
            }
        }

        /// <summary>이 포트에 지금 귀 기울이고 있는 곳이 있는지</summary>
        static bool SomeoneListening(int p)
        {
            // Any listener entry with this port counts, whatever local address it is bound to.
            try { var ls = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners(); return ls.Any(x => x.Port == p); }
            catch { return true; } // 확인 자체가 안 되면 남의 것이라고
        }

        /// <summary>
        /// With share false the list holds only IPAddress.Any. Otherwise it holds each IPv4,
        /// non-loopback unicast address of every interface that is up. Each address that binds gets
        /// its own accept thread. The last bind error is thrown only when none opened, so partial
        /// success is enough.
        /// </summary>
        void Open(bool share)
        {
            var lis = new List<IPAddress>();
            if (!share) lis.Add(IPAddress.Any);
            else foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                if (ua.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ua.Address)) lis.Add(ua.Address);
            } // 켜진 카드만
            var opened = new List<string>();
            Exception last = null;
            foreach (var ip in lis)
            {
                TcpListener one;
                try { one = new TcpListener(ip, port); one.Start(); }
                catch (Exception e) { last = e; continue; }
                l = one;
                opened.Add(ip.ToString());
                new Thread(() => { while (true) { TcpClient c; try { c = one.AcceptTcpClient(); } catch { return; } new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
            }
            // An empty address list leaves last null, so the generic message is thrown instead.
            if (opened.Count == 0) throw last ?? new Exception("열 수 있는 랜 IP가 없어요");
            Log.W("웹데브 받기 서버 켜짐: 포트 " + port + (share ? " (랜 IP별: " + string.Join(", ", opened) + ")" : ""));
        }

        /// <summary>
        /// Reads one byte at a time so the stream stays exactly at the start of the body for Copy
        /// or ReadChunked. CR bytes are dropped and LF ends the line. A line longer than 16 KB
        /// comes back cut off. The result is null only when the stream ended with nothing read,
        /// while a blank line gives "".
        /// </summary>
        static string ReadLine(Stream s)
        {
            var l = new List<byte>();
            int b;
            while ((b = s.ReadByte()) >= 0) { if (b == '\n') break; if (b != '\r') l.Add((byte)b); if (l.Count > 16 * 1024) break; }
            if (b < 0 && l.Count == 0) return null;
            return Encoding.UTF8.GetString(l.ToArray());
        }
        /// <summary>
        /// Content-Length is always sent, even as 0, so a keep-alive client knows where the
        /// response ends. It counts UTF-8 bytes, not characters. Headers are encoded as ASCII.
        /// </summary>
        static void Send(Stream s, int code, string reason, string body = "", Dictionary<string, string> extra = null)
        {
            var bb = Encoding.UTF8.GetBytes(body ?? "");
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(code).Append(' ').Append(reason).Append("\r\nServer: ScanDoIt\r\nContent-Length: ").Append(bb.Length).Append("\r\n");
            if (body != null && body.Length > 0) sb.Append("Content-Type: application/xml; charset=\"utf-8\"\r\n");
            if (extra != null) foreach (var kv in extra) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
            sb.Append("\r\n");
            var hb = Encoding.ASCII.GetBytes(sb.ToString());
            s.Write(hb, 0, hb.Length); s.Write(bb, 0, bb.Length); s.Flush();
        }

        /// <summary>같은 이름이 있으면 (2)(3)… 붙이기 — 같은 초에 여러 장 받아도 서로 덮어 지우지 않게</summary>
        public static string Unique(string dir, string name)
        {
            // Tries the plain name first and then numbers it from 2. For example, if "a.pdf" and
            // "a(2).pdf" exist, the result is "a(3).pdf". The check is not atomic on its own, so
            // callers hold NameLock through the File.Move.
            string dst = Path.Combine(dir, name), stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            for (int i = 2; File.Exists(dst); i++) dst = Path.Combine(dir, stem + "(" + i + ")" + ext);
            return dst;
        }
        public static string NiceName(string ip, string rawName)
        {
            // Backslashes become slashes and trailing slashes are ignored, so "dir\\sub\\c.tif/"
            // gives the leaf "c.tif". Characters that Windows forbids in file names are then
            // removed.
            string raw = (rawName ?? "").Replace("\\", "/"), leaf = raw.TrimEnd('/').Split('/').Last();
            var stem = new string(leaf.Where(ch => @"\/:*?""<>|".IndexOf(ch) < 0).ToArray()).Trim();
            var ext = Path.GetExtension(stem);
            // A sent name with no extension, such as "/scans/doc", is saved as a PDF.
            if (ext == "") ext = ".pdf";
            // Only the extension of the sent name survives. "report.JPG" becomes "yyyy-MM-dd HH.mm
            // Scan.JPG" in local time, so uploads within the same minute rely on Unique.
            return DateTime.Now.ToString("yyyy-MM-dd HH.mm") + " " + Kind + ext;
        }

        void Serve(TcpClient c)
        {
            var ip = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();
            try
            {
                // A read that waits 60 s throws. That ends an idle keep-alive connection or a
                // stalled body, and the exception is logged by the catch below.
                c.ReceiveTimeout = 60000;
                using (var s = c.GetStream())
                while (true) // keep-alive — Connection: close 답한 뒤에만 끊음
                {
                // An empty or missing request line, including a stray blank line between requests,
                // ends the connection.
                var rl = ReadLine(s); if (string.IsNullOrEmpty(rl)) return;
                var parts = rl.Split(' '); if (parts.Length < 2) return;
                // The query string is cut off and percent-escapes are decoded. For example,
                // "/a%20b.pdf?x=1" becomes "/a b.pdf".
                var method = parts[0].ToUpperInvariant(); var path = Uri.UnescapeDataString(parts[1].Split('?')[0]);
                var head = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Header lines are read up to the blank line. Lines without a colon, or that start
                // with one, are skipped, and a repeated header keeps its last value.
                string ln; while (!string.IsNullOrEmpty(ln = ReadLine(s))) { int k = ln.IndexOf(':'); if (k > 0) head[ln.Substring(0, k).Trim()] = ln.Substring(k + 1).Trim(); }
                // A missing or unparsable Content-Length leaves len at 0. Without chunking, no
                // body is then read.
                long len = 0; string cl; if (head.TryGetValue("Content-Length", out cl)) long.TryParse(cl, out len);
                bool chunked = head.ContainsKey("Transfer-Encoding") && head["Transfer-Encoding"].ToLowerInvariant().Contains("chunked");
                string authHdr; head.TryGetValue("Authorization", out authHdr);
                // Loopback and registered addresses pass without credentials. Anyone else must
                // send exactly this Basic Authorization header: the user and password the
                // drivers write into the copier's entry.
                bool known = allowed().Contains(ip), authorized = known || ip == "127.0.0.1" || authHdr == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("sydnc:" + Password));
                if (authorized && !known && ip != "127.0.0.1" && method == "PUT") { var handler = OnOtherSource; if (handler != null) { try { handler(ip); } catch { } } } // 목록에 없는 곳에서 아이디·비밀번호로 보내 왔음
                if (authorized && known && method == "PUT") { var handler = OnKnownSource; if (handler != null) { try { handler(ip); } catch { } } } // 목록에 있는 곳에서 보내 왔음
                // Put reads its own body. Every other branch drains the body first (next line), so
                // the next keep-alive request is parsed from the right place.
                if (authorized && method == "PUT") { Put(s, path, len, chunked, ip); }
                else
                {
                if (chunked) ReadChunked(s, Stream.Null); else Copy(s, Stream.Null, len); // 보낸 몸을 비운 뒤에 답(보내는 쪽이 읽다 만 채로 두지 않게)
                // 목록에 없는 곳 + 아이디 없음 → "아이디·비밀번호 쳐 주세요"
                // 목록에 없는 곳 + 아이디 있음 → 거절
                if (!authorized && method != "OPTIONS") { if (string.IsNullOrEmpty(authHdr)) { Log.W("웹데브: 등록 안 된 주소 " + ip + " → 아이디·비밀번호 요청"); Send(s, 401, "Unauthorized", "", new Dictionary<string, string> { { "WWW-Authenticate", "Basic realm=\"ScanTree\"" } }); } else { Log.W("웹데브: 등록 안 된 기기 거절 " + ip); Send(s, 403, "Forbidden"); return; } }
                else switch (method)
                {
                    // Advertises DAV classes 1 and 2 and the verb list, so clients treat this as a
                    // writable DAV folder.
                    case "OPTIONS":
                        Send(s, 200, "OK", "", new Dictionary<string, string> { { "DAV", "1,2" }, { "MS-Author-Via", "DAV" }, { "Allow", "OPTIONS, PROPFIND, MKCOL, PUT, DELETE, MOVE, LOCK, UNLOCK, HEAD, GET" } });
                        break;
                    case "PROPFIND":
                        var leaf = path.TrimEnd('/').Split('/').Last();
                        // A last segment that contains a dot and has no trailing slash counts as a
                        // file and is reported missing. Anything else is reported as an existing
                        // collection. For example, "/scans/a.pdf" gets 404 while "/scans" and
                        // "/scans/" get 207, so no upload target ever seems to exist yet.
                        if (path.EndsWith("/") ? false : leaf.Contains('.')) Send(s, 404, "Not Found");
                        else Send(s, 207, "Multi-Status", "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:multistatus xmlns:D=\"DAV:\"><D:response><D:href>" + Uri.EscapeUriString(path) + "</D:href><D:propstat><D:prop><D:resourcetype><D:collection/></D:resourcetype></D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response></D:multistatus>");
                        break;
                    case "HEAD": case "GET":
                        var last = path.TrimEnd('/').Split('/').Last();
                        // Uses the same file-or-folder rule as PROPFIND. "Found" answers carry an
                        // empty 200 body.
                        if (!path.EndsWith("/") && last.Contains('.')) Send(s, 404, "Not Found"); else Send(s, 200, "OK");
                        break;
                    // Folder creation and moves are reported as done without touching the disk.
                    // Uploads always land flat in the receive folder.
                    case "MKCOL":
                    case "MOVE":
                        Send(s, 201, "Created");
                        break;
                    case "DELETE":
                    case "UNLOCK":
                        Send(s, 204, "No Content");
                        break;
                    case "LOCK":
                        // A new token is made for every LOCK and is never stored, so no lock is
                        // enforced, and UNLOCK and later PUTs succeed regardless.
                        var tok = "opaquelocktoken:scandoit-" + Guid.NewGuid().ToString("N");
                        Send(s, 200, "OK", "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:prop xmlns:D=\"DAV:\"><D:lockdiscovery><D:activelock><D:locktype><D:write/></D:locktype><D:lockscope><D:exclusive/></D:lockscope><D:depth>0</D:depth><D:timeout>Second-3600</D:timeout><D:locktoken><D:href>" + tok + "</D:href></D:locktoken></D:activelock></D:lockdiscovery></D:prop>", new Dictionary<string, string> { { "Lock-Token", "<" + tok + ">" } });
                        break;
                    default: Send(s, 404, "Not Found"); break;
                }
                }
                // Without "Connection: close" the loop waits for another request on the same
                // stream.
                if (head.ContainsKey("Connection") && head["Connection"].ToLowerInvariant() == "close") return;
                } // keep-alive — 연결이 살아 있으면 다음 요청을 더 받음
            }
            catch (Exception e) { Log.W("웹데브 연결 오류 " + ip + ": " + e.Message); }
            finally { try { c.Close(); } catch { } }
        }
        /// <summary>
        /// Copies at most n bytes in 64 KB pieces and stops early if the stream ends. It returns
        /// the bytes actually copied, so callers can detect a short body. With n = 0 it reads
        /// nothing.
        /// </summary>
        static long Copy(Stream from, Stream to, long n)
        {
            var buf = new byte[65536]; long tot = 0;
            while (tot < n) { int r = from.Read(buf, 0, (int)Math.Min(buf.Length, n - tot)); if (r <= 0) break; to.Write(buf, 0, r); tot += r; }
            return tot;
        }
        /// <summary>
        /// Each size line is hexadecimal, and any ";extension" after it is ignored. "1a" means 26
        /// bytes, and a blank size line counts as 0. After each chunk's data, the CRLF line is
        /// read. A zero-size chunk ends the body after one more line is read.
        /// </summary>
        static long ReadChunked(Stream s, Stream to)
        {
            long tot = 0; string ln;
            while ((ln = ReadLine(s)) != null)
            {
                int sz = Convert.ToInt32((ln.Split(';')[0].Trim().Length == 0 ? "0" : ln.Split(';')[0].Trim()), 16);
                if (sz == 0) { ReadLine(s); break; }
                tot += Copy(s, to, sz); ReadLine(s);
            }
            return tot;
        }
        /// <summary>
        /// Streams the body into a hidden ".part" file in the receive folder, so a partial upload
        /// never carries the final name. Only a complete body is renamed and reported.
        /// </summary>
        void Put(Stream s, string path, long len, bool chunked, string ip)
        {
            var dir = folder(); Directory.CreateDirectory(dir);
            var name = NiceName(ip, path); // 날짜 + 종류 + 확장자
            var tmp = Path.Combine(dir, "." + Guid.NewGuid().ToString("N") + ".part");
            long got;
            using (var f = File.Create(tmp)) got = chunked ? ReadChunked(s, f) : Copy(s, f, len);
            // An empty PUT still gets 201 but leaves no file, and onNew is not called.
            if (got == 0) { File.Delete(tmp); Send(s, 201, "Created"); return; } // 몸 없이 겉만(잠금·이동 확인)
            // A Content-Length body that ends short means the sender stopped mid-upload. Chunked
            // bodies carry no total to check against.
            if (!chunked && got != len) { File.Delete(tmp); Log.W("웹데브 받기 끊김: " + name + " (" + got + "/" + len + ")"); Send(s, 400, "Bad Request"); return; }
            string dst;
            lock (NameLock) { dst = Unique(dir, name); File.Move(tmp, dst); } // 같은 분에 두 장이 같이 끝나도 같은 이름을 고르지 않게
            Log.W("웹데브 받음: " + dst + " (" + got + "바이트)");
            Send(s, 201, "Created");
            // Runs after the 201 is sent, so a slow handler does not delay the client. Its
            // exceptions are ignored.
            if (onNew != null) try { onNew(dst); } catch { }
        }
    }
}
