// STAND-IN FOR AN OFFICE COPIER — not a copier and not any maker's code.
// One instance plays one copier bound to one address: a Canon ("canon", Remote UI on port 8000), or a Sindoh/Konica
// with the new web UI ("spa", JSON under /wcd/api/) or the old one ("classic", XML + scan.cgi). It keeps its own
// state in memory (address book with WebDAV entries and groups, the received-fax forward, the fax box, memory
// reception, sessions and tokens) and answers every request from that state. It also answers SNMP v1 GetRequest
// (sysDescr, hrDeviceDescr) on UDP 161 and PJL INFO ID on 9100. A fax it receives (POST /standin/fax) goes to every
// WebDAV member of the forward's destination with an HTTP PUT when the forward is on, else into its fax box.
// PDF output is made by tiff2pdf (libtiff-tools).
//   usage: Copier.exe ADDR KIND MODEL [nofax] [pw=ADMINPW]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace StandIn
{
    public class Copier : IDisposable
    {
        public readonly string Ip, Kind, Model;
        public bool Fax = true, MemoryRx = true;
        public bool HostMib = true;      // false: no hrDeviceDescr, as on devices without the host resources MIB
        public string AdminUser = "Administrator", AdminPw;
        public string BoxNo = "1";

        public class Entry { public int No; public string Kind = "webdav", Name = "", Host = "", User = "", Pass = ""; public int Port; public List<int> Members = new List<int>(); }
        public class Doc { public int Id; public string From = ""; public DateTime When; public byte[] Tiff; }
        public class Fwd { public bool On; public int Dest; public string FileType = "PDF", Print = "Interrupt"; }
        class Session { public bool In, Admin; public string Challenge = "", Token = Guid.NewGuid().ToString("N"), Edit = "", LastCode = "", LastParam = ""; public int Task; public HashSet<string> Tokens = new HashSet<string>(); }

        public readonly List<Entry> Book = new List<Entry>();
        public readonly List<Doc> Box = new List<Doc>();
        public readonly Fwd Forward = new Fwd();
        public readonly List<string> Sent = new List<string>();   // "host:port/name status"
        int nextNo = 1, nextDoc = 1;
        readonly object lk = new object();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        HttpListener http; UdpClient snmp; TcpListener pjl;
        volatile bool stopped;

        public Copier(string ip, string kind, string model, bool fax = true)
        {
            Ip = ip; Kind = kind; Model = model; Fax = fax;
            AdminPw = kind == "canon" ? "7654321" : "1234567812345678";
        }

        string MakerWord { get { return Kind == "canon" ? "Canon" : Kind == "spa" ? "SINDOH" : "KONICA MINOLTA"; } }
        string Descr { get { return MakerWord + " " + Model; } }
        string DeviceDescr { get { return Kind == "canon" ? Descr : Model; } }

        public static void Main(string[] a)
        {
            var c = new Copier(a[0], a[1], a[2], !a.Contains("nofax"));
            var pw = a.FirstOrDefault(x => x.StartsWith("pw="));
            if (pw != null) c.AdminPw = pw.Substring(3);
            c.Start();
            Console.WriteLine("stand-in " + c.Kind + " '" + c.Model + "' on " + c.Ip);
            Thread.Sleep(Timeout.Infinite);
        }

        public Copier Start()
        {
            http = new HttpListener();
            http.Prefixes.Add("http://" + Ip + ":80/");
            if (Kind == "canon") http.Prefixes.Add("http://" + Ip + ":8000/");
            http.Start();
            new Thread(() => { while (!stopped) { HttpListenerContext x; try { x = http.GetContext(); } catch { return; } ThreadPool.QueueUserWorkItem(_ => Serve(x)); } }) { IsBackground = true }.Start();
            snmp = new UdpClient(new IPEndPoint(IPAddress.Parse(Ip), 161));
            new Thread(SnmpLoop) { IsBackground = true }.Start();
            pjl = new TcpListener(IPAddress.Parse(Ip), 9100);
            pjl.Start();
            new Thread(PjlLoop) { IsBackground = true }.Start();
            return this;
        }

        public void Dispose()
        {
            stopped = true;
            try { http.Stop(); http.Close(); } catch { }
            try { snmp.Close(); } catch { }
            try { pjl.Stop(); } catch { }
        }

        // ---------------- fax in / out ----------------

        public void Receive(byte[] tiff, string from, DateTime when)
        {
            List<Entry> to;
            lock (lk)
            {
                var dest = Forward.On ? Book.FirstOrDefault(e => e.No == Forward.Dest) : null;
                to = dest == null ? null : dest.Kind == "group" ? Book.Where(e => e.Kind == "webdav" && dest.Members.Contains(e.No)).ToList() : new List<Entry> { dest };
                if (to == null)
                {
                    if (Kind != "canon" || MemoryRx) Box.Add(new Doc { Id = nextDoc++, From = from ?? "", When = when, Tiff = tiff });
                    return;
                }
            }
            bool pdf = Forward.FileType != "TIFF";
            byte[] body = pdf ? ToPdf(tiff) : tiff;
            string name = "FAX" + when.ToString("yyyyMMddHHmmss") + (pdf ? ".pdf" : ".tif");
            foreach (var e in to) Put(e, name, body);
        }

        void Put(Entry e, string name, byte[] body)
        {
            string status;
            try
            {
                using (var c = new TcpClient(new IPEndPoint(IPAddress.Parse(Ip), 0)))
                {
                    c.Connect(e.Host, e.Port);
                    var s = c.GetStream();
                    var head = "PUT /" + name + " HTTP/1.1\r\nHost: " + e.Host + ":" + e.Port + "\r\nContent-Length: " + body.Length +
                        "\r\nAuthorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(e.User + ":" + e.Pass)) + "\r\nConnection: close\r\n\r\n";
                    var hb = Encoding.ASCII.GetBytes(head);
                    s.Write(hb, 0, hb.Length); s.Write(body, 0, body.Length);
                    status = new StreamReader(s).ReadLine() ?? "";
                }
            }
            catch (Exception x) { status = "failed: " + x.Message; }
            lock (lk) Sent.Add(e.Host + ":" + e.Port + "/" + name + " " + status);
        }

        public static byte[] ToPdf(byte[] tiff)
        {
            string t = Path.GetTempFileName(), p = t + ".pdf";
            try
            {
                File.WriteAllBytes(t, tiff);
                using (var pr = Process.Start(new ProcessStartInfo("tiff2pdf", "-o \"" + p + "\" \"" + t + "\"") { UseShellExecute = false, RedirectStandardError = true }))
                { pr.StandardError.ReadToEnd(); pr.WaitForExit(); }
                return File.ReadAllBytes(p);
            }
            finally { File.Delete(t); File.Delete(p); }
        }

        /// <summary>A fax page of its own: an 864×1100 grey image at 102×98 dpi with a line of text, as a TIFF (Deflate).</summary>
        public static byte[] MakeFax(string text)
        {
            const int w = 864, h = 1100;
            var px = new byte[w * h * 4];
            using (var b = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(b))
                using (var f = new Font(FontFamily.GenericSansSerif, 28))
                {
                    g.Clear(Color.White);
                    g.DrawRectangle(new Pen(Color.Black, 3), 30, 30, w - 60, h - 60);
                    g.DrawString(text, f, Brushes.Black, 60, 90);
                }
                var d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                System.Runtime.InteropServices.Marshal.Copy(d.Scan0, px, 0, px.Length);
                b.UnlockBits(d);
            }
            var grey = new byte[w * h];
            for (int i = 0; i < grey.Length; i++) grey[i] = px[i * 4 + 1];
            // zlib stream: header, raw deflate, Adler-32 of the data
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var df = new System.IO.Compression.DeflateStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) df.Write(grey, 0, grey.Length);
            uint s1 = 1, s2 = 0;
            foreach (byte v in grey) { s1 = (s1 + v) % 65521; s2 = (s2 + s1) % 65521; }
            foreach (int sh in new[] { 24, 16, 8, 0 }) z.WriteByte((byte)(((s2 << 16) | s1) >> sh));
            byte[] strip = z.ToArray();
            // little-endian TIFF: header, the strip, two resolutions, then one IFD
            var o = new MemoryStream(); var bw = new BinaryWriter(o);
            int res = 8 + strip.Length, ifd = res + 16;
            bw.Write(new byte[] { 0x49, 0x49, 42, 0 }); bw.Write(ifd); bw.Write(strip);
            bw.Write(102); bw.Write(1); bw.Write(98); bw.Write(1);
            var tags = new[] { new[] { 256, 4, w }, new[] { 257, 4, h }, new[] { 258, 3, 8 }, new[] { 259, 3, 8 }, new[] { 262, 3, 1 }, new[] { 273, 4, 8 },
                new[] { 277, 3, 1 }, new[] { 278, 4, h }, new[] { 279, 4, strip.Length }, new[] { 282, 5, res }, new[] { 283, 5, res + 8 }, new[] { 296, 3, 2 } };
            bw.Write((short)tags.Length);
            foreach (var t in tags) { bw.Write((short)t[0]); bw.Write((short)t[1]); bw.Write(1); bw.Write(t[2]); }
            bw.Write(0);
            return o.ToArray();
        }

        // ---------------- SNMP / PJL ----------------

        void SnmpLoop()
        {
            while (!stopped)
            {
                try
                {
                    var ep = new IPEndPoint(IPAddress.Any, 0);
                    var q = snmp.Receive(ref ep);
                    var r = SnmpAnswer(q);
                    if (r != null) snmp.Send(r, r.Length, ep);
                }
                catch { if (stopped) return; }
            }
        }

        byte[] SnmpAnswer(byte[] q)
        {
            // walk: SEQ { INT version, OCTET community, GetRequest(0xA0) { INT id, INT, INT, SEQ { SEQ { OID, NULL } } } }
            int i = 0;
            Func<int, Tuple<int, int, int>> tlv = at =>
            {
                int tag = q[at], len = q[at + 1], p = at + 2;
                if ((len & 0x80) != 0) { int n = len & 0x7f; len = 0; for (int k = 0; k < n; k++) len = (len << 8) | q[p++]; }
                return Tuple.Create(tag, p, len);
            };
            var top = tlv(i); if (top.Item1 != 0x30) return null;
            var ver = tlv(top.Item2); var com = tlv(ver.Item2 + ver.Item3); var pdu = tlv(com.Item2 + com.Item3);
            if (pdu.Item1 != 0xA0) return null;
            var id = tlv(pdu.Item2); var e1 = tlv(id.Item2 + id.Item3); var e2 = tlv(e1.Item2 + e1.Item3);
            var vbl = tlv(e2.Item2 + e2.Item3); var vb = tlv(vbl.Item2); var oid = tlv(vb.Item2);
            byte[] oidBytes = q.Skip(oid.Item2).Take(oid.Item3).ToArray();
            string dotted = OidText(oidBytes);
            string val = dotted == "1.3.6.1.2.1.1.1.0" ? Descr : dotted == "1.3.6.1.2.1.25.3.2.1.3.1" && HostMib ? DeviceDescr : null;
            byte[] value = val == null ? new byte[] { 0x05, 0x00 } : Tlv(0x04, Encoding.UTF8.GetBytes(val));
            var body = Cat(Tlv(0x02, q.Skip(id.Item2).Take(id.Item3).ToArray()), Tlv(0x02, new byte[] { (byte)(val == null ? 2 : 0) }), Tlv(0x02, new byte[] { (byte)(val == null ? 1 : 0) }),
                Tlv(0x30, Tlv(0x30, Cat(Tlv(0x06, oidBytes), value))));
            return Tlv(0x30, Cat(Tlv(0x02, new byte[] { 0 }), Tlv(0x04, q.Skip(com.Item2).Take(com.Item3).ToArray()), Tlv(0xA2, body)));
        }

        static string OidText(byte[] b)
        {
            var parts = new List<long> { b[0] / 40, b[0] % 40 };
            long v = 0;
            for (int k = 1; k < b.Length; k++) { v = (v << 7) | (uint)(b[k] & 0x7f); if ((b[k] & 0x80) == 0) { parts.Add(v); v = 0; } }
            return string.Join(".", parts);
        }

        static byte[] Tlv(int tag, byte[] v)
        {
            var o = new List<byte> { (byte)tag };
            if (v.Length < 128) o.Add((byte)v.Length); else { o.Add(0x82); o.Add((byte)(v.Length >> 8)); o.Add((byte)v.Length); }
            o.AddRange(v);
            return o.ToArray();
        }
        static byte[] Cat(params byte[][] a) { return a.SelectMany(x => x).ToArray(); }

        void PjlLoop()
        {
            while (!stopped)
            {
                TcpClient c;
                try { c = pjl.AcceptTcpClient(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    using (c)
                        try
                        {
                            var s = c.GetStream(); c.ReceiveTimeout = 2000;
                            var buf = new byte[1024]; var got = new StringBuilder();
                            while (!got.ToString().Contains("INFO ID")) { int n = s.Read(buf, 0, buf.Length); if (n <= 0) return; got.Append(Encoding.ASCII.GetString(buf, 0, n)); }
                            var r = Encoding.ASCII.GetBytes("@PJL INFO ID\r\n\"" + DeviceDescr + "\"\r\n\f");
                            s.Write(r, 0, r.Length);
                        }
                        catch { }
                });
            }
        }

        // ---------------- HTTP ----------------

        class Req
        {
            public HttpListenerContext X; public Session S; public string Path, Body = "";
            public Dictionary<string, string> Q = new Dictionary<string, string>(), F = new Dictionary<string, string>();
            public Dictionary<string, object> J = new Dictionary<string, object>();
            public byte[] Raw;
            public string A(string k) { string v; return F.TryGetValue(k, out v) || Q.TryGetValue(k, out v) ? v : ""; }
            public string Js(string k) { object v; return J.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }
        }

        static Dictionary<string, string> ParseForm(string s)
        {
            var d = new Dictionary<string, string>();
            foreach (var kv in (s ?? "").TrimStart('?').Split('&'))
            {
                if (kv == "") continue;
                int e = kv.IndexOf('=');
                Func<string, string> un = x => Uri.UnescapeDataString(x.Replace('+', ' '));
                d[un(e < 0 ? kv : kv.Substring(0, e))] = e < 0 ? "" : un(kv.Substring(e + 1));
            }
            return d;
        }

        void Serve(HttpListenerContext x)
        {
            try
            {
                var r = new Req { X = x, Path = x.Request.Url.AbsolutePath, Q = ParseForm(x.Request.Url.Query) };
                using (var m = new MemoryStream()) { x.Request.InputStream.CopyTo(m); r.Raw = m.ToArray(); }
                if (!r.Path.StartsWith("/standin/"))
                {
                    r.Body = Encoding.UTF8.GetString(r.Raw);
                    if (r.Body.TrimStart().StartsWith("{")) r.J = json.Deserialize<Dictionary<string, object>>(r.Body);
                    else r.F = ParseForm(r.Body);
                }
                var ck = x.Request.Cookies["sid"];
                lock (lk)
                {
                    if (ck == null || !sessions.TryGetValue(ck.Value, out r.S))
                    {
                        string sid = Guid.NewGuid().ToString("N");
                        r.S = sessions[sid] = new Session();
                        x.Response.AppendHeader("Set-Cookie", "sid=" + sid + "; Path=/");
                    }
                }
                if (r.Path.StartsWith("/standin/")) Control(r);
                else if (x.Request.Url.Port == 8000) Canon(r);
                else if (r.Path == "/") Text(r, "<html><head><title>" + MakerWord + " " + Model + "</title></head><body>" + MakerWord + " " + Model +
                    (Kind == "canon" ? " Remote UI" : " Web Connection <a href=\"/wcd/index.html\">/wcd/</a>") + "</body></html>");
                else if (Kind == "spa" && r.Path.StartsWith("/wcd/")) Spa(r);
                else if (Kind == "classic" && r.Path.StartsWith("/wcd/")) Classic(r);
                else Text(r, "Not Found", 404);
            }
            catch (Exception e) { try { Text(new Req { X = x }, "error: " + e.Message, 500); } catch { } }
        }

        static void Send(Req r, byte[] b, string type, int code = 200)
        {
            r.X.Response.StatusCode = code;
            r.X.Response.ContentType = type;
            r.X.Response.ContentLength64 = b.Length;
            r.X.Response.OutputStream.Write(b, 0, b.Length);
            r.X.Response.Close();
        }
        static void Text(Req r, string s, int code = 200, string type = "text/html; charset=utf-8") { Send(r, Encoding.UTF8.GetBytes(s), type, code); }

        // test-office controls: a fax arrives, an entry or a forward someone else made, and a look at the state
        void Control(Req r)
        {
            if (r.Path == "/standin/fax")
            {
                string from = r.A("from");
                DateTime when = DateTime.Now.AddDays(-(r.A("days") == "" ? 0 : double.Parse(r.A("days"))));
                Receive(r.Raw.Length > 0 ? r.Raw : MakeFax("FAX " + from + " " + when.ToString("yyyy-MM-dd HH:mm")), from, when);
                Text(r, "ok", 200, "text/plain");
                return;
            }
            lock (lk)
            {
                if (r.Path == "/standin/abbr" || r.Path == "/standin/forward")
                {
                    var e = new Entry { No = nextNo++, Name = r.A("name"), Host = r.A("host"), Port = int.Parse(r.A("port") == "" ? "80" : r.A("port")) };
                    Book.Add(e);
                    if (r.Path == "/standin/forward") { Forward.On = true; Forward.Dest = e.No; }
                    Text(r, e.No.ToString(), 200, "text/plain");
                }
                else if (r.Path == "/standin/state")
                    Text(r, json.Serialize(new { Kind, Model, Fax, MemoryRx, Book, Forward, Box = Box.Select(d => new { d.Id, d.From, d.When }), Sent }), 200, "application/json");
                else Text(r, "Not Found", 404);
            }
        }

        string NewToken(Session s) { string t = Guid.NewGuid().ToString("N").Substring(0, 16); s.Tokens.Add(t); return t; }
        bool UseToken(Session s, string t) { return t != "" && s.Tokens.Remove(t); }
        Entry Add(Entry e) { e.No = nextNo++; Book.Add(e); return e; }
        void Remove(int no) { Book.RemoveAll(e => e.No == no); foreach (var g in Book) g.Members.Remove(no); if (Forward.Dest == no) Forward.On = false; }

        // ---------------- Sindoh / Konica: new web UI (JSON) ----------------

        void Json(Req r, object mfp) { Text(r, json.Serialize(new Dictionary<string, object> { { "MFP", mfp } }), 200, "application/json; charset=utf-8"); }
        static object Msg(string code, string param = "") { return new Dictionary<string, object> { { "Message", new Dictionary<string, object> { { "Item", new Dictionary<string, object> { { "@Code", code }, { "@Param", param } } } } } }; }
        object Task(Session s, string code, string param) { s.LastCode = code; s.LastParam = param; return new Dictionary<string, object> { { "RedirectUrl", "waitmsg" }, { "ParamValue", (++s.Task).ToString() } }; }
        static object OneOrMany(List<object> l) { return l.Count == 1 ? l[0] : (object)l.ToArray(); }

        void Spa(Req r)
        {
            var s = r.S;
            string p = r.Path.Substring(5);
            if (p == "index.html") { Text(r, "<!DOCTYPE html><html><head><title>Web Connection</title><script src=\"/wcd/spa_main.js\"></script></head><body><div id=\"app\"></div></body></html>"); return; }
            if (p == "top.xml") { Text(r, "<?xml version=\"1.0\"?><MFP><ProductName>" + Model + "</ProductName></MFP>", 200, "text/xml"); return; }
            lock (lk)
            {
                if (p == "ulogin.cgi")
                {
                    if (r.A("func") == "PSL_ACO_LGO") { s.In = s.Admin = false; Json(r, Msg("Ok_1")); return; }
                    bool admin = r.A("R_ADM") == "Admin";
                    if (admin && r.A("password") != AdminPw) { Json(r, Msg("Err_1")); return; }
                    s.In = true; s.Admin = admin;
                    Json(r, Msg("Ok_1"));
                    return;
                }
                if (!s.In) { Json(r, Msg("Err_Login")); return; }
                if (p.StartsWith("api/AppReqGetCustomData/")) { Json(r, new Dictionary<string, object> { { "Token", NewToken(s) } }); return; }
                if (p == "waitmsg") { Json(r, new Dictionary<string, object> { { "waitend", "true" } }); return; }
                if (p == "box_detail.json" || p == "progress") { Json(r, Msg(s.LastCode, s.LastParam)); return; }
                if (p == "api/AppReqGetDeviceInfo") { Json(r, new Dictionary<string, object> { { "DeviceInfo", new Dictionary<string, object> { { "Fax", Fax ? "On" : "Off" }, { "ProductName", Model } } } }); return; }
                if (p == "api/AppReqGetFaxForward") { Json(r, new Dictionary<string, object> { { "FaxForward", SpaForward() } }); return; }
                if (p == "api/AppReqGetBoxDoc") { SpaBoxDoc(r); return; }
                string tok = r.J.ContainsKey("h_token") ? r.Js("h_token") : r.Js("Token");
                if (!UseToken(s, tok)) { Json(r, Msg("Err_Token")); return; }
                if (p == "api/AppReqGetAbbr")
                {
                    var range = (Dictionary<string, object>)((Dictionary<string, object>)((Dictionary<string, object>)r.J["AbbrListCondition"])["ObtainCondition"])["OffsetRange"];
                    int start = Convert.ToInt32(range["Start"]), len = Convert.ToInt32(range["Length"]);
                    var page = Book.Where(e => e.Kind == "webdav").Skip(start - 1).Take(len).Select(e => (object)new Dictionary<string, object> {
                        { "AbbrNo", e.No.ToString() }, { "Name", e.Name }, { "SendConfiguration", new Dictionary<string, object> { { "AddressInfo", new Dictionary<string, object> {
                            { "SendMode", "WebDav" }, { "WebDavMode", new Dictionary<string, object> { { "Address", e.Host }, { "PortNo", e.Port.ToString() } } } } } } } }).ToList();
                    Json(r, new Dictionary<string, object> { { "AbbrList", new Dictionary<string, object> { { "Abbr", OneOrMany(page) } } } });
                }
                else if (p.StartsWith("api/AppReqSetCustomMessage/"))
                {
                    string func = r.Js("func");
                    if (func == "PSL_C_A_DAV_PTR")
                    {
                        var e = r.Js("H_NUM") == "new" ? Add(new Entry()) : Book.FirstOrDefault(x => x.No.ToString() == r.Js("H_NUM") && x.Kind == "webdav");
                        if (e == null) { Json(r, Task(s, "Err_3", "")); return; }
                        e.Name = r.Js("T_NAM"); e.Host = r.Js("T_HOS"); e.Port = int.Parse(r.Js("T_POR")); e.User = r.Js("T_LOG"); e.Pass = r.Js("P_PAS");
                        Json(r, Task(s, "Ok_1", e.No.ToString()));
                    }
                    else if (func == "PSL_C_ABR_DEL")
                    {
                        bool had = Book.Any(x => x.No.ToString() == r.Js("C_ABR_H_NUM"));
                        if (had) Remove(int.Parse(r.Js("C_ABR_H_NUM")));
                        Json(r, Task(s, had ? "Ok_1" : "Err_3", ""));
                    }
                    else Json(r, Msg("Err_Func"));
                }
                else if (p == "api/AppReqGetGroup")
                    Json(r, new Dictionary<string, object> { { "GroupList", new Dictionary<string, object> { { "Group", OneOrMany(Book.Where(e => e.Kind == "group").Select(g => (object)new Dictionary<string, object> {
                        { "GroupNo", g.No.ToString() }, { "Name", g.Name }, { "Member", new Dictionary<string, object> { { "AbbrNo", OneOrMany(g.Members.Select(m => (object)m.ToString()).ToList()) } } } }).ToList()) } } } });
                else if (p == "api/AppReqSetGroup")
                {
                    var g = SetGroup(r.Js("GroupNo"), r.Js("Name"), ((System.Collections.ArrayList)r.J["Member"]).Cast<object>().Select(Convert.ToString));
                    Json(r, g == null ? Msg("Err_3") : Msg("Ok_1", g.No.ToString()));
                }
                else if (p == "api/AppReqSetFaxForward")
                {
                    if (!s.Admin) { Json(r, Msg("Err_Auth")); return; }
                    if (!Fax) { Json(r, Msg("Err_NoFax")); return; }
                    Forward.On = r.Js("Mode") == "On";
                    if (Forward.On)
                    {
                        var g = Book.FirstOrDefault(e => e.Kind == "group" && e.No.ToString() == r.Js("DestNo"));
                        if (g == null) { Forward.On = false; Json(r, Msg("Err_Dest")); return; }
                        Forward.Dest = g.No; Forward.Print = r.Js("Print");
                        if (r.J.ContainsKey("FileType")) Forward.FileType = r.Js("FileType");
                    }
                    Json(r, Msg("Ok_1"));
                }
                else if (p == "api/AppReqGetBoxDocList")
                {
                    if (r.Js("BoxNo") != BoxNo) { Json(r, Msg("Err_Box")); return; }
                    Json(r, new Dictionary<string, object> { { "DocList", new Dictionary<string, object> { { "Doc", OneOrMany(Box.Select(d => (object)new Dictionary<string, object> {
                        { "JobId", d.Id.ToString() }, { "Sender", d.From }, { "Date", d.When.ToString("yyyy-MM-ddTHH:mm:ss") } }).ToList()) } } } });
                }
                else if (p == "api/AppReqDelBoxDoc")
                    Json(r, r.Js("BoxNo") == BoxNo && Box.RemoveAll(d => d.Id.ToString() == r.Js("JobId")) > 0 ? Msg("Ok_1") : Msg("Err_3"));
                else Text(r, "Not Found", 404);
            }
        }

        Dictionary<string, object> SpaForward()
        {
            return new Dictionary<string, object> { { "Mode", Forward.On ? "On" : "Off" }, { "DestKind", "Group" }, { "DestNo", Forward.On ? Forward.Dest.ToString() : "" }, { "Print", Forward.Print }, { "FileType", Forward.FileType } };
        }

        void SpaBoxDoc(Req r)
        {
            var d = r.A("BoxNo") == BoxNo ? Box.FirstOrDefault(x => x.Id.ToString() == r.A("JobId")) : null;
            if (d == null) { Json(r, Msg("Err_3")); return; }
            if (r.A("Format") == "PDF") Send(r, ToPdf(d.Tiff), "application/pdf"); else Send(r, d.Tiff, "image/tiff");
        }

        Entry SetGroup(string no, string name, IEnumerable<string> members)
        {
            var g = no == "new" || no == "0" ? Add(new Entry { Kind = "group" }) : Book.FirstOrDefault(e => e.Kind == "group" && e.No.ToString() == no);
            if (g == null) return null;
            g.Name = name;
            g.Members = members.Select(int.Parse).Where(m => Book.Any(e => e.No == m && e.Kind == "webdav")).Distinct().ToList();
            return g;
        }

        // ---------------- Sindoh / Konica: old web UI (XML + scan.cgi) ----------------

        void Xml(Req r, string inner) { Text(r, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><MFP>" + inner + "</MFP>", 200, "text/xml; charset=utf-8"); }
        static string X(string t, object v) { return "<" + t + ">" + System.Security.SecurityElement.Escape(Convert.ToString(v)) + "</" + t + ">"; }
        static string Item(string code, string param = "") { return "<Message><Item Code=\"" + code + "\">" + param + "</Item></Message>"; }

        void Classic(Req r)
        {
            var s = r.S;
            string p = r.Path.Substring(5);
            lock (lk)
            {
                if (p == "index.html") Xml(r, "<Top/>");
                else if (p == "top.xml") Xml(r, X("ProductName", Model));
                else if (p == "system.xml") Xml(r, "<Option>" + X("Fax", Fax ? "On" : "Off") + "</Option>");
                else if (p == "abbr.xml")
                    Xml(r, X("Token", NewToken(s)) + "<AbbrList>" + string.Concat(Book.Where(e => e.Kind == "webdav").Select(e =>
                        "<Abbr>" + X("AbbrNo", e.No) + X("Name", e.Name) + X("SendMode", "WebDav") + X("Address", e.Host) + X("PortNo", e.Port) + "</Abbr>")) + "</AbbrList>");
                else if (p == "abbr_edit.xml") Xml(r, X("Token", NewToken(s)) + (s.Edit == "WebDav" ? X("Func", "PSL_C_A_DAV_PTR") + X("SendMode", "WebDav") : ""));
                else if (p == "group.xml")
                    Xml(r, X("Token", NewToken(s)) + "<GroupList>" + string.Concat(Book.Where(e => e.Kind == "group").Select(g =>
                        "<Group>" + X("GroupNo", g.No) + X("Name", g.Name) + X("Member", string.Join(",", g.Members)) + "</Group>")) + "</GroupList>");
                else if (p == "fax_forward.xml")
                    Xml(r, X("Token", NewToken(s)) + "<Forward>" + X("Mode", Forward.On ? "On" : "Off") + X("Group", Forward.On ? Forward.Dest.ToString() : "") + X("Print", Forward.Print) + X("FileType", Forward.FileType) + "</Forward>");
                else if (p == "waitmsg") Xml(r, "<input type='hidden' name='waitend' value='true'/>");
                else if (p == "progress") Xml(r, Item(s.LastCode, s.LastParam));
                else if (p == "scan.cgi") ClassicScan(r);
                else Text(r, "Not Found", 404);
            }
        }

        void ClassicScan(Req r)
        {
            var s = r.S;
            Action<string, string> task = (code, param) => { s.LastCode = code; s.LastParam = param; Xml(r, "<RedirectUrl>waitmsg</RedirectUrl>"); };
            if (r.A("waitend") == "true") { Xml(r, Item(s.LastCode, s.LastParam)); return; }
            string func = r.A("func");
            if (func == "PSL_C_ABR_NEW") { s.Edit = r.A("S_SMO"); Xml(r, Item("Ok_1")); return; }
            if (!UseToken(s, r.A("h_token"))) { Xml(r, Item("Err_Token")); return; }
            if (func == "PSL_C_A_DAV_PTR")
            {
                if (s.Edit != "WebDav" || r.A("H_NUM") != "new") { task("Err_2", ""); return; }
                var e = Add(new Entry { Name = r.A("T_NAM"), Host = r.A("T_HOS"), Port = int.Parse(r.A("T_POR")), User = r.A("T_LOG"), Pass = r.A("P_PAS") });
                s.Edit = "";
                task("Ok_1", e.No.ToString());
            }
            else if (func == "PSL_C_ABR_DEL")
            {
                bool had = Book.Any(x => x.No.ToString() == r.A("C_ABR_H_NUM"));
                if (had) Remove(int.Parse(r.A("C_ABR_H_NUM")));
                task(had ? "Ok_1" : "Err_3", "");
            }
            else if (func == "PSL_C_GRP_SET")
            {
                var g = SetGroup(r.A("H_NUM"), r.A("T_NAM"), r.A("T_MEM").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                Xml(r, g == null ? Item("Err_3") : Item("Ok_1", g.No.ToString()));
            }
            else if (func == "PSL_F_FWD_SET")
            {
                if (!Fax) { Xml(r, Item("Err_NoFax")); return; }
                var g = Book.FirstOrDefault(e => e.Kind == "group" && e.No.ToString() == r.A("H_GRP"));
                if (r.A("S_MOD") == "On" && g == null) { Xml(r, Item("Err_Dest")); return; }
                Forward.On = r.A("S_MOD") == "On";
                if (Forward.On) { Forward.Dest = g.No; Forward.Print = r.A("S_PRT"); if (r.A("S_FTP") != "") Forward.FileType = r.A("S_FTP"); }
                Xml(r, Item("Ok_1"));
            }
            else Xml(r, Item("Err_Func"));
        }

        // ---------------- Canon Remote UI (port 8000) ----------------

        string Pk()
        {
            var k = rsa.ExportParameters(false);
            Func<byte[], byte[]> integer = v => Tlv(0x02, v[0] >= 0x80 ? new byte[] { 0 }.Concat(v).ToArray() : v);
            var rsaKey = Tlv(0x30, Cat(integer(k.Modulus), integer(k.Exponent)));
            var algo = Tlv(0x30, Cat(Tlv(0x06, new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }), new byte[] { 0x05, 0x00 }));
            return Convert.ToBase64String(Tlv(0x30, Cat(algo, Tlv(0x03, Cat(new byte[] { 0 }, rsaKey)))), Base64FormattingOptions.InsertLineBreaks);
        }

        string LoginPage(Session s)
        {
            s.Challenge = Guid.NewGuid().ToString("N").Substring(0, 12);
            return "<html><head><title>Remote UI: Login</title></head><body><form name=\"LOGIN\" action=\"/login\" method=\"post\">" +
                "<input type=\"hidden\" name=\"CHALLENGE\" value=\"" + s.Challenge + "\"><input type=\"text\" name=\"USERNAME\"><input type=\"password\" name=\"PASSWORD_T\"></form>" +
                "<script>var pk = \"-----BEGIN PUBLIC KEY-----\n" + Pk() + "\n-----END PUBLIC KEY-----\";</script></body></html>";
        }

        static string Hidden(params string[] kv)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < kv.Length; i += 2) sb.Append("<input type=\"hidden\" name=\"" + kv[i] + "\" value=\"" + kv[i + 1] + "\">");
            return sb.ToString();
        }
        string SubmitForm(Session s, string action, params string[] kv) { return "<form name=\"SUBMIT_FORM\" action=\"" + action + "\" method=\"post\">" + Hidden(new[] { "Token", s.Token }.Concat(kv).ToArray()) + "</form>"; }

        void Canon(Req r)
        {
            var s = r.S;
            lock (lk)
            {
                if (r.Path == "/login")
                {
                    bool ok = false;
                    try { ok = r.A("USERNAME") == AdminUser && Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(r.A("PASSWORD")), false)) == AdminPw + s.Challenge; } catch { }
                    s.In = ok;
                    Text(r, ok ? "<html><body>Remote UI</body></html>" : LoginPage(s));
                    return;
                }
                if (!s.In) { Text(r, LoginPage(s)); return; }
                string p = r.Path;
                bool post = r.X.Request.HttpMethod == "POST";
                if (post && r.F.ContainsKey("Token") && r.A("Token") != s.Token) { Text(r, "<html>ERR_TOKEN</html>"); return; }
                if (p == "/" || p == "/rps/" || p == "/rps/nativetop.cgi" || p == "/rps/cdmenu.cgi") Text(r, "<html><body>" + Model + " Remote UI menu</body></html>");
                else if (p == "/rps/bpbl.cgi") Text(r, "<html><body><form name=\"BOX_FORM\">" + Hidden("Token", s.Token, "BOX_No", "", "BoxKind", r.A("BoxKind")) + "</form>System Box 100</body></html>");
                else if (p == "/rps/blogin.cgi") Text(r, r.A("BOX_No") == "100" ? ListPage(s, 1) : "<html>Box Error</html>");
                else if (p == "/rps/bcomdocs.cgi") Text(r, ListPage(s, int.Parse(r.A("DocStart") == "" ? "1" : r.A("DocStart"))));
                else if (p == "/rps/bpages.cgi")
                    Text(r, Box.Any(d => d.Id.ToString() == r.A("DocID")) ? "<html>" + SubmitForm(s, "./bpages.cgi", "BOX_No", "100", "DocID", r.A("DocID")) + "</html>" : "<html>Box Error</html>");
                else if (p == "/rps/image.tif")
                {
                    var d = r.A("BOX_No") == "100" && r.A("PageNo") == "1" ? Box.FirstOrDefault(x => x.Id.ToString() == r.A("DocID")) : null;
                    if (d == null) Text(r, "<html>Box Error</html>"); else Send(r, d.Tiff, "image/tiff");
                }
                else if (p == "/rps/bddelx.cgi")
                {
                    foreach (var id in r.A("DIDS").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Box.RemoveAll(d => d.Id.ToString() == id);
                    Text(r, ListPage(s, 1));
                }
                else if (p == "/rps/cdcombox.cgi")
                {
                    if (post && r.A("Flag") == "Exec_Data") MemoryRx = r.A("SET_FAX_RECV") == "2";
                    Text(r, "<html>" + SubmitForm(s, "./cdcombox.cgi", "SET_FAX_RECV", MemoryRx ? "2" : "1", "Flag", "Init_Data", "PageFlag", "c_srmb.tpl") + "</html>");
                }
                else if (p == "/rps/cfilmng.cgi") CanonForward(r);
                else if (p == "/rps/abook.cgi")
                    Text(r, "<html>" + SubmitForm(s, "./aregist.cgi", "AID", r.A("AID")) + "<script>\n" + string.Concat(Book.Select(e => "new AdrsTbl(" + e.No + ", \"" + e.Kind + "\", \"" + e.Name + "\", \"" +
                        e.Host + "\", \"" + (e.Kind == "webdav" ? e.Port.ToString() : "") + "\", \"" + string.Join(" ", e.Members) + "\");\n")) + "</script></html>");
                else if (p == "/rps/aregist.cgi")
                {
                    var e = r.A("AdrsID") == "0" ? null : Book.FirstOrDefault(x => x.No.ToString() == r.A("AdrsID"));
                    if (r.A("AdrsID") != "0" && (e == null || e.Kind != r.A("Kind"))) { Text(r, "<html>ERR_NOENTRY</html>"); return; }
                    if (e == null) e = Add(new Entry { Kind = r.A("Kind") == "group" ? "group" : "webdav" });
                    e.Name = r.A("Name");
                    if (e.Kind == "group") e.Members = r.A("Members").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Where(m => Book.Any(x => x.No == m && x.Kind == "webdav")).ToList();
                    else { e.Host = r.A("HostName"); e.Port = int.Parse(r.A("Port")); e.User = r.A("User"); e.Pass = r.A("Password"); }
                    Text(r, "<html>OK " + e.No + "</html>");
                }
                else if (p == "/rps/adelete.cgi")
                {
                    int no; if (!int.TryParse(r.A("AdrsID"), out no) || !Book.Any(x => x.No == no)) { Text(r, "<html>ERR_NOENTRY</html>"); return; }
                    Remove(no);
                    Text(r, "<html>OK</html>");
                }
                else Text(r, "Not Found", 404);
            }
        }

        string ListPage(Session s, int start)
        {
            var sb = new StringBuilder("<html><head><script>function doc_pages(n){}</script></head><body>" + SubmitForm(s, "./bcomdocs.cgi", "BOX_No", "100", "DocStart", start.ToString(), "DIDS", "") + "<table>");
            foreach (var d in Box.Skip(start - 1).Take(100))
                sb.Append("<tr id=\"DocList_" + d.Id + "\"><td><script>username_str( \"" + d.From + "\" );</script></td><td>" + d.When.ToString("yyyy MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "</td></tr>");
            return sb.Append("</table></body></html>").ToString();
        }

        string FwdList(Session s)
        {
            var dest = Forward.On ? Book.FirstOrDefault(e => e.No == Forward.Dest) : null;
            return "<html><!-- c_topfl.tpl -->" + SubmitForm(s, "./cfilmng.cgi") + "<script>\n" +
                (dest != null ? "fwList = [{id:1,wc:true,ft:3,fn:\"" + dest.Name + "\",dt:1}];\nnew ExtentionTbl(Object.IsPhycl, 1, \"true\", \"1\");\n"
                              : "fwList = [];\nnew ExtentionTbl(Object.IsPhycl, 1, \"false\", \"1\");\n") + "</script></html>";
        }

        void CanonForward(Req r)
        {
            var s = r.S;
            string flag = r.A("Flag"), mode = r.A("PageMode");
            if (r.X.Request.HttpMethod != "POST" || flag == "") { Text(r, FwdList(s)); return; }
            if (flag == "Init" && mode.StartsWith("Edit"))
                Text(r, Forward.On ? "<html>" + SubmitForm(s, "./cfilmng.cgi", "FileType", Forward.FileType == "TIFF" ? "1" : "2", "AdrsID", Forward.Dest.ToString()) + "</html>" : "<html>Box Error</html>");
            else if (flag == "Init" && mode == "AddFwdFax_Data")
                Text(r, Forward.On ? "<html>이미 전송조건없이 전송은 등록되어 있습니다.</html>"
                    : "<html>" + SubmitForm(s, "./cfilmng.cgi", "Token_Reload", s.Token) + "<script>new ExtentionTbl(Object.IsPhycl, 1, \"false\", \"1\");</script></html>");
            else if (flag == "Add")
            {
                var dest = Book.FirstOrDefault(e => e.No.ToString() == r.A("AdrsID"));
                if (dest == null || Forward.On) { Text(r, "<html>ERR_DEST</html>"); return; }
                Forward.On = true; Forward.Dest = dest.No; Forward.FileType = r.A("FileType") == "1" ? "TIFF" : "PDF";
                Text(r, FwdList(s));
            }
            else if (flag == "Delete") { Forward.On = false; Text(r, FwdList(s)); }
            else Text(r, FwdList(s));
        }
    }
}
