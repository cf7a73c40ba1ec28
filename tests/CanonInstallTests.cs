/*
 * Calls the private static SetupForm.CanonPushSetup through reflection. It passes copier info, the
 * admin user, a password, settings, an out slot and a file format. A null result comes with a
 * reason: "login" for a wrong password, or "other" when forwarding already points at another
 * entry, which is then left unchanged. On success this PC is added as an entry, joined to a "Fax
 * Tree" group, and forwarding is turned on to that group.
 */
using System;
using System.Linq;
using System.Reflection;
using Syderio;
using Syderio.Fax;
using Xunit;

// Canon copiers forward received faxes to this PC: SetupForm.CanonPushSetup, the install's Canon path.
public class CanonInstallTests
{
    internal static FaxCopier Setup(string ip, string pw, FaxSettings st, out string why, string fmt = "Pdf")
    {
        // The null is the out slot for the reason, and the last argument is true for any format
        // other than Pdf.
        var args = new object[] { new CopierInfo { Ip = ip, Maker = "canon", Model = "Canon iR-ADV C5535" }, "Administrator", pw, st, null, fmt, fmt != "Pdf" };
        var r = (FaxCopier)typeof(SetupForm).GetMethod("CanonPushSetup", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        // Invoke writes out parameters back into the args array, so the reason is read from slot
        // 4.
        why = (string)args[4];
        return r;
    }

    [Fact]
    public void Install_registers_this_pc_in_the_group_and_forwards_to_the_group()
    {
        using (var cp = Lab.Copier("127.0.3.2", "canon", "iR-ADV C5535"))
        {
            cp.AdminPw = "changed";
            string why;
            Assert.Null(Setup("127.0.3.2", "7654321", new FaxSettings(), out why));
            Assert.Equal("login", why);
            var c = Setup("127.0.3.2", "changed", new FaxSettings(), out why, "Tiff");
            Assert.Equal("Fax Tree_" + Net.PcIpFor("127.0.3.2"), c.EntryName);
            Assert.Equal("changed", c.Pw);
            var group = cp.Book.Single(e => e.Kind == "group" && e.Name == "Fax Tree");
            // The group holds exactly one member, the abbreviation number of the new entry.
            Assert.Equal(new[] { int.Parse(c.AbbrNo) }, group.Members);
            Assert.True(cp.Forward.On);
            Assert.Equal(group.No, cp.Forward.Dest);
            Assert.Equal("TIFF", cp.Forward.FileType);
        }
    }

    [Fact]
    public void A_forward_set_elsewhere_is_left_alone()
    {
        using (var cp = Lab.Copier("127.0.3.3", "canon", "iR-ADV C5535"))
        {
            // Forwarding already goes to entry 50, so setup must return "other" and leave it
            // untouched.
            cp.Book.Add(new StandIn.Copier.Entry { No = 50, Name = "Accounting", Host = "127.0.0.50", Port = 80 });
            cp.Forward.On = true; cp.Forward.Dest = 50;
            string why;
            Assert.Null(Setup("127.0.3.3", "7654321", new FaxSettings(), out why));
            Assert.Equal("other", why);
            Assert.Equal(50, cp.Forward.Dest);
        }
    }
}
