/*
 * Receives files over a minimal FTP dialect and saves them the same way the WebDAV receiver does.
 * Start binds every address and runs Serve on a new thread for each control connection. Serve's
 * command loop keeps per-session state: whether the session is authenticated, the current passive
 * listener or active data connection, and the encoding. Most commands just get a fixed success
 * reply. Authentication, data-connection setup, listing and STOR do real work. Store writes a
 * hidden part file and renames it under DavServer.NameLock, so names chosen here and by WebDAV
 * uploads never collide.
 */
using Syderio;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Linq;
using System.Collections.Generic;

namespace Syderio
{
    /// <summary>FTP 받는 문</summary>
    public class FtpServer
    {
        /// <summary>
        /// The passive data ports run from PasvLo to PasvHi inclusive, 21 in all.
        /// </summary>
        public const int PasvLo = 50500, PasvHi = 50520;
        /// <summary>
        /// The rotating cursor is static, so every session and every instance shares it. pasvLock
        /// guards it.
        /// </summary>
        static int pasvNext = PasvLo; static readonly object pasvLock = new object();
        readonly int port;
        readonly Func<string> folder;
        readonly Func<ICollection<string>> allowed;
        readonly Action<string> onNew;
        System.Net.Sockets.TcpListener l;
        public FtpServer(int port, Func<string> folder, Func<ICollection<string>> allowed, Action<string> onNew)
        {
            this.port = port; this.folder = folder; this.allowed = allowed; this.onNew = onNew;
        }
        /// <summary>
        /// Unlike the WebDAV receiver, there is no retry: if the port cannot be bound, l.Start
        /// throws to the caller.
        /// </summary>
        public void Start()
        {
            l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port);
            l.Start();
            new System.Threading.Thread(() => {
                while (true)
                {
                    System.Net.Sockets.TcpClient c;
                    try { c = l.AcceptTcpClient(); } catch { return; }
                    new System.Threading.Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            Log.W("FTP 받기 서버 켜짐: 포트 " + port);
        }

        /// <summary>
        /// Hands out ports in turn and wraps from 50520 back to 50500.
        /// </summary>
        static int NextPasvPort()
        {
            lock (pasvLock) { int p = pasvNext++; if (pasvNext > PasvHi) pasvNext = PasvLo; return p; }
        }

        /// <summary>
        /// Opens the next passive port in turn. A port still held by another session is skipped,
        /// so each port of the range is tried once before giving up.
        /// </summary>
        static TcpListener OpenPasv(out int p)
        {
            for (int t = 0; ; t++)
            {
                p = NextPasvPort();
                var ls = new TcpListener(IPAddress.Any, p);
                try { ls.Start(); return ls; }
                catch (SocketException) { if (t >= PasvHi - PasvLo) throw; }
            }
        }

        void Serve(TcpClient c)
        {
            var ip = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();
            // The local address of the control connection is what the PASV reply advertises, so
            // the client reaches the interface it already used.
            var localIp = ((IPEndPoint)c.Client.LocalEndPoint).Address.ToString();
            // A registered or loopback address is authenticated before any command is sent.
            // Everyone else becomes authenticated only through PASS.
            var authed = allowed().Contains(ip) || ip == "127.0.0.1";
            TcpListener pasv = null; TcpClient active = null;
            bool binary = true;
            Encoding enc = Encoding.UTF8;
            try
            {
                var s = c.GetStream();
                // Each reply is encoded, ended with CRLF and flushed at once.
                Action<string> send = ln => { var b = enc.GetBytes(ln + "\r\n"); s.Write(b, 0, b.Length); s.Flush(); };
                send("220 ScanDoIt FTP");
                string line;
                while ((line = ReadLine(s, enc)) != null)
                {
                    // The command is the first word, uppercased, and the argument is the rest,
                    // trimmed. "STOR my scan.pdf" gives "STOR" and "my scan.pdf".
                    var cmd = line.Split(' ')[0].ToUpperInvariant();
                    var arg = line.Length > cmd.Length ? line.Substring(cmd.Length).Trim() : "";
                    switch (cmd)
                    {
                        case "USER": send("331 need password"); break;
                        case "PASS":
                            // The user name is never checked, and a registered address passes with
                            // any password. Anyone else needs the receive password (DavServer.Password).
                            if (authed || arg == DavServer.Password) { authed = true; send("230 ok"); }
                            else { Log.W("FTP: 거절 " + ip); send("530 no"); }
                            break;
                        case "SYST": send("215 UNIX Type: L8"); break;
                        // The multi-line reply goes out as one string with embedded CRLFs.
                        case "FEAT": send("211-Features\r\n UTF8\r\n211 End"); break; // UTF8로 파일 이름 받음
                        case "OPTS": send("200 ok"); break;
                        case "TYPE": binary = arg.ToUpperInvariant().StartsWith("I"); send("200 ok"); break;
                        case "PWD": send("257 \"/\""); break;
                        case "CWD": case "CDUP": send("250 ok"); break;
                        case "MKD": send("257 \"" + arg + "\""); break;
                        case "NOOP": send("200 ok"); break;
                        case "DELE": send("250 ok"); break;
                        case "RMD": send("250 ok"); break;
                        // The size is always reported as 0.
                        case "SIZE": send("213 0"); break;
                        case "CLNT": send("200 ok"); break;
                        case "QUIT": send("221 bye"); return;
                        case "PORT":
                        {
                            // The argument is h1,h2,h3,h4,p1,p2 and the port is p1*256+p2. For
                            // example, "192,168,0,5,195,80" gives 50000. A non-numeric port part
                            // makes int.Parse throw, which ends the session.
                            var n = arg.Split(','); if (n.Length < 6) { send("501 bad"); break; }
                            var h = n[0] + "." + n[1] + "." + n[2] + "." + n[3];
                            var p = (int.Parse(n[4]) << 8) + int.Parse(n[5]);
                            // The host must equal the control connection's peer. The connection is
                            // then opened to the peer's address straight away, replacing any
                            // earlier one.
                            if (!SameHost(h, c)) { send("501 bad"); break; }
                            try { if (active != null) active.Close(); } catch { }
                            active = new TcpClient(); active.Connect(((IPEndPoint)c.Client.RemoteEndPoint).Address, p);
                            send("200 ok");
                            break;
                        }
                        case "EPRT":
                        {
                            var n = arg.Split('|'); if (n.Length < 4) { send("501 bad"); break; }
                            if (!SameHost(n[2], c)) { send("501 bad"); break; }
                            try { if (active != null) active.Close(); } catch { }
                            active = new TcpClient(); active.Connect(((IPEndPoint)c.Client.RemoteEndPoint).Address, int.Parse(n[3]));
                            send("200 ok"); break;
                        }
                        case "PASV":
                        {
                            // A new PASV closes the previous passive listener before opening the
                            // next port.
                            if (pasv != null) { try { pasv.Stop(); } catch { } }
                            int pp; pasv = OpenPasv(out pp);
                            var v = localIp.Split('.');
                            // The port goes out as high and low bytes. 50505 is sent as 197,73,
                            // because 197*256+73 = 50505.
                            send("227 Entering Passive Mode (" + v[0] + "," + v[1] + "," + v[2] + "," + v[3] + "," + (pp >> 8) + "," + (pp & 255) + ").");
                            break;
                        }
                        case "EPSV":
                        {
                            if (pasv != null) { try { pasv.Stop(); } catch { } }
                            int pp; pasv = OpenPasv(out pp);
                            // EPSV advertises only the port, and the client reuses the control
                            // connection's host.
                            send("229 Entering Extended Passive Mode (|||" + pp + "|)");
                            break;
                        }
                        case "LIST": case "NLST":
                            // The data connection is opened and closed with nothing written, so
                            // every listing is empty.
                            if (!authed) { send("530 no"); break; }
                            var data = Accept(ref active, pasv);
                            if (data == null) { send("425 no data"); break; }
                            send("150 list");
                            try { } finally { data.Close(); }
                            send("226 ok");
                            break;
                        case "STOR":
                            if (!authed) { send("530 no"); break; }
                            // Only the last path segment is kept, and NiceName later keeps only
                            // its extension.
                            var name = arg.Replace("\\", "/").Split('/').Last();
                            var d = Accept(ref active, pasv);
                            if (d == null) { send("425 no data"); break; }
                            send("150 ok");
                            try
                            {
                                Store(d, ip, name);
                                send("226 ok");
                            }
                            catch (Exception e) { Log.W("FTP 받기 오류: " + e.Message); send("451 err"); }
                            finally { try { d.Close(); } catch { } }
                            break;
                        // Any command not handled above is answered as if it succeeded.
                        default: send("200 ok"); break;
                    }
                }
            }
            catch (Exception e) { Log.W("FTP 연결 오류 " + ip + ": " + e.Message); }
            finally { try { if (pasv != null) pasv.Stop(); } catch { } try { if (active != null) active.Close(); } catch { } try { c.Close(); } catch { } }
        }

        /// <summary>데이터 연결 주소가 제어 연결을 건 곳과 같은지</summary>
        static bool SameHost(string h, TcpClient c)
        {
            IPAddress a;
            if (!IPAddress.TryParse(h, out a)) return false;
            var r = ((IPEndPoint)c.Client.RemoteEndPoint).Address;
            if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
            if (r.IsIPv4MappedToIPv6) r = r.MapToIPv4();
            return a.Equals(r);
        }

        static NetworkStream Accept(ref TcpClient active, TcpListener pasv)
        {
            // A passive listener, when set, wins over an active connection. The client has 15 s to
            // open the data connection; after that the transfer gets "425 no data".
            if (pasv != null) { var ar = pasv.BeginAcceptTcpClient(null, null); if (!ar.AsyncWaitHandle.WaitOne(15000)) return null; return pasv.EndAcceptTcpClient(ar).GetStream(); }
            if (active != null) return active.GetStream();
            // If neither PASV/EPSV nor PORT/EPRT has been sent, there is no data channel, and the
            // caller replies 425.
            return null;
        }

        /// <summary>
        /// The file ends when the client closes the data connection. There is no length to compare
        /// against, so whatever arrived before end of stream is kept.
        /// </summary>
        void Store(NetworkStream d, string ip, string rawName)
        {
            var dir = folder(); Directory.CreateDirectory(dir);
            var name = DavServer.NiceName(ip, rawName);
            var tmp = Path.Combine(dir, "." + Guid.NewGuid().ToString("N") + ".part");
            long got = 0;
            try
            {
                using (var f = File.Create(tmp))
                {
                    var buf = new byte[65536]; int r;
                    // Each read waits at most 60 s. A stalled upload throws, the part file is
                    // removed, and the client gets 451.
                    d.ReadTimeout = 60000;
                    while ((r = d.Read(buf, 0, buf.Length)) > 0) { f.Write(buf, 0, r); got += r; }
                }
            }
            catch { try { File.Delete(tmp); } catch { } throw; }
            // An empty upload leaves no file and calls no onNew, yet Serve still replies 226.
            if (got == 0) { File.Delete(tmp); return; }
            string dst;
            lock (DavServer.NameLock) { dst = DavServer.Unique(dir, name); File.Move(tmp, dst); } // 같은 초에 받은 두 장이 서로 덮어 지우지 않게
            Log.W("FTP 받음: " + dst + " (" + got + "바이트)");
            // Runs before Serve sends 226, after the file has its final name. Handler exceptions
            // are ignored.
            if (onNew != null) try { onNew(dst); } catch { }
        }

        /// <summary>
        /// Works like the WebDAV ReadLine but stops at 8 KB and decodes with the session's
        /// encoding. It returns null only when the stream ends with nothing read.
        /// </summary>
        static string ReadLine(Stream s, Encoding enc)
        {
            var l = new List<byte>(); int b;
            while ((b = s.ReadByte()) >= 0) { if (b == '\n') break; if (b != '\r') l.Add((byte)b); if (l.Count > 8192) break; }
            if (b < 0 && l.Count == 0) return null;
            return enc.GetString(l.ToArray());
        }
    }
}
