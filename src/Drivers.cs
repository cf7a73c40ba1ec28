/*
 * Adds and removes a copier address-book entry that points at this PC's WebDAV share, through the
 * IDriver interface. Drivers.For loads the copier's start page once and picks the JSON-API driver
 * when that page loads the single-page app, otherwise the form-based driver. Both drivers first
 * look up entries by name. A same-named entry that is not a WebDAV entry to one of our addresses
 * raises DuplicateNameException, an identical entry is returned as is, and a stale entry of ours
 * is replaced. The Drivers helpers handle login and logout, and walk the nested dictionaries and
 * arrays that the JSON serializer returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Syderio {
    // 신도리코(코니카미놀타) SPA 복사기: JSON API로 웹데브 주소록을 등록하고 지워요
    public class SindohSpaDriver : IDriver {
        /// <summary>
        /// ip is kept for the login calls, and b is the base URL that every Req path is appended
        /// to.
        /// </summary>
        readonly string ip, b;
        /// <summary>
        /// Set by Login and swapped for an admin session during the admin retry in AddWebdav; Req
        /// needs it to be set first.
        /// </summary>
        Web w;
        public SindohSpaDriver(string ip) { this.ip = ip; b = "http://" + ip + "/wcd/"; }
        void Login() { w = Drivers.SpaLogin(ip); }
        object Req(string path, object data = null) {
            // A string payload is sent as is, already form-encoded. Any other object is serialized
            // to JSON, and null means a GET.
            string body = data == null ? null : (data is string ss ? ss : Drivers.Json.Serialize(data));
            string r = body == null ? w.Get(b + path, 30000) : w.Post(b + path, body, "application/x-www-form-urlencoded; charset=UTF-8", 30000);
            // Every reply is unwrapped from its top-level MFP object, so callers read Message,
            // Token or AbbrList directly.
            return Drivers.Get(Drivers.Json.DeserializeObject(r), "MFP");
        }
        // 장치 응답을 기다려요(30분 한계)
        object Wait(object m, Func<object, bool> until) {
            // The current reply is tested before any request, so a reply that is already final
            // returns at once. Otherwise the next poll follows RedirectUrl: waitmsg polls the task
            // and, once waitend is "true", fetches the final detail. A name ending in .xml is
            // fetched as the matching .json. Anything else, including no redirect, polls progress
            // with a tick count in the URL.
            var deadline = DateTime.Now.AddMinutes(30);
            while (DateTime.Now < deadline) {
                if (until(m)) return m;
                Thread.Sleep(500);
                string redir = Drivers.Str(m, "RedirectUrl");
                if (redir == "") redir = "progress";
                if (redir == "waitmsg") {
                    // An empty ParamValue is sent as task 0.
                    var resp = Req("waitmsg", "TaskNo=" + (Drivers.Str(m, "ParamValue") == "" ? "0" : Drivers.Str(m, "ParamValue")) + "&_=");
                    m = Drivers.Str(resp, "waitend") == "true" ? Req("box_detail.json", "waitend=true&TaskNo=0&_=") : resp;
                } else if (redir.EndsWith(".xml")) m = Req(redir.Substring(0, redir.Length - 4) + ".json", "_=");
                else m = Req("progress?_=" + DateTime.Now.Ticks);
            }
            throw new TimeoutException("신도리코 복사기 응답 대기 시간 초과");
        }
        /// <summary>
        /// Code and Param read the result code and its parameter from Message.Item. Str gives ""
        /// when either is absent, so the StartsWith checks below fail instead of throwing.
        /// </summary>
        static string Code(object m) { return Drivers.Str(m, "Message", "Item", "@Code"); }
        static string Param(object m) { return Drivers.Str(m, "Message", "Item", "@Param"); }
        /// <summary>
        /// Returns the copier's entry number. ourIps holds addresses an entry of ours may point at,
        /// and a "*" in it treats any same-named WebDAV entry as ours, whatever its port or
        /// address.
        /// </summary>
        public int AddWebdav(string pcIp, DavInfo dav, string name, ICollection<string> ourIps) {
            Login();
            int exist = 0;
            // 같은 이름 항목을 찾아요(목록 50개씩)
            for (int start = 1; start <= 1000; start += 50) {
                var tok = Req("api/AppReqGetCustomData/_007_000_ABR000", null);
                var ab = Req("api/AppReqGetAbbr", new Dictionary<string, object> { { "AbbrListCondition", new Dictionary<string, object> { { "SearchKey", "None" }, { "WellUse", "false" }, { "ObtainCondition", new Dictionary<string, object> { { "Type", "OffsetList" }, { "OffsetRange", new Dictionary<string, object> { { "Start", start }, { "Length", 50 } } } } } } }, { "Token", Drivers.Str(tok, "Token") } });
                var list = Drivers.List(Drivers.Get(ab, "AbbrList", "Abbr")).ToList();
                foreach (object o in list) {
                    if (Drivers.Str(o, "Name") != name) continue;
                    object si = Drivers.Get(o, "SendConfiguration", "AddressInfo");
                    string addr = Drivers.Str(si, "WebDavMode", "Address");
                    bool isDav = Drivers.Str(si, "SendMode") == "WebDav";
                    bool port = Drivers.Str(si, "WebDavMode", "PortNo") == dav.Port.ToString();
                    // For example, a same-named WebDAV entry with our port that points at an older
                    // address in ourIps counts as ours but is not identical, so its number goes
                    // into exist and the entry is edited below.
                    bool ours = isDav && (ourIps.Contains("*") || (port && (addr == pcIp || ourIps.Contains(addr))));
                    if (!ours) throw new DuplicateNameException(name, isDav ? addr : "");
                    if (addr == pcIp && port) {
                        Log.W("신도리코 웹데브 주소록 그대로: " + Drivers.Str(o, "AbbrNo") + " '" + name + "'");
                        return int.Parse(Drivers.Str(o, "AbbrNo"));
                    }
                    // When several stale entries of ours share the name, the last one seen is the
                    // one edited.
                    exist = int.Parse(Drivers.Str(o, "AbbrNo"));
                }
                if (list.Count < 50) break;
            }
            // Form fields for the WebDAV entry: host pcIp, root directory, a fixed login name,
            // dav.Pw as password and dav.Port as port.
            var set = new Dictionary<string, object> {
                { "func", "PSL_C_A_DAV_PTR" }, { "H_AKI", "Public" }, { "H_FAV", "" },
                { "H_Kind", "WebDav" }, { "B_Name", "" }, { "B_Dest", "" }, { "ABR_S_TYPE", "WebDavSend" },
                { "T_NAM", name }, { "H_Result", "SendOk" }, { "T_FURI", "" }, { "S_SER", "Abc" },
                { "T_HOS", pcIp }, { "T_DIR", "/" }, { "T_LOG", "sydnc" }, { "P_PAS", dav.Pw },
                { "H_PEX", "true" }, { "S_SSL", "Off" }, { "S_PRX", "Off" },
                { "T_POR", dav.Port.ToString() }, { "R_REF", "Level" }, { "S_LEV", "0" },
            };
            if (dav.WellUse) set["C_WEL"] = "on";
            // With an existing number, the entry is edited in place under a token from the edit
            // screen. Otherwise H_NUM "new" creates an entry under a token from the new-entry
            // screen. Each retry below fetches the token again from the same screen.
            if (exist > 0) {
                set["H_NUM"] = exist.ToString(); set["T_NUM"] = exist.ToString();
                set["h_token"] = Drivers.Str(Req("api/AppReqGetCustomData/_007_000_ABR003", null), "Token");
            } else {
                set["H_NUM"] = "new";
                set["h_token"] = Drivers.Str(Req("api/AppReqGetCustomData/_007_000_ABR002", null), "Token");
            }
            // Finished once the reply carries a Message object.
            var rsp = Wait(Req("api/AppReqSetCustomMessage/_007_000_ABR003", set), x => Drivers.Get(x, "Message") is IDictionary<string, object>);
            // Err_2로 거부되면 ABR_S_TYPE 없이 D730 방식으로 다시 해봐요
            if (Code(rsp) == "Err_2") {
                // Logs at most 400 characters of the reply, plus the sent fields with the password
                // value replaced by ***.
                Log.W("신도리코 Err_2 → D730 방식으로 다시 시도: " + Drivers.Json.Serialize(rsp).Substring(0, Math.Min(400, Drivers.Json.Serialize(rsp).Length)) + " | 보낸 것: " + Drivers.Json.Serialize(set).Replace("\"P_PAS\":" + Drivers.Json.Serialize(dav.Pw), "\"P_PAS\":\"***\""));
                set.Remove("ABR_S_TYPE");
                set.Remove("C_WEL");
                // After C_WEL is removed, the retry sends it as "off" when it is not wanted,
                // instead of leaving it out.
                if (!dav.WellUse) set["C_WEL"] = "off";
                set["h_token"] = Drivers.Str(Req("api/AppReqGetCustomData/" + (exist > 0 ? "_007_000_ABR003" : "_007_000_ABR002"), null), "Token");
                rsp = Wait(Req("api/AppReqSetCustomMessage/_007_000_ABR003", set), x => Drivers.Get(x, "Message") is IDictionary<string, object>);
            }
            // 인증이 없거나 거부됐으면 관리자 계정으로 다시 해봐요
            if (!Code(rsp).StartsWith("Ok")) {
                Log.W("신도 공용 등록 안 됨(" + Code(rsp) + ") → 관리자로 다시 시도");
                // The public session is logged out first, with errors ignored, then given a short
                // pause before the admin login.
                try { w.Post(b + "ulogin.cgi", "func=PSL_ACO_LGO&h_token=", "application/x-www-form-urlencoded; charset=UTF-8", 30000); } catch { }
                Thread.Sleep(1500);
                // null means the password prompt was cancelled, and the last failing code then
                // reaches the throw below.
                var admin = Drivers.SpaAdminLogin(ip, "신도리코/코니카 복사기 " + ip);
                if (admin != null) {
                    w = admin;
                    try {
                        set["h_token"] = Drivers.Str(Req("api/AppReqGetCustomData/" + (exist > 0 ? "_007_000_ABR003" : "_007_000_ABR002"), null), "Token");
                        set["H_AKI"] = "Public";
                        rsp = Wait(Req("api/AppReqSetCustomMessage/_007_000_ABR003", set), x => Drivers.Get(x, "Message") is IDictionary<string, object>);
                    } finally { Drivers.SpaLogout(admin, ip); }   // 오류가 나도 관리자 접속은 닫음
                }
            }
            if (!Code(rsp).StartsWith("Ok")) throw new Exception("신도리코 웹데브 주소록 등록 실패: " + Code(rsp));
            // The entry number comes from the reply's Param. If Param is not a number, the edited
            // entry's number is used, which is 0 for a new entry.
            int abbr; if (!int.TryParse(Param(rsp), out abbr)) abbr = exist;
            Log.W("신도리코 웹데브 주소록: " + abbr + " '" + name + "' → " + pcIp + ":" + dav.Port);
            return abbr;
        }
        /// <summary>
        /// Collects every entry that matches the name, WebDAV mode, port and an address in pcIps
        /// before deleting any. Returns true even when nothing matched, and the delete result codes
        /// are only logged.
        /// </summary>
        public bool RemoveWebdav(ICollection<string> pcIps, DavInfo dav, string name) { Login();
            var dels = new List<string>();
            for (int start = 1; start <= 1000; start += 50) {
                var tok = Req("api/AppReqGetCustomData/_007_000_ABR000", null);
                var ab = Req("api/AppReqGetAbbr", new Dictionary<string, object> { { "AbbrListCondition", new Dictionary<string, object> { { "SearchKey", "None" }, { "WellUse", "false" }, { "ObtainCondition", new Dictionary<string, object> { { "Type", "OffsetList" }, { "OffsetRange", new Dictionary<string, object> { { "Start", start }, { "Length", 50 } } } } } } }, { "Token", Drivers.Str(tok, "Token") } });
                var list = Drivers.List(Drivers.Get(ab, "AbbrList", "Abbr")).ToList();
                foreach (object o in list) {
                    object si = Drivers.Get(o, "SendConfiguration", "AddressInfo");
                    if (Drivers.Str(o, "Name") == name && Drivers.Str(si, "SendMode") == "WebDav" && Drivers.Str(si, "WebDavMode", "PortNo") == dav.Port.ToString() && pcIps.Contains(Drivers.Str(si, "WebDavMode", "Address"))) dels.Add(Drivers.Str(o, "AbbrNo"));
                }
                if (list.Count < 50) break; }
            foreach (string no in dels) {
                // Each delete takes a fresh token.
                var tok = Req("api/AppReqGetCustomData/_007_000_ABR000", null);
                var rsp = Req("api/AppReqSetCustomMessage/_007_000_ABR000", new Dictionary<string, object> {
                    { "func", "PSL_C_ABR_DEL" }, { "h_token", Drivers.Str(tok, "Token") },
                    { "C_ABR_H_NUM", no }, { "C_ABR_H_AKI", "Public" }, { "C_ABR_H_FAV", "" },
                });
                object done = Wait(rsp, x => Drivers.Get(x, "Message") is IDictionary<string, object>);
                Log.W("신도리코 웹데브 주소록 지움(제거): " + no + " '" + name + "' " + Code(done));
            }
            return true;
        }
    }
    // 옛 방식 복사기: cgi 폼으로 주소록을 등록하고 지워요
    public class KonicaClassicDriver : IDriver {
        /// <summary>
        /// Base URL. Each public method creates the session w anew and loads index.html before any
        /// other call.
        /// </summary>
        readonly string b;
        Web w;
        public KonicaClassicDriver(string ip) { b = "http://" + ip + "/wcd/"; }
        /// <summary>
        /// Follows waitmsg redirects for up to five minutes, posting to scan.cgi again once the
        /// wait page shows a waitend field. It then makes one progress fetch and returns the first
        /// Item Code, or "" if there is none.
        /// </summary>
        string Finish(string r) {              // scan.cgi의 최종 응답 코드까지 기다려요
            var deadline = DateTime.Now.AddMinutes(5);
            while (r.Contains("RedirectUrl>waitmsg") && DateTime.Now < deadline) {
                Thread.Sleep(500);
                string t = w.Post(b + "waitmsg", "TaskNo=0", "application/x-www-form-urlencoded; charset=UTF-8", 30000);
                if (t.Contains("name='waitend'")) r = w.Post(b + "scan.cgi", "waitend=true&TaskNo=0", "application/x-www-form-urlencoded; charset=UTF-8", 30000);
            }
            if (r.Contains("RedirectUrl>progress")) r = w.Get(b + "progress", 20000);
            Match m = Regex.Match(r, "<Item Code=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }
        // 주소록 목록을 [0]No [1]이름 [2]SendMode [3]주소 [4]포트로 돌려줘요
        List<string[]> ListAbbr() {
            var l = new List<string[]>();
            foreach (Match m in Regex.Matches(w.Get(b + "abbr.xml", 20000), "<Abbr>(.*?)</Abbr>", RegexOptions.Singleline)) {
                // Each field is read by a flat tag match inside one Abbr block, and a missing tag
                // gives "".
                Func<string, string> g = t => { Match x = Regex.Match(m.Groups[1].Value, "<" + t + ">([^<]*)</" + t + ">"); return x.Success ? x.Groups[1].Value : ""; };
                l.Add(new[] { g("AbbrNo"), g("Name"), g("SendMode"), g("Address"), g("PortNo") }); }
            return l;
        }
        /// <summary>
        /// Arguments alternate key and value; a repeated key keeps the later value.
        /// </summary>
        static Dictionary<string, string> Fields(params string[] kv) { var f = new Dictionary<string, string>(); for (int i = 0; i < kv.Length; i += 2) f[kv[i]] = kv[i + 1]; return f; }
        /// <summary>
        /// A stale entry of ours is deleted here rather than edited, and the new entry's number is
        /// found by listing again afterwards.
        /// </summary>
        public int AddWebdav(string pcIp, DavInfo dav, string name, ICollection<string> ourIps) {
            w = new Web(); w.Get(b + "index.html", 20000);
            foreach (string[] ab in ListAbbr()) {
                if (ab[1] != name) continue;
                // Same ownership rule as the other driver: a "*" in ourIps accepts any WebDAV
                // entry with this name, otherwise the port and either pcIp or an address in ourIps
                // must match.
                if (ab[2] != "WebDav" || (!ourIps.Contains("*") && ((ab[4] != dav.Port.ToString()) || (ab[3] != pcIp && !ourIps.Contains(ab[3]))))) throw new DuplicateNameException(name, ab[2] == "WebDav" ? ab[3] : "");
                if (ab[3] == pcIp && ab[4] == dav.Port.ToString()) { Log.W("예전방식 웹데브 주소록 그대로: " + ab[0]); return int.Parse(ab[0]); }
                // The token is read from a freshly fetched abbr.xml before each delete and added
                // only when present.
                Match tok = Regex.Match(w.Get(b + "abbr.xml", 20000), "<Token>([^<]*)");
                var d = Fields("func", "PSL_C_ABR_DEL", "C_ABR_H_NUM", ab[0], "C_ABR_H_AKI", "Public", "C_ABR_H_FAV", "");
                if (tok.Success) d["h_token"] = tok.Groups[1].Value;
                Finish(w.Post(b + "scan.cgi", Web.Form(d), "application/x-www-form-urlencoded; charset=UTF-8", 30000));
                Log.W("예전방식 웹데브 옛 주소 지움: " + ab[0] + " " + ab[3]);
            }
            // The list, the new-entry request and the edit screen are loaded in that order so that
            // abbr_edit.xml shows the blank WebDAV form. The check below throws when it does not.
            w.Get(b + "abbr.xml", 20000);
            w.Post(b + "scan.cgi", Web.Form(Fields("func", "PSL_C_ABR_NEW", "H_NEW", "new", "S_SMO", "WebDav", "H_AKI", "Public", "H_FAV", "")), "application/x-www-form-urlencoded; charset=UTF-8", 30000);
            string get = w.Get(b + "abbr_edit.xml", 20000);
            if (!get.Contains("PSL_C_A_DAV_PTR") && !get.Contains("WebDav")) throw new Exception("예전방식 복사기 새 등록 화면을 못 열었어요");
            Match tk = Regex.Match(get, "<Token>([^<]*)");
            var f = Fields("func", "PSL_C_A_DAV_PTR", "H_NUM", "new", "H_AKI", "Public", "H_FAV", "", "R_NUM_", "Space", "T_NUM", "",
                "T_NAM", name, "C_LANG", "", "T_FURI", "", "S_SER", "Abc", "T_HOS", pcIp, "T_DIR", "/", "T_LOG", "sydnc", "P_PAS", dav.Pw,
                "S_SSL", "Off", "S_PRX", "Off", "T_POR", dav.Port.ToString(), "R_REF", "Level", "S_LEV", "0");
            if (dav.WellUse) f["C_WEL"] = "on";
            // H_Kind, B_Name and B_Dest are sent only when the edit screen had a token.
            if (tk.Success) { f["h_token"] = tk.Groups[1].Value; f["H_Kind"] = "WebDav"; f["B_Name"] = ""; f["B_Dest"] = ""; }
            string rs = Finish(w.Post(b + "scan.cgi", Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 30000));
            // Success is judged by finding the entry in a fresh list, not by the result code,
            // which only goes into the error message. The port is not compared here.
            var got = ListAbbr().FirstOrDefault(a => a[1] == name && a[2] == "WebDav" && a[3] == pcIp);
            if (got == null) throw new Exception("예전방식 웹데브 주소록 등록 실패: " + rs);
            Log.W("예전방식 웹데브 주소록: " + got[0] + " '" + name + "' → " + pcIp + ":" + dav.Port);
            return int.Parse(got[0]);
        }
        /// <summary>
        /// Deletes every entry whose name, WebDAV mode, port and address in pcIps all match, and
        /// always returns true.
        /// </summary>
        public bool RemoveWebdav(ICollection<string> pcIps, DavInfo dav, string name) { w = new Web(); w.Get(b + "index.html", 20000);
            foreach (string[] ab in ListAbbr()) {
                if (ab[1] != name || ab[2] != "WebDav" || ab[4] != dav.Port.ToString() || !pcIps.Contains(ab[3])) continue;
                Match tok = Regex.Match(w.Get(b + "abbr.xml", 20000), "<Token>([^<]*)");
                var d = Fields("func", "PSL_C_ABR_DEL", "C_ABR_H_NUM", ab[0], "C_ABR_H_AKI", "Public", "C_ABR_H_FAV", "");
                if (tok.Success) d["h_token"] = tok.Groups[1].Value;
                Finish(w.Post(b + "scan.cgi", Web.Form(d), "application/x-www-form-urlencoded; charset=UTF-8", 30000));
                Log.W("예전방식 웹데브 주소록 지움(제거): " + ab[0] + " '" + name + "'");
            }
            return true; }
    }
    // 복사기 주소록에 이 PC(웹데브)를 넣고 빼는 일
    public interface IDriver {
        /// <summary>
        /// Returns the copier's entry number, and throws DuplicateNameException when the name is
        /// taken by an entry that is not ours.
        /// </summary>
        int AddWebdav(string pcIp, DavInfo dav, string name, ICollection<string> ourIps);
        /// <summary>
        /// pcIps lists every address an entry of ours may point at.
        /// </summary>
        bool RemoveWebdav(ICollection<string> pcIps, DavInfo dav, string name);
    }
    // Pw: 복사기 항목에 넣는 받기 비밀번호(설정의 DavPw, 받는 쪽은 DavServer.Password)
    public class DavInfo { public int Port; public bool WellUse; public string Pw = ""; }
    // 같은 이름이 다른 곳을 가리키는 주소록 항목이 있음 (Addr = 그 주소, 웹데브가 아니면 "")
    public class DuplicateNameException : System.Data.DuplicateNameException {
        /// <summary>
        /// Address of the conflicting WebDAV entry, or "" when the entry is another kind. A null
        /// addr is stored as "".
        /// </summary>
        public readonly string Addr;
        public DuplicateNameException(string name, string addr) : base("주소록에 같은 이름이 있어요: " + name + (addr != "" ? " → " + addr : "")) { Addr = addr ?? ""; }
    }
    public static class Drivers {
        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt; and arrays
        /// into object[], which Get, Str and List rely on.
        /// </summary>
        public static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();
        // 공장 비밀번호로 못 들어가면 물어봄 (설정 창이 채움). null이면 그만
        public static Func<string, string> AskAdminPassword;
        /// <summary>
        /// Tried first by SpaAdminLogin, before the user is asked.
        /// </summary>
        const string FactoryAdminPw = "1234567812345678";
        const string FormType = "application/x-www-form-urlencoded; charset=UTF-8";
        /// <summary>
        /// Loads the copier's start page once to choose the driver.
        /// </summary>
        public static IDriver For(CopierInfo c) { return IsSpa(c.Ip) ? (IDriver)new SindohSpaDriver(c.Ip) : new KonicaClassicDriver(c.Ip); }
        // 새 화면(SPA)인지 옛 화면인지 — 첫 화면이 SPA 앱을 싣는지로 봐요
        public static bool IsSpa(string ip) { return new Web().Get("http://" + ip + "/wcd/index.html", 10000).Contains("spa_main"); }
        public static Web SpaLogin(string ip) {
            // Public login with an empty password; on failure it throws instead of returning null.
            var w = Login(ip, "Public", "");
            if (w == null) throw new Exception("신도리코 복사기 로그인 실패 (" + ip + ")");
            return w;
        }
        // 관리자: 공장 비밀번호 먼저, 안 되면 물어봐서 될 때까지 (취소하면 null)
        public static Web SpaAdminLogin(string ip, string what) {
            // Keeps looping until a password works, or until AskAdminPassword is unset or returns
            // null.
            var w = Login(ip, "Admin", FactoryAdminPw);
            while (w == null) {
                string pw = AskAdminPassword == null ? null : AskAdminPassword(what);
                if (pw == null) { Log.W("관리자 로그인 그만둠: " + ip); return null; }
                w = Login(ip, "Admin", pw);
            }
            return w;
        }
        static Web Login(string ip, string who, string pw) {
            var w = new Web();
            w.Get("http://" + ip + "/wcd/index.html", 20000);
            // Loads the index page on the same Web before posting the form, with the password
            // URL-escaped. Success is a result code that starts with Ok.
            var r = Json.DeserializeObject(w.Post("http://" + ip + "/wcd/ulogin.cgi", "func=PSL_LP1_LOG&R_ADM=" + who + "&password=" + Uri.EscapeDataString(pw), FormType, 20000));
            return Str(r, "MFP", "Message", "Item", "@Code").StartsWith("Ok") ? w : null;
        }
        public static void SpaLogout(Web w, string ip) {
            // Errors during logout are swallowed.
            try { w.Post("http://" + ip + "/wcd/ulogin.cgi", "func=PSL_ACO_LGO&h_token=", FormType, 20000); } catch { }
        }
        // 겹친 사전을 열쇠 순서대로 따라감 (없으면 null)
        public static object Get(object o, params string[] keys) {
            // Example: Get(r, "MFP", "Message") returns r["MFP"]["Message"]. A missing key, or a
            // non-dictionary along the way, gives null, and with no keys o itself is returned.
            foreach (string k in keys) { var d = o as IDictionary<string, object>; if (d == null || !d.TryGetValue(k, out o)) return null; }
            return o;
        }
        public static string Str(object o, params string[] keys) {
            object v = Get(o, keys);
            // Null, dictionaries and arrays become "", so callers compare with "" instead of
            // checking for null. Numbers are formatted with the invariant culture, so 3 becomes
            // "3".
            return v == null || v is IDictionary<string, object> || v is object[] ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        // 하나면 하나, 여럿이면 여럿
        public static IEnumerable<object> List(object o) {
            // Arrays and ArrayLists are passed through item by item, any other value is wrapped as
            // a one-item sequence, and null gives an empty one.
            if (o == null) return new object[0];
            if (o is object[] a) return a;
            if (o is System.Collections.ArrayList l) return l.Cast<object>();
            return new[] { o };
        }
    }
}
