/*
 * Sets up fax handling on copiers that have two web interfaces: a JSON API under /wcd/api and an
 * older XML-page interface. Drivers.IsSpa decides which one is used. For each, it can add this
 * PC's address entry to a named group and forward all received faxes to that group. On uninstall
 * it takes the entry out again and turns forwarding off once the group is empty. Fetch downloads
 * documents from a fax box as PDFs. Each JSON call gets a fresh screen Token through Token, and
 * each old-interface post gets one from an XML page; every login is closed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Syderio
{
    /// <summary>
    /// 신도리코(코니카미놀타) 복사기의 팩스 쪽 일.
    ///  - 새 화면(SPA): /wcd/api/ JSON — 그룹(AppReqGetGroup/SetGroup), 받은 팩스 전달(AppReqGet/SetFaxForward),
    ///    팩스함(AppReqGetBoxDocList / GetBoxDoc / DelBoxDoc), 장치 정보(AppReqGetDeviceInfo)
    ///  - 옛 화면: group.xml · fax_forward.xml · system.xml 을 읽고 scan.cgi 로 바꾼다
    /// </summary>
    public class SindohFaxBox
    {
        /// <summary>
        /// Content type for every POST, both for JSON bodies and for old-interface forms.
        /// </summary>
        const string FormType = "application/x-www-form-urlencoded; charset=UTF-8";

        /// <summary>마지막으로 전달을 건 복사기에 지금 저장된 파일 형식 ("PDF"/"TIFF", 못 읽으면 "")</summary>
        public static string LastFileFormat = "";

        /// <summary>
        /// Used only by the instance method Fetch; the static methods take ip as a parameter.
        /// </summary>
        readonly string ip, boxNo;
        /// <summary>
        /// Defaults to a no-op, so Fetch can log without a null check.
        /// </summary>
        public Action<string> Log = s => { };

        public SindohFaxBox(string ip, string boxNo) { this.ip = ip; this.boxNo = boxNo; }

        /// <summary>
        /// Base URL that every request path is appended to.
        /// </summary>
        static string B(string ip) { return "http://" + ip + "/wcd/"; }

        // JSON API 한 번: data가 null이면 GET, 아니면 JSON으로 보냄. 답은 "MFP" 안쪽
        static object Req(Web w, string ip, string path, object data = null)
        {
            // A null data sends a GET; any other object is serialized to JSON and posted as the
            // body.
            string r = data == null ? w.Get(B(ip) + path, 30000) : w.Post(B(ip) + path, Drivers.Json.Serialize(data), FormType, 30000);
            // Returns only the value under "MFP", which Ok and the callers then read.
            return Drivers.Get(Drivers.Json.DeserializeObject(r), "MFP");
        }
        /// <summary>
        /// Asks for the named screen's custom data to get a Token; a new one is fetched before each
        /// set call.
        /// </summary>
        static string Token(Web w, string ip, string screen) { return Drivers.Str(Req(w, ip, "api/AppReqGetCustomData/" + screen), "Token"); }
        /// <summary>
        /// Passes when Message.Item.@Code starts with "Ok"; a missing code is reported as no
        /// answer.
        /// </summary>
        static void Ok(object m, string what)
        {
            string code = Drivers.Str(m, "Message", "Item", "@Code");
            if (!code.StartsWith("Ok")) throw new Exception(what + " 실패: " + (code == "" ? "대답 없음" : code));
        }
        /// <summary>
        /// Plain GET with a 20-second timeout.
        /// </summary>
        static string ClassicGet(Web w, string ip, string page) { return w.Get(B(ip) + page, 20000); }
        /// <summary>
        /// The h_token is read from the page that matches the func: fax_forward.xml for forwarding
        /// changes, group.xml for everything else. The post then counts as failed unless the reply
        /// has an Item Code starting with "Ok".
        /// </summary>
        static string ClassicPost(Web w, string ip, Dictionary<string, string> f)
        {
            var tok = Regex.Match(ClassicGet(w, ip, f["func"] == "PSL_F_FWD_SET" ? "fax_forward.xml" : "group.xml"), "<Token>([^<]*)");
            f["h_token"] = tok.Groups[1].Value;
            string r = w.Post(B(ip) + "scan.cgi", Web.Form(f), FormType, 30000);
            // Only the first Item Code in the reply is checked.
            var m = Regex.Match(r, "<Item Code=\"([^\"]*)\"");
            if (!m.Success || !m.Groups[1].Value.StartsWith("Ok")) throw new Exception("예전방식 복사기 " + f["func"] + " 실패: " + (m.Success ? m.Groups[1].Value : "대답 없음"));
            return r;
        }
        /// <summary>
        /// Loads index.html once on a new Web, and the same Web is used for that call's later
        /// requests.
        /// </summary>
        static Web ClassicSession(string ip) { var w = new Web(); w.Get(B(ip) + "index.html", 20000); return w; }
        /// <summary>
        /// Returns the text of the first simple &lt;t&gt;…&lt;/t&gt; element, or empty text if
        /// there is none.
        /// </summary>
        static string Tag(string xml, string t) { var m = Regex.Match(xml, "<" + t + ">([^<]*)</" + t + ">"); return m.Success ? m.Groups[1].Value : ""; }

        // ---------- 팩스 보드 ----------

        /// <summary>팩스 보드가 있는지. 복사기가 없다고 하면 false, 모르면 null.</summary>
        public static bool? HasFaxBoard(string ip)
        {
            // Any error during the check gives null (unknown) rather than false.
            try
            {
                string fax;
                // The JSON interface reads DeviceInfo.Fax and logs out right away; the old
                // interface reads the Fax element from system.xml.
                if (Drivers.IsSpa(ip)) { var w = Drivers.SpaLogin(ip); fax = Drivers.Str(Req(w, ip, "api/AppReqGetDeviceInfo"), "DeviceInfo", "Fax"); Drivers.SpaLogout(w, ip); }
                else fax = Tag(ClassicGet(ClassicSession(ip), ip, "system.xml"), "Fax");
                // Only "On" and "Off" are trusted; any other value, including empty text, gives
                // null.
                return fax == "Off" ? false : fax == "On" ? true : (bool?)null;
            }
            catch (Exception e) { Syderio.Log.W(ip + " 팩스 보드 확인 못 함: " + e.Message); return null; }
        }

        // ---------- 그룹 (새 화면) ----------

        static List<object> Groups(Web w, string ip)
        {
            // Gets a group-screen Token and returns each Group entry under GroupList as a list.
            return Drivers.List(Drivers.Get(Req(w, ip, "api/AppReqGetGroup", new Dictionary<string, object> { { "Token", Token(w, ip, "_007_000_GRP000") } }), "GroupList", "Group")).ToList();
        }
        /// <summary>
        /// Member AbbrNo values are turned into strings so they can be compared with abbrNo as
        /// text.
        /// </summary>
        static List<string> Members(object g) { return Drivers.List(Drivers.Get(g, "Member", "AbbrNo")).Select(x => Convert.ToString(x)).ToList(); }
        /// <summary>
        /// Sends the whole member list, so members left out of it are removed from the group.
        /// </summary>
        static void SetGroup(Web w, string ip, string no, string name, List<string> members)
        {
            Ok(Req(w, ip, "api/AppReqSetGroup", new Dictionary<string, object> {
                { "Token", Token(w, ip, "_007_000_GRP000") }, { "GroupNo", no }, { "Name", name }, { "Member", members.ToArray() } }), "신도리코 그룹 '" + name + "' 저장");
        }

        /// <summary>그룹 book이 있고 주소록 abbrNo가 그 멤버가 되게 함. 그룹 번호를 돌려줌.</summary>
        public static string EnsureGroupMember(string ip, string book, string abbrNo)
        {
            // Uses the regular login, not the admin one; the finally block always logs out.
            var w = Drivers.SpaLogin(ip);
            try
            {
                var g = Groups(w, ip).FirstOrDefault(x => Drivers.Str(x, "Name") == book);
                var mem = g == null ? new List<string>() : Members(g);
                // Already a member, so nothing is written.
                if (g != null && mem.Contains(abbrNo)) return Drivers.Str(g, "GroupNo");
                mem.Add(abbrNo);
                // A GroupNo of "new" creates the group; otherwise the existing group is rewritten
                // with the grown list.
                SetGroup(w, ip, g == null ? "new" : Drivers.Str(g, "GroupNo"), book, mem);
                // Re-reads the groups and requires both the name and the membership, so the number
                // returned is the one the copier actually stored.
                g = Groups(w, ip).FirstOrDefault(x => Drivers.Str(x, "Name") == book && Members(x).Contains(abbrNo));
                if (g == null) throw new Exception("신도리코 그룹 '" + book + "'에 " + abbrNo + "번을 넣었는데 다시 읽으니 없어요");
                Syderio.Log.W("신도리코 그룹 '" + book + "' " + Drivers.Str(g, "GroupNo") + "번에 주소록 " + abbrNo + "번 넣음");
                return Drivers.Str(g, "GroupNo");
            }
            finally { Drivers.SpaLogout(w, ip); }
        }

        // ---------- 받은 팩스 전달 (새 화면) ----------

        /// <summary>받은 팩스를 모두 그룹 groupId로 전달. 다시 읽어 그대로면 true.</summary>
        public static bool SetForwardToGroup(string ip, string groupId, string printMode, string fmt, bool fmtChanged)
        {
            // Cleared first, so a failure leaves it empty rather than holding an older copier's
            // value.
            LastFileFormat = "";
            // This needs an admin login; null means the login was abandoned.
            var w = Drivers.SpaAdminLogin(ip, "신도리코/코니카 복사기 " + ip + " (받은 팩스 전달)");
            if (w == null) throw new Exception("신도리코 관리자 로그인을 그만뒀어요");
            try
            {
                // Turns forwarding on to a group, with the print setting, in a single request.
                var set = new Dictionary<string, object> { { "Token", Token(w, ip, "_012_000_FWD000") }, { "Mode", "On" }, { "DestKind", "Group" }, { "DestNo", groupId }, { "Print", printMode } };
                // FileType is sent only when the format changed, so an unchanged format on the
                // copier is left alone; anything other than "Tiff" becomes PDF.
                if (fmtChanged) set["FileType"] = fmt == "Tiff" ? "TIFF" : "PDF";
                Ok(Req(w, ip, "api/AppReqSetFaxForward", set), "신도리코 받은 팩스 전달 켜기");
                var f = Drivers.Get(Req(w, ip, "api/AppReqGetFaxForward"), "FaxForward");
                // Records whatever format the copier reports after the set.
                LastFileFormat = Drivers.Str(f, "FileType");
                // Confirms mode, destination kind, group and print setting; the file type is not
                // part of this check.
                return Drivers.Str(f, "Mode") == "On" && Drivers.Str(f, "DestKind") == "Group" && Drivers.Str(f, "DestNo") == groupId && Drivers.Str(f, "Print") == printMode;
            }
            finally { Drivers.SpaLogout(w, ip); }
        }

        // ---------- 옛 화면 ----------

        // 그룹 book의 번호와 멤버 번호들 (없으면 null)
        static Tuple<string, List<string>> ClassicGroup(Web w, string ip, string book)
        {
            // Singleline lets a Group block span several lines; the first group with a matching
            // Name wins.
            foreach (Match g in Regex.Matches(ClassicGet(w, ip, "group.xml"), "<Group>(.*?)</Group>", RegexOptions.Singleline))
                if (Tag(g.Value, "Name") == book) return Tuple.Create(Tag(g.Value, "GroupNo"), Tag(g.Value, "Member").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList());
            return null;
        }

        /// <summary>옛 화면: 그룹 book에 주소록 abbrNo를 넣고 그룹 번호를 돌려줌.</summary>
        public static string ClassicEnsureGroup(string ip, string book, string abbrNo)
        {
            // One session is used for reading, posting and reading again.
            var w = ClassicSession(ip);
            var have = ClassicGroup(w, ip, book);
            // Already a member, so nothing is posted.
            if (have != null && have.Item2.Contains(abbrNo)) return have.Item1;
            var mem = have == null ? new List<string>() : have.Item2;
            mem.Add(abbrNo);
            // Members are comma-joined, the same form ClassicGroup splits; H_NUM "new" creates the
            // group.
            ClassicPost(w, ip, new Dictionary<string, string> { { "func", "PSL_C_GRP_SET" }, { "H_NUM", have == null ? "new" : have.Item1 }, { "T_NAM", book }, { "T_MEM", string.Join(",", mem) } });
            have = ClassicGroup(w, ip, book);
            if (have == null || !have.Item2.Contains(abbrNo)) throw new Exception("예전방식 그룹 '" + book + "'에 " + abbrNo + "번을 넣지 못했어요");
            Syderio.Log.W("예전방식 그룹 '" + book + "' " + have.Item1 + "번에 주소록 " + abbrNo + "번 넣음");
            return have.Item1;
        }

        /// <summary>옛 화면: 받은 팩스를 모두 그룹 label로 전달. 다시 읽어 그대로면 true.</summary>
        public static bool ClassicSetForwardToGroup(string ip, string label, string printMode, string fmt, bool fmtChanged)
        {
            // Cleared first, as in SetForwardToGroup.
            LastFileFormat = "";
            var w = ClassicSession(ip);
            // The destination is given by the label passed in, which ends up in H_GRP.
            var f = new Dictionary<string, string> { { "func", "PSL_F_FWD_SET" }, { "S_MOD", "On" }, { "H_GRP", label }, { "S_PRT", printMode } };
            if (fmtChanged) f["S_FTP"] = fmt == "Tiff" ? "TIFF" : "PDF";
            ClassicPost(w, ip, f);
            string x = ClassicGet(w, ip, "fax_forward.xml");
            LastFileFormat = Tag(x, "FileType");
            // Reads fax_forward.xml back and compares mode, group and print; the file type is not
            // checked.
            return Tag(x, "Mode") == "On" && Tag(x, "Group") == label && Tag(x, "Print") == printMode;
        }

        // ---------- 지우기 ----------

        /// <summary>그룹에서 이 PC 주소록을 빼고, 그룹이 비면 전달을 끄고, 주소록 줄을 지움. 결과 문구를 돌려줌.</summary>
        public static string CleanupForUninstall(string ip, string book, string abbrNo, string myName, ICollection<string> myIps, int faxPort)
        {
            // Collects the steps that were done, joined with " · " into the returned text.
            var said = new List<string>();
            // empty becomes true only when a group with this name was found and has no members
            // left.
            bool spa = Drivers.IsSpa(ip), empty = false;
            string groupNo = null;
            // With the JSON interface, the group is edited under the regular login, and forwarding
            // is turned off under a separate admin login.
            if (spa)
            {
                var w = Drivers.SpaLogin(ip);
                try
                {
                    var g = Groups(w, ip).FirstOrDefault(x => Drivers.Str(x, "Name") == book);
                    if (g != null)
                    {
                        groupNo = Drivers.Str(g, "GroupNo");
                        var mem = Members(g);
                        // Writes the group only if abbrNo was actually a member.
                        if (mem.Remove(abbrNo)) { SetGroup(w, ip, groupNo, book, mem); said.Add("그룹에서 뺌"); }
                        // Worked out after the removal; a group found with no members also counts
                        // as empty.
                        empty = mem.Count == 0;
                    }
                }
                finally { Drivers.SpaLogout(w, ip); }
                // Forwarding is left on while other members remain in the group.
                if (empty)
                {
                    // Declining the admin login is recorded as a step instead of throwing.
                    var wa = Drivers.SpaAdminLogin(ip, "신도리코/코니카 복사기 " + ip + " (받은 팩스 전달 끄기)");
                    if (wa == null) said.Add("전달은 못 끔");
                    else try
                    {
                        var f = Drivers.Get(Req(wa, ip, "api/AppReqGetFaxForward"), "FaxForward");
                        // Forwarding is turned off only if it still points at this group, so
                        // forwarding set up for something else stays on.
                        if (Drivers.Str(f, "Mode") == "On" && Drivers.Str(f, "DestKind") == "Group" && Drivers.Str(f, "DestNo") == groupNo)
                        {
                            // Sending only Token and Mode Off turns forwarding off.
                            Ok(Req(wa, ip, "api/AppReqSetFaxForward", new Dictionary<string, object> { { "Token", Token(wa, ip, "_012_000_FWD000") }, { "Mode", "Off" } }), "신도리코 받은 팩스 전달 끄기");
                            said.Add("전달 끔");
                        }
                    }
                    finally { Drivers.SpaLogout(wa, ip); }
                }
            }
            else
            {
                // The old interface does all cleanup in one unauthenticated session.
                var w = ClassicSession(ip);
                var g = ClassicGroup(w, ip, book);
                if (g != null)
                {
                    groupNo = g.Item1;
                    var mem = g.Item2;
                    if (mem.Remove(abbrNo))
                    {
                        ClassicPost(w, ip, new Dictionary<string, string> { { "func", "PSL_C_GRP_SET" }, { "H_NUM", groupNo }, { "T_NAM", book }, { "T_MEM", string.Join(",", mem) } });
                        said.Add("그룹에서 뺌");
                    }
                    empty = mem.Count == 0;
                }
                // Read even when the group is not empty, but used only when it is.
                string x = ClassicGet(w, ip, "fax_forward.xml");
                // Forwarding is turned off only if it is on and names this group's number.
                if (empty && Tag(x, "Mode") == "On" && Tag(x, "Group") == groupNo)
                {
                    // Resends the current print setting with mode Off and an empty group.
                    ClassicPost(w, ip, new Dictionary<string, string> { { "func", "PSL_F_FWD_SET" }, { "S_MOD", "Off" }, { "H_GRP", "" }, { "S_PRT", Tag(x, "Print") } });
                    said.Add("전달 끔");
                }
            }
            // Always runs, whether or not a group was found; the driver chosen for this copier
            // removes the webdav entry for myName, using myIps and faxPort.
            Drivers.For(new CopierInfo { Ip = ip }).RemoveWebdav(myIps, new DavInfo { Port = faxPort, WellUse = false }, myName);
            said.Add("주소록 지움");
            Syderio.Log.W("신도리코 정리 " + ip + ": " + string.Join(" · ", said));
            return string.Join(" · ", said);
        }

        // ---------- 팩스함에서 가져오기 (새 화면) ----------

        /// <summary>
        /// 팩스함 boxNo의 문서를 폴더에 PDF로 저장한다 (최대 max건, 이미 저장한 것은 건너뜀).
        /// delete면 저장한(또는 전에 저장한) 문서를 함에서 지운다. 저장한 파일 경로를 돌려준다.
        /// </summary>
        public List<string> Fetch(string folder, int max, bool delete)
        {
            // Creates the target folder up front, because the done list and the PDFs are written
            // there.
            Directory.CreateDirectory(folder);
            // The done list sits in the fax folder itself, one key per line, and keeps downloaded
            // documents from being fetched again.
            string donePath = Path.Combine(folder, ".faxdoit_done.txt");
            // A missing done file means nothing has been saved yet.
            var done = new HashSet<string>(File.Exists(donePath) ? File.ReadAllLines(donePath) : new string[0]);
            var saved = new List<string>();
            var w = Drivers.SpaLogin(ip);
            try
            {
                // Asks for the list of documents in box boxNo.
                var list = Req(w, ip, "api/AppReqGetBoxDocList", new Dictionary<string, object> { { "Token", Token(w, ip, "_010_000_BOX000") }, { "BoxNo", boxNo } });
                // The reply is checked only when it has a Message; a reply without one is taken as
                // a plain list.
                if (Drivers.Get(list, "Message") != null) Ok(list, "신도리코 팩스함 " + boxNo + " 열기");
                var docs = Drivers.List(Drivers.Get(list, "DocList", "Doc"))
                    .Select(d => new FaxDoc { Id = Drivers.Str(d, "JobId"), From = Drivers.Str(d, "Sender"), RawWhen = Drivers.Str(d, "Date") }).ToList();
                // A date that cannot be parsed becomes the current time, so such a document sorts
                // last and is named after now.
                foreach (var d in docs) { DateTime t; d.When = DateTime.TryParse(d.RawWhen, out t) ? t : DateTime.Now; }
                Log("팩스함 " + boxNo + ": " + docs.Count + "건");
                int n = 0, gone = 0;
                // Oldest first, so when max cuts the run short, the newest documents wait for the
                // next run.
                foreach (var d in docs.OrderBy(x => x.When))
                {
                    // max counts only new saves; once it is reached, the remaining documents are
                    // neither saved nor deleted.
                    if (n >= max) break;
                    // The key combines copier, box and job id, so the same job id in another box
                    // or copier is a different document.
                    string key = ip + "#" + boxNo + "#" + d.Id;
                    if (!done.Contains(key))
                    {
                        string ct;
                        // Asks for PDF; the content type of the reply decides whether it is used
                        // as is or converted.
                        byte[] doc = w.GetBytes(B(ip) + "api/AppReqGetBoxDoc?BoxNo=" + Uri.EscapeDataString(boxNo) + "&JobId=" + Uri.EscapeDataString(d.Id) + "&Format=PDF", out ct, 60000);
                        // Names follow the form year-month-day hour.minute Fax, with the sender
                        // added when there is one.
                        string name = d.When.ToString("yyyy-MM-dd HH.mm") + " Fax" + (d.From != "" ? " (" + SafeName(d.From) + ")" : "");
                        string path = Path.Combine(folder, name + ".pdf");
                        // If the name is taken, " (2)", " (3)" and so on are tried until a free
                        // name is found.
                        for (int k = 2; File.Exists(path); k++) path = Path.Combine(folder, name + " (" + k + ").pdf");
                        // Written to .tmp first, so a partial file never appears under the final
                        // name.
                        string tmp = path + ".tmp";
                        // PDF로 못 주는 복사기면 받은 TIFF를 PDF로 바꿈
                        if (ct.Contains("pdf")) File.WriteAllBytes(tmp, doc);
                        else Pdf.FromJpegs(tmp, CanonFaxBox.TiffToJpegs(new[] { doc }));
                        // A result under 500 bytes is discarded, and the run stops with an error
                        // before this document is marked done or deleted.
                        if (new FileInfo(tmp).Length < 500) { File.Delete(tmp); throw new Exception("PDF가 비정상이에요 (" + d.Id + ")"); }
                        // The key is added only after the move, so a failure before this point
                        // means the document is fetched again next time.
                        File.Move(tmp, path);
                        File.AppendAllLines(donePath, new[] { key });
                        done.Add(key);
                        saved.Add(path);
                        n++;
                        Log("저장: " + Path.GetFileName(path));
                    }
                    // Deletion covers both documents saved just now and ones saved in earlier
                    // runs, so a document is only removed after a PDF of it exists.
                    if (delete)
                    {
                        // Each deletion gets a fresh box Token.
                        Ok(Req(w, ip, "api/AppReqDelBoxDoc", new Dictionary<string, object> { { "Token", Token(w, ip, "_010_000_BOX000") }, { "BoxNo", boxNo }, { "JobId", d.Id } }), "팩스함 문서 " + d.Id + " 지우기");
                        gone++;
                    }
                }
                if (gone > 0) Log("함에서 삭제: " + gone + "건");
            }
            finally { Drivers.SpaLogout(w, ip); }
            // Lists only the files saved in this run, not documents skipped as already done.
            return saved;
        }

        static string SafeName(string s)
        {
            // Each character that is not allowed in a file name becomes an underscore.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }
    }
}
