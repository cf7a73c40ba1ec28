/*
 * Finds printers and copiers reachable from this Windows PC and works out each one's maker and
 * model. ScanHosts builds the candidate addresses from the subnet of each own IPv4 address, the
 * IPs stored in printer TCP/IP ports in the registry, and the ARP table. FindCopiers and
 * FindCopiersGentle try TCP 9100 on those candidates and pass each responder to Identify. Identify
 * tries hand-built SNMP GETs, web pages, an XML page and a PJL query in turn until
 * Names.GuessMaker returns something other than "unknown". Nearly every helper catches its own
 * exceptions and returns an empty or partial result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Syderio
{
    public static class Net
    {
        /// <summary>
        /// Used by ArpIps, which calls it twice: first with a null buffer to learn the size, then
        /// to fill the table.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        static extern int GetIpNetTable(IntPtr table, ref int size, bool order);

        public static List<string> LocalIps()
        {
            var s = new HashSet<string>();
            try
            {
                using (var p = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends no packet. It only makes the OS pick the
                    // outgoing interface, whose address is read next. With no route this throws
                    // and is ignored, and the interface scan below still runs.
                    p.Connect("8.8.8.8", 80);
                    s.Add(((IPEndPoint)p.LocalEndPoint).Address.ToString());
                }
            }
            catch { }
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Loopback is not excluded here, but 127.x addresses are dropped by the
                    // IsPrivate filter below.
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork) s.Add(ua.Address.ToString());
                }
            }
            catch { }
            var priv = s.Where(IsPrivate).ToList();
            // 공인 IP 와이파이(SK/KT AP 모드 등)는 사설대역이 아니라 빠지므로, 게이트웨이+서브넷으로 찾아서 추가
            foreach (var kv in PublicLans()) if (!priv.Contains(kv.Key)) priv.Add(kv.Key);
            return priv.OrderBy(x => x).ToList();
        }

        // 공인 IP를 쓰는 자기 네트워크(와이파이 공유기 AP 모드 등)
        public static List<KeyValuePair<string, int>> PublicLans()
        {
            var o = new List<KeyValuePair<string, int>>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var ip = ni.GetIPProperties();
                    if (!ip.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))) continue;
                    foreach (var ua in ip.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var s = ua.Address.ToString();
                        if (IsPrivate(s) || s.StartsWith("169.254.") || s.StartsWith("127.")) continue;
                        int pre = 0; try { foreach (var b in ua.IPv4Mask.GetAddressBytes()) for (int i = 7; i >= 0; i--) if ((b >> i & 1) == 1) pre++; } catch { pre = 0; }
                        // The 24–30 range bounds the sweep in ScanHosts: /24 gives 254 hosts and
                        // /30 gives 2. A wider public subnet is left out entirely.
                        if (pre >= 24 && pre <= 30) o.Add(new KeyValuePair<string, int>(s, pre));
                    }
                }
            }
            catch { }
            return o;
        }

        // 내 IP -> 서브넷 접두(비트), ScanHosts 가 씀
        static Dictionary<string, int> Prefixes()
        {
            // Covers every IPv4 unicast address on every interface, whatever its status. A prefix
            // of 0 or an unreadable mask becomes 24. If the same address appears twice, the later
            // one overwrites the earlier.
            var d = new Dictionary<string, int>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        int pre = 0;
                        try { foreach (var b in ua.IPv4Mask.GetAddressBytes()) for (int i = 7; i >= 0; i--) if ((b >> i & 1) == 1) pre++; }
                        catch { pre = 24; }
                        d[ua.Address.ToString()] = pre == 0 ? 24 : pre;
                    }
            }
            catch { }
            return d;
        }

        // 프린터 TCP/IP 포트에 기억된 IP — 설치 때 넣어둔 주소로 공유기와 무관하게 도달
        public static List<string> PrinterPortIps()
        {
            var o = new List<string>();
            try
            {
                // A missing key gives a null baseK and an empty list.
                using (var baseK = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports"))
                {
                    if (baseK != null)
                        foreach (var port in baseK.GetSubKeyNames())
                        {
                            using (var k = baseK.OpenSubKey(port))
                            {
                                if (k == null) continue;
                                // Only values that parse as IPv4 literals are kept, so a HostName
                                // holding a name rather than an address is skipped.
                                foreach (var name in new[] { "IPAddress", "HostName" })
                                {
                                    var v = (k.GetValue(name) as string ?? "").Trim();
                                    IPAddress a;
                                    if (IPAddress.TryParse(v, out a) && a.AddressFamily == AddressFamily.InterNetwork && !o.Contains(v)) o.Add(v);
                                }
                            }
                        }
                }
            }
            catch { }
            return o;
        }

        // 내 PC의 ARP 표 — Windows가 통신한 적 있는 주소(이전 망의 옛 IP 포함)
        public static List<string> ArpIps()
        {
            var o = new List<string>();
            var ptr = IntPtr.Zero;
            try
            {
                int size = 0;
                // The return code of this sizing call is ignored; only the size written back is
                // used.
                GetIpNetTable(IntPtr.Zero, ref size, false);
                if (size <= 0) return o;
                ptr = Marshal.AllocHGlobal(size);
                // Any non-zero result, such as the table growing between the two calls, gives an
                // empty list.
                if (GetIpNetTable(ptr, ref size, false) != 0) return o;
                // The buffer starts with a 4-byte row count. The rows follow, with the address at
                // offset 16 and the type at offset 20 of each row.
                int n = Marshal.ReadInt32(ptr);
                for (int i = 0; i < n; i++)
                {
                    IntPtr row = ptr + 4 + i * 24; // MIB_IPNETROW 24바이트
                    int type = Marshal.ReadInt32(row, 20);
                    if (type != 3 && type != 4) continue; // dynamic / static
                    // ReadInt32 and GetBytes both use native byte order, so the four bytes come
                    // back in the order they were stored, which is the order IPAddress expects.
                    string ip = new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(row, 16))).ToString();
                    // Drops any address whose last octet is 255, the 224.x and 239.x multicast
                    // blocks, and link-local addresses.
                    if (ip.EndsWith(".255") || ip.StartsWith("224.") || ip.StartsWith("239.") || ip.StartsWith("169.254.")) continue;
                    if (!o.Contains(ip)) o.Add(ip);
                }
            }
            catch { }
            finally { if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr); }
            return o;
        }

        /// <summary>
        /// Result order: the subnet sweep first, then printer-port IPs, then private ARP entries.
        /// List.Contains keeps each address once, at its first position.
        /// </summary>
        public static List<string> ScanHosts()
        {
            var addrs = new List<string>();
            var publicLans = PublicLans().ToDictionary(p => p.Key, p => p.Value); // 공인IP 와이파이: 자기 서브넷만
            var myPrefix = Prefixes();
            foreach (var my in LocalIps())
            {
                var p = my.Split('.').Select(int.Parse).ToArray();
                // 서브넷 접두는 22~30 비트로 제한해서 훑는다
                var bits = publicLans.ContainsKey(my) ? publicLans[my] : (myPrefix.ContainsKey(my) ? Math.Max(22, Math.Min(30, myPrefix[my])) : 24);
                uint ip = (uint)(p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]);
                // In C# a shift by 32 leaves -1 unchanged, because shift counts are masked to 5
                // bits. That is why bits 0 is handled separately; the ranges above never produce
                // it.
                uint mask = bits == 0 ? 0u : unchecked((uint)(-1 << (32 - bits)));
                uint net = ip & mask, bcast = net | ~mask;
                for (uint i = net + 1; i < bcast; i++)
                {
                    if (i == ip) continue;
                    string a = (i >> 24) + "." + ((i >> 16) & 255) + "." + ((i >> 8) & 255) + "." + (i & 255);
                    if (!addrs.Contains(a)) addrs.Add(a);
                }
            }
            // Used so that own addresses found in the port registry or the ARP table are not
            // probed.
            var mine = new HashSet<string>(LocalIps());
            // 프린터 포트가 가리키는 IP도 후보에 올린다
            foreach (var h in PrinterPortIps()) { if (!mine.Contains(h) && !addrs.Contains(h)) addrs.Add(h); }
            // 포트 레지스트리에 없는 기기라도, 윈도우가 통신한 적 있으면 ARP에 남는다
            foreach (var h in ArpIps()) { if (IsPrivate(h) && !mine.Contains(h) && !addrs.Contains(h)) addrs.Add(h); }
            return addrs;
        }

        /// <summary>
        /// Tests the three private IPv4 blocks 10/8, 172.16/12 and 192.168/16. Non-numeric parts
        /// parse as 0, and any input that isn't four parts returns false.
        /// </summary>
        public static bool IsPrivate(string ip)
        {
            var p = ip.Split('.').Select(x => { int v; int.TryParse(x, out v); return v; }).ToArray();
            if (p.Length != 4) return false;
            return p[0] == 10 || (p[0] == 172 && p[1] >= 16 && p[1] <= 31) || (p[0] == 192 && p[1] == 168);
        }

        public static string PcIpFor(string copierIp)
        {
            try
            {
                using (var p = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    p.Connect(copierIp, 9);
                    var addr = ((IPEndPoint)p.LocalEndPoint).Address.ToString();
                    if (addr != "0.0.0.0" && !addr.StartsWith("127.")) return addr;
                }
            }
            catch { }
            var ips = LocalIps();
            string pre = copierIp.Substring(0, copierIp.LastIndexOf('.'));
            var pick = ips.FirstOrDefault(i => i.StartsWith(pre + "."));
            return pick ?? ips.FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Waits at most timeoutMs. On timeout it returns false, and disposing the client abandons
        /// the pending attempt.
        /// </summary>
        public static bool PortOpen(string ip, int port, int timeoutMs)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    var ar = c.BeginConnect(ip, port, null, null);
                    if (ar.AsyncWaitHandle.WaitOne(timeoutMs) && c.Connected) { c.EndConnect(ar); return true; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// BER length encoding: short form below 128; otherwise 0x80 plus the byte count, then
        /// big-endian length bytes. 200 gives 0x81 0xC8, and 300 gives 0x82 0x01 0x2C.
        /// </summary>
        static byte[] Tlv(byte tag, byte[] val)
        {
            var o = new List<byte> { tag };
            int l = val.Length;
            if (l < 128) o.Add((byte)l);
            else { var tmp = new List<byte>(); while (l > 0) { tmp.Insert(0, (byte)(l & 0xff)); l >>= 8; } o.Add((byte)(0x80 | tmp.Count)); o.AddRange(tmp); }
            o.AddRange(val);
            return o.ToArray();
        }

        static byte[] Oid(string dotted)
        {
            var p = dotted.Split('.').Select(int.Parse).ToArray();
            var o = new List<byte> { (byte)(p[0] * 40 + p[1]) };
            for (int k = 2; k < p.Length; k++)
            {
                int v = p[k]; var tmp = new List<byte> { (byte)(v & 0x7f) }; v >>= 7;
                while (v > 0) { tmp.Insert(0, (byte)(0x80 | (v & 0x7f))); v >>= 7; }
                o.AddRange(tmp);
            }
            return o.ToArray();
        }

        static byte[] Cat(params byte[][] a) { return a.SelectMany(x => x).ToArray(); }

        public static string SnmpGet(string ip, string oid, int timeoutMs)
        {
            try
            {
                // Variable-binding list: a SEQUENCE holding one SEQUENCE of the OID and a NULL
                // value (0x05 0x00).
                var vb = Tlv(0x30, Tlv(0x30, Cat(Tlv(0x06, Oid(oid)), new byte[] { 0x05, 0x00 })));
                // GetRequest PDU (0xA0) with request id 1, error status 0 and error index 0.
                var pdu = Tlv(0xA0, Cat(Tlv(0x02, new byte[] { 1 }), Tlv(0x02, new byte[] { 0 }), Tlv(0x02, new byte[] { 0 }), vb));
                // Outer message: version 0 and community "public", followed by the PDU.
                var msg = Tlv(0x30, Cat(Tlv(0x02, new byte[] { 0 }), Tlv(0x04, Encoding.ASCII.GetBytes("public")), pdu));
                using (var u = new UdpClient())
                {
                    // With ReceiveTimeout set, Receive throws when time runs out, and the outer
                    // catch returns "".
                    u.Client.ReceiveTimeout = timeoutMs;
                    u.Send(msg, msg.Length, ip, 161);
                    var ep = new IPEndPoint(IPAddress.Any, 0);
                    // The reply is taken from whichever source sends one; ep is not compared with
                    // ip.
                    var resp = u.Receive(ref ep);
                    string value = "";
                    // Every OCTET STRING tag (0x04) after the community string is tried and the
                    // last one that fits wins. The first one is the community string itself, so a
                    // reply with no string value gives "".
                    int after = -1;
                    for (int k = 0; k < resp.Length - 2; k++)
                    {
                        if (resp[k] != 0x04 || k < after) continue;
                        int l = resp[k + 1], j = k + 2;
                        // Long-form length: 0x81 0xC8 reads as 200, and j moves past the length
                        // bytes to the value.
                        if ((l & 0x80) != 0) { int n = l & 0x7f; l = 0; for (int i = 0; i < n && j < resp.Length; i++) l = (l << 8) | resp[j++]; }
                        // The first string found is taken to be the community. Its end is recorded
                        // so tags inside it are skipped.
                        if (after < 0) { after = j + l; continue; }
                        if (l > 0 && j + l <= resp.Length) value = Encoding.UTF8.GetString(resp, j, l);
                    }
                    // Strips padding spaces and NULs from both ends of the chosen string.
                    return value.Trim(' ', '\0');
                }
            }
            catch { return ""; }
        }

        // 브로드캐스트로 SNMP를 물어 응답한 기기마다 이름을 모은다
        public static Dictionary<string, string> SnmpBroadcast(string oid, int waitMs)
        {
            var o = new Dictionary<string, string>();
            try
            {
                var vb = Tlv(0x30, Tlv(0x30, Cat(Tlv(0x06, Oid(oid)), new byte[] { 0x05, 0x00 })));
                var pdu = Tlv(0xA0, Cat(Tlv(0x02, new byte[] { 1 }), Tlv(0x02, new byte[] { 0 }), Tlv(0x02, new byte[] { 0 }), vb));
                var msg = Tlv(0x30, Cat(Tlv(0x02, new byte[] { 0 }), Tlv(0x04, Encoding.ASCII.GetBytes("public")), pdu));
                foreach (var my in LocalIps())
                {
                    try
                    {
                        using (var u = new UdpClient(new IPEndPoint(IPAddress.Parse(my), 0)))
                        {
                            // The short 300 ms receive timeout lets the loop wake up and re-check
                            // the deadline. The SocketException thrown on timeout is caught inside
                            // the loop.
                            u.EnableBroadcast = true; u.Client.ReceiveTimeout = 300;
                            u.Send(msg, msg.Length, "255.255.255.255", 161);
                            var until = DateTime.UtcNow.AddMilliseconds(waitMs);
                            while (DateTime.UtcNow < until)
                            {
                                try
                                {
                                    var ep = new IPEndPoint(IPAddress.Any, 0);
                                    var resp = u.Receive(ref ep);
                                    string value = "";
                                    // Unlike SnmpGet, the community string is not skipped. The
                                    // last string that fits wins, so a reply holding only the
                                    // community yields "public", which is filtered out below.
                                    for (int k = 0; k < resp.Length - 2; k++)
                                    {
                                        if (resp[k] != 0x04) continue;
                                        int l = resp[k + 1], j = k + 2;
                                        if ((l & 0x80) != 0) { int n = l & 0x7f; l = 0; for (int i = 0; i < n && j < resp.Length; i++) l = (l << 8) | resp[j++]; }
                                        if (l > 0 && j + l <= resp.Length) value = Encoding.UTF8.GetString(resp, j, l);
                                    }
                                    value = value.Trim(' ', '\0');
                                    // A later reply from the same address overwrites the earlier
                                    // value.
                                    if (value != "" && value != "public") o[ep.Address.ToString()] = value;
                                }
                                catch (SocketException) { }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return o;
        }

        /// <summary>
        /// A slower scan: it starts connects to 9100 in groups of four, pausing 300 ms between
        /// groups. It then identifies the responders one at a time, 200 ms apart.
        /// </summary>
        public static List<CopierInfo> FindCopiersGentle()
        {
            var found = new List<CopierInfo>();
            try
            {
                var addrs = ScanHosts();
                var hits = new List<string>();
                var pending = new List<KeyValuePair<string, Socket>>();
                Action<bool> harvest = all =>
                {
                    // Walks backwards so RemoveAt doesn't shift entries still to be visited.
                    // Connected sockets are recorded and closed. Sockets older than the newest
                    // twelve, or all of them when all is true, are closed either way.
                    for (int i = pending.Count - 1; i >= 0; i--)
                    {
                        var kv = pending[i];
                        bool ok = false;
                        try { ok = kv.Value.Connected; } catch { }
                        if (ok) hits.Add(kv.Key);
                        if (ok || all || i < pending.Count - 12)
                        {
                            try { kv.Value.Close(); } catch { }
                            pending.RemoveAt(i);
                        }
                    }
                };
                for (int i = 0; i < addrs.Count; i += 4)
                {
                    for (int j = i; j < Math.Min(i + 4, addrs.Count); j++)
                    {
                        try
                        {
                            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            // The callback completes the connect and swallows any failure; harvest
                            // later reads Connected to see whether it succeeded.
                            s.BeginConnect(addrs[j], 9100, ar => { try { ((Socket)ar.AsyncState).EndConnect(ar); } catch { } }, s);
                            pending.Add(new KeyValuePair<string, Socket>(addrs[j], s));
                        }
                        catch { }
                    }
                    System.Threading.Thread.Sleep(300);
                    harvest(false);
                }
                // Gives the last groups time to finish before the final harvest closes every
                // remaining socket.
                System.Threading.Thread.Sleep(900);
                harvest(true);
                foreach (var h in hits.Distinct())
                {
                    // A host that answered on 9100 is still listed, with maker "unknown", if
                    // Identify throws.
                    try { found.Add(Identify(h)); } catch { found.Add(new CopierInfo { Ip = h, Maker = "unknown", Model = "" }); }
                    System.Threading.Thread.Sleep(200);
                }
            }
            catch { }
            return found;
        }

        // PJL INFO ID — 펌웨어에 따라 9100에 닿으면 기종 이름을 밝힌다(SNMP가 막힌 기기용)
        public static string PjlId(string ip, int timeoutMs)
        {
            try
            {
                using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    var ar = s.BeginConnect(ip, 9100, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return "";
                    try { s.EndConnect(ar); } catch { return ""; }
                    s.ReceiveTimeout = timeoutMs; s.SendTimeout = timeoutMs;
                    // The PJL INFO ID command, wrapped in Universal Exit Language escapes.
                    var q = Encoding.ASCII.GetBytes("\x1b%-12345X@PJL INFO ID\r\n\x1b%-12345X");
                    s.Send(q);
                    var sb = new StringBuilder(); var buf = new byte[4096]; int loops = 0;
                    // Reading stops after four receives, at 8000 characters, on a zero-byte read,
                    // or when a receive times out.
                    while (loops++ < 4 && sb.Length < 8000)
                    {
                        int n; try { n = s.Receive(buf); } catch { break; }
                        if (n <= 0) break;
                        sb.Append(Encoding.ASCII.GetString(buf, 0, n));
                    }
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Each stage runs only while the maker is still "unknown" or the model is unsuitable.
        /// Every stage appends text to blob, and the maker is guessed from the final blob. The
        /// model is cut to 60 characters.
        /// </summary>
        public static CopierInfo Identify(string ip)
        {
            string desc = SnmpGet(ip, "1.3.6.1.2.1.1.1.0", 900);
            string model = SnmpGet(ip, "1.3.6.1.2.1.25.3.2.1.3.1", 900);
            // When the second OID returns nothing, the first one's text is used as the model.
            if (string.IsNullOrEmpty(model)) model = desc;
            string blob = desc + " " + model;
            // SNMP로 제조사를 모르면 웹 첫 화면 내용으로 추측한다
            if (Names.GuessMaker(blob) == "unknown")
            {
                try { blob += " " + new Web().Get("http://" + ip + "/", 4000); } catch { }
            }
            // 그래도 unknown 이면 다른 웹 주소들도 살펴본다
            if (Names.GuessMaker(blob) == "unknown")
            {
                // Tried in order; the loop stops at the first URL whose text gives a known maker.
                foreach (var u in new[] { "http://" + ip + "/wcd/index.html", "https://" + ip + "/", "https://" + ip + "/wcd/index.html",
                                          "http://" + ip + ":8000/", "https://" + ip + ":8443/" })
                {
                    try { blob += " " + new Web().Get(u, 4000);
                        if (Names.GuessMaker(blob) != "unknown") {
                            Log.W("기종 찾기(SNMP 없음): " + ip + " → " + u + " 로 알아냄");
                            break;
                        }
                    } catch { }
                }
            }
            // 기종 이름이 비었거나 generic 이면 top.xml <ProductName> 에서 실제 기종 확인(KM·Sindoh)
            if ((string.IsNullOrEmpty((model ?? "").Trim())
                    || System.Text.RegularExpressions.Regex.IsMatch(model ?? "", @"(?i)\bgeneric\b") && !Names.Known(model))
                && (blob.Contains("/wcd/") || Names.GuessMaker(blob) == "konica" || Names.GuessMaker(blob) == "sindoh"))
            {
                // Because && binds tighter than ||, the model test is "empty, or contains the word
                // generic and is not Names.Known". That test must hold together with the blob
                // test.
                foreach (var u in new[] { "http://" + ip + "/wcd/top.xml", "https://" + ip + "/wcd/top.xml" })
                {
                    try {
                        var body = new Web().Get(u, 4000);
                        // The lazy capture together with the \s* around it trims whitespace from
                        // the ProductName text.
                        var pm = System.Text.RegularExpressions.Regex.Match(body ?? "", @"<ProductName>\s*([^<]+?)\s*</ProductName>");
                        if (pm.Success) { model = pm.Groups[1].Value; blob += " " + model; Log.W("기종 찾기(top.xml): " + ip + " → " + model); break; }
                    } catch { }
                }
            }
            // 9100 PJL — 펌웨어가 밝힌 이름으로 기종 확인
            if (Names.GuessMaker(blob) == "unknown" || string.IsNullOrEmpty((model ?? "").Trim()))
            {
                // Runs when the maker is still unknown or the model is still empty.
                var pj = PjlId(ip, 1500);
                if (pj != "")
                {
                    // Takes the first line after the echoed "INFO ID", without an opening quote.
                    // "@PJL INFO ID\r\n\"ABC 123\"\r\n" yields ABC 123.
                    var m = System.Text.RegularExpressions.Regex.Match(pj, @"INFO ID\s*\r?\n\s*""?([^""\r\n]+)");
                    var nm = (m.Success ? m.Groups[1].Value : "").Trim();
                    // The PJL name always feeds the maker guess, but it replaces the model only
                    // when the model is empty.
                    if (nm != "") { blob += " " + nm; if (string.IsNullOrEmpty((model ?? "").Trim())) model = nm; Log.W("기종 찾기(9100 PJL): " + ip + " → " + nm); }
                }
            }
            model = model ?? "";
            return new CopierInfo { Ip = ip, Maker = Names.GuessMaker(blob), Model = model.Length > 60 ? model.Substring(0, 60) : model };
        }

        /// <summary>
        /// Convenience overload with no percentage callback and no per-copier callback.
        /// </summary>
        public static List<CopierInfo> FindCopiers(System.Action<string> progress)
        {
            return FindCopiers(progress, null, null);
        }

        // pct: 0-100 진행률(바 표시), onFound: 기종을 알아낸 곳부터 즉시 통지(찾는 도중에도 목록에 떠야 한다)
        public static List<CopierInfo> FindCopiers(System.Action<string> progress, System.Action<int> pct, System.Action<CopierInfo> onFound)
        {
            // Exceptions from the percentage callback are swallowed so they can't stop the scan.
            Action<int> report = p => { if (pct != null) try { pct(p); } catch { } };
            var addrs = ScanHosts();
            if (progress != null) progress("같은 공유기 안의 기기를 살펴보는 중…");
            report(5);
            // 같은 공유기에 있는 기기 찾기 — 빠르게 연결을 동시에 걸고 승낙된 것만 추린다
            var pending = new List<KeyValuePair<string, Socket>>();
            // Unlike FindCopiersGentle, every connect is started at once, with no batching.
            foreach (var a in addrs)
            {
                try
                {
                    var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    s.BeginConnect(a, 9100, ar => { try { ((Socket)ar.AsyncState).EndConnect(ar); } catch { } }, s);
                    pending.Add(new KeyValuePair<string, Socket>(a, s));
                }
                catch { }
            }
            // About 1.2 s in total for connects to finish, while the percentage moves from 5 to
            // 27.
            for (int i = 0; i < 12; i++) { System.Threading.Thread.Sleep(100); report(5 + i * 2); }
            var hits = new List<string>();
            foreach (var kv in pending)
            {
                // Connected is true only if EndConnect succeeded within that window. Every socket
                // is closed afterwards, whether or not it connected.
                try { if (kv.Value.Connected) hits.Add(kv.Key); } catch { }
                try { kv.Value.Close(); } catch { }
            }
            report(30);
            if (progress != null) progress(hits.Count > 0 ? "기기 " + hits.Count + "대 발견 · 어떤 복사기인지 확인 중…" : "기기를 못 찾았어요");
            // 기종 알아내기(SNMP 응답 대기) — 복사기마다 동시에 묻고 10초 예산 안에 받아낸다
            var found = new List<CopierInfo>();
            var foundLock = new object();
            int done = 0;
            var threads = new List<System.Threading.Thread>();
            foreach (var h in hits)
            {
                // One thread per host. Each foreach iteration gets its own h, so each thread
                // identifies its own address.
                var t = new System.Threading.Thread(() =>
                {
                    CopierInfo c;
                    try { c = Identify(h); } catch { c = new CopierInfo { Ip = h, Maker = "unknown", Model = "" }; }
                    lock (foundLock) { found.Add(c); done++; }
                    // Integer arithmetic: with 3 hits, the second one finished gives 30 + 140/3 =
                    // 76.
                    report(30 + 70 * done / Math.Max(1, hits.Count));
                    // onFound runs on the worker thread, not on the caller's thread.
                    if (onFound != null) { try { onFound(c); } catch { } }
                });
                t.IsBackground = true; t.Start(); threads.Add(t);
            }
            // All joins share one 10-second deadline. Threads still running afterwards are
            // background threads, so they don't keep the process alive.
            var until = DateTime.Now.AddSeconds(10);
            foreach (var t in threads) { var left = until - DateTime.Now; if (left > TimeSpan.Zero) t.Join(left); }
            report(100);
            // A copy taken under the lock: threads still running after the deadline go on adding
            // to found, not to the list being sorted.
            List<CopierInfo> res; lock (foundLock) res = found.ToList();
            return res.OrderBy(c => c.Maker == "unknown" ? 1 : 0).ThenBy(c => { var q = c.Ip.Split('.'); return int.Parse(q[2]) * 256 + int.Parse(q[3]); }).ToList();
        }
    }
}
