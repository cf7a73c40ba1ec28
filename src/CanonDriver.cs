/*
 * Keeps a webdav entry pointing at this PC, and a group that contains it, in the copier's address
 * list Aid. Every public method logs in afresh through CanonFaxBox and reads the whole list page
 * with List, which returns the rows and the form Token. It then sends one change through Post with
 * that token and reads the list again to confirm the change. Because Post needs the Token from a
 * List call, List must run first within each login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Syderio
{
    /// <summary>
    /// Canon 복합기 주소록 — CanonFaxBox 와 같은 로그인·폼으로 주소리스트(Aid)에 웹데브 항목과 그룹을 맞춘다.
    ///  GET  /rps/abook.cgi?AID=      목록: new AdrsTbl(번호, "webdav|group", "이름", "호스트", "포트", "멤버 번호들")
    ///  POST /rps/aregist.cgi         새로 넣기(AdrsID=0) / 고치기
    ///  POST /rps/adelete.cgi         지우기
    /// </summary>
    public class CanonDriver
    {
        /// <summary>
        /// Copier address passed to every CanonFaxBox this driver creates.
        /// </summary>
        readonly string ip;
        /// <summary>
        /// Login credentials and the address-list number; Aid is sent both in the list URL and in
        /// every posted form.
        /// </summary>
        public string AdminUser = "Administrator", AdminPw = "", Aid = "2";
        /// <summary>
        /// Replaced on each Login, so it only ever holds the session from the most recent public
        /// call.
        /// </summary>
        CanonFaxBox box;

        public CanonDriver(string ip) { this.ip = ip; }

        /// <summary>
        /// One parsed AdrsTbl row; Kind is the second field (webdav or group), and Members holds
        /// member ids only for groups.
        /// </summary>
        class Adrs { public int Id; public string Kind, Name, Host, Port; public List<int> Members; }

        // 부를 때마다 새로 로그인 — 다른 작업(팩스함·전송설정)이 로그인을 밀어내도 괜찮게
        void Login() { box = new CanonFaxBox(ip, AdminUser, AdminPw); box.Login(); }

        /// <summary>
        /// Reads the list page once and returns both its rows and the form Token that Post needs,
        /// so both come from the same page state.
        /// </summary>
        List<Adrs> List(out string token)
        {
            // The changing Dummy value makes each request URL distinct.
            string pg = box.Probe("/rps/abook.cgi?AID=" + Aid + "&Dummy=" + DateTime.UtcNow.Ticks);
            // A page without a Token input is treated as not opened, and nothing is parsed from
            // it.
            var t = Regex.Match(pg, "name=\"Token\"[^>]*value=\"([^\"]*)\"");
            if (!t.Success) throw new Exception("캐논 주소리스트" + Aid + " 화면을 못 열었어요");
            token = t.Groups[1].Value;
            // Each AdrsTbl call yields id, kind, name, host, port and a space-separated member
            // string; for example "3 7" becomes Members [3, 7], and an empty string becomes an
            // empty list.
            return Regex.Matches(pg, "new AdrsTbl\\(\\s*(\\d+),\\s*\"([^\"]*)\",\\s*\"([^\"]*)\",\\s*\"([^\"]*)\",\\s*\"([^\"]*)\",\\s*\"([^\"]*)\"\\)").Cast<Match>()
                .Select(m => new Adrs { Id = int.Parse(m.Groups[1].Value), Kind = m.Groups[2].Value, Name = m.Groups[3].Value, Host = m.Groups[4].Value, Port = m.Groups[5].Value,
                    Members = m.Groups[6].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList() }).ToList();
        }

        /// <summary>
        /// Fills in AID, Token and Dummy on the caller's dictionary, then posts it; any reply text
        /// containing ERR_ counts as failure.
        /// </summary>
        void Post(string cgi, Dictionary<string, string> f, string token, string what)
        {
            f["AID"] = Aid; f["Token"] = token; f["Dummy"] = DateTime.UtcNow.Ticks.ToString();
            string r = box.PostForm("/rps/" + cgi, f);
            // Only the first ERR_ code in the reply goes into the exception message.
            if (r.Contains("ERR_")) throw new Exception("캐논 " + what + " 실패: " + Regex.Match(r, "ERR_\\w+").Value);
        }

        /// <summary>
        /// 웹데브 항목 name이 pcIp:포트를 가리키게 하고 그 번호를 돌려준다. 같은 이름이 우리 것(ourIps, "*"는 모두)이 아니면
        /// DuplicateNameException.
        /// </summary>
        public int AddWebdav(string pcIp, DavInfo dav, string name, ICollection<string> ourIps)
        {
            // Logs in fresh, so a session taken over by other copier work does not break this
            // call.
            Login();
            string tok;
            var same = List(out tok).FirstOrDefault(a => a.Name == name);
            if (same != null)
            {
                // port compares the stored port text with dav.Port, so "8890" matches 8890 but
                // "08890" would not.
                bool isDav = same.Kind == "webdav", port = same.Port == dav.Port.ToString();
                // Another entry with the same name is taken over only if it is a webdav entry and
                // either ourIps holds "*", or its port matches and its host is pcIp or one of
                // ourIps. Example: stored host A at the same port, pcIp B, with ourIps containing
                // A, so the entry is rewritten to point at B.
                if (!isDav || !(ourIps.Contains("*") || (port && (same.Host == pcIp || ourIps.Contains(same.Host)))))
                    throw new DuplicateNameException(name, isDav ? same.Host : "");
                // Already pointing at pcIp on the right port, so nothing is posted and the
                // existing id is returned.
                if (same.Host == pcIp && port) { Log.W("캐논 웹데브 주소록 그대로: " + same.Id + " '" + name + "'"); return same.Id; }
            }
            // AdrsID 0 creates a new entry; an existing id overwrites that entry in place, which
            // keeps its number.
            Post("aregist.cgi", new Dictionary<string, string> {
                { "AdrsID", same == null ? "0" : same.Id.ToString() }, { "Kind", "webdav" }, { "Name", name }, { "HostName", pcIp },
                { "Port", dav.Port.ToString() }, { "Path", "/" }, { "User", "sydnc" }, { "Password", dav.Pw } }, tok, "웹데브 주소록 등록");
            // The id is learned only by re-reading, matched on name, kind and host, because the
            // post reply is not parsed for it.
            var got = List(out tok).FirstOrDefault(a => a.Name == name && a.Kind == "webdav" && a.Host == pcIp);
            if (got == null) throw new Exception("캐논 웹데브 주소록 등록 확인 실패 ('" + name + "')");
            Log.W("캐논 웹데브 주소록: " + got.Id + " '" + name + "' → " + pcIp + ":" + dav.Port);
            return got.Id;
        }

        /// <summary>그룹 group이 있고 id가 그 멤버가 되게 함. 그룹 번호를 돌려줌.</summary>
        public int EnsureGroupMember(string group, int id)
        {
            // Fresh login, as in AddWebdav.
            Login();
            string tok;
            var g = List(out tok).FirstOrDefault(a => a.Name == group && a.Kind == "group");
            // Already a member, so no post is made.
            if (g != null && g.Members.Contains(id)) return g.Id;
            // For an existing group this is the parsed Members list itself, so adding to it
            // changes g before the save.
            var mem = g == null ? new List<int>() : g.Members;
            mem.Add(id);
            SaveGroup(g == null ? 0 : g.Id, group, mem, tok);
            // Success means a group with this name now lists id; its number is taken from this
            // re-read, which matters when SaveGroup created the group with id 0.
            g = List(out tok).FirstOrDefault(a => a.Name == group && a.Kind == "group" && a.Members.Contains(id));
            if (g == null) throw new Exception("캐논 그룹 '" + group + "'에 " + id + "번을 넣지 못했어요");
            Log.W("캐논 그룹 '" + group + "' " + g.Id + "번에 " + id + "번 넣음");
            return g.Id;
        }

        /// <summary>
        /// Writes the full member list, space-joined in the same form List parses, so the caller
        /// must pass every member to keep, not only the new one.
        /// </summary>
        void SaveGroup(int gid, string group, List<int> mem, string tok)
        {
            Post("aregist.cgi", new Dictionary<string, string> { { "AdrsID", gid.ToString() }, { "Kind", "group" }, { "Name", group }, { "Members", string.Join(" ", mem) } }, tok, "그룹 '" + group + "' 저장");
        }

        /// <summary>그룹에서 id를 뺌. groupEmpty = 그룹에 남은 멤버가 없음 (그룹이 없어도 true).</summary>
        public void RemoveGroupMember(string group, int id, out bool groupEmpty)
        {
            // Fresh login, as in the other public methods.
            Login();
            string tok;
            var g = List(out tok).FirstOrDefault(a => a.Name == group && a.Kind == "group");
            // Worked out before removal: true when the group is missing, has no members, or has
            // only id. Example: Members [5] with id 5 gives true, and [5, 6] gives false.
            groupEmpty = g == null || g.Members.All(m => m == id);
            // Returns without saving when the group is missing or id was not a member.
            if (g == null || !g.Members.Remove(id)) return;
            SaveGroup(g.Id, group, g.Members, tok);
            Log.W("캐논 그룹 '" + group + "'에서 " + id + "번 뺌" + (groupEmpty ? " (그룹 빔)" : ""));
        }

        /// <summary>주소록 항목 id를 지움. 있던 것을 지웠으면 true.</summary>
        public bool RemoveId(int id)
        {
            Login();
            string tok;
            // A missing id returns false without posting anything.
            if (!List(out tok).Any(a => a.Id == id)) return false;
            Post("adelete.cgi", new Dictionary<string, string> { { "AdrsID", id.ToString() } }, tok, "주소록 " + id + "번 지우기");
            // Returns true only if the id is gone after re-reading.
            bool gone = !List(out tok).Any(a => a.Id == id);
            Log.W("캐논 주소록 " + id + "번 " + (gone ? "지움" : "지우기 확인 안 됨"));
            return gone;
        }
    }
}
