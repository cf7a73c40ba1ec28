/*
 * Runs the Sindoh and Konica copier code against simulated copiers from Lab.Copier, in both the
 * "spa" and "classic" kinds. Install is always three steps: AddWebdav registers this PC as an
 * address-book entry and returns its number, a group call puts that number in a group, and a
 * forward call points received faxes at the group. Received then starts a DavServer and proves a
 * fax really arrives. Further tests cover same-named entries, uninstall cleanup, fax-board
 * detection, admin-password prompts and fetching from the fax box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Syderio;
using Syderio.Fax;
using Xunit;

// Sindoh/Konica copiers forward received faxes to this PC (SetupForm.InstallWork's first branch), and the fax box.
public class SindohTests
{
    /// <summary>
    /// Starts a WebDAV server on port that treats only copier as registered, runs send, and returns
    /// the saved path; the test fails if nothing is saved within five seconds.
    /// </summary>
    static string Received(string copier, int port, Action send)
    {
        string dir = Lab.Folder(), got = null;
        var done = new ManualResetEventSlim();
        DavServer.Kind = "Fax";                                  // as the agent starts it
        new DavServer(port, () => dir, () => new List<string> { copier }, p => { got = p; done.Set(); }).Start();
        send();
        Assert.True(done.Wait(5000));
        return got;
    }

    [Fact]
    public void Spa_install_registers_this_pc_groups_it_and_forwards_faxes_to_it()
    {
        using (var cp = Lab.Copier("127.0.2.2", "spa"))
        {
            var c = new CopierInfo { Ip = "127.0.2.2", Maker = "sindoh" };
            // IsSpa probes the copier at that address; the spa kind answers true and the classic
            // kind false.
            Assert.True(Drivers.IsSpa(c.Ip));
            int id = Drivers.For(c).AddWebdav("127.0.0.1", new DavInfo { Port = 18941 }, "Fax Tree_127.0.0.1", new HashSet<string>());
            string g = SindohFaxBox.EnsureGroupMember(c.Ip, "Fax Tree", id.ToString());
            // A second call returns the same group instead of making another, so repeating the
            // install adds nothing.
            Assert.Equal(g, SindohFaxBox.EnsureGroupMember(c.Ip, "Fax Tree", id.ToString()));
            Assert.True(SindohFaxBox.SetForwardToGroup(c.Ip, g, "Interrupt", "Tiff", true));
            // LastFileFormat holds the spelling written to the copier: "Tiff" goes out as "TIFF",
            // as "Pdf" goes out as "PDF".
            Assert.Equal("TIFF", SindohFaxBox.LastFileFormat);
            // The fax travels through the copier's forward to this PC; a Tiff setting yields a
            // .tif file.
            Assert.EndsWith(" Fax.tif", Received("127.0.2.2", 18941, () => cp.Receive(Lab.Fax("x"), "", DateTime.Now)));
        }
    }

    [Fact]
    public void Classic_install_does_the_same_through_the_old_pages()
    {
        using (var cp = Lab.Copier("127.0.2.3", "classic", "bizhub C280"))
        {
            var c = new CopierInfo { Ip = "127.0.2.3", Maker = "konica" };
            Assert.False(Drivers.IsSpa(c.Ip));
            int id = Drivers.For(c).AddWebdav("127.0.0.1", new DavInfo { Port = 18942 }, "Fax Tree_127.0.0.1", new HashSet<string>());
            // On the classic pages the same name also gives back the same entry number.
            Assert.Equal(id, Drivers.For(c).AddWebdav("127.0.0.1", new DavInfo { Port = 18942 }, "Fax Tree_127.0.0.1", new HashSet<string>()));
            // The classic path returns a group label rather than a number, and its forward call
            // takes that label.
            string label = SindohFaxBox.ClassicEnsureGroup(c.Ip, "Fax Tree", id.ToString());
            Assert.True(SindohFaxBox.ClassicSetForwardToGroup(c.Ip, label, "Always", "Pdf", false));
            Assert.Equal("PDF", SindohFaxBox.LastFileFormat);
            // A Pdf forward delivers a file that starts with the %PDF header.
            Assert.StartsWith("%PDF", File.ReadAllText(Received("127.0.2.3", 18942, () => cp.Receive(Lab.Fax("x"), "", DateTime.Now))));
        }
    }

    [Fact]
    public void A_copier_at_an_unregistered_address_gets_in_with_the_password_of_this_install()
    {
        using (var cp = Lab.Copier("127.0.2.13", "spa"))
        {
            var st = new FaxSettings();
            // Two new settings objects get different DavPw values, so the password belongs to one
            // install.
            Assert.NotEqual(st.DavPw, new FaxSettings().DavPw);
            DavServer.Password = st.DavPw;                       // as the agent starts it
            // The copier's WebDAV entry carries this install's password.
            int id = Drivers.For(new CopierInfo { Ip = "127.0.2.13" }).AddWebdav("127.0.0.1", new DavInfo { Port = 18943, Pw = st.DavPw }, "Fax Tree_127.0.0.1", new HashSet<string>());
            SindohFaxBox.SetForwardToGroup("127.0.2.13", SindohFaxBox.EnsureGroupMember("127.0.2.13", "Fax Tree", id.ToString()), "Interrupt", "Pdf", false);
            Assert.StartsWith("%PDF", File.ReadAllText(Received("127.0.2.99", 18943, () => cp.Receive(Lab.Fax("x"), "", DateTime.Now))));
        }
    }

    [Theory]
    [InlineData("127.0.2.4", "spa")]
    [InlineData("127.0.2.5", "classic")]
    public void A_same_named_entry_of_another_pc_is_a_duplicate_until_the_user_takes_it_over(string ip, string kind)
    {
        using (var cp = Lab.Copier(ip, kind))
        {
            // Another PC's entry already holds the name this PC would use, with host 127.0.0.99.
            cp.Book.Add(new StandIn.Copier.Entry { No = 99, Name = "Fax Tree_127.0.0.1", Host = "127.0.0.99", Port = 8890 });
            var drv = Drivers.For(new CopierInfo { Ip = ip });
            var dav = new DavInfo { Port = 8890 };
            // With an empty take-over set AddWebdav refuses and reports the other PC's address in
            // Addr.
            System.Data.DuplicateNameException e = Assert.Throws<DuplicateNameException>(() => drv.AddWebdav("127.0.0.1", dav, "Fax Tree_127.0.0.1", new HashSet<string>()));
            Assert.Equal("127.0.0.99", ((DuplicateNameException)e).Addr);
            // A take-over set holding "*" lets AddWebdav reuse that entry and point it at this PC.
            drv.AddWebdav("127.0.0.1", dav, "Fax Tree_127.0.0.1", new HashSet<string> { "*" });
            Assert.Equal("127.0.0.1", cp.Book.Single(x => x.Name == "Fax Tree_127.0.0.1").Host);
        }
    }

    [Theory]
    [InlineData("127.0.2.6", "spa")]
    [InlineData("127.0.2.7", "classic")]
    public void Uninstall_cleanup_takes_this_pc_out_and_turns_the_forward_off_when_the_group_empties(string ip, string kind)
    {
        using (var cp = Lab.Copier(ip, kind))
        {
            var dav = new DavInfo { Port = 8890 };
            int id = Drivers.For(new CopierInfo { Ip = ip }).AddWebdav("127.0.0.1", dav, "Fax Tree_127.0.0.1", new HashSet<string>());
            if (kind == "spa") SindohFaxBox.SetForwardToGroup(ip, SindohFaxBox.EnsureGroupMember(ip, "Fax Tree", id.ToString()), "Interrupt", "Pdf", false);
            else SindohFaxBox.ClassicSetForwardToGroup(ip, SindohFaxBox.ClassicEnsureGroup(ip, "Fax Tree", id.ToString()), "Interrupt", "Pdf", false);
            // CleanupForUninstall gets this PC's entry number and name, its addresses and the
            // port, and returns a summary of its steps; this PC was the only member, so the group
            // empties and forwarding goes off.
            string said = SindohFaxBox.CleanupForUninstall(ip, "Fax Tree", id.ToString(), "Fax Tree_127.0.0.1", new HashSet<string> { "127.0.0.1" }, 8890);
            Assert.Equal("그룹에서 뺌 · 전달 끔 · 주소록 지움", said);
            Assert.False(cp.Forward.On);
            // No WebDAV entry is left in the address book.
            Assert.DoesNotContain(cp.Book, x => x.Kind == "webdav");
        }
    }

    [Fact]
    public void Fax_board_is_false_only_when_the_copier_says_so()
    {
        // The false argument makes this copier report no fax board.
        using (Lab.Copier("127.0.2.8", "spa", "Generic 30c-0i", false))
        using (Lab.Copier("127.0.2.9", "classic", "bizhub C280"))
        {
            Assert.False(SindohFaxBox.HasFaxBoard("127.0.2.8"));
            Assert.True(SindohFaxBox.HasFaxBoard("127.0.2.9"));
            Assert.Null(SindohFaxBox.HasFaxBoard("127.0.2.10"));
        }
    }

    [Fact]
    public void A_changed_admin_password_is_asked_for_and_cancelling_stops()
    {
        using (var cp = Lab.Copier("127.0.2.11", "spa"))
        {
            // The copier's admin password differs from the one the driver tries first, so setting
            // the forward has to ask.
            cp.AdminPw = "office-pw";
            int id = Drivers.For(new CopierInfo { Ip = "127.0.2.11" }).AddWebdav("127.0.0.1", new DavInfo { Port = 8890 }, "Fax Tree_127.0.0.1", new HashSet<string>());
            string g = SindohFaxBox.EnsureGroupMember("127.0.2.11", "Fax Tree", id.ToString());
            var asked = new List<string>();
            try
            {
                // The first answer is wrong, so the prompt runs twice before the right password
                // gets through; the finally clears this static hook so later tests get no prompt.
                Drivers.AskAdminPassword = what => { asked.Add(what); return asked.Count == 1 ? "guess" : "office-pw"; };
                Assert.True(SindohFaxBox.SetForwardToGroup("127.0.2.11", g, "Interrupt", "Pdf", false));
                Assert.Equal(2, asked.Count);
                // A null answer means the user cancelled, and the call throws instead of returning
                // false.
                Drivers.AskAdminPassword = what => null;
                Assert.Throws<Exception>(() => SindohFaxBox.SetForwardToGroup("127.0.2.11", g, "Interrupt", "Pdf", false));
            }
            finally { Drivers.AskAdminPassword = null; }
        }
    }

    [Fact]
    public void Box_fetch_saves_each_fax_once_and_empties_the_box_only_when_deleting()
    {
        using (var cp = Lab.Copier("127.0.2.12", "spa"))
        {
            // Both faxes come from the same sender in the same minute, so their file names
            // collide.
            var t = new DateTime(2026, 12, 14, 8, 5, 0);
            cp.Receive(Lab.Fax("one"), "02-123", t);
            cp.Receive(Lab.Fax("two"), "02-123", t);
            string dir = Lab.Folder();
            var box = new SindohFaxBox("127.0.2.12", "1");
            // Fetch with false saves up to 100 faxes into dir and leaves them on the copier.
            var saved = box.Fetch(dir, 100, false);
            // The second file with the same name gets " (2)" before the extension.
            Assert.Equal(new[] { "2026-12-14 08.05 Fax (02-123).pdf", "2026-12-14 08.05 Fax (02-123) (2).pdf" }, saved.Select(Path.GetFileName));
            Assert.Equal(2, cp.Box.Count);
            // Both faxes were saved already, so nothing new is saved, yet true still empties the
            // box.
            Assert.Empty(box.Fetch(dir, 100, true));
            Assert.Empty(cp.Box);
        }
    }
}
