/*
 * Exercises the per-user profile through the real settings file under FLog.Dir, so every test here
 * reads and overwrites that one file. Each instance snapshots the file's bytes when it is built,
 * and Dispose writes them back or deletes the file when none existed. The uninstall and self-heal
 * tests start simulated copiers with Lab.Copier, save settings that point at them, run the real
 * code end to end, then check each copier's address book and forward setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Syderio;
using Syderio.Fax;
using Xunit;

// What lives in this user's profile: the settings file, the save folder, and uninstall (which empties them).
// The user's own settings file is put back afterwards.
public class ProfileTests : IDisposable
{
    static readonly string File1 = Path.Combine(FLog.Dir, "settings.json");
    /// <summary>
    /// xUnit builds a new instance for every test, so each test restores the snapshot taken just
    /// before it ran.
    /// </summary>
    readonly byte[] kept = File.Exists(File1) ? File.ReadAllBytes(File1) : null;

    public void Dispose()
    {
        if (kept != null) File.WriteAllBytes(File1, kept); else FaxSettings.Delete();
    }

    [Fact]
    public void Settings_come_back_as_saved_with_the_password_not_in_plain_text()
    {
        // With no file on disk, Load must return defaults without creating one, which the Exists
        // check then proves.
        FaxSettings.Delete();
        var s = FaxSettings.Load();
        Assert.False(FaxSettings.Exists);
        Assert.Equal(new object[] { 0, "Pdf", "Fax Tree" }, new object[] { s.Mode, s.FileFormat, s.BookName });
        var c = new FaxCopier { Ip = "10.1.1.1", Maker = "canon", User = "Administrator" };
        c.SetPw("s3cret-pw");
        s.Copiers.Add(c); s.Mode = 1; s.Save();
        // The raw JSON must not hold the password text, yet loading it back must still restore it.
        Assert.DoesNotContain("s3cret-pw", File.ReadAllText(File1));
        var back = FaxSettings.Load();
        Assert.Equal("s3cret-pw", back.Copiers.Single().Pw);
        // Push was never set on this copier, so true here is what a save and load give by default.
        Assert.True(back.Copiers.Single().Push);
        Assert.Equal(1, back.Mode);
    }

    [Fact]
    public void An_unwritable_folder_is_replaced_by_the_fallback()
    {
        // GetTempFileName creates a file, so blocked lies under a file and no folder can be made
        // there; the GUID keeps the fallback folder unique to this test.
        string ok = Lab.Folder(), blocked = Path.Combine(Path.GetTempFileName(), "fax"), name = "ft-fallback-" + Guid.NewGuid().ToString("N");
        bool moved;
        // A writable folder comes back unchanged and moved stays false.
        Assert.Equal(ok, SaveFolder.Pick(ok, name, out moved));
        Assert.False(moved);
        try
        {
            // Pick answers with Fallback(name) for the blocked path and sets moved; the finally
            // removes that folder, which Pick has created.
            Assert.Equal(SaveFolder.Fallback(name), SaveFolder.Pick(blocked, name, out moved));
            Assert.True(moved);
        }
        finally { Directory.Delete(SaveFolder.Fallback(name), true); }
    }

    [Fact]
    public void Uninstall_takes_this_pc_out_of_every_copier_and_reports_each()
    {
        // Three copiers: a Canon whose group will hold only this PC, a Canon whose group another
        // PC also uses, and an spa-kind Sindoh.
        using (var last = Lab.Copier("127.0.5.2", "canon", "iR-ADV C5535"))
        using (var shared = Lab.Copier("127.0.5.3", "canon", "iR-ADV C5535"))
        using (var spa = Lab.Copier("127.0.5.4", "spa"))
        {
            var st = new FaxSettings();
            string why;
            // Setup installs this PC on a Canon and returns its FaxCopier record; both Canons
            // share one settings object, so they get the same PcIp and book name.
            var a = CanonInstallTests.Setup("127.0.5.2", "7654321", st, out why);
            var b = CanonInstallTests.Setup("127.0.5.3", "7654321", st, out why);
            shared.Book.Add(new StandIn.Copier.Entry { No = 77, Name = "Fax Tree_10.9.9.9", Host = "10.9.9.9", Port = 8890 });
            shared.Book.Single(e => e.Kind == "group").Members.Add(77);            // another PC receives from it too
            string my = "Fax Tree_" + st.PcIp;
            // The Sindoh is installed step by step: register this PC's WebDAV entry, put its
            // number in the group named BookName, then forward faxes to that group.
            int id = Drivers.For(new CopierInfo { Ip = "127.0.5.4" }).AddWebdav(st.PcIp, new DavInfo { Port = st.FaxPort }, my, new HashSet<string>());
            SindohFaxBox.SetForwardToGroup("127.0.5.4", SindohFaxBox.EnsureGroupMember("127.0.5.4", st.BookName, id.ToString()), "Interrupt", "Pdf", false);
            // The saved list names all three copiers, so Uninstall.Run finds them from the
            // settings file.
            st.Copiers = new List<FaxCopier> { a, b, new FaxCopier { Ip = "127.0.5.4", Name = "신도리코 D452", Maker = "sindoh", AbbrNo = id.ToString(), EntryName = my } };
            st.Save();
            Uninstall.Run();
            // One result per copier in list order; the two Canon lines differ because only the
            // first group empties.
            Assert.Equal(new[] { "캐논 iR-ADV C5535: 그룹·전달 정리(마지막 PC) · 주소록 지움", "캐논 iR-ADV C5535: 그룹에서 내 PC만 뺌 · 주소록 지움",
                "신도리코 D452: 그룹에서 뺌 · 전달 끔 · 주소록 지움" }, Uninstall.Results);
            // Forwarding goes off only where this PC was the last group member; the shared Canon
            // keeps forwarding to entry 77.
            Assert.False(last.Forward.On);
            Assert.True(shared.Forward.On);
            Assert.Equal(new[] { 77 }, shared.Book.Single(e => e.Kind == "group").Members);
            Assert.False(spa.Forward.On);
            // Uninstall also deletes the settings file, and Dispose then writes the user's file
            // back.
            Assert.False(FaxSettings.Exists);
        }
    }

    [Fact]
    public void Self_heal_moves_every_copier_to_the_new_pc_address_a_canon_after_another_too()
    {
        using (var spa = Lab.Copier("127.0.5.5", "spa"))
        using (var canon = Lab.Copier("127.0.5.6", "canon", "iR-ADV C5535"))
        {
            var st = new FaxSettings { PcIp = "127.0.0.99" };            // the address this PC had
            foreach (var cp in new[] { spa, canon })
            {
                // Each copier starts with this PC's entry, number 40, at the old address, inside
                // group 41, which forwarding points at.
                cp.Book.Add(new StandIn.Copier.Entry { No = 40, Name = "Fax Tree_127.0.0.99", Host = "127.0.0.99", Port = st.FaxPort });
                cp.Book.Add(new StandIn.Copier.Entry { No = 41, Kind = "group", Name = "Fax Tree", Members = { 40 } });
                cp.Forward.On = true; cp.Forward.Dest = 41;
            }
            var c = new FaxCopier { Ip = "127.0.5.6", Name = "캐논 iR-ADV C5535", Maker = "canon", User = "Administrator", AbbrNo = "40", EntryName = "Fax Tree_127.0.0.99" };
            c.SetPw("7654321");
            st.Copiers = new List<FaxCopier> { new FaxCopier { Ip = "127.0.5.5", Name = "신도리코 D452", Maker = "sindoh", AbbrNo = "40", EntryName = "Fax Tree_127.0.0.99" }, c };
            st.Save();
            // SelfHeal is private, so it is called through reflection on an Agent made without
            // running its constructor.
            typeof(Agent).GetMethod("SelfHeal", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(FormatterServices.GetUninitializedObject(typeof(Agent)), null);
            // The expected new PcIp is the address this PC uses to reach the Canon.
            string now = Net.PcIpFor("127.0.5.6");
            Assert.Equal(now, FaxSettings.Load().PcIp);
            foreach (var cp in new[] { spa, canon })
            {
                // After healing, the group the forward points at must hold exactly one member
                // whose host is the new address, on the Sindoh and also on the Canon that comes
                // second in the list.
                var to = cp.Book.Single(e => e.No == cp.Forward.Dest);
                Assert.True(cp.Forward.On);
                Assert.Equal(new[] { now }, cp.Book.Where(e => to.Members.Contains(e.No)).Select(e => e.Host));
            }
        }
    }

    [Fact]
    public void A_download_stamp_whose_signature_does_not_match_is_present_but_not_valid()
    {
        // A file of 6000 zero bytes, followed by a stamp in the trailer format whose signature
        // field is 512 letters that cannot verify.
        string f = Path.GetTempFileName();
        File.WriteAllBytes(f, new byte[6000]);
        File.AppendAllText(f, "#TREEPARK-STAMP#v1|faxtree|1765000000000|0123456789abcdef|" + new string('a', 512) + "#END#");
        // VerifyRsaSig is private and static, so it is bound by reflection as a delegate and
        // handed to Read, which calls it on the signature.
        var verify = (Func<string, string, bool>)Delegate.CreateDelegate(typeof(Func<string, string, bool>),
            typeof(License).GetMethod("VerifyRsaSig", BindingFlags.NonPublic | BindingFlags.Static));
        var si = DownloadStamp.Read(f, verify);
        // Present means the stamp was found; Valid needs the signature to verify as well.
        Assert.True(si.Present);
        Assert.False(si.Valid);
    }
}
