/*
 * Starts the WebDAV and FTP receive servers on fixed local ports and talks to them as a copier
 * would, over raw sockets or FtpWebRequest. Each server is given a folder callback, a list of
 * sender addresses it treats as registered, and a callback fired with the saved file's path; tests
 * wait on that callback through a ManualResetEventSlim before reading the file. Each test uses its
 * own port because nothing here stops a started server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Syderio;
using Xunit;

// The receive servers of the first commit: WebDAV PUT and FTP STOR into the fax folder.
public class ReceiveTests
{
    [Fact]
    public void Dav_put_from_a_registered_copier_is_saved_under_a_dated_name_and_reported()
    {
        string dir = Lab.Folder(), got = null;
        var done = new ManualResetEventSlim();
        // Kind is static and shows up in the saved name, which must end in " Fax.pdf".
        DavServer.Kind = "Fax";
        new DavServer(18931, () => dir, () => new List<string> { "127.0.0.7" }, p => { got = p; done.Set(); }).Start();
        var body = new byte[] { 1, 2, 3, 4, 5 };
        // The first argument is the sender address the server compares with that list.
        Assert.Contains("201", Lab.Http("127.0.0.7", 18931, "PUT /scan/x.pdf HTTP/1.1\r\nHost: pc\r\n", body));
        Assert.True(done.Wait(5000));
        // The saved name begins with today's date as yyyy-MM-dd, the first ten characters.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd") , Path.GetFileName(got).Substring(0, 10));
        Assert.EndsWith(" Fax.pdf", got);
        Assert.Equal(body, File.ReadAllBytes(got));
    }

    [Fact]
    public void Dav_asks_an_unregistered_sender_for_credentials_and_refuses_wrong_ones()
    {
        string dir = Lab.Folder();
        new DavServer(18932, () => dir, () => new List<string>(), p => { }).Start();
        // No Authorization header from an unregistered sender draws a 401 challenge.
        Assert.Contains("401", Lab.Http("127.0.0.8", 18932, "PUT /x.pdf HTTP/1.1\r\nHost: pc\r\n", new byte[] { 1 }));
        // A Basic header with wrong credentials draws 403, and neither request leaves a file in
        // the folder.
        Assert.Contains("403", Lab.Http("127.0.0.8", 18932, "PUT /x.pdf HTTP/1.1\r\nHost: pc\r\nAuthorization: Basic eDp5\r\n", new byte[] { 1 }));
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void Ftp_passive_upload_is_stored_like_a_dav_put()
    {
        string dir = Lab.Folder(), got = null;
        var done = new ManualResetEventSlim();
        new FtpServer(18933, () => dir, () => new List<string>(), p => { got = p; done.Set(); }).Start();
        var req = (FtpWebRequest)WebRequest.Create("ftp://127.0.0.1:18933/in/page.tif");
        // Any user name and password are sent, and the upload still succeeds from a sender not on
        // the list.
        req.Method = WebRequestMethods.Ftp.UploadFile; req.UsePassive = true; req.Credentials = new NetworkCredential("any", "x");
        var body = new byte[] { 9, 8, 7 };
        using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
        // ClosingData is reply 226, sent once the data connection has carried the whole file.
        using (var r = (FtpWebResponse)req.GetResponse()) Assert.Equal(FtpStatusCode.ClosingData, r.StatusCode);
        Assert.True(done.Wait(5000));
        Assert.EndsWith(".tif", got);
        Assert.Equal(body, File.ReadAllBytes(got));
    }

    // One FTP command on an open control connection; returns the reply line (null when the server hung up).
    static string Ftp(TcpClient c, StreamReader r, string line)
    {
        // Commands end in CRLF as FTP requires; reading one line assumes a single-line reply.
        var b = System.Text.Encoding.ASCII.GetBytes(line + "\r\n");
        c.GetStream().Write(b, 0, b.Length);
        return r.ReadLine();
    }

    [Fact]
    public void Ftp_transfer_without_a_data_connection_gets_425_and_the_session_goes_on()
    {
        new FtpServer(18934, Lab.Folder, () => new List<string>(), p => { }).Start();
        // The timeout turns a missing reply into a failure after 30 seconds instead of a hang.
        using (var c = new TcpClient("127.0.0.1", 18934) { ReceiveTimeout = 30000 })
        {
            var r = new StreamReader(c.GetStream());
            Assert.StartsWith("220", r.ReadLine());
            // PASV opens a passive port but nothing connects to it, so STOR has no data connection
            // and is refused with 425.
            Assert.StartsWith("227", Ftp(c, r, "PASV"));
            Assert.StartsWith("425", Ftp(c, r, "STOR x.tif"));
            // A 200 for NOOP shows the control session outlived the refused transfer.
            Assert.StartsWith("200", Ftp(c, r, "NOOP"));
        }
    }

    [Fact]
    public void Ftp_passive_ports_held_by_another_session_are_skipped()
    {
        new FtpServer(18935, Lab.Folder, () => new List<string>(), p => { }).Start();
        using (var a = new TcpClient("127.0.0.1", 18935))
        using (var b = new TcpClient("127.0.0.1", 18935))
        {
            var ra = new StreamReader(a.GetStream()); var rb = new StreamReader(b.GetStream());
            ra.ReadLine(); rb.ReadLine();
            // Session a keeps its passive port open for the whole loop.
            string held = Ftp(a, ra, "PASV");
            // One PASV per port in the range, for example ten requests for ports 5000 to 5009, so
            // every port is offered at least once if the server cycles through them; none may
            // equal a's.
            for (int i = 0; i <= FtpServer.PasvHi - FtpServer.PasvLo; i++)
            {
                string got = Ftp(b, rb, "PASV");
                Assert.StartsWith("227", got);
                Assert.NotEqual(held, got);
            }
        }
    }
}
