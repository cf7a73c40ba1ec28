/*
 * Runs Net.Identify against lab copiers of two kinds and checks the maker and the display name for
 * each. When the host MIB is off, the model falls back to the full system description. A port
 * check on an address with no copier returns false.
 */
using Syderio;
using Xunit;

// Finding out what a copier is (SNMP, web pages, top.xml, PJL), as the setup window's "+ IP 직접 넣기" does.
public class IdentifyTests
{
    [Fact]
    public void Identify_returns_maker_and_model_of_a_copier()
    {
        using (Lab.Copier("127.0.1.2", "canon", "iR-ADV C5535"))
        using (Lab.Copier("127.0.1.3", "classic", "bizhub C280"))
        {
            // Checks that the copier answers on port 9100 before identifying it.
            Assert.True(Net.PortOpen("127.0.1.2", 9100, 2000));
            var c = Net.Identify("127.0.1.2");
            Assert.Equal("canon", c.Maker);
            Assert.Equal("캐논 iR-ADV C5535", c.Name);
            // A copier started as "classic" is reported with the maker "konica".
            var k = Net.Identify("127.0.1.3");
            Assert.Equal("konica", k.Maker);
            Assert.Equal("코니카미놀타 bizhub C280", k.Name);
        }
    }

    [Fact]
    public void Without_a_device_description_the_model_is_the_system_description()
    {
        using (var cp = Lab.Copier("127.0.1.4", "canon", "iR-ADV C3530"))
        {
            // With the host MIB off, Model is the whole system description, maker included.
            cp.HostMib = false;
            Assert.Equal("Canon iR-ADV C3530", Net.Identify("127.0.1.4").Model);
        }
    }

    [Fact]
    public void Nobody_at_an_address_means_no_open_port()
    {
        Assert.False(Net.PortOpen("127.0.1.9", 80, 1000));
    }
}
