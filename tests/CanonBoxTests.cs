/*
 * Drives CanonFaxBox against a Lab copier on its own loopback address, so the tests do not clash.
 * Faxes are queued with Receive. Fetch(folder, 100, delete, keepDays) then saves them as PDFs and
 * returns the saved paths. Fetch remembers what it has already saved, so a repeat call returns
 * nothing. The keep-days setting removes older faxes only on a later run, and the delete flag
 * empties the box. Login has to come before IsMemoryRxOn and EnableMemoryRx.
 */
using System;
using System.IO;
using System.Linq;
using Syderio;
using Xunit;

// Pulling faxes from a Canon's memory receive box into the folder as PDFs (Agent.Run's call).
public class CanonBoxTests
{
    [Fact]
    public void Fetch_saves_each_fax_once_as_a_pdf_named_by_date_and_sender()
    {
        using (var cp = Lab.Copier("127.0.1.10", "canon", "iR-ADV C5535"))
        {
            // Both faxes share this time and sender, so both get the same base name, and the
            // second one gets the " (2)" suffix checked below.
            var t = new DateTime(2026, 12, 14, 9, 30, 0);
            cp.Receive(Lab.Fax("one"), "0311112222", t);
            cp.Receive(Lab.Fax("two"), "0311112222", t);
            string dir = Lab.Folder();
            var box = new CanonFaxBox("127.0.1.10", "Administrator", "7654321");
            // No deletion and zero keep days means nothing is removed from the copier, which is
            // why the box still holds two faxes at the end.
            var saved = box.Fetch(dir, 100, false, 0);
            Assert.Equal(new[] { "2026-12-14 09.30 Fax (0311112222).pdf", "2026-12-14 09.30 Fax (0311112222) (2).pdf" }, saved.Select(Path.GetFileName));
            Assert.StartsWith("%PDF", File.ReadAllText(saved[0]));
            // Fetching again into the same folder returns nothing, because faxes that are already
            // saved are not saved twice.
            Assert.Empty(box.Fetch(dir, 100, false, 0));
            Assert.Equal(2, cp.Box.Count);
        }
    }

    [Fact]
    public void Keeping_seven_days_removes_only_older_faxes_already_saved()
    {
        using (var cp = Lab.Copier("127.0.1.11", "canon", "iR-ADV C5535"))
        {
            // Ten days is past the seven-day window, but this first run only saves the fax. The
            // second Fetch removes it and keeps the one-day-old fax from B.
            cp.Receive(Lab.Fax("old"), "A", DateTime.Now.AddDays(-10));
            string dir = Lab.Folder();
            var box = new CanonFaxBox("127.0.1.11", "Administrator", "7654321");
            Assert.Single(box.Fetch(dir, 100, false, 7));        // saved; removed on a later run, once recorded
            cp.Receive(Lab.Fax("new"), "B", DateTime.Now.AddDays(-1));
            Assert.Single(box.Fetch(dir, 100, false, 7));
            Assert.Equal(new[] { "B" }, cp.Box.Select(d => d.From));
        }
    }

    [Fact]
    public void Deleting_mode_empties_the_box_after_saving()
    {
        using (var cp = Lab.Copier("127.0.1.12", "canon", "iR-ADV C5535"))
        {
            // With an empty sender the file name has no part in brackets, so it ends in "
            // Fax.pdf".
            cp.Receive(Lab.Fax("x"), "", DateTime.Now);
            var saved = new CanonFaxBox("127.0.1.12", "Administrator", "7654321").Fetch(Lab.Folder(), 100, true);
            Assert.EndsWith(" Fax.pdf", saved.Single());
            Assert.Empty(cp.Box);
        }
    }

    [Fact]
    public void A_wrong_password_is_a_login_failure()
    {
        using (var cp = Lab.Copier("127.0.1.13", "canon", "iR-ADV C5535"))
        {
            cp.Receive(Lab.Fax("x"), "", DateTime.Now);
            // A bad password throws a plain Exception whose message carries the login-failure
            // text.
            var e = Assert.Throws<Exception>(() => new CanonFaxBox("127.0.1.13", "Administrator", "wrong").Fetch(Lab.Folder(), 100, false, 0));
            Assert.Contains("로그인 실패", e.Message);
        }
    }

    [Fact]
    public void Memory_reception_is_turned_on_and_read_back()
    {
        using (var cp = Lab.Copier("127.0.1.14", "canon", "iR-ADV C5535"))
        {
            // Memory reception starts off, so the read-back returns false before EnableMemoryRx
            // turns it on.
            cp.MemoryRx = false;
            var box = new CanonFaxBox("127.0.1.14", "Administrator", "7654321");
            box.Login();
            Assert.False(box.IsMemoryRxOn());
            Assert.True(box.EnableMemoryRx());
            Assert.True(cp.MemoryRx);
        }
    }
}
