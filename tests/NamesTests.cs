/*
 * Checks three lookups against fixed table rows: Names.Display builds the name shown for a maker
 * and reported model, Names.GuessMaker picks a maker from text a copier's web page returns, and
 * CanonFaxBox.FileTypeName turns Canon's stored file-type codes into format names. Rows share no
 * state.
 */
using Syderio;
using Xunit;

// How a copier is named and recognised, and how Canon's stored file types read.
public class NamesTests
{
    [Theory]
    [InlineData("sindoh", "Generic 36c-0i/22 4.2.1", "신도리코 D452")]
    [InlineData("konica", "KONICA MINOLTA bizhub C364", "신도리코 D412")]
    [InlineData("canon", "Canon iR-ADV C5535 /P", "캐논 iR-ADV C5535")]
    [InlineData("ricoh", "RICOH MP C3004 1.02", "리코 MP C3004")]
    [InlineData("unknown", "Sindoh N610", "신도리코 N610")]
    public void Display_names_known_and_reported_models(string maker, string model, string shown)
    {
        // An "unknown" maker still gets a named display when the model text itself names the
        // maker, as the last row shows.
        Assert.Equal(shown, Names.Display(new CopierInfo { Maker = maker, Model = model }));
    }

    [Theory]
    [InlineData("SINDOH D452 Web Connection bizhub", "sindoh")]
    [InlineData("Generic 28BW-8 printer", "konica")]
    [InlineData("<a href=\"/rps/\">Remote UI</a>", "canon")]
    [InlineData("Web Image Monitor", "ricoh")]
    [InlineData("HP LaserJet", "unknown")]
    public void GuessMaker_reads_the_maker_from_device_text(string text, string maker)
    {
        Assert.Equal(maker, Names.GuessMaker(text));
    }

    [Theory]
    [InlineData("2", "PDF")]
    [InlineData("1", "TIFF")]
    [InlineData("0", "TIFF/JPEG")]
    [InlineData("21", "XPS")]
    [InlineData(null, "모름")]
    public void Canon_file_type_codes_have_names(string code, string name)
    {
        Assert.Equal(name, CanonFaxBox.FileTypeName(code));
    }
}
