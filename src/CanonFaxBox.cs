/*
 * Drives a multifunction device's web interface over plain HTTP on port 8000 to pull received
 * faxes into a folder as PDF files, and to manage its memory-receive and unconditional-forward
 * settings. Login must run first: it creates the Web object that every other network method
 * reuses, and it encrypts the password with the RSA key scraped from the start page. The device's
 * pages are navigated by posting back their own form fields, read by SubmitForm, Hidden or
 * AllInputs, with a fresh Dummy value and a Referer header on each request. OpenList stores the
 * inbox page in listPage, which Download, OpenPage and DeleteMany then resubmit. Fetch ties
 * listing, downloading, TIFF-to-JPEG conversion, PDF writing and optional deletion together, and
 * remembers saved document ids in a text file inside the target folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Syderio
{
    /// <summary>
    /// Canon 복합기 팩스 상자에 로그인해서 수신한 팩스 문서를 내려받는다.
    ///
    ///  1) GET  /                                        세션 쿠키 + CHALLENGE + RSA 공개키
    ///  2) POST /login                                   RSA 로 암호화한 비밀번호를 실어 보낸다
    ///  3) POST /rps/blogin.cgi                          수신함 문서 목록
    ///  4) POST /rps/bpages.cgi                          문서 상세
    ///  5) GET  /rps/image.tif?BOX_No=&DocID=&PageNo=&Mode=TIFF   문서 한 쪽을 TIFF 로
    ///  6) POST /rps/bddelx.cgi                          수신함에서 지우기
    /// </summary>
    public class CanonFaxBox
    {
        /// <summary>
        /// 상자 번호.
        /// </summary>
        public string BoxNo = "1000";
        /// <summary>
        /// Base URL built in the constructor; every request path is appended to it, so it carries
        /// no trailing slash.
        /// </summary>
        private readonly string b;
        /// <summary>
        /// Login name sent as USERNAME; the constructor substitutes "Administrator" when the
        /// argument is null or empty.
        /// </summary>
        private readonly string user;
        /// <summary>
        /// Password, never null after construction; it is joined with the CHALLENGE before RSA
        /// encryption.
        /// </summary>
        private readonly string pw;
        /// <summary>
        /// Created anew by each Login call and used by every other network method, so calling any
        /// of them before Login dereferences null and throws.
        /// </summary>
        private Web w;
        /// <summary>
        /// HTML of the latest inbox list page, set by OpenList and OpenPage; Download, DeleteMany
        /// and OpenPage post its SUBMIT_FORM fields back, so a listing call must come first for
        /// those requests to carry them.
        /// </summary>
        private string listPage = "";

        /// <summary>
        /// The default discards messages; callers assign it to see what each step did.
        /// </summary>
        public Action<string> Log = s => { };
        /// <summary>
        /// Raw responses captured only by EnableForward: the list page, the add-forward page and
        /// the save response.
        /// </summary>
        public string DbgList = "", DbgForm = "", DbgSave = "";
        /// <summary>
        /// 등록 직후 캐논에 저장된 파일 형식 (FileType 코드). 비면 읽지 못한 것.
        /// </summary>
        public string LastStoredType = "";

        public CanonFaxBox(string ip, string adminUser, string adminPw)
        {
            b = "http://" + ip + ":8000";
            user = String.IsNullOrEmpty(adminUser) ? "Administrator" : adminUser;
            pw = adminPw ?? "";
        }

        // ---------- 로그인 ----------

        public void Login()
        {
            // Replacing w means each login starts from a fresh Web instance, and all later calls
            // go through this one.
            w = new Web();
            string page = w.Get(b + "/", 20000);
            // A missing CHALLENGE input yields an empty string that is still appended to the
            // password; only a missing key aborts the login.
            string challenge = Regex.Match(page, "name\\s*=\\s*\"CHALLENGE\"[^>]*value\\s*=\\s*\"([^\"]*)\"").Groups[1].Value;
            // Singleline lets the key body span lines; the captured text keeps its line breaks and
            // is reused verbatim in the PK field below.
            string pk = Regex.Match(page, "-----BEGIN PUBLIC KEY-----(.*?)-----END PUBLIC KEY-----", RegexOptions.Singleline).Groups[1].Value;
            if (pk == "") throw new Exception("캐논 로그인 화면을 못 읽었어요");

            // 공개키(DER)에서 modulus/exponent 를 꺼내 비밀번호+CHALLENGE 를 암호화한다
            byte[] der = Convert.FromBase64String(Regex.Replace(pk, "\\s", ""));
            // A SubjectPublicKeyInfo holds the algorithm identifier and then an RSA key made of
            // two INTEGERs, so the last two integers collected are the modulus and then the
            // exponent.
            List<byte[]> ints = DerInts(der);
            // Trim0 strips the DER sign byte: a modulus encoded as 00 C3 ... becomes C3 ..., the
            // unsigned big-endian form ImportParameters takes.
            byte[] n = Trim0(ints[ints.Count - 2]), e = Trim0(ints[ints.Count - 1]);
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters { Modulus = n, Exponent = e });
            // The false argument selects PKCS#1 v1.5 padding, not OAEP; the plaintext is the UTF-8
            // password immediately followed by the challenge, and the ciphertext is sent Base64
            // encoded.
            string enc = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(pw + challenge), false));

            // PASSWORD carries the ciphertext while PASSWORD_T stays empty, and PK echoes the key
            // block with its markers restored.
            var f = new Dictionary<string, string>
            {
                {"CHALLENGE", challenge}, {"URI", "/"}, {"policy", ""}, {"DOMAIN", "localhost"}, {"admin", ""}, {"GUEST", ""},
                {"PK", "-----BEGIN PUBLIC KEY-----" + pk + "-----END PUBLIC KEY-----"},
                {"PASSWORD", enc}, {"USERNAME", user}, {"PASSWORD_T", ""}, {"domainname", "localhost"},
            };
            w.Post(b + "/login", Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 30000);
            // Success is judged by loading /rps/: if the response still contains a CHALLENGE
            // field, the login form came back and the credentials were rejected.
            string ch = w.Get(b + "/rps/", 20000);
            if (ch.Contains("CHALLENGE")) throw new Exception("캐논 관리자 로그인 실패 (아이디/비번 확인)");
            w.Get(b + "/", 20000);
        }

        /// <summary>
        /// Minimal DER walker that collects the raw content bytes of every INTEGER (tag 0x02) in
        /// document order, descending into SEQUENCE (0x30) and BIT STRING (0x03) contents and
        /// skipping any other tag by its length.
        /// </summary>
        static List<byte[]> DerInts(byte[] der)
        {
            var ints = new List<byte[]>();
            Action<int, int> walk = null;
            // Recursive delegate over the byte range [i, end); the variable is declared null first
            // so the body can call itself.
            walk = delegate(int i, int end)
            {
                while (i < end)
                {
                    int tag = der[i], len = der[i + 1], p = i + 2;
                    // Long-form length: the low seven bits count the length bytes that follow,
                    // e.g. 82 01 0F gives two bytes, 0x010F = 271, and p moves past them.
                    if ((len & 0x80) != 0) { int n = len & 0x7f; len = 0; for (int k = 0; k < n; k++) len = (len << 8) | der[p++]; }
                    // A BIT STRING's first content byte is the unused-bits count, so the walk
                    // starts one byte in, where the inner RSA SEQUENCE begins.
                    if (tag == 0x30) walk(p, p + len);
                    else if (tag == 0x03) walk(p + 1, p + len);
                    else if (tag == 0x02) { var v = new byte[len]; Array.Copy(der, p, v, 0, len); ints.Add(v); }
                    // Moves to the next sibling; nested content was already handled by the
                    // recursive call.
                    i = p + len;
                }
            };
            walk(0, der.Length);
            return ints;
        }

        static byte[] Trim0(byte[] v)
        {
            // Removes leading zero bytes but keeps at least one: [00 00 05] becomes [05], and [00]
            // stays [00] because the loop stops before the last index.
            int i = 0;
            while (i < v.Length - 1 && v[i] == 0) i++;
            return v.Skip(i).ToArray();
        }

        /// <summary>
        /// Returns the text of any page under the base URL, with the same timeout value as the
        /// other GET calls.
        /// </summary>
        public string Probe(string rel) { return w.Get(b + rel, 20000); }

        /// <summary>
        /// Posts a form-encoded dictionary to any path under the base URL and returns the response
        /// text, with the same content type as the built-in posts.
        /// </summary>
        public string PostForm(string rel, Dictionary<string, string> f)
        {
            return w.Post(b + rel, Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 30000);
        }

        // ---------- 메모리 수신 ----------

        string OpenMemRxPage()
        {
            // Requests the top page and two menu pages before the memory-receive page, updating
            // Referer as it goes; the final response is returned for SubmitForm to parse.
            w.Headers["Referer"] = b + "/";
            w.Get(b + "/rps/nativetop.cgi?RUIPNxBundle=&CorePGTAG=PGTAG_SET_TOP&Dummy=" + Dummy(), 20000);
            w.Get(b + "/rps/cdmenu.cgi?CorePGTAG=25&FromTopPage=1&Dummy=" + Dummy(), 20000);
            w.Headers["Referer"] = b + "/rps/cdmenu.cgi?CorePGTAG=25&FromTopPage=1";
            w.Get(b + "/rps/cdmenu.cgi?CorePGTAG=37&Dummy=" + Dummy(), 20000);
            w.Headers["Referer"] = b + "/rps/cdmenu.cgi?CorePGTAG=37";
            return w.Get(b + "/rps/cdcombox.cgi?Flag=Init_Data&PageFlag=c_srmb.tpl&Dummy=" + Dummy(), 20000);
        }

        /// <summary>메모리 수신이 켜져 있으면 true.</summary>
        public bool IsMemoryRxOn()
        {
            // "2" counts as on and any other value as off; a page without the field raises an
            // error instead of returning false.
            var f = SubmitForm(OpenMemRxPage());
            if (!f.ContainsKey("SET_FAX_RECV")) throw new Exception("캐논 메모리수신 설정 화면을 못 읽었어요");
            return f["SET_FAX_RECV"] == "2";
        }

        /// <summary>메모리 수신을 켠다. 켜져 있으면 true.</summary>
        public bool EnableMemoryRx()
        {
            // Token is required too, because the whole current form, Token included, is posted
            // back with only a few fields changed.
            var f = SubmitForm(OpenMemRxPage());
            if (!f.ContainsKey("SET_FAX_RECV") || !f.ContainsKey("Token")) throw new Exception("캐논 메모리수신 설정 화면을 못 읽었어요");
            if (f["SET_FAX_RECV"] == "2")
            {
                Log("메모리수신 이미 켜져 있음");
                return true;
            }
            // Flag Exec_Data makes the post a save request, while the other hidden fields go back
            // unchanged.
            f["SET_FAX_RECV"] = "2"; f["Flag"] = "Exec_Data"; f["PageFlag"] = "c_d_body.tpl";
            f["CoreNXAction"] = "./cdcombox.cgi?"; f["CoreNXPage"] = "c_srmb.tpl"; f["Dummy"] = Dummy();
            w.Headers["Referer"] = b + "/rps/cdcombox.cgi?Flag=Init_Data&PageFlag=c_srmb.tpl";
            w.Post(b + "/rps/cdcombox.cgi", Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 30000);
            // The result is confirmed by reopening the page, not by the POST response, so an
            // ignored save returns false.
            bool on = IsMemoryRxOn();
            Log(on ? "메모리수신 켬" : "메모리수신 켜기 실패");
            return on;
        }

        // ---------- 전송 설정 ----------

        /// <summary>전송설정 목록 화면을 연다.</summary>
        public string OpenFwdList()
        {
            // Same menu walk as OpenMemRxPage but ending at the forwarding list; Referer is
            // switched only before the last request.
            w.Headers["Referer"] = b + "/";
            w.Get(b + "/rps/nativetop.cgi?RUIPNxBundle=&CorePGTAG=PGTAG_SET_TOP&Dummy=" + Dummy(), 20000);
            w.Get(b + "/rps/cdmenu.cgi?CorePGTAG=25&FromTopPage=1&Dummy=" + Dummy(), 20000);
            w.Get(b + "/rps/cdmenu.cgi?CorePGTAG=37&Dummy=" + Dummy(), 20000);
            w.Headers["Referer"] = b + "/rps/cdmenu.cgi?CorePGTAG=37";
            return w.Get(b + "/rps/cfilmng.cgi?Flag=Init&PageMode=Init_Data&PageFlag=c_topfl.tpl&Dummy=" + Dummy(), 20000);
        }

        /// <summary>
        /// 지금 캐논 '조건없이 전송' 이 누구 것인지.
        ///  "ours"  — 화면에 url 이 들어 있다.
        ///  "other" — 다른 전송이 켜져 있다.
        ///  null    — 켜진 전송이 없다.
        /// </summary>
        public string ForwardState(string url)
        {
            // The page is accepted if any one of three markers appears; otherwise an exception is
            // raised.
            string pg = OpenFwdList();
            if (!pg.Contains("c_topfl") && !pg.Contains("FwdRegStat") && !pg.Contains("SUBMIT_FORM"))
                throw new Exception("캐논 전송설정 화면을 못 열었어요");
            // A plain substring test: url anywhere on the page counts as ours, and it is checked
            // before the enabled-entry test so our own entry is never reported as other.
            if (pg.Contains(url)) return "ours";
            return FwdLine1(pg) != null ? "other" : null;
        }

        /// <summary>
        /// 전송설정 화면 맨 앞의 new ExtentionTbl(Object.IsPhycl, 1, "true|false", "번호") 가 켜져(true) 있으면 그 번호, 아니면 null.
        /// </summary>
        static string FwdLine1(string pg)
        {
            // Only the first entry with index 1 is examined: a match with "true" and "21" yields
            // "21", while "false" or no match yields null.
            var m = Regex.Match(pg, "new ExtentionTbl\\(\\s*Object\\.IsPhycl,\\s*1,\\s*\"(true|false)\",\\s*\"(\\d+)\"");
            return (m.Success && m.Groups[1].Value == "true") ? m.Groups[2].Value : null;
        }

        /// <summary>
        /// 첫 전송 항목의 수정 화면을 열어 저장된 파일 형식(FileType)을 다시 읽는다. 못 읽으면 빈 문자열.
        /// </summary>
        public string StoredFileType()
        {
            // Any failure, network or parsing, collapses to an empty string, which FileTypeName
            // reports as unknown.
            try
            {
                string pg = OpenFwdList();
                // Reads the first fwList entry only: group 1 is its id, group 2 the wc flag used
                // as unconditional, group 3 the ft value and group 4 the dt value.
                var m = Regex.Match(pg,
                    "fwList\\s*=\\s*\\[\\s*\\{id:(\\d+),wc:(true|false),ft:(\\d+),fn:\"[^\"]*\",dt:(\\d+)");
                if (!m.Success) return "";
                bool unconditional = m.Groups[2].Value == "true";
                string filID = m.Groups[1].Value;

                // 수정 화면을 연다.
                var f = SubmitForm(pg);
                // The entry's ft and dt are sent back as RecvKind and ModemDialin when requesting
                // its edit page.
                f["RecvKind"] = m.Groups[3].Value;
                f["ListKind"] = "";
                f["ModemDialin"] = m.Groups[4].Value;
                f["FilID"] = filID;
                f["InitFlag"] = "0";
                f["Flag"] = "Init";
                // Unconditional entries open a different edit template from ordinary ones, so the
                // mode and page flag follow the wc value.
                f["PageMode"] = unconditional ? "EditFwdFax_Data" : "EditFax_Data";
                f["PageFlag"] = unconditional ? "c_topfrf.tpl" : "c_topff.tpl";
                f["CoreNXAction"] = "./cfilmng.cgi";
                f["CoreNXPage"] = "c_topfl.tpl";
                f["Dummy"] = Dummy();
                w.Headers["Referer"] = b + "/rps/cfilmng.cgi";
                // FileType is read from the SUBMIT_FORM of the edit page that comes back.
                var page = SubmitForm(w.Post(b + "/rps/cfilmng.cgi", Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 30000));
                string t;
                return page.TryGetValue("FileType", out t) ? t : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// FileType 코드 → TIFF/XPS/PDF/모름
        /// </summary>
        public static string FileTypeName(string code)
        {
            // Null is handled as the empty case. Examples: "15" gives TIFF, "14" gives TIFF/JPEG,
            // "25" gives XPS, and "3", "40" or a non-number such as "x" fall through to PDF.
            switch (code ?? "")
            {
                case "":  return "모름";
                case "1":
                case "4":
                case "15":
                case "16":           return "TIFF";
                case "0":
                case "14":           return "TIFF/JPEG";
                default:
                    int v;
                    return (int.TryParse(code, out v) && v >= 19 && v <= 33) ? "XPS" : "PDF";
            }
        }

        /// <summary>'조건없이 전송' 을 주소록 항목 adrsId 로 건다.
        /// fileType: "2"=PDF, "1"=TIFF. 이미 url 로 걸려 있으면 force 일 때만 지우고 다시 건다.</summary>
        public void EnableForward(int adrsId, string url, string fileType = "2", bool force = false)
        {
            // Cleared first, so an exception before the final read leaves it empty rather than
            // stale.
            LastStoredType = "";
            // have is "ours", "other" or null; only "ours" changes the path here, while "other" is
            // left for the device to refuse below.
            string have = ForwardState(url);
            if (have == "ours" && !force)
            {
                Log("캐논 조건없이 전송 이미 있음 → 그대로");
                return;
            }
            // 이미 있어도 파일 형식을 바로잡으려면 기존 것을 지우고 다시 건다
            if (have == "ours")
            {
                Log("캐논 조건없이 전송: 파일 형식을 바꾸려고 지우고 다시 넣음(" + (fileType == "1" ? "TIFF" : "PDF") + ")");
                // DeleteForward removes the first enabled entry on the list page; its result is
                // not checked, and the re-add below runs either way.
                DeleteForward();
            }

            string pg = OpenFwdList();
            var f = SubmitForm(pg);
            // SubmitForm returns an empty dictionary when SUBMIT_FORM is absent, so a missing
            // Token means the list page could not be read.
            if (!f.ContainsKey("Token")) throw new Exception("캐논 전송설정 화면을 못 읽었어요");

            // 1) '새로 등록하기' 화면을 연다.
            f["RecvKind"] = "3"; f["ListKind"] = ""; f["ModemDialin"] = "0"; f["FilID"] = "0"; f["InitFlag"] = "1";
            f["Flag"] = "Init"; f["PageMode"] = "AddFwdFax_Data"; f["PageFlag"] = "c_topfrf.tpl";
            f["CoreNXAction"] = "./cfilmng.cgi"; f["CoreNXPage"] = "c_topfl.tpl"; f["Dummy"] = Dummy();
            w.Headers["Referer"] = b + "/rps/cfilmng.cgi";
            string page = w.Post(b + "/rps/cfilmng.cgi", Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 30000);
            DbgForm = page; DbgList = pg;
            // When the add page carries the device's already-registered message, the existing
            // entry is left alone and an exception is raised.
            if (page.Contains("이미 전송조건없이 전송은 등록"))
                throw new Exception("캐논에 다른 '조건없이 전송'이 이미 있어요 (그대로 둠)");

            var form = SubmitForm(page);
            if (!form.ContainsKey("Token")) throw new Exception("캐논 조건없이 전송 등록 화면을 못 열었어요");
            // Token_Reload wins when present and non-empty; otherwise the page's plain Token goes
            // with the save.
            string reload = (form.ContainsKey("Token_Reload") && form["Token_Reload"] != "") ? form["Token_Reload"] : form["Token"];

            // 화면의 첫 new ExtentionTbl(...) 번호의 첫 자리를 FilID 로 쓴다(없으면 2).
            var fc = new Dictionary<string, string>(form);
            // Only the first digit of the matched number is kept: "21" becomes "2", and with no
            // match the default "2" is used.
            var m1 = Regex.Match(page, "new ExtentionTbl\\(\\s*Object\\.IsPhycl,\\s*1,\\s*\"[^\"]*\",\\s*\"(\\d+)\"");
            string filID = m1.Success ? m1.Groups[1].Value.Substring(0, 1) : "2";

            // 2) 등록 내용을 보낸다.
            fc["FilID"] = filID; fc["NAME_ID"] = "";
            // Step two sends the add page's whole form with these overrides; Flag Add makes it a
            // save, and every other hidden field comes from the copy.
            fc["RecvKind"] = "3"; fc["InitFlag"] = "0"; fc["Flag"] = "Add"; fc["PageMode"] = "AddFwdFax_Data";
            fc["PageFlag"] = "c_topfbd.tpl"; fc["CoreNXAction"] = "./cfilmng.cgi"; fc["CoreNXPage"] = "c_topfrf.tpl";
            fc["CoreNXPageMode"] = "AddFwdFax_Data"; fc["CoreNXFlag"] = "Init";
            fc["ListKind"] = ""; fc["ModemDialin"] = "1";
            // AdrsID is the address-book entry id passed in by the caller, and FileType below
            // carries the caller's code.
            fc["Valid"] = "1"; fc["AdrsID"] = adrsId.ToString(); fc["SendName"] = "";
            fc["FileType"] = fileType;
            fc["RdrExt"] = "0"; fc["PdfA"] = "0"; fc["PdfA_ModFlag"] = "1";fc["OcrLang"] = "4";
            fc["RtnAdrsID"] = "0"; fc["DefAct"] = "0"; fc["ERRRtn"] = "0"; fc["UrlSend"] = "0"; fc["SignatDtl"] = "0"; fc["VisiblePos"] = "0";
            fc["CoreIncPartPg"] = "c_topfrf.tpl";
            // Sends the reload token chosen above in place of the copied form's Token.
            fc["Token"] = reload; fc["Dummy"] = Dummy();
            // The save response is kept only for debugging; success is judged by reading the list
            // again.
            DbgSave = w.Post(b + "/rps/cfilmng.cgi", Web.Form(fc), "application/x-www-form-urlencoded; charset=UTF-8", 30000);

            // Registration counts as done only if url now appears on the forwarding list.
            if (ForwardState(url) != "ours") throw new Exception("캐논 조건없이 전송 등록 확인 실패");
            Log("캐논 조건없이 전송 등록 → " + url + " (" + (fileType == "1" ? "TIFF" : "PDF") + ")");

            // 저장된 파일 형식을 다시 읽어 확인한다.
            LastStoredType = StoredFileType();
            Log("캐논에 저장된 파일 형식(다시 읽음): " + FileTypeName(LastStoredType)
                + " (번호 " + (LastStoredType == "" ? "?" : LastStoredType) + ")");
        }

        /// <summary>조건없이 전송 한 건을 지운다. 지웠으면 true.</summary>
        public bool DeleteForward()
        {
            // Targets the first enabled entry with index 1, whoever it belongs to, and returns
            // false without posting anything when none is enabled.
            string pg = OpenFwdList();
            string filID = FwdLine1(pg);
            if (filID == null) return false;

            var f = SubmitForm(pg);
            // The delete is the list form posted back with Flag Delete and the entry number in
            // FilID.
            f["RecvKind"] = "3"; f["ListKind"] = "3"; f["ModemDialin"] = "0"; f["FilID"] = filID;
            f["Flag"] = "Delete"; f["PageMode"] = "DelFax_Data"; f["PageFlag"] = "c_topfl.tpl";
            f["CoreNXAction"] = "./cfilmng.cgi"; f["CoreNXPage"] = "c_topfl.tpl"; f["Dummy"] = Dummy();
            w.Headers["Referer"] = b + "/rps/cfilmng.cgi";
            w.Post(b + "/rps/cfilmng.cgi", Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 30000);
            // Confirmed by reloading the list: true means no enabled first entry remains.
            bool gone = FwdLine1(OpenFwdList()) == null;
            Log(gone ? "캐논 조건없이 전송 지움" : "캐논 조건없이 전송 지우기 확인 안 됨");
            return gone;
        }
        // ---------- 문서 목록 ----------

        public List<FaxDoc> OpenList()
        {
            // Opens the box menu and visits the user-box and then the system-box page; every input
            // on the system-box page seeds the login form.
            w.Headers["Referer"] = b + "/";
            w.Get(b + "/rps/nativetop.cgi?RUIPNxBundle=&CorePGTAG=PGTAG_BOX_USER&Dummy=" + Dummy(), 20000);
            w.Get(b + "/rps/bpbl.cgi?CorePGTAG=16&BoxKind=UserBox&FromTopPage=1&Dummy=" + Dummy(), 20000);
            string html = w.Get(b + "/rps/bpbl.cgi?CorePGTAG=16&BoxKind=SysBox&FromTopPage=1&Dummy=" + Dummy(), 20000);

            // AllInputs, not SubmitForm, is used here, so inputs from every form on the page are
            // merged and a later duplicate name wins.
            var f = AllInputs(html);
            f["NextPgTpl"] = "b_pok.tpl";
            // 시스템 상자의 수신함(100)
            f["BOX_No"] = "100"; f["BoxKind"] = "SysBox"; f["Cookie"] = "";
            f["Dummy"] = Dummy();
            // BOX_No "100" with kind SysBox is posted to blogin.cgi to open the inbox.
            string docs = w.Post(b + "/rps/blogin.cgi", Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 30000);
            // 자동으로 제출되는 form 이 돌아오면 목록이 나올 때까지 따라간다.
            for (int i = 0; i < 6 && !docs.Contains("DocList_") && !docs.Contains("function doc_pages"); i++)
            {
                // Up to six hops: while the response lacks list markers, an auto-submitting form
                // (action ./name plus a .submit() call) is replayed with all its inputs to the
                // same path under /rps/; any other page stops the loop.
                var fm = Regex.Match(docs, "<form[^>]*action=\"\\./([^\"?]+)[^\"]*\"", RegexOptions.IgnoreCase);
                if (docs.Contains(".submit();") && fm.Success)
                {
                    var h = AllInputs(docs); h["Dummy"] = Dummy();
                    w.Headers["Referer"] = b + "/rps/";
                    docs = w.Post(b + "/rps/" + fm.Groups[1].Value, Web.Form(h), "application/x-www-form-urlencoded; charset=UTF-8", 30000);
                    continue;
                }
                break;
            }
            // After the hops the page must show list markers, or the inbox counts as unopened.
            if (!docs.Contains("function doc_pages") && !docs.Contains("DocList_"))
                throw new Exception("캐논 메모리 수신함 목록을 못 열었어요");
            // Kept so later Download, OpenPage and DeleteMany calls can resend its SUBMIT_FORM.
            listPage = docs;
            return ParseList(docs);
        }

        static Dictionary<string, string> AllInputs(string html)
        {
            var d = new Dictionary<string, string>();
            // The pattern needs name before value inside the tag, skips inputs without a value
            // attribute, and keeps values exactly as written, without HTML decoding.
            foreach (Match m in Regex.Matches(html, "<input[^>]*name=\"([^\"]+)\"[^>]*value=\"([^\"]*)\"", RegexOptions.IgnoreCase)) d[m.Groups[1].Value] = m.Groups[2].Value;
            return d;
        }

        string FollowChain(string docs)
        {
            // At most eight steps until a page containing doc_pages appears; the last page reached
            // is returned even if that never happens.
            for (int i = 0; i < 8 && !docs.Contains("function doc_pages"); i++)
            {
                var fm = Regex.Match(docs, "<form[^>]*action=\"\\./([^\"?]+)[^\"]*\"", RegexOptions.IgnoreCase);
                if (docs.Contains(".submit();") && fm.Success)
                {
                    // Unlike OpenList's loop, only hidden inputs are replayed here.
                    var h = Hidden(docs); h["Dummy"] = Dummy();
                    w.Headers["Referer"] = b + "/rps/";
                    docs = w.Post(b + "/rps/" + fm.Groups[1].Value, Web.Form(h), "application/x-www-form-urlencoded; charset=UTF-8", 30000);
                    continue;
                }
                // A reload_body page is answered by opening the box again with a GET, taking the
                // box number from the page or, when it has none, from BoxNo.
                if (docs.Contains("reload_body"))
                {
                    string bn = Regex.Match(docs, "name=\"BOX_No\" value=\"(\\d+)\"").Groups[1].Value;
                    if (bn == "") bn = BoxNo;
                    docs = w.Get(b + "/rps/blogin.cgi?BOX_No=" + bn + "&Cookie=&Dummy=" + Dummy(), 20000);
                    continue;
                }
                break;
            }
            return docs;
        }

        /// <summary>
        /// 목록 화면에서 문서번호 · 보낸 곳 · 받은 시각을 읽는다.
        /// </summary>
        static List<FaxDoc> ParseList(string html)
        {
            // Ids, senders and dates are found in separate passes and paired by position: the i-th
            // unique DocList id gets the i-th username_str sender and the i-th date on the page.
            var list = new List<FaxDoc>();
            // Distinct keeps first occurrences, so an id repeated in the markup yields one
            // document.
            var ids = Regex.Matches(html, "id=\"DocList_(\\d+)\"").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
            if (ids.Count > 0)
            {
                var froms = Regex.Matches(html, "username_str\\(\\s*\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToList();
                // Dates are a four-digit year, a space or slash, MM/dd, then H:mm; seconds are not
                // parsed.
                var dates = Regex.Matches(html, "(\\d{4})[ /](\\d{2})/(\\d{2})\\s+(\\d{1,2}):(\\d{2})").Cast<Match>().ToList();
                for (int i = 0; i < ids.Count; i++)
                {
                    // When defaults to the current time and is replaced only if a date parses;
                    // RawWhen is set only in that case, which Fetch relies on to know the age is
                    // real.
                    var d = new FaxDoc { Id = ids[i], When = DateTime.Now };
                    if (i < froms.Count) d.From = froms[i];
                    if (i < dates.Count)
                    {
                        var g = dates[i].Groups;
                        DateTime dt;
                        if (DateTime.TryParse(g[1].Value + "-" + g[2].Value + "-" + g[3].Value + " " + g[4].Value + ":" + g[5].Value, out dt))
                        { d.When = dt; d.RawWhen = dates[i].Value; }
                    }
                    list.Add(d);
                }
                return list;
            }
            // 표 형식 목록
            var rows = Regex.Matches(html, "id=\"DocList_(\\d+)\"(.*?)</tr>", RegexOptions.Singleline);
            foreach (Match r in rows)
            {
                var d = new FaxDoc { Id = r.Groups[1].Value };
                var from = Regex.Match(r.Groups[2].Value, "\\( \"\" == \"([^\"]*)\" \\)");
                d.From = from.Success ? from.Groups[1].Value.Trim() : "";
                var cells = Regex.Matches(r.Groups[2].Value, "<td>\\s*([^<]*?)\\s*</td>").Cast<Match>().Select(m => m.Groups[1].Value.Trim()).Where(x => x != "").ToList();
                int pages;
                // The first non-empty cell is the page count, with 1 used when it is missing or
                // not a number.
                if (cells.Count >= 1 && int.TryParse(cells[0], out pages)) d.Pages = pages; else d.Pages = 1;

                DateTime dt;
                // The second cell must be year, space, MM/dd and time with seconds, parsed under
                // the invariant culture; otherwise the current time is used.
                if (cells.Count >= 2 && DateTime.TryParseExact(cells[1], new[] { "yyyy MM/dd H:mm:ss", "yyyy MM/dd HH:mm:ss" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                    d.When = dt;
                else d.When = DateTime.Now;
                list.Add(d);
            }
            return list;
        }

        // ---------- 문서 상세 ----------

        /// <summary>문서 한 건의 페이지들을 TIFF 로 가져온다.</summary>
        public List<byte[]> Download(FaxDoc d)
        {
            // Starts from the list page's SUBMIT_FORM, so OpenList or OpenPage must already have
            // loaded the page holding this document.
            var f = SubmitForm(listPage);
            f["PIDS"] = "";
            f["DocID"] = d.Id;
            f["PgStart"] = "1";
            f["Dummy"] = Dummy();
            w.Headers["Referer"] = b + "/rps/bcomdocs.cgi";
            // A detail page containing "Box Error" aborts the download.
            string detail = w.Post(b + "/rps/bpages.cgi?", Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 30000);
            if (detail.Contains("Box Error")) throw new Exception("팩스 상세를 못 열었어요 (" + d.Id + ")");
            // 상세 화면의 숨김 항목에서 BOX_No 를 읽는다.
            var fh = Hidden(detail);
            // The detail page's BOX_No wins, with BoxNo as fallback.
            string box = fh.ContainsKey("BOX_No") ? fh["BOX_No"] : BoxNo;
            w.Headers["Referer"] = b + "/rps/bpages.cgi?";
            var tiffs = new List<byte[]>();
            // At least one page is requested even when Pages is zero; Pages 3 fetches PageNo 1, 2
            // and 3.
            for (int p = 1; p <= Math.Max(1, d.Pages); p++)
            {
                string u = b + "/rps/image.tif?BOX_No=" + box + "&DocID=" + d.Id + "&PageNo=" + p + "&Mode=TIFF&EFLG=false&Dummy=" + Dummy();
                string ct;
                var bytes = w.GetBytes(u, out ct, 30000);
                // An HTML reply instead of an image triggers one retry with EFLG=true; if the
                // content type still lacks "tiff", the whole download fails.
                if (ct.Contains("html")) bytes = w.GetBytes(u.Replace("EFLG=false", "EFLG=true"), out ct, 30000);
                if (!ct.Contains("tiff")) throw new Exception("팩스 이미지를 못 받았어요 (" + d.Id + " " + p + "쪽)");
                tiffs.Add(bytes);
            }
            return tiffs;
        }

        /// <summary>
        /// Goes through DeleteMany, so it logs in again and discards the list of ids left
        /// undeleted.
        /// </summary>
        public void Delete(FaxDoc d) { DeleteMany(new[] { d.Id }); }

        /// <summary>
        /// 문서를 한 건씩 지운다. 지운 뒤에도 목록에 남아 있는(못 지운) 문서번호를 돌려준다.
        /// </summary>
        public List<string> DeleteMany(IEnumerable<string> ids)
        {
            // An empty request returns at once without logging in.
            var want = ids.ToList();
            if (want.Count == 0) return want;
            // Logs in again, replacing the session used by any earlier listing.
            Login();
            // 한 건마다 목록을 다시 열고 지운다.
            foreach (var id in want)
            {
                // Each deletion posts the SUBMIT_FORM of a freshly loaded list page.
                OpenList();
                var f = SubmitForm(listPage);
                // DIDS carries the single id followed by a space.
                f["DIDS"] = id + " ";
                f["CoreNxAction"] = "./blogin.cgi";
                f["Dummy"] = Dummy();
                w.Headers["Referer"] = b + "/rps/bcomdocs.cgi";
                // The response chain is followed until a list page appears; its content is not
                // inspected, since the check comes afterwards.
                FollowChain(w.Post(b + "/rps/bddelx.cgi", Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 30000));
            }
            // 지운 뒤에도 목록에 남아 있는 문서번호를 모은다.
            var done = new HashSet<string>();
            // Re-reads the list and keeps paging while a page is full at 100 entries, collecting
            // into done the requested ids still listed; a first page of 100 leads to
            // OpenPage(101).
            var cur = OpenList(); int start = 1;
            while (true)
            {
                foreach (var d in cur) if (want.Contains(d.Id)) done.Add(d.Id);
                if (cur.Count < 100) break;
                start += cur.Count;
                cur = OpenPage(start);
            }
            // Ids that could not be removed; an empty list means every requested id is gone.
            return done.ToList();
        }

        // ---------- TIFF → JPEG ----------

        /// <summary>캐논 수신 문서(TIFF)를 PDF 로 합칠 수 있도록 페이지별 JPEG 로 바꾼다.</summary>
        public static List<byte[]> TiffToJpegs(IEnumerable<byte[]> tiffs)
        {
            // Each frame of each TIFF becomes one JPEG at quality 80, in input order.
            var outp = new List<byte[]>();
            // First throws if no JPEG encoder is registered.
            var enc = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
            var pars = new EncoderParameters(1);
            pars.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
            foreach (var tiff in tiffs)
            {
                using (var ms = new MemoryStream(tiff))
                using (var img = Image.FromStream(ms))
                {
                    // Multi-page TIFFs are split by selecting each frame in turn.
                    int frames = img.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page);
                    for (int i = 0; i < frames; i++)
                    {
                        img.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Page, i);
                        // A missing resolution falls back to 204 by 196 dpi.
                        float hr = img.HorizontalResolution > 0 ? img.HorizontalResolution : 204f;
                        float vr = img.VerticalResolution > 0 ? img.VerticalResolution : 196f;
                        // 가로/세로 해상도가 다르면 세로를 늘려 비율을 맞춘다
                        int w = img.Width; int h = (int)System.Math.Round(img.Height * hr / vr);
                        using (var bmp = new Bitmap(w, h))
                        using (var g = Graphics.FromImage(bmp))
                        {
                            // The white fill sits beneath the drawn frame, since a new Bitmap
                            // starts transparent.
                            g.Clear(Color.White);
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            // Drawing with an explicit size stretches the frame to w by h.
                            g.DrawImage(img, 0, 0, w, h);
                            using (var o = new MemoryStream())
                            {
                                bmp.Save(o, enc, pars);
                                outp.Add(o.ToArray());
                            }
                        }
                    }
                }
            }
            return outp;
        }

        static string SafeName(string s)
        {
            // Each character that is invalid in a file name becomes an underscore.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        // ---------- 폴더로 가져오기 ----------

        public List<string> Fetch(string folder, int max, bool delete) { return Fetch(folder, max, delete, 0); }

        /// <summary>
        /// 팩스를 폴더에 PDF 로 저장한다.
        /// keepDays>0 이면 가져온 뒤 바로 지우지 않고, 보관일이 지났고 이미 저장한 문서만 함에서 지운다.
        /// </summary>
        public List<string> Fetch(string folder, int max, bool delete, int keepDays)
        {
            // With keepDays set, nothing is deleted right after saving; only the aging pass in
            // copy mode removes old documents.
            if (keepDays > 0) delete = false;
            Directory.CreateDirectory(folder);
            // Saved ids persist in this text file, one per line, so later runs skip them.
            string donePath = Path.Combine(folder, ".faxdoit_done.txt");
            var done = new HashSet<string>(File.Exists(donePath) ? File.ReadAllLines(donePath) : new string[0]);
            var saved = new List<string>();

            Login();
            var docs = OpenList();
            Log("팩스함 " + docs.Count + "건");

            // Shared save step: converts the pages, writes a PDF named by time and sender, and
            // records the id in both the file and the set.
            Action<FaxDoc> save = d =>
            {
                var tiffs = TiffToJpegs(Download(d));
                string name = d.When.ToString("yyyy-MM-dd HH.mm") + " Fax" + (d.From != "" ? " (" + SafeName(d.From) + ")" : "");
                string path = Path.Combine(folder, name + ".pdf");
                // An existing name gets a counter: Name.pdf, then Name (2).pdf, Name (3).pdf and
                // so on.
                for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, name + " (" + n + ").pdf");
                // Written to a .tmp file and renamed only after the size check, so an incomplete
                // PDF never takes the final name.
                string tmp = path + ".tmp";
                Pdf.FromJpegs(tmp, tiffs);
                // Anything under 500 bytes counts as a broken PDF: the temp file is removed and
                // the exception ends the whole fetch.
                if (new FileInfo(tmp).Length < 500) { File.Delete(tmp); throw new Exception("PDF가 비정상이에요 (" + d.Id + ")"); }
                File.Move(tmp, path);
                // Recorded right after the rename, so a later failure in the same run still leaves
                // this id marked as saved.
                File.AppendAllLines(donePath, new[] { d.Id });
                done.Add(d.Id);
                saved.Add(path);
                Log("저장: " + Path.GetFileName(path) + " (" + tiffs.Count + "쪽)");
            };

            int taken = 0;
            if (delete)
            {
                // 저장한 문서를 함에서 지우고 목록을 다시 읽는다(최대 20번).
                for (int round = 0; round < 20 && taken < max; round++)
                {
                    // Each round walks the oldest documents first up to max in total, saving those
                    // not yet recorded and adding every visited id, saved now or earlier, to the
                    // delete batch.
                    var batch = new List<string>();
                    foreach (var d in docs.OrderBy(x => x.When))
                    {
                        if (taken >= max) break;
                        if (!done.Contains(d.Id)) save(d);
                        batch.Add(d.Id); taken++;
                    }
                    // An empty list ends the rounds.
                    if (batch.Count == 0) break;
                    var del = DeleteMany(batch);
                    Log("함에서 삭제: " + (batch.Count - del.Count) + "건" + (del.Count > 0 ? " (못 지움 " + del.Count + "건: " + string.Join(",", del) + ")" : ""));
                    // 이번 라운드에서 한 건도 지우지 못했다면 돌려도 의미 없으므로 그만둔다.
                    if (del.Count == batch.Count) break;
                    // The list is reread after each round so the next batch reflects what the
                    // device still holds; at most 20 rounds run.
                    docs = OpenList();
                }
            }
            else
            {
                // 복사 모드: 목록을 페이지별로 넘기며 아직 저장하지 않은 문서를 저장한다.
                int start = 1;
                // seenAll skips any id already visited on an earlier page.
                var seenAll = new HashSet<string>();
                var oldForDel = new List<string>();
                while (true)
                {
                    bool any = false;
                    foreach (var d in docs.OrderBy(x => x.When))
                    {
                        if (!seenAll.Add(d.Id)) continue;    // 이미 본 문서는 건너뛴다
                        // Aging needs a parsed date and a saved id; with keepDays 30, a document
                        // dated 31 days ago that is in the done file is queued for deletion.
                        if (keepDays > 0 && d.RawWhen != "" && d.When < DateTime.Now.AddDays(-keepDays)) { if (done.Contains(d.Id)) oldForDel.Add(d.Id); }  // 보관일이 지났고 이미 저장한 문서는 지울 목록에 넣는다
                        any = true;
                        // Once max saves are reached the page loop stops; later documents are
                        // neither saved nor checked for age.
                        if (!(taken < max)) break;
                        if (!done.Contains(d.Id)) { save(d); taken++; }
                    }
                    // Paging stops when nothing new was seen, when max is reached, or when the
                    // page held fewer than 100 entries.
                    if (!any || taken >= max || docs.Count < 100) break;
                    start += docs.Count;
                    docs = OpenPage(start);
                }
                // 보관일이 지난 문서는 캐논 수신함에서도 비운다
                if (oldForDel.Count > 0)
                {
                    // At most 30 old documents are deleted per call; the rest wait for a later
                    // run, and a delete failure is only logged.
                    var batch = oldForDel.Take(30).ToList();
                    try { var del = DeleteMany(batch); Log(keepDays + "일 지난 팩스 함에서 삭제: " + (batch.Count - del.Count) + "건" + (del.Count > 0 ? " (못 지움 " + del.Count + "건)" : "")); }
                    catch (Exception e) { Log("오래된 팩스 삭제 실패(다음에 다시): " + e.Message); }
                }
            }
            return saved;
        }

        /// <summary>SUBMIT_FORM 의 숨김 항목값을 유지하면서 목록의 다음 페이지를 연다.</summary>
        public List<FaxDoc> OpenPage(int docStart)
        {
            // Resubmits the current list page's SUBMIT_FORM with a new DocStart, which callers
            // compute as 1 plus the entries already read, e.g. 101.
            var f = SubmitForm(listPage);
            f["DocStart"] = docStart.ToString();
            f["DIDS"] = "";
            f["Dummy"] = Dummy();
            w.Headers["Referer"] = b + "/rps/bcomdocs.cgi";
            // The reply may be a chain of intermediate pages; FollowChain resolves it before the
            // doc_pages check.
            var page = FollowChain(w.Post(b + "/rps/bcomdocs.cgi", Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 30000));
            if (!page.Contains("function doc_pages")) throw new Exception("캐논 팩스함 다음 목록을 못 열었어요");
            // Later Download and delete calls then post this page's form.
            listPage = page;
            return ParseList(page);
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, so each request's Dummy value differs from the
        /// previous one.
        /// </summary>
        static string Dummy() { return ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString(); }

        static Dictionary<string, string> Hidden(string html)
        {
            var d = new Dictionary<string, string>();
            // Each hidden input tag is read on its own: a tag with no name is skipped, a missing
            // value becomes an empty string, and a repeated name keeps the last value.
            foreach (Match m in Regex.Matches(html, "<input[^>]*type=\"hidden\"[^>]*>", RegexOptions.IgnoreCase))
            {
                var n = Regex.Match(m.Value, "name=\"([^\"]*)\""); var v = Regex.Match(m.Value, "value=\"([^\"]*)\"");
                if (n.Success) d[n.Groups[1].Value] = v.Success ? v.Groups[1].Value : "";
            }
            return d;
        }

        static Dictionary<string, string> SubmitForm(string html)
        {
            // Takes the first form named SUBMIT_FORM up to its first closing tag; with no such
            // form fm.Value is empty and the result is an empty dictionary, which is why callers
            // check for Token.
            var fm = Regex.Match(html, "<form name=\"SUBMIT_FORM\".*?</form>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return Hidden(fm.Value);
        }
    }
}
