/*
 * Forwards log messages to Fax.FLog.W and declares FaxDoc, a plain record of id, sender, page
 * count and time fields.
 */
namespace Syderio
{
    internal static class Log
    {
        public static void W(string m) { Fax.FLog.W(m); }
    }

    /// 수신된 팩스 한 통
    public class FaxDoc
    {
        public string Id;
        public string From;
        public int Pages;
        public System.DateTime When;
        public string RawWhen = "";
    }
}
